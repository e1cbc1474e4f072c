/*
 * Wraps an XML element whose name must be the one its tag yields. The public constructor builds
 * the element from the tag and from content passed through XModel.Unwrap, and the protected one
 * checks an existing element's name.
 */
using Quanotra.ComponentModel;

using System;
using System.Xml.Linq;


namespace Quanotra.Xml.Linq
{
    public class XModelElement<TEnum> : XModel<TEnum>
        where TEnum : struct
    {
        public XModelElement(RTag<TEnum> tag, params object[] content)
            : this(tag, new XElement(tag.XName(), XModel.Unwrap(content)))
        {
        }


        protected XModelElement(RTag<TEnum> tag, XElement element)
        {
            // Because a mismatch throws, Content always carries the tag's name.
            if (element.Name != tag.XName())
            {
                throw new ArgumentException($"Element {element.Name} is not a {tag.XName()}", nameof(element));
            }
            this.element = element;
        }


        public override XElement Content
        {
            get
            {
                return this.element;
            }
        }


        public XElement ChildElement<TChild>(TChild tag)
            where TChild : struct
        {
            // Returns the first child with the given tag's name, or null when there is none.
            return this.element.Element(tag.XName());
        }


        private readonly XElement element;
    }
}
