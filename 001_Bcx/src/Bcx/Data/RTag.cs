/*
 * Maps enum values to versioned XML tag names and namespaces, and maps tag names back to enum
 * values. TagName is a namespace/local-name pair that converts to and from XName; RString and
 * RTagName pair a string or a TagName with an IRange revision. The static RTag class answers
 * lookups through one RTagSpace per enum type, cached in a concurrent dictionary. Each
 * single-result lookup returns its only candidate, treats zero candidates as an RTagException or a
 * default, and throws on several. RStringExtensions.Reduce resolves wildcard and exclusive
 * revisions in lists of RString.
 */
using Quanotra.ComponentModel;
using System;
using System.Linq;
using System.Xml.Linq;

namespace Quanotra.ComponentModel
{
	/// <summary>
	/// An immutable namespace/local-name pair. The constructors replace a null namespace with an
	/// empty string, so an unqualified name always compares equal to the same name built from an
	/// XName that has no namespace.
	/// </summary>
	public struct TagName : IEquatable<TagName>
	{
		public static TagName Get(string localName, string namespaceName)
		{
			return new TagName(localName, namespaceName);
		}

		public static TagName Get(string localName)
		{
			return new TagName(localName, string.Empty);
		}

		/// <summary>
		/// Converting to and from XName in either direction keeps both parts, so TagName and XName
		/// can be used interchangeably in LINQ to XML calls.
		/// </summary>
		public static implicit operator XName(TagName source)
		{
			return source.ToXName();
		}

		public static implicit operator TagName(XName source)
		{
			return new TagName(source);
		}

		private TagName(XName xName)
			: this(xName.LocalName, xName.NamespaceName)
		{
		}

		private TagName(string localName, string namespaceName)
		{
			this.LocalName = localName;
			this.NamespaceName = namespaceName ?? string.Empty;
		}

		public string ExpandedName
		{
			get
			{
				// The format matches XName's own expanded form. Local name "item" in namespace
				// "urn:a" gives "{urn:a}item", while an empty namespace gives just "item".
				if (string.IsNullOrEmpty(this.NamespaceName))
				{
					return this.LocalName;
				}
				else
				{
					return "{" + this.NamespaceName + "}" + this.LocalName;
				}
			}
		}

		/// <summary>
		/// Local part of the name
		/// </summary>
		public readonly string LocalName;

		/// <summary>
		/// Namespace part of the name
		/// </summary>
		public readonly string NamespaceName;

		public XName ToXName()
		{
			return XName.Get(this.LocalName, this.NamespaceName);
		}

		/// <summary>
		/// Fills in only a missing namespace. TagName "item" with default "urn:a" becomes
		/// "{urn:a}item", and a name that already has a namespace is returned unchanged.
		/// </summary>
		public TagName EnsureNamespaceName(string defaultNamespaceName)
		{
			if (string.IsNullOrEmpty(this.NamespaceName))
			{
				return new TagName(this.LocalName, defaultNamespaceName);
			}
			return this;
		}

		public override string ToString()
		{
			return this.ExpandedName;
		}

		public override int GetHashCode()
		{
			// XOR of the two string hashes. It stays consistent with Equals because both use the
			// same two fields compared ordinally.
			return this.LocalName.GetHashCode() ^ this.NamespaceName.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return obj is TagName && this.Equals((TagName)obj);
		}

		public bool Equals(TagName other)
		{
			// string.Equals is ordinal and case-sensitive here. The comparers in
			// TagNameEqualityComparer use invariant-culture rules instead.
			return this.LocalName.Equals(other.LocalName) && this.NamespaceName.Equals(other.NamespaceName);
		}
	}

	/// <summary>
	/// Comparer specific to <see cref="TagName"/>
	/// </summary>
	public static class TagNameEqualityComparer
	{
		/// <summary>
		/// case sensitive search
		/// </summary>
		public static readonly System.Collections.Generic.IEqualityComparer<TagName> Default = new CaseSensitiveComparer();
		/// <summary>
		/// case insensitive version
		/// </summary>
		public static readonly System.Collections.Generic.IEqualityComparer<TagName> IgnoreCase = new IgnoreCaseComparer();

