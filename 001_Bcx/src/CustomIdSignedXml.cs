/*
 * Lets signed-XML reference resolution find an element by any attribute whose local name is "Id",
 * in any namespace, when the base lookup finds nothing.
 */
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Quanotra.Security
{
	internal class CustomIdSignedXml : SignedXml
	{
		private static readonly string[] idAttrs = new[] { "Id" };

		public CustomIdSignedXml(System.Xml.XmlDocument doc)
			: base(doc)
		{
		}

		public override XmlElement GetIdElement(XmlDocument doc, string id)
		{
			var idElem = base.GetIdElement(doc, id);
			if (idElem != null)
			{
				return idElem;
			}
			// A double quote would end the XPath string literal early, so such ids resolve to
			// null.
			if (id != null && id.IndexOf('"') >= 0)
			{
				return null;
			}
			foreach (var idAttr in idAttrs)
			{
				idElem = doc.SelectSingleNode("//*[@*[local-name()='" + idAttr + "']=\"" + id + "\"]") as XmlElement;
				if (idElem != null)
				{
					break;
				}
			}
			return idElem;
		}
	}
}
