using System.Xml;

namespace Quanotra.Xml
{
    public static class Soap
    {
        /// <summary>
        /// Basic check on <paramref name="message"/> to see if it looks like a SOAP message.
        /// If the text seems to be a SOAP message, this method returns <c>true</c>.
        /// </summary>
        /// <param name="message">The SOAP message</param>
        /// <returns>
        /// <c>true</c> if the message looks like a SOAP message,
        /// <c>false</c> otherwise.
        /// </returns>
        public static bool IsSoap(string message)
        {
            if (message == null)
            {
                return false;
            }

            var soapDocument = new XmlDocument();
            try
            {
                // Malformed text makes LoadXml throw XmlException, which maps to false. Other
                // exception types are not caught.
                soapDocument.LoadXml(message);
            }
            catch (XmlException)
            {
                return false;
            }

            // Only the root's namespace is compared, against the SOAP 1.1 envelope namespace. The
            // local name is not checked, so any root element in that namespace passes, and a SOAP
            // 1.2 envelope returns false.
            if (soapDocument.DocumentElement.NamespaceURI != XmlNamespace.SoapEnvelope)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Namespace URIs for the SOAP 1.1 envelope, XML Signature, XML Encryption, exclusive
        /// canonicalization and the WS-Security specifications.
        /// </summary>
        internal static class XmlNamespace
        {
            public const string SoapEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
            public const string DigitalSignature = "http://www.w3.org/2000/09/xmldsig#";
            public const string XmlEncoding = "http://www.w3.org/2001/04/xmlenc#";
            public const string ExclusiveXmlCanonicalization = "http://www.w3.org/2001/10/xml-exc-c14n#";

            public const string WsUtility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
            public const string WsSecurity = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
            public const string WsSoapMessageSecurity = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0";

            public const string X509TokenProfile =
                "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0";
        }
    }
}
