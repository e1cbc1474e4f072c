/*
 * Parses text into an XDocument. The SOAP variant first parses an XmlDocument through
 * XmlDocumentEx.ParseSoap, honoring the whitespace flag there, and then converts it to an
 * XDocument.
 */
using System.Xml;
using System.Xml.Linq;

namespace Quanotra.Xml.Linq
{
    public static class XDocumentEx
    {
        public static XDocument ParseSoap(string soapData, bool preserveWhiteSpace = true)
        {
            // The conversion always passes PreserveWhitespace, so any whitespace the first parse
            // kept is carried over.
            return XmlExtensions.ToXDocument(
                XmlDocumentEx.ParseSoap(soapData, preserveWhiteSpace),
                null,
                LoadOptions.PreserveWhitespace);
        }

        public static XDocument Parse(string data, bool preserveWhiteSpace = true)
        {
            return XDocument.Parse(
                data,
                preserveWhiteSpace
                ? LoadOptions.PreserveWhitespace
                : LoadOptions.None);
        }
    }
}
