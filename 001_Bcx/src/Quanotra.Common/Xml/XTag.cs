/*
 * Adds extension methods that map enum values to XML names and back through the RTag helpers. They
 * also find child elements by those names and report the last revision known for a name. An int
 * revision is wrapped by Range.Create and then takes the same path as an IRange. The OrDefault
 * forms go through RTag.NameOrDefault and RTag.TagOrDefault instead of Name and Tag. Most
 * overloads just delegate, so a change to a mapping belongs in RTag.
 */
using Quanotra.ComponentModel;
using Quanotra.Reflection;

using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;


namespace Quanotra
{
    public static class XTag
    {
        #region XNamespace

        /// <summary>
        /// XNamespace.Get returns the same atomized instance for equal strings, so namespaces from
        /// repeated calls compare by reference.
        /// </summary>
        public static XNamespace XNamespace<TEnum>()
            where TEnum : struct
        {
            return System.Xml.Linq.XNamespace.Get(RTag.Namespace<TEnum>());
        }


        /// <summary>
        /// The namespace depends on the revision passed, so one enum can map to different
        /// namespaces across revisions.
        /// </summary>
        public static XNamespace XNamespace<TEnum>(int revision)
            where TEnum : struct
        {
            return System.Xml.Linq.XNamespace.Get(RTag.Namespace<TEnum>(revision));
        }


        public static XNamespace XNamespace<TEnum>(IRange revision)
            where TEnum : struct
        {
            return System.Xml.Linq.XNamespace.Get(RTag.Namespace<TEnum>(revision));
        }

        #endregion


        #region XName

        /// <summary>
        /// revision: null can only bind to the IRange overload, since int cannot be null, so
        /// RTag.Name receives a null IRange.
        /// </summary>
        public static XName XName<TEnum>(this TEnum value)
            where TEnum : struct
        {
            return XName(value, revision: null);
        }


        /// <summary>
        /// Wrapping the int here means, for example, revision 3 reaches RTag.Name as
        /// Range.Create(3).
        /// </summary>
        public static XName XName<TEnum>(this TEnum value, int revision)
            where TEnum : struct
        {
            return XName(value, Range.Create(revision));
        }


        public static XName XName<TEnum>(this TEnum value, IRange revision)
            where TEnum : struct
        {
            return RTag.Name(value, revision);
        }


        public static XName XName<TEnum>(this RTag<TEnum> value)
            where TEnum : struct
        {
            return RTag.Name(value);
        }
        #endregion


        #region XNameOrDefault

        /// <summary>
        /// Same revision routing as XName, ending in RTag.NameOrDefault instead of RTag.Name.
        /// </summary>
        public static XName XNameOrDefault<TEnum>(this TEnum value)
            where TEnum : struct
        {
            return XNameOrDefault(value, revision: null);
        }


        public static XName XNameOrDefault<TEnum>(this TEnum value, int revision)
            where TEnum : struct
        {
            return XNameOrDefault(value, Range.Create(revision));
        }


        public static XName XNameOrDefault<TEnum>(this TEnum value, IRange revision)
            where TEnum : struct
        {
            return RTag.NameOrDefault(value, revision);
        }


        public static XName XNameOrDefault<TEnum>(this RTag<TEnum> value)
            where TEnum : struct
        {
            return RTag.NameOrDefault(value);
        }
        #endregion


        #region XName(s)

        /// <summary>
        /// The sequence is lazy, so each enumeration calls EnumEx.GetValues again and names values
        /// in the order it gives.
        /// </summary>
        public static IEnumerable<XName> XNames<TEnum>()
            where TEnum : struct
        {
            return EnumEx.GetValues<TEnum>().Select(value => RTag.Name(value).ToXName());
        }


        /// <summary>
        /// Every value is named with the same revision.
        /// </summary>
        public static IEnumerable<XName> XNames<TEnum>(int revision)
            where TEnum : struct
        {
            return EnumEx.GetValues<TEnum>().Select(value => RTag.Name(value, revision).ToXName());
        }


        public static IEnumerable<XName> XNames<TEnum>(IRange revision)
            where TEnum : struct
        {
            return EnumEx.GetValues<TEnum>().Select(value => RTag.Name(value, revision).ToXName());
        }
        #endregion


        #region RTag<TEnum> extractors

        /// <summary>
        /// Reverse of XName: turns an element or attribute name back into an RTag of the enum.
        /// </summary>
        public static RTag<TEnum> Tag<TEnum>(this XName value)
            where TEnum : struct
        {
            return RTag.Tag<TEnum>(value);
        }

        public static RTag<TEnum> Tag<TEnum>(this XName value, int revision)
            where TEnum : struct
        {
            return RTag.Tag<TEnum>(value, revision);
        }

