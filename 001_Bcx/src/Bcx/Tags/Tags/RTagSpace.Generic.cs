/*
 * Maps the values of TEnum to revisioned tag names and back, built from RTagAttribute data read by
 * reflection. The constructor builds the tables in a fixed order. First come the namespace names
 * from the attributes for TEnum, then per-value local names reduced against the namespace
 * exclusive range, then those names bound to namespaces over overlapping revisions, and finally
 * the reverse table from tag name to tags. Each public query first fills in a missing revision
 * with the last known one. It then memoizes the filtered result in a per-query dictionary guarded
 * by its own lock.
 */
using Quanotra.Reflection;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Quanotra.ComponentModel
{
    public class RTagSpace<TEnum> : ITagSpace
        where TEnum : struct
    {
        public RTagSpace()
        {
            // Order matters: local names need the namespace exclusive range, and the tags table is
            // derived from the finished names table.
            this.namespaceNames = Helpers.CreateNamespaceNames();
            var localNamesLookupTable = Helpers.CreateLocalNamesLookupTable(this.namespaceNames.ExclusiveRange);
            this.namesLookupTable = Helpers.CreateNamesLookupTable(localNamesLookupTable, this.namespaceNames);
            this.tagsLookupTable = Helpers.CreateTagsLookupTable(this.namesLookupTable);
        }

        public RString Namespace(string namespaceName)
        {
            // Results are memoized per string under a lock because Dictionary does not support
            // concurrent writes.
            lock (this.namespaceCache)
            {
                return this.namespaceCache.GetOrAdd(namespaceName, n => this.GetNamespaceOrDefault(n));
            }
        }

        public RString[] NamespaceNames()
        {
            return this.NamespaceNames((IRange)null);
        }

        public RString[] NamespaceNames(int revision)
        {
            return this.NamespaceNames(Range.Create(revision));
        }

        public RString[] NamespaceNames(IRange revision)
        {
            lock (this.namespacesCache)
            {
                // A null revision means the last revision of the whole space, so the cache key is
                // never null.
                return this.namespacesCache.GetOrAdd(revision ?? this.LastRevision(), r => this.GetNamespacesOrEmpty(r));
            }
        }

        public RTagName[] Names(TEnum value)
        {
            return this.Names(value, (IRange)null);
        }

        public RTagName[] Names(TEnum value, int revision)
        {
            return this.Names(RTag.Create(value, revision));
        }

        public RTagName[] Names(TEnum value, IRange revision)
        {
            return this.Names(RTag.Create(value, revision));
        }

        public RTagName[] Names(RTag<TEnum> value)
        {
            lock (this.namesCache)
            {
                // EnsureRevision resolves a null revision before lookup, so the cache key always
                // carries a revision and GetNamesOrEmpty can cast it to TEnum.
                return this.namesCache.GetOrAdd(value.EnsureRevision(this), tag => this.GetNamesOrEmpty(tag));
            }
        }

        public RTag<TEnum>[] Tags(TagName value)
        {
            return this.Tags(new RTagName((IRange)null, value));
        }

        public RTag<TEnum>[] Tags(TagName value, int revision)
        {
            return this.Tags(new RTagName(revision, value));
        }

        public RTag<TEnum>[] Tags(TagName value, IRange revision)
        {
            return this.Tags(new RTagName(revision, value));
        }

        public RTag<TEnum>[] Tags(RTagName value)
        {
            lock (this.tagsCache)
            {
                // Same pattern as Names: the name's revision is resolved against this space before
                // it becomes the cache key.
                return this.tagsCache.GetOrAdd(value.EnsureRevision<TEnum>(this), name => this.GetTagsOrEmpty(name));
            }
        }
      
        public IRange LastRevision()
        {
            return this.namespaceNames.LastRevisionRange;
        }

        public IRange LastRevision(TEnum value)
        {
            // For a value absent from the table, the empty RTagNames fallback gives
            // Range.Infinity.
            return this.namesLookupTable.GetValueOrDefault(value, k => new RTagNames()).LastRevisionRange;
        }

        public IRange LastRevision(TagName value)
        {
            // For an unknown tag name, the empty RTags fallback likewise gives Range.Infinity.
            return this.tagsLookupTable.GetValueOrDefault(value, k => new RTags()).LastRevisionRange;
        }

        private RTagName[] GetNamesOrEmpty(RTag<TEnum> tag)
        {
            // The cast uses RTag's implicit operator, which throws on a null revision;
            // EnsureRevision in Names keeps the revision set. Only names whose revision overlaps
            // the requested range are kept.
            var localNames = this.namesLookupTable.GetValueOrDefault((TEnum)tag, k => new RTagNames());
            return localNames.Names.Where(s => s.Match(tag.Revision)).ToArray();
        }

        private RTag<TEnum>[] GetTagsOrEmpty(RTagName name)
        {
            // This lookup uses the case-insensitive comparer the tags table was built with.
            var localTags = this.tagsLookupTable.GetValueOrDefault((TagName)name, k => new RTags());
            return localTags.Tags.Where(s => s.Match(name.Revision)).ToArray();
        }

        private RString[] GetNamespacesOrEmpty(IRange revision)
        {
            // Keeps namespace names whose revision overlaps the requested range.
            return this.namespaceNames.Names.Where(s => s.Match(revision)).ToArray();
        }

        /// <summary>
        /// SingleOrDefault yields the default when no namespace matches, and throws
        /// InvalidOperationException when more than one has the same value.
        /// </summary>
        private RString GetNamespaceOrDefault(string namespaceName)
        {
            // The nominal case is most likely for a single namespace
            return this.namespaceNames.Names.Where(s => s.Value == namespaceName).SingleOrDefault();
        }


        private static class Helpers
        {
            public static RStrings CreateNamespaceNames()
            {
                IRange exclusiveRange;
                // Gathers every RString from the RTagAttribute instances for TEnum. Reduce returns
                // the names to keep and, through its out parameter, the exclusive range later
                // applied to each value's local names.
                var revisionRanges = Attributes.Get<RTagAttribute, TEnum>()
                    .SelectMany(attribute => attribute.EnumerateRStrings()).ToArray();

                return new RStrings(revisionRanges.Reduce(out exclusiveRange), exclusiveRange);
            }

            public static Dictionary<TEnum, RString[]> CreateLocalNamesLookupTable(IRange namespaceExclusiveRange)
            {
                return Helpers.EnumerateLocalNamesLookupTuples(namespaceExclusiveRange)
                    .ToDictionary(s => s.Item1, s => s.Item2);
            }

            public static Dictionary<TEnum, RTagNames> CreateNamesLookupTable(Dictionary<TEnum, RString[]> localNamesLookupTable, RStrings namespaceNames)
            {
                return Helpers.EnumerateNamesLookupTuples(localNamesLookupTable, namespaceNames)
                    .ToDictionary(s => s.Item1, s => s.Item2);
            }

            public static Dictionary<TagName, RTags> CreateTagsLookupTable(Dictionary<TEnum, RTagNames> namesLookupTable)
            {
                var localTagsLookupTable = new Dictionary<TagName, List<RTag<TEnum>>>();

                foreach (var kv in namesLookupTable)
                {
                    foreach (var name in kv.Value.Names)
                    {
                        // Inverts the names table: each bound name adds one tag carrying the
                        // name's revision and the enum value. A name shared by several values, or
                        // bound over several revisions, therefore yields several tags.
                        localTagsLookupTable.GetOrAdd((TagName)name, s => new List<RTag<TEnum>>()).Add(new RTag<TEnum>(name.Revision, kv.Key));
                    }
                }

                // Lookups by TagName in the finished table ignore case.
                return localTagsLookupTable.ToDictionary(kv => kv.Key, kv => new RTags(kv.Value.ToArray()), TagNameEqualityComparer.IgnoreCase);
            }

            private static IEnumerable<Tuple<TEnum, RString[]>> EnumerateLocalNamesLookupTuples(IRange namespaceExclusiveRange)
            {
                var values = EnumEx.GetValues<TEnum>();
                foreach (var value in values)
                {
                    yield return Tuple.Create(value, Helpers.EnumerateLocalNames(value, namespaceExclusiveRange).ToArray());
                }
            }

            private static IEnumerable<RString> EnumerateLocalNames(TEnum value, IRange namespaceExclusiveRange)
            {
                var attributes = Attributes.GetEnumAttributes<RTagAttribute, TEnum>(value);
                if (attributes.Any())
                {
                    // Values carrying RTagAttribute get their attribute names reduced against the
                    // namespace exclusive range.
                    return attributes.SelectMany(attribute => attribute.EnumerateRStrings()).ToArray().Reduce(namespaceExclusiveRange);
                }

                // Values without any RTagAttribute get a single default name from
                // RString.DefaultFor.
                return EnumerableEx.Return(RString.DefaultFor(value));
            }

            private static IEnumerable<Tuple<TEnum, RTagNames>> EnumerateNamesLookupTuples(Dictionary<TEnum, RString[]> localNamesLookupTable, RStrings namespaceNames)
            {
                var values = EnumEx.GetValues<TEnum>();
                foreach (var value in values)
                {
                    // Both tables are built from EnumEx.GetValues, so every value enumerated here
                    // has a local-names entry.
                    var names = Helpers.BindLocalAndNamespaceNames(localNamesLookupTable[value], namespaceNames).ToArray();
                    yield return Tuple.Create(value, new RTagNames(names));
                }
            }

            private static IEnumerable<RTagName> BindLocalAndNamespaceNames(RString[] localNames, RStrings namespaceNames)
            {
                foreach (var localName in localNames)
                {
                    var count = 0;
                    var usedRevision = Range.Empty;

                    foreach (var ns in namespaceNames.Names)
                    {
                        // Each namespace whose revision overlaps the local name yields one bound
                        // name covering only the overlap. The overlap is also added to
                        // usedRevision.
                        var intersection = localName.Revision.Intersect(ns.Revision);
                        if (!Range.IsEmpty(intersection))
                        {
                            count++;
                            yield return new RTagName(intersection, localName, ns);
                            usedRevision = usedRevision.Add(intersection);
                        }
                    }

                    // A name without namespace is added when no namespace overlapped, or when the
                    // local range is infinite; it covers the part of the local range no namespace
                    // took. Example: local 1–5 with one namespace at 3–5 yields only the bound
                    // name for 3–5, since the count is one and the range is finite. An infinite
                    // local range would add a namespace-less name for the rest.
                    if (count == 0 || Range.IsInfinite(localName.Revision))
                    {
                        yield return new RTagName(localName.Revision.Subtract(usedRevision), localName, string.Empty);
                    }
                }
            }
        }

        private class RStrings
        {
            public RStrings()
                : this(new RString[0], Range.Empty)
            {
            }

            public RStrings(RString[] names, IRange exclusiveRange)
            {
                this.Names = names;
                this.ExclusiveRange = exclusiveRange;
                // With no names the last revision is Range.Infinity; otherwise it is the largest
                // revision range by IRange ordering.
                this.LastRevisionRange = names.Length == 0 ? Range.Infinity : names.Select(n => n.Revision).Max();
            }

            public readonly RString[] Names;
            public readonly IRange LastRevisionRange;
            public readonly IRange ExclusiveRange;
        }

        /// <summary>
        /// Encapsulates bijection between RTag instance and RTagName instance
        /// </summary>
        private class RTagNames
        {
            public RTagNames()
                : this(new RTagName[0])
            {
            }

            public RTagNames(RTagName[] names)
            {
                this.Names = names;
                // Same last-revision rule as RStrings, applied to bound tag names.
                this.LastRevisionRange = names.Length == 0 ? Range.Infinity : names.Select(n => n.Revision).Max();
            }

            public readonly RTagName[] Names;
            public readonly IRange LastRevisionRange;
        }


        private class RTags
        {
            public RTags()
                : this(new RTag<TEnum>[0])
            {
            }

            public RTags(RTag<TEnum>[] tags)
            {
                this.Tags = tags;
                // Same last-revision rule, applied to the tags of one name.
                this.LastRevisionRange = tags.Length == 0 ? Range.Infinity : tags.Select(n => n.Revision).Max();
            }

            public readonly RTag<TEnum>[] Tags;
            public readonly IRange LastRevisionRange;
        }

        /// <summary>
        /// Each cache is locked on itself, so queries of different kinds do not block one another.
        /// </summary>
        private readonly Dictionary<string, RString> namespaceCache = new Dictionary<string, RString>();
        private readonly Dictionary<IRange, RString[]> namespacesCache = new Dictionary<IRange, RString[]>();
        private readonly Dictionary<RTag<TEnum>, RTagName[]> namesCache = new Dictionary<RTag<TEnum>, RTagName[]>();
        private readonly Dictionary<RTagName, RTag<TEnum>[]> tagsCache = new Dictionary<RTagName, RTag<TEnum>[]>();

        /// <summary>
        /// Built once in the constructor; the query methods read these tables without taking a
        /// lock.
        /// </summary>
        private readonly RStrings namespaceNames;
        private readonly Dictionary<TEnum, RTagNames> namesLookupTable;
        private readonly Dictionary<TagName, RTags> tagsLookupTable;
       
    }
}