		private class CaseSensitiveComparer : System.Collections.Generic.IEqualityComparer<TagName>
		{
			public bool Equals(TagName x, TagName y)
			{
				// Namespaces are compared first, then local names. The hash XORs the hashes from
				// the same comparer, so names that this comparer treats as equal also hash
				// equally.
				return StringComparer.InvariantCulture.Equals(x.NamespaceName, y.NamespaceName) && StringComparer.InvariantCulture.Equals(x.LocalName, y.LocalName);
			}

			public int GetHashCode(TagName obj)
			{
				return StringComparer.InvariantCulture.GetHashCode(obj.NamespaceName) ^ StringComparer.InvariantCulture.GetHashCode(obj.LocalName);
			}
		}

		private class IgnoreCaseComparer : System.Collections.Generic.IEqualityComparer<TagName>
		{
			public bool Equals(TagName x, TagName y)
			{
				// Under this comparer, "Item" and "item" in the same namespace count as equal and
				// share a hash.
				return StringComparer.InvariantCultureIgnoreCase.Equals(x.NamespaceName, y.NamespaceName) && StringComparer.InvariantCultureIgnoreCase.Equals(x.LocalName, y.LocalName);
			}

			public int GetHashCode(TagName obj)
			{
				return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.NamespaceName) ^ StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.LocalName);
			}
		}
	}

	/// <summary>
	/// Extensions method available for <see cref="RString"/> and collections of <see cref="RString"/>
	/// </summary>
	public static class RStringExtensions
	{
		/// <summary>
		/// Every Reduce call on an empty source returns this same shared array instance.
		/// </summary>
		private static readonly RString[] EmptyStrings = new RString[0];

		public static RString[] Reduce(this System.Collections.Generic.IEnumerable<RString> source)
		{
			IRange specifiedRange;
			IRange exclusiveRange;
			return source.Reduce(out specifiedRange, out exclusiveRange);
		}

		public static RString[] Reduce(this System.Collections.Generic.IEnumerable<RString> source, out IRange exclusiveRange)
		{
			IRange specifiedRange;
			return source.Reduce(out specifiedRange, out exclusiveRange);
		}

		public static RString[] Reduce(this System.Collections.Generic.IEnumerable<RString> source, out IRange specifiedRange, out IRange exclusiveRange)
		{
			// No global exclusion is applied by this overload, because Range.Empty is passed as
			// the global exclusive range.
			return source.Reduce(Range.Empty, out specifiedRange, out exclusiveRange);
		}

		public static RString[] Reduce(this System.Collections.Generic.IEnumerable<RString> source, IRange globalExclusiveRange)
		{
			IRange specifiedRange;
			IRange exclusiveRange;
			return source.Reduce(globalExclusiveRange, out specifiedRange, out exclusiveRange);
		}

		public static RString[] Reduce(this System.Collections.Generic.IEnumerable<RString> source, IRange globalExclusiveRange, out IRange specifiedRange, out IRange exclusiveRange)
		{
			// The source is enumerated several times (Any, the two range builds and the final
			// query), so a lazy source must yield the same items on each pass.
			if (source.Any())
			{
				// Every explicit (non-wildcard) revision counts toward the specified range,
				// including revisions of exclusive entries.
				var specifiedRange_ = Range.Create(source.Where(x => !Range.IsWildcard(x.Revision)).Select(item => item.Revision));
				// The exclusive range collects the revisions of entries whose Value is
				// RTagAttribute.ExclusiveOperator, plus globalExclusiveRange.
				var exclusiveRange_ = Range.Create(source.Where(x => x.IsExclusive).Select(x => x.Revision).Concat(EnumerableEx.Return(globalExclusiveRange)));
				specifiedRange = specifiedRange_;
				exclusiveRange = exclusiveRange_;

				// Exclusive markers are dropped from the output. The remaining entries are grouped
				// by Value, and each one still yields one RString, so duplicates are not merged.
				return
					source.Where(x => !x.IsExclusive)
						.GroupBy(s => s.Value)
						.SelectMany(g => g.Reduce(specifiedRange_, exclusiveRange_))
						.ToArray();
			}

			specifiedRange = Range.Empty;
			exclusiveRange = Range.Empty;
			return EmptyStrings;
		}

		/// <remarks>
		/// Assumes all RString in grouping have the same Value
		/// </remarks>
		private static System.Collections.Generic.IEnumerable<RString> Reduce(this IGrouping<string, RString> grouping, IRange specifiedRange, IRange exclusiveRange)
		{
			foreach (var item in grouping)
			{
				// A wildcard revision becomes Range.Infinity minus every explicitly specified
				// revision. For entry "a" at R1 and a wildcard entry "b", "b" receives Infinity
				// minus R1, and both then lose the exclusive range.
				var revisionSelector = Range.IsWildcard(item.Revision) ? Range.Infinity.Subtract(specifiedRange) : item.Revision;

				// grouping.Key equals item.Value because the outer Reduce grouped the entries by
				// Value.
				yield return new RString(revisionSelector.Subtract(exclusiveRange), grouping.Key);
			}
		}
	}

	/// <summary>
	/// Exception raised by tag lookups
	/// </summary>
	[Serializable]
	public sealed class RTagException : Exception
	{
		public RTagException()
		{
		}

		public RTagException(string message)
			: base(message)
		{
		}

		public RTagException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// This constructor lets the runtime serializer rebuild the exception from
		/// SerializationInfo, which a [Serializable] exception type needs.
		/// </summary>
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		private RTagException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>
	/// Extension methods operating with RTag
	/// </summary>
	public static class RTag
	{
		/// <summary>
		/// Holds one tag space per enum type, created on first use by Space&lt;TEnum&gt;.
		/// </summary>
		private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, ITagSpace> tagSpaces = new System.Collections.Concurrent.ConcurrentDictionary<Type, ITagSpace>();

		/// <summary>
		/// The tag's revision is the last revision that the enum's tag space records for this
		/// value.
		/// </summary>
		public static RTag<TEnum> Create<TEnum>(TEnum value)
			where TEnum : struct
		{
			return new RTag<TEnum>(Space<TEnum>().LastRevision(value), value);
		}

		/// <summary>
		/// The given revision is used as is, without consulting the tag space.
		/// </summary>
		public static RTag<TEnum> Create<TEnum>(TEnum value, int revision)
			where TEnum : struct
		{
			return new RTag<TEnum>(revision, value);
		}

		public static RTag<TEnum> Create<TEnum>(TEnum value, IRange revision)
			where TEnum : struct
		{
			return new RTag<TEnum>(revision, value);
		}

		#region Namespace helpers

		public static RString Namespace<TEnum>(string namespaceName)
			where TEnum : struct
		{
			return Space<TEnum>().Namespace(namespaceName);
		}

		public static RString Namespace<TEnum>()
			where TEnum : struct
		{
			// The cast selects the IRange overload, because a bare null would also match the
			// string overload. How a null revision is matched is left to RTagSpace.NamespaceNames.
			return Namespace<TEnum>((IRange) null);
		}

		public static RString Namespace<TEnum>(int revision)
			where TEnum : struct
		{
			return Namespace<TEnum>(Range.Create(revision));
		}

		public static RString Namespace<TEnum>(IRange revision)
			where TEnum : struct
		{
			// Exactly one candidate is returned. None gives an RString with the requested revision
			// and an empty value, and several throw RTagException listing them.
			var candidates = Space<TEnum>().NamespaceNames(revision);
			if (candidates.Length == 1)
			{
				return candidates[0];
			}
			if (candidates.Length == 0)
			{
				return new RString(revision, string.Empty);
			}
			throw Helpers.GetAmbiguityException<TEnum>(revision, candidates);
		}

		public static RString NamespaceOrDefault<TEnum>()
			where TEnum : struct
		{
			return NamespaceOrDefault<TEnum>((IRange) null);
		}

		public static RString NamespaceOrDefault<TEnum>(int revision)
			where TEnum : struct
		{
			return NamespaceOrDefault<TEnum>(Range.Create(revision));
		}

		public static RString NamespaceOrDefault<TEnum>(IRange revision)
			where TEnum : struct
		{
			var candidates = Space<TEnum>().NamespaceNames(revision);
			if (candidates.Length == 1)
			{
				return candidates[0];
			}
			if (candidates.Length == 0)
			{
				// With no candidate, the enum's full type name is returned with Range.Infinity.
				// For an enum Demo.Color, that is "Demo.Color".
				return RString.DefaultFor<TEnum>();
			}
			throw Helpers.GetAmbiguityException<TEnum>(revision, candidates);
		}

		#endregion

		#region Revision helpers

		public static bool HasRevision<TEnum>(this TEnum value)
			where TEnum : struct
		{
			// A null IRange is passed on, so the tag carries no revision of its own.
			return Create(value, (IRange) null).HasRevision();
		}

		public static bool HasRevision<TEnum>(this TEnum value, int revision)
			where TEnum : struct
		{
			return Create(value, revision).HasRevision();
		}

		public static bool HasRevision<TEnum>(this TEnum value, IRange revision)
			where TEnum : struct
		{
			return Create(value, revision).HasRevision();
		}

		public static bool HasRevision<TEnum>(this RTag<TEnum> value)
			where TEnum : struct
		{
			// This is true for one or more names. Unlike Name, several matching names are not
			// treated as an error here.
			var candidates = Space<TEnum>().Names(value);
			return candidates.Length != 0;
		}

		#endregion

		#region Name helpers

		public static RTagName Name<TEnum>(this TEnum value)
			where TEnum : struct
		{
			return Create(value, (IRange) null).Name();
		}

		public static RTagName Name<TEnum>(this TEnum value, int revision)
			where TEnum : struct
		{
			return Create(value, revision).Name();
		}

		public static RTagName Name<TEnum>(this TEnum value, IRange revision)
			where TEnum : struct
		{
			return Create(value, revision).Name();
		}

		public static RTagName Name<TEnum>(this RTag<TEnum> value)
			where TEnum : struct
		{
			// Exactly one name is required. None throws "No name found", and several throw an
			// ambiguity exception listing their expanded names.
			var candidates = Space<TEnum>().Names(value);
			if (candidates.Length == 1)
			{
				return candidates[0];
			}
			if (candidates.Length == 0)
			{
				throw Helpers.GetNoNameException(value);
			}
			throw Helpers.GetAmbiguityException<TEnum>(value, candidates);
		}

		public static RTagName NameOrDefault<TEnum>(this TEnum value)
			where TEnum : struct
		{
			return Create(value, (IRange)null).NameOrDefault();
		}

		public static RTagName NameOrDefault<TEnum>(this TEnum value, int revision)
			where TEnum : struct
		{
			return Create(value, revision).NameOrDefault();
		}

		public static RTagName NameOrDefault<TEnum>(this TEnum value, IRange revision)
			where TEnum : struct
		{
			return Create(value, revision).NameOrDefault();
		}

		public static RTagName NameOrDefault<TEnum>(this RTag<TEnum> value)
			where TEnum : struct
		{
			var candidates = Space<TEnum>().Names(value);
			if (candidates.Length == 1)
			{
				return candidates[0];
			}
			if (candidates.Length == 0)
			{
				// With no match, the value Color.Red of enum Demo.Color yields local name "Red",
				// namespace "Demo.Color" and revision Range.Infinity.
				return RTagName.DefaultFor(value.Value);
			}
			throw Helpers.GetAmbiguityException<TEnum>(value, candidates);
		}

		public static RString[] Namespaces<TEnum>()
			where TEnum : struct
		{
			return Space<TEnum>().NamespaceNames();
		}

		public static System.Collections.Generic.IEnumerable<RTagName> Names<TEnum>(this TEnum value)
			where TEnum : struct
		{
			return Create(value, (IRange) null).Names();
		}

		public static System.Collections.Generic.IEnumerable<RTagName> Names<TEnum>(this TEnum value, int revision)
			where TEnum : struct
		{
			return Create(value, revision).Names();
		}

		public static System.Collections.Generic.IEnumerable<RTagName> Names<TEnum>(this TEnum value, IRange revision)
			where TEnum : struct
		{
			return Create(value, revision).Names();
		}

		public static System.Collections.Generic.IEnumerable<RTagName> Names<TEnum>(this RTag<TEnum> value)
			where TEnum : struct
		{
			// This returns the raw candidates from the space, without any ambiguity check.
			return Space<TEnum>().Names(value);
		}

		public static System.Collections.Generic.IEnumerable<RTagName> Names<TEnum>()
			where TEnum : struct
		{
			// The sequence is lazy, and each value goes through Name(). An enum value with zero or
			// several names therefore throws RTagException during iteration, not at the call.
			return EnumEx.GetValues<TEnum>().Select(value => Create(value, (IRange) null).Name());
		}

		public static System.Collections.Generic.IEnumerable<RTagName> Names<TEnum>(int revision)
			where TEnum : struct
		{
			return EnumEx.GetValues<TEnum>().Select(value => Create(value, revision).Name());
		}

		public static System.Collections.Generic.IEnumerable<RTagName> Names<TEnum>(IRange revision)
			where TEnum : struct
		{
			return EnumEx.GetValues<TEnum>().Select(value => Create(value, revision).Name());
		}

		#endregion

		#region Tag helpers

		public static RTag<TEnum> Tag<TEnum>(this TagName value)
			where TEnum : struct
		{
			return Tag<TEnum>(new RTagName((IRange) null, value));
		}

		public static RTag<TEnum> Tag<TEnum>(this TagName value, int revision)
			where TEnum : struct
		{
			return Tag<TEnum>(new RTagName(revision, value));
		}

		public static RTag<TEnum> Tag<TEnum>(this TagName value, IRange revision)
			where TEnum : struct
		{
			return Tag<TEnum>(new RTagName(revision, value));
		}

		public static RTag<TEnum> Tag<TEnum>(this RTagName value)
			where TEnum : struct
		{
			// RTagName converts implicitly to TagName, so the TagName overloads of
			// GetAmbiguityException and GetNoTagException are chosen. Their messages show the
			// expanded name without its revision.
			var candidates = Space<TEnum>().Tags(value);
			if (candidates.Length == 1)
			{
				return candidates[0];
			}
			if (candidates.Length == 0)
			{
				throw Helpers.GetNoTagException<TEnum>(value);
			}
			throw Helpers.GetAmbiguityException<TEnum>(value, candidates);
		}

		public static RTag<TEnum> TagOrDefault<TEnum>(this TagName value)
			where TEnum : struct
		{
			return TagOrDefault<TEnum>(new RTagName((IRange) null, value));
		}

		public static RTag<TEnum> TagOrDefault<TEnum>(this TagName value, int revision)
			where TEnum : struct
		{
			return TagOrDefault<TEnum>(new RTagName(revision, value));
		}

		public static RTag<TEnum> TagOrDefault<TEnum>(this TagName value, IRange revision)
			where TEnum : struct
		{
			return TagOrDefault<TEnum>(new RTagName(revision, value));
		}

		public static RTag<TEnum> TagOrDefault<TEnum>(this RTagName value)
			where TEnum : struct
		{
			var candidates = Space<TEnum>().Tags(value);
			if (candidates.Length == 1)
			{
				return candidates[0];
			}
			if (candidates.Length == 0)
			{
				// When no tag matches, default(RTag<TEnum>) is returned instead of throwing.
				return default(RTag<TEnum>);
			}
			throw Helpers.GetAmbiguityException<TEnum>(value, candidates);
		}

		#endregion

		#region Last revision helpers

		public static IRange LastRevision<TEnum>()
			where TEnum : struct
		{
			return Space<TEnum>().LastRevision();
		}

		public static IRange LastRevision<TEnum>(this TEnum value)
			where TEnum : struct
		{
			return Space<TEnum>().LastRevision(value);
		}

		public static IRange LastRevision<TEnum>(this TagName value)
			where TEnum : struct
		{
			return Space<TEnum>().LastRevision(value);
		}

		#endregion

		private static class Helpers
		{
			public static RTagException GetNoNamespaceException<TEnum>(IRange revision)
				where TEnum : struct
			{
				return new RTagException(string.Format("No namespace for {0} revision {1}", typeof(TEnum).Name, revision));
			}

			public static RTagException GetAmbiguityException<TEnum>(IRange revision, RString[] names)
				where TEnum : struct
			{
				// string.Join uses RString.ToString, so each candidate appears as its revision
				// text followed by the quoted value.
				return new RTagException(string.Format("LocalName ambiguity for {0} revision {1} : could be one of ({2})", typeof(TEnum).Name, revision, string.Join(", ", names)));
			}

			public static RTagException GetAmbiguityException<TEnum>(TEnum value, IRange revision, RString[] localNames)
				where TEnum : struct
			{
				return new RTagException(string.Format("LocalName ambiguity for {0} revision {1} : could be one of ({2})", value, revision, string.Join(", ", localNames)));
			}

			public static RTagException GetAmbiguityException<TEnum>(RTag<TEnum> value, RTagName[] names)
				where TEnum : struct
			{
				return new RTagException(string.Format("LocalName ambiguity for {0} : could be one of ({1})", value, string.Join(", ", names.Select(s => s.ExpandedName))));
			}

			public static RTagException GetAmbiguityException<TEnum>(TagName value, RTag<TEnum>[] tags)
				where TEnum : struct
			{
				return new RTagException(string.Format("LocalName ambiguity for {0} : could be one of ({1})", value, string.Join(", ", tags.Select(s => s.ToString()))));
			}

			public static RTagException GetNoNameException<TEnum>(RTag<TEnum> value)
				where TEnum : struct
			{
				return new RTagException(string.Format("No name found for {0}", value));
			}

			public static RTagException GetNoTagException<TEnum>(TagName value)
				where TEnum : struct
			{
				return new RTagException(string.Format("No tag for {0}", value));
			}
		}

		private static RTagSpace<TEnum> Space<TEnum>()
			where TEnum : struct
		{
			// GetOrAdd may run the factory more than once under contention, but only one instance
			// is stored and returned. This is the only place the private dictionary is filled, so
			// the as-cast finds the RTagSpace<TEnum> created for the same key type.
			return tagSpaces.GetOrAdd(typeof (TEnum), t => new RTagSpace<TEnum>()) as RTagSpace<TEnum>;
		}
	}

	/// <summary>
	/// Versioned containter for strings
	/// </summary>
	public struct RString : IEquatable<RString>
	{
		/// <summary>
		/// The implicit conversion drops the revision and returns only Value.
		/// </summary>
		public static implicit operator string(RString source)
		{
			return source.Value;
		}

		/// <summary>
		/// Returns default string where value is the full type name of <typeparamref name="TEnum"/>
		/// </summary>
		public static RString DefaultFor<TEnum>()
		{
			// A range of Range.Infinity makes the default cover every revision.
			return new RString(Range.Infinity, typeof(TEnum).FullName);
		}

		/// <summary>
		/// Returns default string where value is value.ToString()
		/// </summary>
		public static RString DefaultFor<TEnum>(TEnum value)
		{
			return new RString(Range.Infinity, value.ToString());
		}

		public RString(IRange revision, string value)
		{
			this.Revision = revision;
			this.Value = value;
		}

		public bool IsNull
		{
			get
			{
				// This is true only when both fields are null, as in default(RString).
				return this.Revision == null && this.Value == null;
			}
		}

		/// <summary>
		/// True if <see cref="Value"/> == <see cref="RTagAttribute.ExclusiveOperator"/>, using ordinal comparison
		/// </summary>
		public bool IsExclusive
		{
			get
			{
				// The comparison needs an exact ordinal match with no trimming. RTagAttribute
				// trims values before building RStrings.
				return string.Compare(RTagAttribute.ExclusiveOperator, this.Value, StringComparison.Ordinal) == 0; 
			}
		}

		/// <summary>
		/// The revision range containing the tag name
		/// </summary>
		public readonly IRange Revision;

		/// <summary>
		/// The text represented
		/// </summary>
		public readonly string Value;

		/// <summary>
		/// Checks if given revision is covered by this name instance
		/// </summary>
		public bool Match(int revision)
		{
			// The check is delegated to Revision.Contains, so the revision must be set.
			return this.Revision.Contains(revision);
		}

		/// <summary>
		/// Checks if given revision is covered by this name instance
		/// </summary>
		public bool Match(IRange revision)
		{
			// Two ranges match when their intersection is not empty.
			return !Range.IsEmpty(this.Revision.Intersect(revision));
		}

		public override string ToString()
		{
			// ToStringSafe is used because Revision may be null, for example for RStrings parsed
			// without a revision.
			return string.Format("{0} : \"{1}\"", Range.ToStringSafe(this.Revision), this.Value);
		}

		public override int GetHashCode()
		{
			// A null revision contributes nothing to the hash. Value must be non-null in every
			// case.
			return (this.Revision == null ? this.Value.GetHashCode() : this.Value.GetHashCode() ^ this.Revision.GetHashCode());
		}

		public override bool Equals(object obj)
		{
			return obj is RString && this.Equals((RString)obj);
		}

		public bool Equals(RString other)
		{
			// Values are compared ordinally, and revisions through object.Equals, so two null
			// revisions count as equal.
			return this.Value.Equals(other.Value) && object.Equals(this.Revision, other.Revision);
		}
	}

	/// <summary>
	/// Versioned tag name representation
	/// </summary>
	public struct RTagName : IEquatable<RTagName>
	{
		public static implicit operator XName(RTagName source)
		{
			return source.ToXName();
		}

		public static implicit operator TagName(RTagName source)
		{
			// The implicit conversion drops the revision and keeps only the qualified name.
			return source.Name;
		}

		/// <summary>
		/// Returns default name where the local name is value.ToString() and
		/// the namespace name is the full type name of <typeparamref name="TEnum"/>
		/// </summary>
		public static RTagName DefaultFor<TEnum>(TEnum value)
			where TEnum : struct
		{
			// For example, Color.Red of enum Demo.Color gives "{Demo.Color}Red" with revision
			// Range.Infinity.
			return new RTagName(Range.Infinity, value.ToString(), typeof(TEnum).FullName);
		}

		/// <summary>
		/// An int revision is wrapped by Range.Create. Only the name of the given RTagName is kept,
		/// and its revision is replaced.
		/// </summary>
		public RTagName(int revision, RTagName name)
			: this(Range.Create(revision), name.Name)
		{
		}

		public RTagName(int revision, TagName name)
			: this(Range.Create(revision), name)
		{
		}

		/// <summary>
		/// A null namespace becomes empty through TagName.Get.
		/// </summary>
		public RTagName(int revision, string localName, string namespaceName = null)
			: this(Range.Create(revision), TagName.Get(localName, namespaceName))
		{
		}

		public RTagName(IRange revision, RTagName name)
			: this(revision, name.Name)
		{
		}

		public RTagName(IRange revision, string localName, string namespaceName = null)
			: this(revision, TagName.Get(localName, namespaceName))
		{
		}

		public RTagName(IRange revision, TagName name)
		{
			this.Revision = revision;
			this.Name = name;
		}

		/// <summary>
		/// The revision range containing the tag name
		/// </summary>
		public readonly IRange Revision;
		/// <summary>
		/// The qualified xml tag
		/// </summary>
		public readonly TagName Name;

		public string LocalName
		{
			get
			{
				return this.Name.LocalName;
			}
		}

		public string NamespaceName
		{
			get
			{
				return this.Name.NamespaceName;
			}
		}

		public string ExpandedName
		{
			get
			{
				return this.Name.ExpandedName;
			}
		}

		/// <summary>
		/// Checks if given revision is covered by this name instance
		/// </summary>
		public bool Match(int revision)
		{
			return this.Revision.Contains(revision);
		}

		/// <summary>
		/// Checks if given revision is covered by this name instance
		/// </summary>
		public bool Match(IRange revision)
		{
			return !Range.IsEmpty(this.Revision.Intersect(revision));
		}

		public RTagName EnsureRevision<TEnum>(RTagSpace<TEnum> space)
			where TEnum : struct
		{
			// A missing revision is filled with the last revision the tag space knows for this
			// name. An existing revision is kept.
			if (this.Revision == null)
			{
				return new RTagName(space.LastRevision(this.Name), this.Name);
			}
			return this;
		}

		public XName ToXName()
		{
			return this.Name.ToXName();
		}

		public override string ToString()
		{
			return string.Format("{0} : \"{1}\"", Range.ToStringSafe(this.Revision), this.Name);
		}

		public override int GetHashCode()
		{
			// GetHashCodeSafe covers a null Revision, which Equals also accepts through
			// object.Equals.
			return this.Name.GetHashCode() ^ Range.GetHashCodeSafe(this.Revision);
		}

		public override bool Equals(object obj)
		{
			return obj is RTagName && this.Equals((RTagName)obj);
		}

		public bool Equals(RTagName other)
		{
			return this.Name.Equals(other.Name) && object.Equals(this.Revision, other.Revision);
		}
	}
}
