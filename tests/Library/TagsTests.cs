/*
 * Checks how RTag attributes map enum members to XML names and back. The enum-level tag gives a
 * namespace for each revision range. A member tag gives a local name for each range. Lookups run
 * from a member and revision to an XName, and from an XName back to the member. The tests also
 * cover element models built from tags, a registered child ordering, and reading SOAP faults.
 */
using System.Linq;
using System.Xml.Linq;
using Quanotra.ComponentModel;
using Quanotra.Xml;
using Quanotra.Xml.Linq;
using Xunit;

namespace Quanotra.Tests.Library
{
	/// <summary>
	/// Ranges are half-open, so 1..3 covers revisions 1 and 2, and 3.. covers 3 upward. The
	/// assertions show that urn::sd::v1 yields the namespace urn:sd:v1.
	/// </summary>
	[RTag("1..3:urn::sd::v1;3..:urn::sd::v2")]
	public enum PersonTag
	{
		[RTag("Person")]
		Person,

		[RTag("..2:Name;2..:FullName")]
		Name,

		Age,

		/// <summary>
		/// The plain "Old" applies at every revision, and "3..:(-)" withdraws it from revision 3
		/// on.
		/// </summary>
		[RTag("Old;3..:(-)")]
		Old,
	}

	[RTag("urn::sd::doc")]
	public enum DocTag
	{
		[RTag("Root")]
		Root,

		[RTag("Child")]
		Child,

		[RTag("Other")]
		Other,
	}

	/// <summary>
	/// Both members carry the same name, so a lookup of "Same" cannot pick one and throws.
	/// </summary>
	[RTag("urn::sd::dup")]
	public enum DupTag
	{
		[RTag("Same")]
		A,

		[RTag("Same")]
		B,
	}

	public class TagsTests
	{
		const string Fault = "<s:Fault xmlns:s='http://schemas.xmlsoap.org/soap/envelope/'><faultcode>s:Client</faultcode>"
			+ "<faultstring>Bad</faultstring><faultactor>me</faultactor><detail><e1/><e2/></detail></s:Fault>";

		[Fact]
		public void TagsNameElementsPerRevisionAndModelsBuildThem()
		{
			Assert.Equal(XName.Get("Name", "urn:sd:v1"), PersonTag.Name.XName(1));
			Assert.Equal(XName.Get("FullName", "urn:sd:v2"), PersonTag.Name.XName(4));

			// For revision 4, both the namespace range 3.. and the name range 2.. hold. The
			// reverse lookup reports their overlap, [3..oo), as the revision span.
			var tag = XName.Get("FullName", "urn:sd:v2").Tag<PersonTag>();
			Assert.Equal(PersonTag.Name, tag.Value);
			Assert.Equal("[3..oo)", tag.Revision.ToString());

			var person = PersonTag.Person.CreateRDocument(1, PersonTag.Name.CreateRElement(1, "Ann"), PersonTag.Age.CreateRElement(1, 30));
			Assert.Equal("<Person xmlns=\"urn:sd:v1\"><Name>Ann</Name><Age>30</Age></Person>", person.Content.ToString(SaveOptions.DisableFormatting));
		}

		/// <summary>
		/// Revision 2 lies in namespace range 1..3 but in name range 2.., which gives FullName
		/// under urn:sd:v1. Age has no member tag, so its enum name is used.
		/// </summary>
		[Theory]
		[InlineData(PersonTag.Name, 2, "{urn:sd:v1}FullName")]
		[InlineData(PersonTag.Age, 1, "{urn:sd:v1}Age")]
		public void NameFollowsBothRevisionRangesElseTheEnumName(PersonTag value, int revision, string expected)
		{
			Assert.Equal(expected, value.XName(revision).ToString());
		}

		[Fact]
		public void ExclusiveMarkRemovesANameFromItsRevisions()
		{
			Assert.True(PersonTag.Old.HasRevision(2));
			Assert.False(PersonTag.Old.HasRevision(3));
			Assert.Throws<RTagException>(() => PersonTag.Old.XName(3));
			// The fallback uses the enum type's full name as the namespace and the member name as
			// the local name.
			Assert.Equal(XName.Get("Old", typeof(PersonTag).FullName), PersonTag.Old.XNameOrDefault(3));
		}

		[Fact]
		public void LookupIgnoresCaseAndRefusesUnknownOrAmbiguousNames()
		{
			// Both the local name and the namespace compare without regard to case.
			Assert.Equal(PersonTag.Name, XName.Get("fullname", "URN:SD:V2").Tag<PersonTag>().Value);
			Assert.Equal("1 : Name", XName.Get("Name", "urn:sd:v1").Tag<PersonTag>().ToString());
			Assert.Throws<RTagException>(() => XName.Get("Nope", "urn:sd:v2").Tag<PersonTag>());
			Assert.True(XName.Get("Nope", "urn:sd:v2").TagOrDefault<PersonTag>().IsNull);
			Assert.Throws<RTagException>(() => XName.Get("Same", "urn:sd:dup").Tag<DupTag>());
		}

		[Fact]
		public void ModelsNestFindChildrenAndParse()
		{
			var root = DocTag.Root.CreateXElement(DocTag.Child.CreateXElement("v"), new XAttribute("a", 1));

			Assert.Equal("<Root a=\"1\" xmlns=\"urn:sd:doc\"><Child>v</Child></Root>", root.Content.ToString(SaveOptions.DisableFormatting));
			Assert.Equal("v", root.ChildElement(DocTag.Child).Value);
			Assert.Null(root.ChildElement(DocTag.Other));
			Assert.Equal(DocTag.Root.XName(), XModel.Parse<DocTag>(root.ToString()).Content.Name);
		}

		[Fact]
		public void OrderingIsTheRegisteredOneElseTheDeclaredOne()
		{
			// XTagOrdering is static, so this registration for the Root parent holds for the whole
			// process.
			XTagOrdering.Register(DocTag.Root, DocTag.Other, DocTag.Child);

			Assert.Equal(new[] { DocTag.Other, DocTag.Child }, XTagOrdering.GetOrderedValues<DocTag, DocTag>(DocTag.Root));
			// Child has no registration, so every member comes back in declaration order, Child
			// itself included.
			Assert.Equal(new[] { DocTag.Root, DocTag.Child, DocTag.Other }, XTagOrdering.GetOrderedValues<DocTag, DocTag>(DocTag.Child));
		}

		[Fact]
		public void SoapFaultReadsItsPartsAndOnlyFaults()
		{
			var fault = SoapFault.TryParse(TagsTests.Fault);

			Assert.Equal("s:Client", fault.FaultCode);
			Assert.Equal("Bad", fault.FaultString);
			Assert.Equal("me", fault.FaultActor);
			Assert.Equal(new[] { "e1", "e2" }, fault.Detail.Select(e => e.Name.LocalName));
			Assert.Contains("<faultstring>Bad</faultstring>", new SoapFaultException(fault, null).Message);

			// A Fault element outside the SOAP envelope namespace gives null. An empty one inside
			// that namespace parses with a null code and an empty detail list.
			Assert.Null(SoapFault.TryParse("<Fault/>"));
			var bare = SoapFault.TryParse("<s:Fault xmlns:s='http://schemas.xmlsoap.org/soap/envelope/'/>");
			Assert.Null(bare.FaultCode);
			Assert.Empty(bare.Detail);
		}
	}
}
