/*
 * Represents an inclusive BigInteger range Low..High, with flags marking whether each bound is
 * precise. Equality, hashing and both operators look only at the bounds, so ranges that differ
 * only in their flags compare equal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;
using System.Numerics;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public struct IntegerRange : IEquatable<IntegerRange>
	{
		public readonly BigInteger Low;
		public readonly BigInteger High;
		public readonly bool IsLowPrecise;
		public readonly bool IsHighPrecise;

		/// <summary>
		/// Both precision flags default to false.
		/// </summary>
		public IntegerRange(BigInteger low, BigInteger high) : this(low, high, false, false)
		{
		}

		public IntegerRange(BigInteger low, BigInteger high, bool isLowPrecise, bool isHighPrecise)
		{
			Low = low;
			High = high;
			IsLowPrecise = isLowPrecise;
			IsHighPrecise = isHighPrecise;
		}

		public bool Equals(IntegerRange other)
		{
			return Low == other.Low && High == other.High;
		}

		public bool Equals(BigInteger value)
		{
			// True only for a single-point range, such as 7..7 when value is 7.
			return Low == value && High == value;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is IntegerRange))
				return false;

			var another = (IntegerRange) obj;
			return Equals(another);
		}

		public override int GetHashCode()
		{
			return Low.GetHashCode() ^ High.GetHashCode();
		}

		public override string ToString()
		{
			return $"{Low}..{High}";
		}

		public static bool operator ==(IntegerRange a, IntegerRange b)
		{
			return a.Low == b.Low && a.High == b.High;
		}

		public static bool operator !=(IntegerRange a, IntegerRange b)
		{
			return a.Low != b.Low || a.High != b.High;
		}

		public bool Contains(BigInteger value)
		{
			// Both bounds are inclusive: 1..3 contains 1 and 3 but not 4.
			return (High >= value) && (Low <= value);
		}
	}
	
}
