/*
 * Extension methods for LINQ to XML: copying, serialising, saving without a byte order mark,
 * conversion to XmlDocument for SOAP handling and signing, declaration repair, trimming, value
 * lookup and structural comparison. Copies and conversions go through unformatted text that is
 * parsed again, and since XDocument.ToString never emits the declaration, ToXmlDocument adds it
 * back. DeepEquals compares canonical copies built by the private Normalize overloads and
 * NormalizeValue. Methods named ...Mutable change and return the document passed in.
 */
namespace Quanotra
{
	using Quanotra.Xml.Linq;
	using Quanotra.Xml;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Security.Cryptography.X509Certificates;
	using System.Xml;
	using System.Xml.Linq;
	using System.Xml.Schema;

	public static class XExtensions
	{
		/// <summary>
		/// A deep-copy of the specified XDocument.
		/// </summary>
		/// <param name="self">Source document.</param>
		/// <returns>Copy of source document.</returns>
		public static XDocument Clone(this XDocument self)
		{
			// The text it parses carries no annotations, such as the SaveOptions one that
			// SaveNoBom reads, and no declaration, since AsText omits it.
			return XDocumentEx.Parse (self.AsText (), true);
		}

		public static string ToSoapData(this XDocument self, bool removeFormatting = true)
		{
			return self
				.ToXmlDocument (removeFormatting: removeFormatting)
				.ToSoapMutable ()
				.AsText ();
		}

