/*
 * Contract for any model that exposes its data as one read-only XElement.
 */
using System.Xml;
using System.Xml.Linq;

namespace Quanotra.Xml.Linq
{
    public interface IXModel
    {
        XElement Content
        {
            get;
        }
    }
}
