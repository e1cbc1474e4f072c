/*
 * Wraps a SOAP fault element as an XModelElement of SoapFaultTag. The factories compare the root
 * name with the Fault tag and return null on a mismatch. The properties read child elements named
 * by SoapFaultChildTag.
 */
using Quanotra.Xml.Linq;

using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;


namespace Quanotra.Xml
{
    public class SoapFault : XModelElement<SoapFaultTag>
    {
        /// <summary>
        /// Load and parse errors from XElement throw; only a root with the wrong name gives null.
        /// </summary>
        public static SoapFault TryLoad(string uri)
        {
            return SoapFault.TryCreate(XElement.Load(uri));
        }


        public static SoapFault TryParse(string text)
        {
            return SoapFault.TryCreate(XElement.Parse(text));
        }


        /// <summary>
        /// XName equality checks namespace and local name, so a fault element in another namespace
        /// is rejected.
        /// </summary>
        public static SoapFault TryCreate(XElement element)
        {
            var faultTag = Quanotra.ComponentModel.RTag.Create(SoapFaultTag.Fault);
            if (faultTag.XName() != element.Name)
            {
                return null;
            }
            return new SoapFault(faultTag, element);
        }


        public string FaultCode
        {
            get
            {
                // The explicit XElement-to-string cast gives the child's text, or null when
                // ChildElement finds no such child.
                return (string)this.ChildElement(SoapFaultChildTag.FaultCode);
            }
        }


        public string FaultString
        {
            get
            {
                return (string)this.ChildElement(SoapFaultChildTag.FaultString);
            }
        }


        public string FaultActor
        {
            get
            {
                return (string)this.ChildElement(SoapFaultChildTag.FaultActor);
            }
        }


        /// <summary>
        /// Returns the detail entries' direct children, or an empty sequence when there is no
        /// detail element.
        /// </summary>
        public IEnumerable<XElement> Detail
        {
            get
            {
                var detailElement = this.ChildElement(SoapFaultChildTag.Detail);
                if (detailElement != null)
                {
                    return detailElement.Elements();
                }
                return Enumerable.Empty<XElement>();
            }
        }


        /// <summary>
        /// Private, so instances only come from TryCreate after the name check.
        /// </summary>
        private SoapFault(Quanotra.ComponentModel.RTag<SoapFaultTag> faultTag, XElement element)
            : base(faultTag, element)
        {
        }


        /// <summary>
        /// The member strings are the SOAP 1.1 fault child names, such as faultcode and
        /// faultstring.
        /// </summary>
        [Quanotra.ComponentModel.RTag(null)]
        public enum SoapFaultChildTag
        {
            [Quanotra.ComponentModel.RTag("faultcode")]
            FaultCode,

            [Quanotra.ComponentModel.RTag("faultstring")]
            FaultString,

            [Quanotra.ComponentModel.RTag("faultactor")]
            FaultActor,

            [Quanotra.ComponentModel.RTag("detail")]
            Detail,
        }
    }
}
