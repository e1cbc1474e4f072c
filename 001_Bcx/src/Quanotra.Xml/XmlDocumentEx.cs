/*
 * Parses text into an XmlDocument, setting whitespace handling before LoadXml so that it takes
 * effect. ParseSoap then hands the parsed document to FromSoapMutable.
 */
using System.Xml;

namespace Quanotra.Xml
{
    public static class XmlDocumentEx
    {
        public static XmlDocument ParseSoap(string soapData, bool preserveWhiteSpace = true)
        {
            return Parse(soapData, preserveWhiteSpace).FromSoapMutable();
        }

        public static XmlDocument Parse(string data, bool preserveWhiteSpace = true)
        {
            var document = new XmlDocument() { PreserveWhitespace = preserveWhiteSpace };
            // LoadXml throws XmlException on malformed text.
            document.LoadXml(data);
            return document;
        }
    }
}
