/*
 * Abstract base for a wrapper exposing one XML element, whose ToString renders that element.
 */
using System.Xml.Linq;


namespace Quanotra.Xml.Linq
{
    public abstract class XModel<TEnum> : IXModel
        where TEnum : struct
    {
        public abstract XElement Content
        {
            get;
        }


        public override string ToString()
        {
            return this.Content.ToString();
        }
    }
}