        public static RTag<TEnum> Tag<TEnum>(this XName value, IRange revision)
            where TEnum : struct
        {
            return RTag.Tag<TEnum>(value, revision);
        }

        /// <summary>
        /// Uses RTag.TagOrDefault instead of RTag.Tag for the reverse mapping.
        /// </summary>
        public static RTag<TEnum> TagOrDefault<TEnum>(this XName value)
            where TEnum : struct
        {
            return RTag.TagOrDefault<TEnum>(value);
        }

        public static RTag<TEnum> TagOrDefault<TEnum>(this XName value, int revision)
            where TEnum : struct
        {
            return RTag.TagOrDefault<TEnum>(value, revision);
        }

        public static RTag<TEnum> TagOrDefault<TEnum>(this XName value, IRange revision)
            where TEnum : struct
        {
            return RTag.TagOrDefault<TEnum>(value, revision);
        }
        #endregion


        #region Extensions - GetElement/s

        #region GetElement

        /// <summary>
        /// XContainer.Element returns the first direct child with the name, or null when none
        /// matches.
        /// </summary>
        public static XElement Element<TEnum>(this XElement source, TEnum value)
            where TEnum : struct
        {
            return source.Element(value.XName());
        }


        public static XElement Element<TEnum>(this XElement source, TEnum value, int revision)
            where TEnum : struct
        {
            return source.Element(value.XName(revision));
        }


        public static XElement Element<TEnum>(this XElement source, TEnum value, IRange revision)
            where TEnum : struct
        {
            return source.Element(value.XName(revision));
        }


        /// <summary>
        /// An RTag already carries its revision, so no revision argument is needed.
        /// </summary>
        public static XElement Element<TEnum>(this XElement source, RTag<TEnum> value)
            where TEnum : struct
        {
            return source.Element(value.XName());
        }
        #endregion


        #region GetElements

        /// <summary>
        /// Returns a lazy sequence of direct children only; descendants deeper down are not
        /// searched.
        /// </summary>
        public static IEnumerable<XElement> Elements<TEnum>(this XElement source, TEnum value)
            where TEnum : struct
        {
            return source.Elements(value.XName());
        }


        public static IEnumerable<XElement> Elements<TEnum>(this XElement source, TEnum value, int revision)
            where TEnum : struct
        {
            return source.Elements(value.XName(revision));
        }


        public static IEnumerable<XElement> Elements<TEnum>(this XElement source, TEnum value, IRange revision)
            where TEnum : struct
        {
            return source.Elements(value.XName(revision));
        }


        public static IEnumerable<XElement> Elements<TEnum>(this XElement source, RTag<TEnum> value)
            where TEnum : struct
        {
            return source.Elements(value.XName());
        }
        #endregion


        #region GetElementOrDefault

        /// <summary>
        /// The name is built with XNameOrDefault; when no child has that name the result is still
        /// null.
        /// </summary>
        public static XElement ElementOrDefault<TEnum>(this XElement source, TEnum value)
            where TEnum : struct
        {
            return source.Element(value.XNameOrDefault());
        }


        public static XElement ElementOrDefault<TEnum>(this XElement source, TEnum value, int revision)
            where TEnum : struct
        {
            return source.Element(value.XNameOrDefault(revision));
        }


        public static XElement ElementOrDefault<TEnum>(this XElement source, TEnum value, IRange revision)
            where TEnum : struct
        {
            return source.Element(value.XNameOrDefault(revision));
        }


        public static XElement ElementOrDefault<TEnum>(this XElement source, RTag<TEnum> value)
            where TEnum : struct
        {
            return source.Element(value.XNameOrDefault());
        }
        #endregion
        #endregion


        #region Extensions - Revisions

        /// <summary>
        /// Asks RTag for the last revision recorded for the enum type, with no name involved.
        /// </summary>
        public static IRange LastRevision<TEnum>()
            where TEnum : struct
        {
            return RTag.LastRevision<TEnum>();
        }


        public static IRange LastRevision<TEnum>(this XName name)
            where TEnum : struct
        {
            return RTag.LastRevision<TEnum>(name);
        }


        /// <summary>
        /// Uses only the attribute's name; its value is not read.
        /// </summary>
        public static IRange LastRevision<TEnum>(this XAttribute attribute)
            where TEnum : struct
        {
            return RTag.LastRevision<TEnum>(attribute.Name);
        }


        /// <summary>
        /// Uses only the element's own name, not the names of its children.
        /// </summary>
        public static IRange LastRevision<TEnum>(this XElement element)
            where TEnum : struct
        {
            return RTag.LastRevision<TEnum>(element.Name);
        }
        #endregion
    }
}
