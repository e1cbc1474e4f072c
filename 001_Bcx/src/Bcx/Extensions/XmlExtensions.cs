/*
 * Helpers for XmlDocument that save without a byte-order mark, serialize to text, validate,
 * convert to XDocument, and read or normalize the XML declaration. The declaration is always taken
 * to be the document's first child. The encoding used for saving comes from that declaration.
 * EnsureDeclaration returns a modified deep clone, while EnsureDeclarationMutable edits the
 * document in place.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Security;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Quanotra
{
	public static class XmlExtensions
	{
		public static void
		SaveNoBom(this XmlDocument self, string path)
		{
			var settings		= new XmlWriterSettings
			{
				Encoding		= self.GetEncoding(encoderShouldEmitBom: false),
			};

			using (var writer = XmlWriter.Create(path, settings))
			{
				self.Save(writer);
			}
		}

		public static void
		SaveNoBom(this XmlDocument self, Stream stream)
		{
			var settings		= new XmlWriterSettings
			{
				Encoding		= self.GetEncoding(encoderShouldEmitBom: false),
			};

			using (var writer = XmlWriter.Create(stream, settings))
			{
				self.Save(writer);
			}
		}
		
		public static XmlDocument
		CloneDeep(this XmlDocument self)
		{
			return self.CloneNode(deep: true) as XmlDocument;
		}
		
		public static string
		AsText(this XmlDocument self)
		{
			var stringWriter	= new StringWriter();
			var writer			= XmlWriter.Create(stringWriter);
			
			self.WriteTo(writer);
			// The writer is never disposed, so Flush is what pushes its buffered output into the
			// StringWriter before that is read.
			writer.Flush();

			return stringWriter.ToString();
		}
		
		public static XmlDocument
		Validate(this XmlDocument self, XmlSchemaSet schemas, ValidationEventHandler validationHandler = null)
		{
			// Replaces any schemas already attached. When the handler is null,
			// XmlDocument.Validate throws on the first validation error.
			self.Schemas			= schemas;
			self.Validate(validationHandler);
			return self;
		}
		
		public static XDocument
		ToXDocument(this XmlDocument self, XDeclaration defaultDeclaration = null, LoadOptions options = LoadOptions.PreserveWhitespace)
		{
			using (var reader = new XmlNodeReader(self))
			{
				var document			= XDocument.Load(reader: reader, options: options);
				// The declaration is copied explicitly from the source's first child. The default
				// declaration is used only when the source has none, and if both are missing, the
				// declaration stays as Load produced it.
				var declaration			= self.GetDeclaration();
				
				if (declaration != null)
				{
					document.Declaration	= declaration.ToXDeclaration();
				}
				else if (defaultDeclaration != null)
				{
					document.Declaration	= defaultDeclaration;
				}
				
				return document;
			}
		}

		public static Encoding
		GetEncoding(this XmlDocument self, bool encoderShouldEmitBom = true, Encoding defaultEncoding = null)
		{
			var d				= self.GetDeclaration();
			// A declared encoding such as "utf-16" is resolved by name, and an unknown name makes
			// Encoding.GetEncoding throw. When the declaration or its encoding is missing or
			// empty, defaultEncoding is used, or UTF-8 if that is null.
			var e				= !string.IsNullOrEmpty(d?.Encoding)
								? Encoding.GetEncoding(d.Encoding)
								: defaultEncoding ?? Encoding.UTF8;
			return encoderShouldEmitBom
				? e
				: e.NoBom();
		}
		
		public static XmlDeclaration
		GetDeclaration(this XmlDocument self)
		{
			return self.FirstChild as XmlDeclaration;
		}
		
		public static void
		SetDeclaration(this XmlDocument self, XmlDeclaration declaration)
		{
			// Any existing declaration is removed first, so there is never more than one. Passing
			// null just removes it.
			if (self.GetDeclaration() != null)
			{
				self.RemoveChild(self.FirstChild);
			}
			
			if (declaration != null)
			{
				self.PrependChild(declaration);
			}
		}
		
		public static XmlDocument
		EnsureDeclaration(this XmlDocument self, XmlDeclaration defaultDeclaration = null)
		{
			var declaration			= self.GetDeclaration();
			// Prefers the existing declaration, then the default, then a new version 1.0 utf-8
			// declaration. Normalize returns null for null, which lets the ?? chain fall through
			// to the next choice.
			var save				= declaration.Normalize(self) ?? defaultDeclaration.Normalize(self) ?? self.CreateXmlDeclaration("1.0", "utf-8", null);

			// This is a reference comparison. It holds only when an existing declaration was
			// already normal, and in that case the document is returned untouched.
			if (save == declaration)
			{
				return self;
			}
			else
			{
				var clone			= self.CloneDeep();
				// The chosen declaration may belong to another document, so it is imported into
				// the clone before it is set. The original document is left unchanged.
				clone.SetDeclaration((XmlDeclaration) clone.ImportNode(save, true));
				return clone;
			}
		}

		public static XmlDocument
		EnsureDeclarationMutable(this XmlDocument self, XmlDeclaration defaultDeclaration = null)
		{
			var declaration			= self.GetDeclaration();
			var save				= declaration.Normalize(self) ?? defaultDeclaration.Normalize(self) ?? self.CreateXmlDeclaration("1.0", "utf-8", null);

			if (save == declaration)
			{
				return self;
			}
			else
			{
				self.SetDeclaration((XmlDeclaration) self.ImportNode(save, true));
				return self;
			}
		}

		public static XmlDeclaration
		Normalize(this XmlDeclaration self, XmlDocument document)
		{
			if (self != null)
			{
				var changed			= false;

				// Each attribute goes through NullifyIfEmpty, which can set changed. A new
				// declaration is created on the given document only when something changed.
				// Otherwise the same instance is returned, and the reference checks in
				// EnsureDeclaration depend on that.
				var xmlVersion		= self.Version   .NullifyIfEmpty(ref changed);
				var xmlEncoding		= self.Encoding  .NullifyIfEmpty(ref changed);
				var xmlStandalone	= self.Standalone.NullifyIfEmpty(ref changed);

				if (changed)
				{
					return document.CreateXmlDeclaration(xmlVersion, xmlEncoding, xmlStandalone);
				}
			}
			
			return self;
		}

		public static XDeclaration
		ToXDeclaration(this XmlDeclaration self)
		{
			return new XDeclaration(self.Version, self.Encoding, self.Standalone).Normalize();
		}
	}
}