		/// <summary>
		/// Builds a string from the specified document, without formatting.
		/// </summary>
		/// <param name="self">Source document.</param>
		/// <returns>Resulting string.</returns>
		public static string AsText(this XDocument self)
		{
			// No indentation is added, and as with any XDocument.ToString the declaration is left
			// out.
			return self.ToString (SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Saves the XML document to the specified file, using UTF-8 encoding without BOM.
		/// </summary>
		/// <param name="self">Source XML document.</param>
		/// <param name="path">Target file path.</param>
		public static void SaveNoBom(this XDocument self, string path)
		{
			// Formatting follows a SaveOptions annotation on the document, otherwise
			// SaveOptions.None, which indents.
			self.SaveNoBom (path, self.GetSaveOptionsFromAnnotations ());
		}

		/// <summary>
		/// Saves the XML document to the specified file, using UTF-8 encoding without BOM.
		/// </summary>
		/// <param name="self">Source XML document.</param>
		/// <param name="path">Target file path.</param>
		public static void SaveNoBom(this XDocument self, string path, SaveOptions options)
		{
			var settings = options.ToXmlWriterSettings ();

			// The declared encoding, UTF-8 by default, is kept but in a BOM-free form.
			settings.Encoding = self.GetEncoding (encoderShouldEmitBom: false);
			
			// Disposing the writer flushes and closes the file; an existing file at path is
			// overwritten.
			using (var writer = XmlWriter.Create (path, settings))
			{
				self.Save (writer);
			}
		}

		/// <summary>
		/// Saves the XML document to the specified file, using UTF-8 encoding without BOM.
		/// </summary>
		/// <param name="self">Source XML document.</param>
		/// <param name="writer">Target XML writer.</param>
		public static void SaveNoBom(this XDocument self, XmlWriter writer)
		{
			self.SaveNoBom (writer, self.GetSaveOptionsFromAnnotations ());
		}

		/// <summary>
		/// Saves the XML document to the specified file, using UTF-8 encoding without BOM.
		/// </summary>
		/// <param name="self">Source XML document.</param>
		/// <param name="options">Options to use.</param>
		public static void SaveNoBom(this XDocument self, XmlWriter writer, SaveOptions options)
		{
			var settings = options.ToXmlWriterSettings ();

			settings.Encoding = self.GetEncoding (encoderShouldEmitBom: false);

			self.Save (writer);
		}

		/// <summary>
		/// Validates an XML document against the specified schemas, using
		/// the optional event handler; all errors remain compiled within
		/// the resulting schema.
		/// </summary>
		/// <param name="self">Source document.</param>
		/// <param name="schemas">Validation schemas.</param>
		/// <param name="validationHandler">Optional validation event handler.</param>
		/// <returns>Source document.</returns>
		public static XDocument ValidateEx(this XDocument self, System.Xml.Schema.XmlSchemaSet schemas, System.Xml.Schema.ValidationEventHandler validationHandler = null)
		{
			// With no handler, the first error throws XmlSchemaValidationException; with one,
			// validation continues. No schema info is added to the document.
			self.Validate (schemas, validationHandler);
			return self;
		}

		public static XmlDocument ToXmlDocument(this XDocument self, bool removeFormatting)
		{
			return self.ToXmlDocument (self.Declaration, removeFormatting: removeFormatting);
		}

		public static XmlDocument ToXmlDocument(this XDocument self, XDeclaration declaration, bool removeFormatting)
		{
			var options = SaveOptions.None;

			if (removeFormatting)
			{
				options = SaveOptions.DisableFormatting;
			}

			var doc = XmlDocumentEx.Parse (self.ToString (options), true);

			// CreateXmlDeclaration throws unless the version is 1.0; for 1.0, utf-8 and no
			// standalone it yields <?xml version="1.0" encoding="utf-8"?>.
			if (declaration != null)
			{
				var dn = doc.CreateXmlDeclaration (declaration.Version, declaration.Encoding, declaration.Standalone);
				doc.PrependChild (dn);
			}

			return doc;
		}

		public static System.Text.Encoding GetEncoding(this XDocument self, bool encoderShouldEmitBom = true, System.Text.Encoding defaultEncoding = null)
		{
			var xmlDeclaration = self.Declaration;
			// A missing or empty encoding attribute selects defaultEncoding, else UTF-8; an
			// unknown name makes Encoding.GetEncoding throw ArgumentException.
			var encoding = (xmlDeclaration != null && !string.IsNullOrEmpty (xmlDeclaration.Encoding)) ? System.Text.Encoding.GetEncoding (xmlDeclaration.Encoding) : (defaultEncoding ?? System.Text.Encoding.UTF8);

			return encoderShouldEmitBom
				? encoding
				: encoding.NoBom ();
		}

		public static XmlDocument Sign(this XDocument self, X509Certificate2 signingCertificate, DateTimeOffset currentTime)
		{
			return self
				.ToXmlDocument (removeFormatting: true)
				.ToSoapMutable ()
				.SignMutable (signingCertificate, currentTime);
		}

		public static XDocument EnsureDeclaration(this XDocument self, XDeclaration defaultDeclaration = null)
		{
			var declaration = self.Declaration;

			// Takes the first non-null of the normalised existing declaration, the normalised
			// caller default and DefaultDeclaration, so a default applies only when the document
			// has none.
			var newDeclaration
				= declaration.Normalize ()
				?? defaultDeclaration.Normalize ()
				?? XExtensions.DefaultDeclaration;

			// Normalize returns the same instance when no field is empty, so reference equality
			// means the declaration is already acceptable and no copy is made.
			if (ReferenceEquals (newDeclaration, declaration))
			{
				return self;
			}

			var clone = self.Clone ();

			clone.Declaration = newDeclaration;

			return clone;
		}

		public static XDocument EnsureDeclarationMutable(this XDocument self, XDeclaration defaultDeclaration = null)
		{
			var declaration = self.Declaration;

			var newDeclaration
				= declaration.Normalize ()
				?? defaultDeclaration.Normalize ()
				?? XExtensions.DefaultDeclaration;

			if (ReferenceEquals (newDeclaration, declaration))
			{
				return self;
			}

			self.Declaration = newDeclaration;

			return self;
		}

		public static bool DeepEquals(this XDocument self, XDocument other, System.Xml.Schema.XmlSchemaSet schemaSet = null)
		{
			// Example: <a y="1" x="2"/> equals <a x="2" y="1"/>; with a schema typing x as
			// decimal, x="1.50" also equals x="1.5".
			var normalizedSelf  = self.Normalize (schemaSet);
			var normalizedOther = other.Normalize (schemaSet);

			return XNode.DeepEquals (normalizedSelf, normalizedOther);
		}

		public static XDocument TrimNewLineMutable(this XDocument self)
		{
			return self
				.TrimContentMutable ('\n', '\r');
		}

		public static XDocument TrimContentMutable(this XDocument self, params char[] chars)
		{
			// Needs a root element. Only descendants without child elements are trimmed, so the
			// root and mixed content stay as they are; assigning Value replaces all child nodes,
			// so comments inside a trimmed element are lost.
			self.Root.Descendants ().
				Where (element => !element.HasElements).
				ForEach (element => element.Value = element.Value.Trim (chars));

			return self;
		}

		public static string GetAttributeValue(this XElement self, XName attributeName)
		{
			// Null only when the attribute is missing; an empty attribute gives an empty string.
			var attribute = self.Attribute (attributeName);
			string value = null;
			if (attribute != null)
			{
				value = attribute.Value;
			}
			return value;
		}

		public static string GetChildValue(this XElement self, XName childName)
		{
			var child = self.Element (childName);
			string value = null;
			if (child != null)
			{
				value = child.Value;
			}
			return value;
		}

		public static void AddAfter(this XElement self, XElement newChild, params XName[] previousSiblings)
		{
			XElement insertAfter = null;

			// Names are tried from last to first, so later names take priority. Example: names (A,
			// B) and children A, C, A put newChild after the second A; with neither present it
			// becomes the first child.
			for (var i = previousSiblings.Length - 1; i >= 0 && insertAfter == null; i--)
			{
				insertAfter = self.Elements (previousSiblings[i]).LastOrDefault ();
			}

			if (insertAfter == null)
			{
				self.AddFirst (newChild);
			}
			else
			{
				insertAfter.AddAfterSelf (newChild);
			}
		}

		public static IEnumerable<string> ToStringAtoms(this XElement source, IIndent indent)
		{
			// Text, CDATA and processing instructions count as value nodes; more than one, such as
			// text on both sides of a child element, makes SingleOrDefault throw during
			// enumeration. The value prints in XML form, so & appears as &amp;.
			var valueNode = source.Nodes ().Where (n => !(n is XElement) && !(n is XComment)).SingleOrDefault ();

			if (valueNode == null)
			{
				yield return string.Format ("{0}{1}:", indent, source.Name.LocalName);
			}
			else
			{
				yield return string.Format ("{0}{1}: {2}", indent, source.Name.LocalName, valueNode);
			}

			// Example: <a x="1"><b>t</b></a> yields "a:", then "x: 1" and "b: t" one level deeper;
			// namespace declarations are skipped.
			var indent1 = indent.Increment ();

			foreach (var a in source.Attributes ().Where (a => !a.IsNamespaceDeclaration))
			{
				yield return string.Format ("{0}{1}: {2}", indent1, a.Name.LocalName, a.Value);
			}

			foreach (var s in source.Elements ().SelectMany (x => x.ToStringAtoms (indent1)))
			{
				yield return s;
			}
		}

		public static IEnumerable<XElement> WithName(this IEnumerable<XElement> sequence, XName name)
		{
			// Full names are compared, namespace included.
			return sequence.Where (x => x.Name == name);
		}

		public static XDeclaration Normalize(this XDeclaration self)
		{
			if (self != null)
			{
				// Only when NullifyIfEmpty sets hasEmptyFields is a new declaration built;
				// otherwise, and for null, the same instance is returned, which the reference
				// check in EnsureDeclaration relies on.
				var hasEmptyFields = false;

				var version = self.Version.NullifyIfEmpty (ref hasEmptyFields);
				var encoding = self.Encoding.NullifyIfEmpty (ref hasEmptyFields);
				var standalone = self.Standalone.NullifyIfEmpty (ref hasEmptyFields);

				if (hasEmptyFields)
				{
					return new XDeclaration (version, encoding, standalone);
				}
			}
			return self;
		}

		internal static XmlWriterSettings ToXmlWriterSettings(this SaveOptions self)
		{
			var settings = new XmlWriterSettings ();
			if ((self & SaveOptions.DisableFormatting) == 0)
			{
				settings.Indent = true;
			}
			if ((self & SaveOptions.OmitDuplicateNamespaces) != 0)
			{
				settings.NamespaceHandling |= NamespaceHandling.OmitDuplicates;
			}
			return settings;
		}

		private static SaveOptions GetSaveOptionsFromAnnotations(this XObject source)
		{
			// The first SaveOptions annotation found walking up the parents wins; an XDocument has
			// no parent, so only its own annotation counts.
			while (source != null)
			{
				var options = source.Annotation (typeof (SaveOptions));
				if (options != null)
				{
					return (SaveOptions)options;
				}

				source = source.Parent;
			}

			return SaveOptions.None;
		}

		/// <summary>
		/// A canonical copy of the document, for comparisons: validated against the optional schemas (which
		/// adds the default values and types the simple values), without comments, processing instructions
		/// and namespace declarations, with the attributes sorted.
		/// </summary>
		private static XDocument Normalize(this XDocument self, XmlSchemaSet schemaSet)
		{
			var hasSchemaInfo = schemaSet != null;

			// A deep copy is validated with schema info added, so GetSchemaInfo works in the
			// element pass and self gains no annotations; with no handler an invalid document
			// throws.
			if (hasSchemaInfo)
			{
				self = new XDocument (self);
				self.Validate (schemaSet, null, true);
			}

			return new XDocument (self.Root == null ? null : self.Root.Normalize (hasSchemaInfo));
		}

		private static XElement Normalize(this XElement self, bool hasSchemaInfo)
		{
			// With schema info each attribute's typed value replaces its text, and the text is
			// kept when NormalizeValue returns null.
			var attributes = self.Attributes ()
				.Where (a => !a.IsNamespaceDeclaration && !XExtensions.IsSchemaLocation (a.Name))
				.OrderBy (a => a.Name.NamespaceName)
				.ThenBy (a => a.Name.LocalName)
				.Select (a => hasSchemaInfo ? new XAttribute (a.Name, XExtensions.NormalizeValue (a.Value, a.GetSchemaInfo ()) ?? a.Value) : a);

			var nodes = self.Nodes ()
				.Where (n => !(n is XComment || n is XProcessingInstruction))
				.Select (n => n is XElement ? (n as XElement).Normalize (hasSchemaInfo) : n);

			// A recognised simple-typed value becomes the whole content, replacing the child
			// nodes; for example decimal "3.10" is written back as 3.1.
			var value = hasSchemaInfo ? XExtensions.NormalizeValue (self.Value, self.GetSchemaInfo ()) : null;

			return new XElement (self.Name, attributes, value ?? nodes);
		}

		private static object NormalizeValue(string value, IXmlSchemaInfo schemaInfo)
		{
			// Null tells callers to keep the original text. Example: boolean "1" and "true" both
			// give true, and hexBinary "0A" and "0a" both give "0a".
			var schemaType = schemaInfo == null ? null : schemaInfo.SchemaType;

			switch (schemaType == null ? XmlTypeCode.None : schemaType.TypeCode)
			{
				case XmlTypeCode.Boolean:	return XmlConvert.ToBoolean (value);
				case XmlTypeCode.DateTime:	return XmlConvert.ToDateTime (value, XmlDateTimeSerializationMode.RoundtripKind);
				case XmlTypeCode.Decimal:	return XmlConvert.ToDecimal (value) / 1.0000000000000000000000000000m; // drops the trailing zeros
				case XmlTypeCode.Double:	return XmlConvert.ToDouble (value);
				case XmlTypeCode.Float:		return XmlConvert.ToSingle (value);
				case XmlTypeCode.HexBinary:
				case XmlTypeCode.Language:	return value.ToLowerInvariant ();
				default:					return null;
			}
		}

		private static bool IsSchemaLocation(XName name)
		{
			// Schema location hints are excluded so that they never make otherwise equal documents
			// differ.
			return name.NamespaceName == XmlSchema.InstanceNamespace
				&& (name.LocalName == "schemaLocation" || name.LocalName == "noNamespaceSchemaLocation");
		}

		/// <summary>
		/// Last fallback of both EnsureDeclaration methods.
		/// </summary>
		private static readonly XDeclaration DefaultDeclaration = new XDeclaration ("1.0", "utf-8", null);
	}
}
