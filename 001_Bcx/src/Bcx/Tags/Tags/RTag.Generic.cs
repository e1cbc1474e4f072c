/*
 * Pairs an enum value with the revision range it is valid in. A null Revision marks a tag whose
 * revision is not yet resolved, and RTagSpace fills it in through EnsureRevision before using the
 * tag as a cache key. Equality, hashing and text all use both the value and the revision.
 */
using System;

namespace Quanotra.ComponentModel
{
    public struct RTag<TEnum> : System.IEquatable<RTag<TEnum>>
        where TEnum : struct
    {
        /// <summary>
        /// Throws when the revision is null, so only resolved tags convert silently to their value.
        /// </summary>
        public static implicit operator TEnum(RTag<TEnum> source)
        {
            if (source.IsNull)
            {
                throw new InvalidOperationException();
            }

            return source.Value;
        }

        /// <summary>
        /// Maps an unresolved tag to null instead of throwing.
        /// </summary>
        public static implicit operator TEnum?(RTag<TEnum> source)
        {
            if (!source.IsNull)
            {
                return source.Value;
            }

            return null;
        }

        public RTag(int revision, TEnum value)
            : this(Range.Create(revision), value)
        {
        }

        public RTag(IRange revision, TEnum value)
        {
            this.Revision = revision;
            this.Value = value;
        }

        public bool IsNull
        {
            get
            {
                return this.Revision == null;
            }
        }

        /// <summary>
        /// Both Match overloads call into Revision, so they need a resolved tag.
        /// </summary>
        public bool Match(int revision)
        {
            return this.Revision.Contains(revision);
        }

        public bool Match(IRange revision)
        {
            return !Range.IsEmpty(this.Revision.Intersect(revision));
        }

        public RTag<TEnum> EnsureRevision(RTagSpace<TEnum> space)
        {
            // Returns this tag unchanged when its revision is set. Otherwise it asks the space for
            // the last revision range recorded for the value.
            return this.Revision == null ? new RTag<TEnum>(space.LastRevision(this.Value), this.Value) : this;
        }

        public override string ToString()
        {
            return string.Format("{0} : {1}", Range.ToStringSafe(this.Revision), this.Value);
        }

        public override int GetHashCode()
        {
            // The Safe helper is used because Revision may be null. Tags equal under Equals hash
            // alike, since both compare Value and Revision.
            return this.Value.GetHashCode() ^ Range.GetHashCodeSafe(this.Revision);
        }

        public override bool Equals(object obj)
        {
            return obj is RTag<TEnum> && this.Equals((RTag<TEnum>)obj);
        }

        public bool Equals(RTag<TEnum> other)
        {
            return this.Value.Equals(other.Value) && object.Equals(this.Revision, other.Revision);
        }

        public readonly IRange Revision;
        public readonly TEnum Value;
    }
}
