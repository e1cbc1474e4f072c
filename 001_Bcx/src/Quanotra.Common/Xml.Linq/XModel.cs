/*
 * Builds XModelElement and XModelDocument wrappers whose root is named by an enum tag. The tag
 * becomes an RTag, with an int revision, an IRange revision or none, unless an RTag is given
 * directly. Each document builder creates its root through the matching element builder and wraps
 * it. Load and Parse wrap documents read by System.Xml.Linq. The internal Unwrap helpers swap
 * IXModel wrappers for their Content.
 */
using Quanotra.ComponentModel;

using System.IO;
using System.Xml.Linq;

using RTag = Quanotra.ComponentModel.RTag;


namespace Quanotra.Xml.Linq
{
    public static class XModel
    {
        #region Element Constructors

        /// <summary>
        /// The tag gets no revision, so RTag.Create picks the tag's naming without one.
        /// </summary>
        public static XModelElement<TEnum> CreateXElement<TEnum>(this TEnum tag, params object[] content)
            where TEnum : struct
        {
            return new XModelElement<TEnum>(ComponentModel.RTag.Create(tag), content);
        }


        public static XModelElement<TEnum> CreateRElement<TEnum>(this TEnum tag, int revision, params object[] content)
            where TEnum : struct
        {
            return new XModelElement<TEnum>(ComponentModel.RTag.Create(tag, revision), content);
        }


        public static XModelElement<TEnum> CreateRElement<TEnum>(this TEnum tag, IRange revision, params object[] content)
            where TEnum : struct
        {
            return new XModelElement<TEnum>(ComponentModel.RTag.Create(tag, revision), content);
        }


        /// <summary>
        /// An existing RTag is used as it is, so its revision is kept.
        /// </summary>
        public static XModelElement<TEnum> CreateRElement<TEnum>(this ComponentModel.RTag<TEnum> rtag, params object[] content)
            where TEnum : struct
        {
            return new XModelElement<TEnum>(rtag, content);
        }
        #endregion


        #region Document Constructors

        public static XModelDocument<TEnum> CreateXDocument<TEnum>(this TEnum tag, params object[] content)
            where TEnum : struct
        {
            return new XModelDocument<TEnum>(XModel.CreateXElement(tag, content));
        }


        public static XModelDocument<TEnum> CreateRDocument<TEnum>(this TEnum tag, int revision, params object[] content)
            where TEnum : struct
        {
            return new XModelDocument<TEnum>(XModel.CreateRElement(tag, revision, content));
        }


        public static XModelDocument<TEnum> CreateRDocument<TEnum>(this TEnum tag, IRange revision, params object[] content)
            where TEnum : struct
        {
            return new XModelDocument<TEnum>(XModel.CreateRElement(tag, revision, content));
        }


        public static XModelDocument<TEnum> CreateRDocument<TEnum>(this ComponentModel.RTag<TEnum> rtag, params object[] content)
            where TEnum : struct
        {
            return new XModelDocument<TEnum>(XModel.CreateRElement(rtag, content));
        }


        /// <summary>
        /// The uri is read by XDocument.Load, which throws if the resource is missing or is not
        /// well-formed XML.
        /// </summary>
        public static XModelDocument<TEnum> Load<TEnum>(string uri)
            where TEnum : struct
        {
            return new XModelDocument<TEnum>(XDocument.Load(uri));
        }


        public static XModelDocument<TEnum> Load<TEnum>(TextReader textReader)
            where TEnum : struct
        {
            return new XModelDocument<TEnum>(XDocument.Load(textReader));
        }


        /// <summary>
        /// Builds an XModelDocument but returns it as the XModel base type.
        /// </summary>
        public static XModel<TEnum> Parse<TEnum>(string text)
            where TEnum : struct
        {
            return new XModelDocument<TEnum>(XDocument.Parse(text));
        }
        #endregion


        #region Internal

        /// <summary>
        /// An IXModel gives its Content; any other object, including null, is returned unchanged.
        /// </summary>
        internal static object Unwrap(object content)
        {
            var xmodel = content as IXModel;
            if (xmodel != null)
            {
                return xmodel.Content;
            }
            return content;
        }


        /// <summary>
        /// A new array is allocated only when the first wrapper is found, so input with no IXModel
        /// items returns the same array instance and callers must not treat the result as a copy.
        /// </summary>
        internal static object[] Unwrap(object[] content)
        {
            object[] unwrapped = null;
            for (int i = 0; i < content.Length; i++)
            {
                var xmodel = content[i] as IXModel;
                if (xmodel != null)
                {
                    if (unwrapped == null)
                    {
                        unwrapped = new object[content.Length];
                    }
                    unwrapped[i] = xmodel.Content;
                }
            }
            if (unwrapped == null)
            {
                return content;
            }
            // Second pass: for [a, wrapped(b), c] the first pass fills only slot 1 with b, and
            // this loop copies a and c to give [a, b, c].
            for (int i = 0; i < content.Length; i++)
            {
                if (unwrapped[i] == null)
                {
                    unwrapped[i] = content[i];
                }
            }
            return unwrapped;
        }
        #endregion
    }
}
