/*
 * Provides indentation state for text output through IIndent, a saturating integer type called
 * Inty, and saturating increment and decrement for int. Indentation starts from one of two roots:
 * None stays on a single line with ", " separators, and Zero starts multi-line output. Each
 * Increment from Zero chains a new Indent whose margin is the previous margin plus two spaces, and
 * Decrement walks back along that chain. Inty treats int.MinValue and int.MaxValue as negative and
 * positive infinity, and its usable range lies strictly between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quanotra
{
	public class
	Indent : IIndent
	{
		/// <summary>
		/// The single-line layout. Increment and Decrement both return the same instance, so
		/// nesting never changes its output.
		/// </summary>
		private class
		NoIndent : IIndent
		{
			public string
			Separator
			{
				get
				{
					return ", ";
				}
			}

			public string
			Margin
			{
				get
				{
					return string.Empty;
				}
			}

			public IIndent
			Increment()
			{
				return this;
			}

			public IIndent
			Decrement()
			{
				return this;
			}

			public string
			Join(IEnumerable<string> values)
			{
				return string.Join(this.Separator, values);
			}

			public override string
			ToString()
			{
				return this.Margin;
			}
		}
		
		private class
		ZeroIndent : IIndent
		{
			public string
			Separator
			{
				get
				{
					return "\n";
				}
			}

			public string
			Margin
			{
				get
				{
					return string.Empty;
				}
			}

			public IIndent
			Increment()
			{
				return new Indent(this);
			}

			public IIndent
			Decrement()
			{
				// Zero is the bottom of the chain, so stepping below it throws instead of
				// returning a negative indent.
				throw new System.InvalidOperationException();
			}

			public string
			Join(IEnumerable<string> values)
			{
				return string.Join(this.Separator, values);
			}

			public override string
			ToString()
			{
				return this.Margin;
			}
		}

		private static readonly IIndent zero = new ZeroIndent();

		private static readonly IIndent none = new NoIndent();
			
		public static IIndent
		Zero
		{
			get
			{
				return zero;
			}
		}

		public static IIndent
		None
		{
			get
			{
				return none;
			}
		}

		/// <summary>
		/// Works only on a variable typed as Indent. A value held as IIndent needs ToString or
		/// Margin instead.
		/// </summary>
		public static implicit operator string(Indent source)
		{
			return source.Margin;
		}

		private Indent(IIndent previous)
		{
			this.previous		= previous;
		}

		public string
		Separator
		{
			get
			{
				return "\n";
			}
		}

		public string
		Margin
		{
			get
			{
				// The margin is rebuilt recursively on every read. For example,
				// Zero.Increment().Increment().Margin gives the empty string plus two spaces plus
				// two spaces, which is four spaces.
				return this.previous.Margin + "  ";
			}
		}
		
		public IIndent
		Increment()
		{
			return new Indent(this);
		}

		public IIndent
		Decrement()
		{
			// Returns the level this one was created from, so Zero.Increment().Decrement() gives
			// back Zero itself.
			return this.previous;
		}

		public string
		Join(IEnumerable<string> values)
		{
			return string.Join(this.Separator, values);
		}

		public override string
		ToString()
		{
			return this.Margin;
		}

		private readonly IIndent
		previous;
	}
	
	[System.Serializable]
	public struct Inty : System.IComparable, System.IFormattable, System.IConvertible, System.IComparable<int>, System.IEquatable<int>
	{
		/// <summary>
		/// The two extreme int values are used as infinity markers. MinValue and MaxValue are one
		/// step inside them, so ordinary values never take those markers.
		/// </summary>
		public static readonly Inty NegativeInfinity = new Inty(System.Int32.MinValue);
		
		public static readonly Inty PositiveInfinity = new Inty(System.Int32.MaxValue);

		public static readonly Inty MinValue		 = new Inty(System.Int32.MinValue + 1);
		
		public static readonly Inty MaxValue		 = new Inty(System.Int32.MaxValue - 1);
		
		private static System.Collections.Generic.IEnumerable<int>
		ReservedValues
		{
			get
			{
				yield return (int) NegativeInfinity;
				yield return (int) PositiveInfinity;
			}
		}

		private readonly int value;
		
		public static implicit operator Inty(int source)
		{
			return new Inty(source);
		}
		
		public static implicit operator int(Inty source)
		{
			return source.value;
		}
		
		public Inty(int value)
		{
			this.value			= value;
		}
		
		public bool
		IsNegativeInfinity
		{
			get
			{
				// Both sides are compared as plain ints through the implicit conversion, so any
				// Inty built from int.MinValue counts as negative infinity.
				return this.value == NegativeInfinity;
			}
		}
		
		public bool
		IsPositiveInfinity
		{
			get
			{
				return this.value == PositiveInfinity;
			}
		}
		
		public bool
		IsInfinity
		{
			get
			{
				return this.IsNegativeInfinity || this.IsPositiveInfinity;
			}
		}

		public int
		CompareTo(object obj)
		{
			if (obj is Inty)
			{
				return this.value.CompareTo((int) (Inty) obj);
			}

			// Anything other than an Inty goes to int.CompareTo(object), which throws
			// ArgumentException for types that are not int and returns 1 for null.
			return this.value.CompareTo(obj);
		}
		
		public int
		CompareTo(int other)
		{
			return this.value.CompareTo(other);
		}

		public override int
		GetHashCode()
		{
			return this.value.GetHashCode();
		}
		
		/// <summary>
		/// Inty and boxed int values are compared by their raw value, so an Inty equals the int it
		/// wraps. Any other type falls back to ValueType.Equals.
		/// </summary>
		public override bool
		Equals(object obj)
		{
			if (obj is Inty)
			{
				return this.Equals((int) (Inty) obj);
			}
			else if (obj is int)
			{
				return this.Equals((int) obj);
			}
			else
			{
				return base.Equals(obj);
			}
		}

		public bool
		Equals(int other)
		{
			return this.value.Equals(other);
		}

		public override string
		ToString()
		{
			// The infinity markers are printed as "-oo" and "oo" instead of their numeric values.
			// The formatted overload below does the same.
			if (this.IsNegativeInfinity)
			{
				return "-oo";
			}
			else if (this.IsPositiveInfinity)
			{
				return "oo";
			}
			else
			{
				return this.value.ToString();
			}
		}
		
		public string
		ToString(string format, System.IFormatProvider formatProvider)
		{
			if (this.IsNegativeInfinity)
			{
				return "-oo";
			}
			else if (this.IsPositiveInfinity)
			{
				return "oo";
			}
			else
			{
				return this.value.ToString(format, formatProvider);
			}
		}

		#region IConvertible Members

		System.TypeCode
		System.IConvertible.GetTypeCode()
		{
			// Every IConvertible member throws NotSupportedException, so calls such as
			// Convert.ToInt32 on an Inty fail. Use the implicit int conversion instead.
			throw new System.NotSupportedException();
		}

		bool
		System.IConvertible.ToBoolean(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		byte
		System.IConvertible.ToByte(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		char
		System.IConvertible.ToChar(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		System.DateTime
		System.IConvertible.ToDateTime(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		decimal
		System.IConvertible.ToDecimal(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		double
		System.IConvertible.ToDouble(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		short
		System.IConvertible.ToInt16(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		int
		System.IConvertible.ToInt32(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		long
		System.IConvertible.ToInt64(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		sbyte
		System.IConvertible.ToSByte(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		float
		System.IConvertible.ToSingle(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		string
		System.IConvertible.ToString(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		object
		System.IConvertible.ToType(System.Type conversionType, System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		ushort
		System.IConvertible.ToUInt16(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		uint
		System.IConvertible.ToUInt32(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		ulong
		System.IConvertible.ToUInt64(System.IFormatProvider provider)
		{
			throw new System.NotSupportedException();
		}

		#endregion
	}
	
	public static class
	IntExtensions
	{
		public static int TryIncrement(this int value)
		{
			// Saturates instead of wrapping: TryIncrement(5) gives 6, while
			// TryIncrement(int.MaxValue) stays at int.MaxValue.
			return value >= int.MaxValue ? value : value + 1;
		}
		public static int TryDecrement(this int value)
		{
			// The mirror case: int.MinValue stays at int.MinValue instead of wrapping around to
			// int.MaxValue.
			return value <= int.MinValue ? value : value - 1;
		}
	}
}
