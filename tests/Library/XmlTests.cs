/*
 * Tests XML helpers against a small schema. Cloning is deep, and validation throws unless a
 * handler takes the errors. Comparison normalizes away formatting, and with a schema it also
 * compares typed values and defaults. Saving writes the declared encoding without a byte order
 * mark, and a UTF-8 declaration is added only to a copy.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Quanotra.Xml;
using Quanotra.Xml.Linq;
using Quanotra.Xml.Schema;
using Xunit;

namespace Quanotra.Tests.Library
{
	public class XmlTests
	{
		/// <summary>
		/// amount is a decimal, flag an optional boolean and kind an attribute defaulting to std.
		/// This lets the schema-aware comparison treat 1.50 as 1.5, 1 as true and a missing kind as
		/// std.
		/// </summary>
		const string Xsd = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:t' xmlns='urn:t' elementFormDefault='qualified'>"
			+ "<xs:element name='r'><xs:complexType><xs:sequence><xs:element name='amount' type='xs:decimal'/>"
			+ "<xs:element name='flag' type='xs:boolean' minOccurs='0'/></xs:sequence>"
			+ "<xs:attribute name='kind' type='xs:string' default='std'/></xs:complexType></xs:element></xs:schema>";

		static readonly XmlSchemaSet Schemas = XmlSchemas.CreateSchemaSet(XmlTests.Xsd);

		[Fact]
		public void DocumentsCloneValidateCompareAndSaveWithoutBom()
		{
			var document = XDocument.Parse("<r xmlns='urn:t'><amount>1.50</amount><flag>1</flag></r>");

			var clone = document.Clone();
			clone.Root.Add(new XElement("{urn:t}flag"));
			// Only the clone got the second flag, so the original's elements were copied, not
			// shared.
			Assert.Single(document.Root.Elements("{urn:t}flag"));

			document.ValidateEx(XmlTests.Schemas);
			// These are equal only with the schema, since the prefix, the decimal and boolean
			// forms and the defaulted kind all differ as text.
			Assert.True(document.DeepEquals(XDocument.Parse("<t:r xmlns:t='urn:t' kind='std'><t:amount>1.5</t:amount><t:flag>true</t:flag></t:r>"), XmlTests.Schemas));

			using (var temp = new TempDir())
			{
				document.SaveNoBom(temp["r.xml"]);
				// The first byte is '<', so no preamble precedes the markup.
				Assert.Equal((byte) '<', File.ReadAllBytes(temp["r.xml"])[0]);
				Assert.True(XNode.DeepEquals(document, XDocument.Load(temp["r.xml"])));
			}
		}

		[Fact]
		public void InvalidDocumentsThrowUnlessAHandlerTakesTheErrors()
		{
			const string invalid = "<r xmlns='urn:t'><amount>x</amount><bad/></r>";
			var errors = 0;

			Assert.Throws<XmlSchemaValidationException>(() => XDocument.Parse(invalid).ValidateEx(XmlTests.Schemas));
			Assert.Throws<XmlSchemaValidationException>(() => XmlDocumentEx.Parse(invalid).Validate(XmlTests.Schemas));
			XDocument.Parse(invalid).ValidateEx(XmlTests.Schemas, (sender, e) => errors++);
			// For this input the handler is called twice and nothing is thrown.
			Assert.Equal(2, errors);
		}

		/// <summary>
		/// Without a schema, attribute order, comments, processing instructions, prefixes and the
		/// xsi schema location do not count, but values compare as text, so 1.50 differs from 1.5.
		/// With the schema, typed values and the kind default are compared, and kind='other'
		/// differs from the implied std.
		/// </summary>
		[Theory]
		[InlineData("<a x='1' y='2'/>", "<a y='2' x='1'/>", false, true)]
		[InlineData("<a><!--c--><?p x?><b/></a>", "<a><b/></a>", false, true)]
		[InlineData("<p:a xmlns:p='urn:t'/>", "<a xmlns='urn:t'/>", false, true)]
		[InlineData("<a xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:noNamespaceSchemaLocation='a.xsd'/>", "<a/>", false, true)]
		[InlineData("<a x='1'/>", "<a x='2'/>", false, false)]
		[InlineData("<r xmlns='urn:t'><amount>1.50</amount></r>", "<r xmlns='urn:t'><amount>1.5</amount></r>", false, false)]
		[InlineData("<r xmlns='urn:t'><amount>1.50</amount></r>", "<r xmlns='urn:t'><amount>1.5</amount></r>", true, true)]
		[InlineData("<r xmlns='urn:t'><amount>1</amount><flag>1</flag></r>", "<r xmlns='urn:t'><amount>1</amount><flag>true</flag></r>", true, true)]
		[InlineData("<r xmlns='urn:t' kind='std'><amount>1</amount></r>", "<r xmlns='urn:t'><amount>1</amount></r>", true, true)]
		[InlineData("<r xmlns='urn:t' kind='other'><amount>1</amount></r>", "<r xmlns='urn:t'><amount>1</amount></r>", true, false)]
		public void DeepEqualsComparesNormalizedDocuments(string left, string right, bool withSchemas, bool expected)
		{
			Assert.Equal(expected, XDocument.Parse(left).DeepEquals(XDocument.Parse(right), withSchemas ? XmlTests.Schemas : null));
		}

		/// <summary>
		/// A UTF-16 declaration makes the file start with '&lt;' and then a zero byte, which is
		/// little-endian with no preamble. The other rows start directly with '&lt;'. Both the
		/// XDocument and the XmlDocument paths are checked, and é must read back intact.
		/// </summary>
		[Theory]
		[InlineData("", "<")]
		[InlineData("<?xml version='1.0'?>", "<")]
		[InlineData("<?xml version='1.0' encoding='utf-8'?>", "<")]
		[InlineData("<?xml version='1.0' encoding='utf-16'?>", "<\0")]
		public void SaveNoBomKeepsTheDeclaredEncodingWithoutPreamble(string declaration, string start)
		{
			var text = declaration + "<a>é</a>";

			using (var temp = new TempDir())
			{
				XDocument.Parse(text).SaveNoBom(temp["x.xml"]);
				XmlDocumentEx.Parse(text).SaveNoBom(temp["d.xml"]);

				foreach (var path in new[] { temp["x.xml"], temp["d.xml"] })
				{
					var bytes = File.ReadAllBytes(path);
					Assert.Equal(start, Encoding.ASCII.GetString(bytes, 0, start.Length));
					Assert.Equal("é", XDocument.Load(path).Root.Value);
				}
			}
		}

		[Fact]
		public void EnsureDeclarationAddsUtf8ToACopyOnly()
		{
			var document = XDocument.Parse("<a/>");
			var xml = XmlDocumentEx.Parse("<a/>");

			// EnsureDeclaration returns a copy carrying a UTF-8 declaration, and the source stays
			// without one.
			Assert.Equal("utf-8", document.EnsureDeclaration().Declaration.Encoding);
			Assert.Null(document.Declaration);
			Assert.Equal("utf-8", xml.EnsureDeclaration().GetDeclaration().Encoding);
			Assert.Null(xml.GetDeclaration());
		}

		[Fact]
		public void DeclarationGoesBeforeALeadingComment()
		{
			var commented = XmlDocumentEx.Parse("<!--c--><a/>");

			// A document that begins with a comment still gets the declaration.
			Assert.Equal("utf-8", commented.EnsureDeclaration().GetDeclaration().Encoding);
		}
	}
}
