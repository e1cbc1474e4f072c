/*
 * Holds either an XmlDocument or an XDocument in one value, and SaveNoBom calls the matching
 * SaveNoBom extension. Which field is non-null decides the branch.
 */
using System.Xml;
using Quanotra.Xml.Linq;


namespace Quanotra.Xml
{
    public struct XmlOrXDocument
    {
        public XmlOrXDocument(XmlDocument document)
        {
            this.xmlDocument = document;
            this.xDocument = null;
        }


        public XmlOrXDocument(System.Xml.Linq.XDocument document)
        {
            this.xDocument = document;
            this.xmlDocument = null;
        }
        
        
        public void SaveNoBom(string path)
        {
            if (this.IsXml)
            {
                this.xmlDocument.SaveNoBom(path);
            }
            else
            {
                this.xDocument.SaveNoBom(path);
            }
        }

        /// <summary>
        /// True only when the XmlDocument field is set; a default value, or one built from a null
        /// XmlDocument, takes the XDocument branch.
        /// </summary>
        private bool IsXml
        {
            get
            {
                return this.xmlDocument != null;
            }
        }

        
        private readonly XmlDocument xmlDocument;
        private readonly System.Xml.Linq.XDocument xDocument;
    }
}
