/*
 * Wraps an XDocument as an XModel whose content is the document's root element.
 */
using System.Xml.Linq;


namespace Quanotra.Xml.Linq
{
    public class XModelDocument<TEnum> : XModel<TEnum>
        where TEnum : struct
    {
        public XModelDocument(XModelElement<TEnum> root)
            : this(new XDocument(root.Content))
        {
        }


        public XModelDocument(XDocument document)
        {
            this.document = document;
        }


        public override XElement Content
        {
            get
            {
                // Null when the document has no root.
                return this.document.Root;
            }
        }


        public override string ToString()
        {
            // Renders the whole document, including nodes outside the root such as comments.
            return this.document.ToString();
        }


        private readonly XDocument document;
    }
}
