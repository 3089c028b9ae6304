/*
 * Tracks the set of numbers an integer expression may hold as a list of disjoint ranges, each with
 * flags saying whether each end is exact, inside the bounds of a SpecialType. Each value also
 * carries a VirtualState, a contract expression and a set of annotations. The arithmetic,
 * comparison, intersection (&), union (|), complement (!) and bitwise operators each build a new
 * value by combining operand ranges pairwise and then call BalanceRanges. BalanceRanges wraps
 * parts that fall outside the type bounds back inside them, records overflow flags, sorts the
 * ranges, merges overlapping or touching ones and caps their count. Many readers take the first
 * range's Low and the last range's High as the extremes, so they assume the list is ascending.
 * SetRange, the Expand methods and the Restrict methods edit the list directly and do not
 * rebalance it.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public class IntegerVirtualValue : IVirtualValue
    {
        /// <summary>
        /// BalanceRanges uses this limit: once 100 or more ranges remain after merging, it drops
        /// two ranges from each end per pass until fewer than 100 remain, then adds two ranges that
        /// restore the old outer bounds. For example, 100 ranges become 96 after one pass and 98
        /// after the two additions.
        /// </summary>
        private const int MaxRangesCount = 100;
        /// <summary>
        /// Compared by magnitude. MarkRangesAsPrecise only touches ranges strictly inside (-16383,
        /// 16383), and the two bound checks compare the type bounds with it. An int type passes
        /// both checks; a byte type passes neither, because its minimum is 0 and its maximum 255.
        /// </summary>
        private const int LoopOverflowThreshold = 16383;

        /// <summary>
        /// Clone, CopyAsDefault and &amp; set this to the source or left operand, | sets it to the
        /// right operand, and CopyFrom and EvaluateCast copy the source's own Parent.
        /// </summary>
        public IVirtualValue Parent { get; set; }
        /// <summary>
        /// The bounds that out-of-range parts are wrapped against. They come from TypeUtils for
        /// Type, are copied verbatim by Clone, and SetBounds can replace them.
        /// </summary>
        private BigInteger _minValue;
        private BigInteger _maxValue;
        /// <summary>
        /// Created lazily by whichever method first adds to it. A null set and an empty set both
        /// mean the value has no annotations.
        /// </summary>
        private HashSet<IVariableAnnotation> _annotations;

        /// <summary>
        /// Unknown until SetConstant, SetRange or AppendConstant sets it to Set. Clear, or an
        /// ExcludeConstant call that removes every range, sets it to Empty.
        /// </summary>
        public VirtualState State { get; private set; } = VirtualState.Unknown;

        /// <summary>
        /// After the constructor maps SpecialType.None to Int64, this is the type whose bounds were
        /// loaded. Operators pick the result's type through GetCommonType.
        /// </summary>
        public SpecialType Type { get; }

        /// <summary>
        /// Validity characteristics of the value in relation to all possible values.
        /// </summary>
        /// <value>
        /// null means the validity of the value for some possible values could not be established.<br/>
        /// true means the value is too large for all found values.<br/>
        /// false means that the value is too small for all found values.
        /// </value>
        public bool? OverflowForAllValues { get; private set; } = null;
        /// <summary>
        /// BalanceRanges sets this to an Overflow or Underflow variant whenever a range crosses a
        /// bound, and the add and subtract helpers can raise it to Irrelevant. No method of this
        /// class resets it; only Clone and CopyFrom copy another value's flag into it.
        /// </summary>
        public OverflowState PossiblyOverflowed { get; private set; } = OverflowState.None;

        public static IntegerVirtualValue One
        {
            // Each read builds a new byte-typed value fixed at 1, so callers can change the result
            // without affecting other callers.
            get
            {
                var one = new IntegerVirtualValue(SpecialType.System_Byte);
                one.SetConstant(BigInteger.One);
                return one;
            }
        }
        /// <summary>
        /// BalanceRanges picks the WithoutRestriction variants when the crossing range is at least
        /// _maxValue / 8 wide. For int that threshold is 268435455, so [2147483600, 2147483700],
        /// which is 100 wide, gives plain Overflow.
        /// </summary>
        public enum OverflowState
        {
            None,
            Overflow,
            Underflow,
            OverflowWithoutRestriction,
            UnderflowWithoutRestriction,
            /// <summary>
            /// Set by the add and subtract helpers when an operand is already Irrelevant, or when
            /// an inexact range end sitting at an operand's type bound fed a plain Overflow or
            /// Underflow.
            /// </summary>
            Irrelevant
        }
        //set of disjoint ranges describing acceptable values
        private List<IntegerRange> Ranges { get; }

        /// <summary>
        /// ResetToDefault() sets this to true unless told to preserve it. Clone copies it only when
        /// asked, IsDefault requires it to be false, and ToString prints it.
        /// </summary>
        public bool Assigned { get; set; }
        public SyntaxNode ContractExpression { get; private set; }
        public ContractType ContractType { get; private set; }

        /// <summary>
        /// Returns an empty array when no set exists yet, so callers can enumerate it without a
        /// null check.
        /// </summary>
        public IReadOnlyCollection<IVariableAnnotation> Annotations => _annotations ?? (IReadOnlyCollection<IVariableAnnotation>)Array.Empty<IVariableAnnotation>();

        /// <summary>
        /// Starts with one range spanning the whole type, with State Unknown.
        /// </summary>
        public IntegerVirtualValue(SpecialType type) :
            this(type, true)
        {
        }

        /// <summary>
        /// An int value that is exactly the given number.
        /// </summary>
        public IntegerVirtualValue(BigInteger value) :
            this(SpecialType.System_Int32)
        {
            // The type is Int32 whatever the number is, and SetConstant does not balance. So a
            // number beyond the int bounds stays as given and is not wrapped.
            SetConstant(value);
        }

        /// <summary>
        /// An int value that is one of the given numbers.
        /// </summary>
        public IntegerVirtualValue(IEnumerable<BigInteger> values) :
            this(SpecialType.System_Int32)
        {
            // The first number goes through SetConstant, which clears the default full range. The
            // later numbers go through AppendConstant, which sorts and merges after each one, so
            // {3, 1, 2} ends as the single range [1, 3]. An empty sequence leaves the default int
            // range and State Unknown.
            var first = true;
            foreach (var value in values)
            {
                if (first)
                {
                    SetConstant(value);
                    first = false;
                }
                else
                {
                    AppendConstant(value);
                }
            }
        }

        /// <summary>
        /// How many single numbers Integers lists at the most; a value with more possible numbers
        /// lists none.
        /// </summary>
        private const int MaxListedIntegers = 64;

        /// <summary>
        /// The possible numbers one by one, in increasing order, for a known value with at most
        /// MaxListedIntegers of them; otherwise none.
        /// </summary>
        public IEnumerable<BigInteger> Integers
        {
            get
            {
                // Counts the numbers across all ranges: [1, 3] and [10, 10] give 4. Any total
                // above 64, or a State other than Set, yields nothing.
                if (State != VirtualState.Set || Ranges.Aggregate(BigInteger.Zero, (count, r) => count + r.High - r.Low + 1) > MaxListedIntegers)
                {
                    return Enumerable.Empty<BigInteger>();
                }

                // The count check above keeps each width within int, so the cast is sound. Ranges
                // are ordered by Low here, independently of the list's stored order, and the
                // result is materialized as a list.
                return Ranges.OrderBy(r => r.Low).SelectMany(r => Enumerable.Range(0, (int)(r.High - r.Low + 1)).Select(i => r.Low + i)).ToList();
            }
        }

        /// <summary>
        /// The smallest possible number of a known value; null when the value is not known.
        /// </summary>
        public BigInteger? Minimum => State == VirtualState.Set ? GetMinBound() : null;

        /// <summary>
        /// The value without the numbers of the interval: every listed number of the interval, or
        /// its single number, is excluded.
        /// </summary>
        public static IntegerVirtualValue ExceptInterval(IntegerVirtualValue value, IntegerVirtualValue interval)
        {
            // Works on a clone, so the value passed in keeps its ranges.
            var result = value.Clone();
            var excluded = interval.Integers.ToList();
            // Integers is empty when the interval is not Set or holds more than 64 numbers. In
            // that case only a single-number interval still yields something to exclude; a wide
            // interval excludes nothing and the plain clone is returned.
            if (excluded.Count == 0 && interval.IsSingleValue)
            {
                excluded.Add(interval.GetMinBound());
            }

            foreach (var number in excluded)
            {
                // Passes the original contract so the result keeps it rather than the temporary
                // wrapper's empty one. Passing false avoids clearing the result's annotations.
                result.ExcludeConstant(number, value.ContractExpression, value.ContractType, false);
            }

            return result;
        }


        /// <summary>
        /// Used by Clone. The bounds are copied exactly instead of being reloaded from the type,
        /// which keeps bounds set by SetBounds. Ranges starts empty with room for the copied
        /// ranges.
        /// </summary>
        private IntegerVirtualValue(SpecialType type, in BigInteger minValue, in BigInteger maxValue, int rangesCapacity)
            : this(type, false)
        {
            _minValue = minValue;
            _maxValue = maxValue;

            Ranges = new List<IntegerRange>(rangesCapacity);
        }

        private IntegerVirtualValue(SpecialType type, bool initDefaultRanges)
        {
            // SpecialType.None is mapped to Int64; the division helpers rely on this when they
            // create their empty result.
            if (type == SpecialType.None)
                type = SpecialType.System_Int64;

            State = VirtualState.Unknown;
            Type = type;

            // When initDefaultRanges is false, neither the bounds nor Ranges are set here. The
            // private constructor assigns both itself.
            if (initDefaultRanges)
            {
                TypeUtils.GetMinAndMaxValues(Type, out _minValue, out _maxValue);

                // One range covering the whole type, built with the two-argument constructor, so
                // its precision flags are whatever IntegerRange defaults to.
                Ranges = new List<IntegerRange>(1)
                {
                    new IntegerRange(_minValue, _maxValue)
                };
            }
        }

        /// <summary>
        /// A null expression resets the contract type to Undefined. A non-null expression is always
        /// stored, but its type replaces the current one only when ContainerUtils allows that
        /// override.
        /// </summary>
        public void SetContract(SyntaxNode contractExpression, ContractType contractType = ContractType.Explicit)
        {
            ContractExpression = contractExpression;

            if (contractExpression != null)
            {
                if (ContainerUtils.CanOverrideContractType(ContractType, contractType))
                    ContractType = contractType;
            }
            else
                ContractType = ContractType.Undefined;
        }

        /// <summary>
        /// Chooses the result type of a binary operation by checking in order. Char counts as
        /// ushort, ulong beats everything, long comes next, and uint paired with int, short or
        /// sbyte widens to long. With promotion, anything smaller than uint becomes int. Without
        /// promotion the narrowest type holding both is kept: ushort with short or sbyte gives int,
        /// sbyte with byte gives short, and (Byte, Byte) falls through to Byte.
        /// </summary>
        private static SpecialType GetCommonType(SpecialType type1, SpecialType type2, bool withPromotion)
        {
            if (type1 == SpecialType.System_Char)
                type1 = SpecialType.System_UInt16;

            if (type2 == SpecialType.System_Char)
                type2 = SpecialType.System_UInt16;

            if (type1 == SpecialType.System_UInt64 || type2 == SpecialType.System_UInt64)
                return SpecialType.System_UInt64;

            if (type1 == SpecialType.System_Int64 || type2 == SpecialType.System_Int64)
                return SpecialType.System_Int64;

            if (type1 == SpecialType.System_UInt32
                && (type2 == SpecialType.System_Int32 || type2 == SpecialType.System_Int16 || type2 == SpecialType.System_SByte)
                || (type1 == SpecialType.System_Int32 || type1 == SpecialType.System_Int16 || type1 == SpecialType.System_SByte)
                && type2 == SpecialType.System_UInt32)
                return SpecialType.System_Int64;

            if (type1 == SpecialType.System_UInt32 || type2 == SpecialType.System_UInt32)
                return SpecialType.System_UInt32;

            // Arithmetic and comparison operators pass true here, so two byte operands produce an
            // int result. &, |, ! and the unary operators pass false and keep narrow types.
            if (withPromotion)
                return SpecialType.System_Int32;

            if (type1 == SpecialType.System_Int32 || type2 == SpecialType.System_Int32)
                return SpecialType.System_Int32;

            if (type1 == SpecialType.System_UInt16)
            {
                if (type2 == SpecialType.System_Int16 || type2 == SpecialType.System_SByte)
                    return SpecialType.System_Int32;
            }

            if (type1 == SpecialType.System_Int16 || type1 == SpecialType.System_SByte)
            {
                if (type2 == SpecialType.System_UInt16)
                    return SpecialType.System_Int32;
            }

            if (type1 == SpecialType.System_UInt16 || type2 == SpecialType.System_UInt16)
                return SpecialType.System_UInt16;

            if (type1 == SpecialType.System_Int16 || type2 == SpecialType.System_Int16)
                return SpecialType.System_Int16;

            if ((type1 == SpecialType.System_SByte && type2 == SpecialType.System_Byte)
                || (type1 == SpecialType.System_Byte && type2 == SpecialType.System_SByte))
                return SpecialType.System_Int16;

            // Reached when both types are equal or when type1 is already the wider of a compatible
            // pair, so type1 is returned unchanged.
            return type1;
        }

        private void BalanceRanges()
        {
            // Works in three phases: wrap out-of-bound ranges, merge overlapping or touching
            // ranges, then cap the range count. Index iteration runs downward from the original
            // count, so ranges appended during the pass are not visited again.
            int rangesCount = Ranges.Count;

            bool overflowCheckNotDone = false;
            for (int index = rangesCount - 1; index >= 0; index--)
            {
                var range = Ranges[index];

                //invalid range
                if (range.High < range.Low)
                {
                    Ranges.Remove(range);
                    continue;
                }

                // Walking from the last range backward, every range wholly above _maxValue sets
                // the flag to true and every range wholly below _minValue sets it to false. The
                // first range found touching the bounds sets it to null, and after that the flag
                // is no longer changed.
                if (!overflowCheckNotDone)
                {
                    if (_maxValue < range.High && _maxValue < range.Low)
                        OverflowForAllValues = true;
                    else if (range.Low < _minValue && range.High < _minValue)
                        OverflowForAllValues = false;
                    else
                    {
                        overflowCheckNotDone = true;
                        OverflowForAllValues = null;
                    }
                }

                // A range reaching below _minValue keeps its in-bound part with an inexact low end
                // and wraps the part below into the top of the type. For sbyte [-130, -120] that
                // gives [-128, -120] and [126, 127]. The width 10 is below 127/8 = 15, so the
                // result is Underflow.
                if (range.Low < _minValue)
                {
                    PossiblyOverflowed = range.High - range.Low < _maxValue / 8
                                             ? OverflowState.Underflow
                                             : OverflowState.UnderflowWithoutRestriction;

                    //adding part which is inside of _minValue - _maxValue range
                    if (_minValue <= range.High)
                    {
                        Ranges.Add(new IntegerRange(_minValue,
                                                    range.High < _maxValue ? range.High : _maxValue,
                                                    false,
                                                    range.High < _maxValue ? range.IsHighPrecise : false));
                    }

                    // Maps Low to where it lands after wrapping: max + 1 - (min - Low). For -130
                    // in sbyte this is 128 - 2 = 126. If the overshoot exceeds the type span, the
                    // result falls below _minValue and is clamped, so the wrapped part covers the
                    // whole type.
                    BigInteger outOfRangeMove = _maxValue + BigInteger.One - (_minValue - range.Low);
                    Ranges.Remove(range);

                    //moving part which is outside of _minValue - _maxValue range
                    BigInteger newLow = outOfRangeMove > _minValue ? outOfRangeMove : _minValue;
                    BigInteger newHigh = _maxValue;

                    // A single out-of-range number wraps to a single number instead of a span
                    // reaching up to _maxValue.
                    if (range.Low == range.High)
                        newHigh = newLow;

                    Ranges.Add(new IntegerRange(newLow,
                                                newHigh));
                }
                else if (_maxValue < range.High)
                {
                    // A range reaching above _maxValue keeps [Low, max] with an inexact high end
                    // and wraps the excess to the bottom. For byte [250, 260] that gives [250,
                    // 255] and [0, 4], since 0 - 1 + (260 - 255) = 4.
                    PossiblyOverflowed = range.High - range.Low < _maxValue / 8
                                            ? OverflowState.Overflow
                                            : OverflowState.OverflowWithoutRestriction;

                    //adding part which is inside of _minValue - _maxValue range
                    if (range.Low <= _maxValue)
                    {
                        Ranges.Add(new IntegerRange(range.Low > _minValue ? range.Low : _minValue,
                                                    _maxValue,
                                                    range.Low > _minValue ? range.IsLowPrecise : false,
                                                    false));
                    }

                    BigInteger outOfRangeMove = _minValue - BigInteger.One + (range.High - _maxValue);
                    Ranges.Remove(range);

                    //moving part which is outside of _minValue - _maxValue range
                    BigInteger newLow = _minValue;
                    BigInteger newHigh = outOfRangeMove < _maxValue ? outOfRangeMove : _maxValue;

                    // As with underflow, a single out-of-range number stays a single number after
                    // wrapping.
                    if (range.Low == range.High)
                        newLow = newHigh;

                    Ranges.Add(new IntegerRange(newLow,
                                                newHigh));
                }
            }

            bool rangeFound = true;
            IntegerRange prevRange;

            // Sorts, finds the first neighbouring pair where one range ends at or past the point
            // just before the next begins, replaces the pair with their hull, and starts over. So
            // [1, 3] and [4, 6] become [1, 6]. Each end of the hull is exact only if both ranges'
            // matching ends were. Every merge removes one range, so the loop ends.
            while (rangeFound)
            {
                rangeFound = false;

                Ranges.Sort(IntegerRangesComparer);

                for (int i = 0; i < Ranges.Count - 1; i++)
                {
                    prevRange = Ranges[i];
                    var range = Ranges[i + 1];
                    if (prevRange.High + BigInteger.One >= range.Low)
                    {
                        // The hull's low end is taken from the earlier range of the sorted pair;
                        // only the high end needs the larger of the two.
                        BigInteger low = prevRange.Low;
                        BigInteger high = prevRange.High >= range.High ? prevRange.High : range.High;

                        bool isLowPrecise = prevRange.IsLowPrecise && range.IsLowPrecise;
                        bool isHighPrecise = prevRange.IsHighPrecise && range.IsHighPrecise;

                        Ranges.Add(new IntegerRange(low, high, isLowPrecise, isHighPrecise));
                        Ranges.Remove(prevRange);
                        Ranges.Remove(range);

                        rangeFound = true;
                        break;
                    }
                }
            }

            // The bounds and their precision are read before any ranges are dropped. After the
            // trimming, new ranges from the old minimum up to the current first Low and from the
            // current last High up to the old maximum put the outermost numbers back.
            if (Ranges.Count >= MaxRangesCount)
            {
                BigInteger minBound = GetMinBound();
                bool minBoundPrecise = GetIsMinBoundPrecise();
                BigInteger maxBound = GetMaxBound();
                bool maxBoundPrecise = GetIsMaxBoundPrecise();

                while (Ranges.Count >= MaxRangesCount)
                {
                    Ranges.RemoveAt(0);
                    Ranges.RemoveAt(0);
                    Ranges.RemoveAt(Ranges.Count - 1);
                    Ranges.RemoveAt(Ranges.Count - 1);
                }

                Ranges.Insert(0, new IntegerRange(minBound, GetMinBound(), minBoundPrecise, GetIsMinBoundPrecise()));
                Ranges.Add(new IntegerRange(GetMaxBound(), maxBound, GetIsMaxBoundPrecise(), maxBoundPrecise));
            }
        }

        /// <summary>
        /// Needs exactly one range; the answer then comes from IntegerRange's Equals applied to the
        /// number. With zero or several ranges it is false.
        /// </summary>
        public bool IsExactValue(BigInteger value)
        {
            if (Ranges.Count == 1)
                return Ranges.First().Equals(value);
            return false;
        }

        /// <summary>
        /// Empties the ranges, sets State to Empty and drops the contract. Annotations, Assigned,
        /// bounds and overflow flags are kept.
        /// </summary>
        public void Clear()
        {
            Ranges.Clear();
            State = VirtualState.Empty;
            ContractExpression = null;
            ContractType = ContractType.Undefined;
        }

        public void ResetToDefault()
        {
            // The parameterless form marks the value as assigned.
            ResetToDefault(false);
        }

        /// <summary>
        /// Restores one range over the current bounds, which may have come from SetBounds, and sets
        /// State Unknown, clearing the contract and annotations. When preserveAssignments is false,
        /// Assigned becomes true; when it is true, Assigned is left as it was. Overflow flags are
        /// not touched.
        /// </summary>
        public void ResetToDefault(bool preserveAssignments)
        {
            Ranges.Clear();
            Ranges.Add(new IntegerRange(_minValue, _maxValue));
            if (!preserveAssignments)
                Assigned = true;
            State = VirtualState.Unknown;
            ContractExpression = null;
            ContractType = ContractType.Undefined;
            _annotations?.Clear();
        }

        /// <summary>
        /// This only compares the outer bounds, so it can be true even when the ranges have gaps.
        /// With no ranges it compares the type bounds.
        /// </summary>
        /// <summary>
        /// True when every possible value is above zero.
        /// </summary>
        public bool IsPositive => GetMinBound() > 0;

        /// <summary>
        /// True when no possible value is below zero.
        /// </summary>
        public bool IsNonnegative => GetMinBound() >= 0;

        /// <summary>
        /// True when the value is not known: its state is not set.
        /// </summary>
        public bool IsAbstractValue => State != VirtualState.Set;

        /// <summary>
        /// Reads the first range's Low and the last range's High, so [7, 7] gives true. State is
        /// not checked, so an Unknown value narrowed to one number also counts.
        /// </summary>
        public bool IsConstant =>
            GetMinBound() == GetMaxBound();

        /// <summary>
        /// Stricter than IsConstant: it needs exactly one range of width one, so an empty list
        /// gives false. State is not checked either.
        /// </summary>
        public bool IsSingleValue =>
            Ranges.Count == 1 && Ranges[0].High == Ranges[0].Low;

        /// <summary>
        /// All four conditions must hold. The range test is IsOneOfDefaultRanges, which compares
        /// against the short, int and long spans rather than this value's own type bounds.
        /// </summary>
        public bool IsDefault =>
            State == VirtualState.Unknown && (_annotations == null || _annotations.Count == 0) && !Assigned && IsOneOfDefaultRanges();

        /// <summary>
        /// Tests only the list; State can still be Set or Unknown when this returns true.
        /// </summary>
        public bool Empty()
        {
            return Ranges.Count == 0;
        }

        /// <summary>
        /// True when one range reaches to or beyond both bounds. AppendConstant uses this to
        /// replace such an "anything" range instead of merging a constant into it.
        /// </summary>
        public bool Undefined()
        {
            if (Ranges.Count != 1)
                return false;

            var bound1 = Ranges.First().Low;
            var bound2 = Ranges.First().High;

            return bound1 <= _minValue && bound2 >= _maxValue;
        }

        /// <summary>
        /// The full short, int and long spans, used as (low, high) pairs by the two checks below.
        /// </summary>
        private static readonly List<(BigInteger, BigInteger)> _defaultRanges =
            [(short.MinValue, short.MaxValue), (int.MinValue, int.MaxValue), (long.MinValue, long.MaxValue)];

        /// <summary>
        /// This compares magnitudes only, so the sign of val is ignored. Any val whose magnitude is
        /// within one of some default bound counts.
        /// </summary>
        public static bool IsOneOfDefaultRangesBorder(BigInteger val)
            => _defaultRanges
                .Any(item => BigInteger.Abs(BigInteger.Abs(item.Item2) - BigInteger.Abs(val)) <= 1
                             || BigInteger.Abs(BigInteger.Abs(item.Item1) - BigInteger.Abs(val)) <= 1);

        /// <summary>
        /// Each end of the single range must be within 1 of the same pair, so [-2147483647,
        /// 2147483647] counts as the int span. A single range [0, 255] matches none of the pairs
        /// and is not counted.
        /// </summary>
        public bool IsOneOfDefaultRanges()
        {
            if (Ranges.Count != 1)
                return false;

            var bound1 = Ranges.First().Low;
            var bound2 = Ranges.First().High;

            if (_defaultRanges.Any(defRng => BigInteger.Abs(defRng.Item1 - bound1) <= 1 && BigInteger.Abs(defRng.Item2 - bound2) <= 1))
                return true;

            return false;
        }

        public IntegerVirtualValue CopyAsDefault()
        {
            // The constructor builds the full-type range from Type before the initializer copies
            // the bounds. So the copy's range is the type span while its bounds are this value's.
            // Annotations, contract and Assigned are not carried over, and Parent points back to
            // this value.
            var defaultCopy = new IntegerVirtualValue(Type)
            {
                _minValue = _minValue,
                _maxValue = _maxValue,

                State = VirtualState.Unknown,
                Parent = this,
            };

            return defaultCopy;
        }

        /// <summary>
        /// The interface forms route to Clone, so interface clones behave the same way.
        /// </summary>
        IVirtualValue IVirtualValue.Clone()
            => Clone(false);

        IVirtualValue IVirtualValue.Clone(bool preserveAssigmnents)
            => Clone(preserveAssigmnents);

        /// <summary>
        /// Copies every range into a new IntegerRange, along with the bounds, State, contract and
        /// overflow flags. The annotation set is new, but it holds the same annotation objects.
        /// Without preserveAssignments the clone's Assigned stays false. Parent is this value, not
        /// this value's Parent, and no rebalancing happens.
        /// </summary>
        public IntegerVirtualValue Clone(bool preserveAssignments = false)
        {
            var clone = new IntegerVirtualValue(Type, _minValue, _maxValue, Ranges.Count);

            for (var i = 0; i < Ranges.Count; i++)
            {
                var range = Ranges[i];
                clone.Ranges.Add(new IntegerRange(range.Low, range.High, range.IsLowPrecise, range.IsHighPrecise));
            }

            if (preserveAssignments)
                clone.Assigned = Assigned;

            clone.State = State;
            clone.ContractExpression = ContractExpression;
            clone.ContractType = ContractType;
            if (_annotations is { Count: > 0 })
                clone._annotations = new HashSet<IVariableAnnotation>(Annotations);

            clone.Parent = this;
            clone.OverflowForAllValues = OverflowForAllValues;
            clone.PossiblyOverflowed = PossiblyOverflowed;

            return clone;
        }

        public void CopyFrom(IVirtualValue other)
        {
            // The interface form drops Assigned and replaces annotations with the source's.
            CopyFrom(other, false, true);
        }

        /// <summary>
        /// The source must be an IntegerVirtualValue or an ArgumentException is thrown. Type and
        /// bounds stay this value's own, and the copied ranges are balanced against them, so a
        /// wider source is wrapped. The overflow flags computed by that balancing are then
        /// overwritten with the source's flags.
        /// </summary>
        public void CopyFrom(IVirtualValue other, bool preserveAssignments = false, bool preserveAnnotations = true)
        {
            if (other is not IntegerVirtualValue value)
                throw new ArgumentException("The value should be of 'IntegerVirtualValue' type.");

            Ranges.Clear();
            foreach (var range in value.Ranges)
                Ranges.Add(new IntegerRange(range.Low, range.High, range.IsLowPrecise, range.IsHighPrecise));

            BalanceRanges();

            State = other.State;
            Parent = other.Parent;

            if (preserveAssignments)
                Assigned = other.Assigned;

            ContractExpression = other.ContractExpression;
            ContractType = other.ContractType;
            OverflowForAllValues = value.OverflowForAllValues;
            PossiblyOverflowed = value.PossiblyOverflowed;

            // When preserveAnnotations is true, this value's annotations are replaced by the
            // source's. When it is false, this value keeps its own.
            if (preserveAnnotations)
            {
                _annotations?.Clear();
                if (other.Annotations.Any())
                {
                    _annotations ??= new HashSet<IVariableAnnotation>();
                    _annotations.UnionWith(other.Annotations);
                }
            }
        }

        /// <summary>
        /// Loads the target type's bounds, copies the source ranges and balances them, so parts
        /// outside the target wrap. An int [250, 260] cast to byte gives [250, 255] and [0, 4]. The
        /// overflow flags come from this balancing, not from the source, and Assigned is not
        /// carried over.
        /// </summary>
        public static IntegerVirtualValue EvaluateCast(IntegerVirtualValue other, SpecialType specialType)
        {
            var casted = new IntegerVirtualValue(specialType);

            casted.Ranges.Clear();
            foreach (var range in other.Ranges)
                casted.Ranges.Add(new IntegerRange(range.Low, range.High, range.IsLowPrecise, range.IsHighPrecise));

            casted.BalanceRanges();

            casted.State = other.State;
            casted.Parent = other.Parent;

            casted.ContractExpression = other.ContractExpression;
            casted.ContractType = other.ContractType;
            casted._annotations?.Clear();
            if (other.Annotations.Any())
            {
                casted._annotations ??= new HashSet<IVariableAnnotation>();
                casted._annotations.UnionWith(other.Annotations);
            }

            return casted;
        }

        /// <summary>
        /// Replaces all ranges with one number whose ends are both exact, and sets State to Set.
        /// Without balancing, a number outside the type bounds is stored as is. The contract is
        /// always replaced, so leaving the arguments at their defaults sets a null expression with
        /// type Explicit.
        /// </summary>
        public void SetConstant(BigInteger value,
                                SyntaxNode contractExpression = null,
                                ContractType contractType = Core.VirtualValues.ContractType.Explicit,
                                bool needClearAnnotations = true)
        {
            Ranges.Clear();
            Ranges.Add(new IntegerRange(value, value, true, true));
            State = VirtualState.Set;
            ContractExpression = contractExpression;
            ContractType = contractType;
            if (needClearAnnotations)
                _annotations?.Clear();
        }

        /// <summary>
        /// Enumerates the argument twice, once to size a new set and once to add to it. Each
        /// annotation is stored as a new TaintAnnotation with the same Site and SanitizationType.
        /// </summary>
        internal void AppendTaintAnnotations(IEnumerable<TaintAnnotation> annotations)
        {
            if (_annotations == null)
                _annotations = new(annotations.Count());

            foreach (var item in annotations)
            {
                _annotations.Add(new TaintAnnotation(item!.Site, item.SanitizationType));
            }
        }

        /// <summary>
        /// The set drops an event that equals one already present, by the annotation's own
        /// equality.
        /// </summary>
        public void AppendUtilizationEvent(SyntaxNode originatingNode, UtilizationEventType eventType, SyntaxNode site, IVirtualValue valueAtSite)
        {
            _annotations ??= [];
            _annotations.Add(new VariableAnnotation<UtilizationEventType>(eventType, originatingNode, site, valueAtSite));
        }

        public void AppendUtilizationEvent(VariableAnnotation<UtilizationEventType> annotation)
        {
            _annotations ??= [];
            _annotations.Add(annotation);
        }

        void IVirtualValue.AppendUtilizationEvent(SyntaxNode newOriginatingNode,
                                                  VariableAnnotation<UtilizationEventType> oldAnnotation)
        {
            _annotations ??= [];
            // The merge rule lives in AnnotationUtils; this only makes sure a set exists first.
            AnnotationUtils.AppendUtilizationEvent(_annotations, newOriginatingNode, oldAnnotation);
        }

        public void AppendAnnotations(IEnumerable<IVariableAnnotation> annotations)
        {
            _annotations ??= [];
            _annotations.UnionWith(annotations);
        }

        public void RemoveAnnotations(IEnumerable<IVariableAnnotation> annotations)
        {
            _annotations ??= [];
            // Removes each stored annotation that the argument contains. The argument is
            // enumerated once for each stored annotation, so it may be a lazy query.
            _annotations.RemoveWhere(a => annotations.Contains(a));
        }

        /// <summary>
        /// Only utilization-event annotations are taken from the other value; origins and relations
        /// are left behind.
        /// </summary>
        public void MergeUtilizationAnnotations(IVirtualValue other)
        {
            if (!other.Annotations.Any())
                return;

            _annotations ??= [];
            foreach (var item in other.Annotations.OfType<VariableAnnotation<UtilizationEventType>>())
                _annotations.Add(item);
        }

        public void AppendOrigin(SyntaxNode originatingNode, OriginType originType)
            => AppendOrigin(originatingNode, originType, null);

        /// <summary>
        /// The originating node serves as both origin and site of the new annotation.
        /// </summary>
        public void AppendOrigin(SyntaxNode originatingNode, OriginType originType, IVirtualValue valueAtSite = null)
        {
            _annotations ??= [];
            _annotations.Add(new VariableAnnotation<OriginType>(originType, originatingNode, originatingNode, valueAtSite));
        }

        public void AppendConstant(BigInteger value)
        {
            // Clears the "anything" range first, so appending to a fresh value yields just the
            // constant instead of the whole type.
            if (Undefined())
            {
                Ranges.Clear();
            }
            Ranges.Add(new IntegerRange(value, value, true, true));
            State = VirtualState.Set;
            // Balancing sorts and merges, so appending 2 to [1, 1] gives [1, 2]. A number outside
            // the bounds gets wrapped.
            BalanceRanges();
        }

        public void RemoveAnnotations<T>(T type)
            where T : Enum
        {
            // Nothing to remove when no set exists.
            if (_annotations == null)
                return;

            AnnotationUtils.RemoveAnnotations(_annotations, type);
        }

        public void ExcludeConstant(BigInteger value,
                                    SyntaxNode contractExpression = null,
                                    ContractType contractType = Core.VirtualValues.ContractType.Explicit,
                                    bool needClearAnnotations = true)
        {
            // The number is wrapped in a value of the same Type. That wrapper's contract is copied
            // in by the inner call, then overwritten by the two lines after it.
            var wrapper = new IntegerVirtualValue(Type);
            wrapper.SetConstant(value);
            ExcludeConstant(wrapper, needClearAnnotations);
            ContractExpression = contractExpression;
            ContractType = contractType;
        }

        void IVirtualValue.ExcludeConstant(IVirtualValue constant, bool needClearAnnotations)
        {
            // Only integer values can be excluded; anything else throws ArgumentException.
            if (constant is not IntegerVirtualValue integerConstant)
                throw new ArgumentException("Constant should be of 'IntegerVirtualValue' type.");

            ExcludeConstant(integerConstant, needClearAnnotations);
        }

        /// <summary>
        /// Picks one of two modes. If this value and the constant share a relation site (see
        /// TryGetRelationBetweenValues), every overlapping constant range is cut out of the value's
        /// ranges. Otherwise only a constant holding a single number is removed, and a constant
        /// with several numbers changes nothing. Afterwards the contract is copied from the
        /// constant.
        /// </summary>
        public void ExcludeConstant(IntegerVirtualValue other, bool needClearAnnotations = true)
        {
            var correctedSomething = false;

            if (TryGetRelationBetweenValues(this, other, out var val1Relation, out var val2Relation))
            {
                // Iterates a snapshot of the list, so pieces added by a split are not visited
                // again in this call.
                foreach (var valueRange in Ranges.ToArray())
                {
                    var anyValueExcluded = false;
                    foreach (var constRange in other.Ranges)
                    {
                        // Only constant ranges that overlap the value range are subtracted; one
                        // that strictly covers it on both ends is skipped.
                        if ((valueRange.Low <= constRange.Low || valueRange.High >= constRange.High) &&
                            valueRange.Low <= constRange.High && constRange.Low <= valueRange.High)
                        {
                            // Constant covers the upper part of the range: [0, 10] minus [8, 12]
                            // keeps [0, 7].
                            if (constRange.High >= valueRange.High && valueRange.Low < constRange.Low)
                            {
                                Ranges.Add(new IntegerRange(valueRange.Low, constRange.Low - BigInteger.One, valueRange.IsLowPrecise, constRange.IsLowPrecise));
                            }
                            else if (constRange.Low <= valueRange.Low && valueRange.High > constRange.High)
                            {
                                // Constant covers the lower part of the range: [0, 10] minus [0,
                                // 5] keeps [6, 10].
                                Ranges.Add(new IntegerRange(constRange.High + BigInteger.One, valueRange.High, constRange.IsHighPrecise, valueRange.IsHighPrecise));
                            }
                            else if (valueRange.Low != constRange.Low && valueRange.High != constRange.High)
                            {
                                // Constant lies strictly inside the range: [0, 10] minus [3, 5]
                                // keeps [0, 2] and [6, 10]. An exactly equal constant range
                                // matches none of the branches, so the whole range is removed.
                                Ranges.Add(new IntegerRange(valueRange.Low, constRange.Low - BigInteger.One, valueRange.IsLowPrecise, constRange.IsLowPrecise));
                                Ranges.Add(new IntegerRange(constRange.High + BigInteger.One, valueRange.High, constRange.IsHighPrecise, valueRange.IsHighPrecise));
                            }

                            anyValueExcluded = true;
                            correctedSomething = true;
                        }
                    }

                    // The original range goes after all constant ranges have been checked against
                    // it; only the split pieces added above remain.
                    if (anyValueExcluded)
                        Ranges.Remove(valueRange);
                }
            }
            else
            {
                //if a constant has one exact value
                if (other.Ranges.Count == 1 && other.Ranges.First().Low == other.Ranges.First().High)
                {
                    var constant = other.Ranges.First().Low;

                    //we check whether there is such a exact value in the ranges of the value
                    var count = Ranges.Count;
                    // Walks backward, so removing a range does not skip the one before it.
                    // Splitting [0, 10] at 5 gives [0, 4] and [6, 10]. The new inner ends are
                    // exact only when both ends of the original range were.
                    for (var i = count - 1; i >= 0; i--)
                    {
                        var range = Ranges[i];
                        if (range.Low <= constant && constant <= range.High)
                        {
                            //it can make new bordering ranges
                            if (constant != range.Low)
                                Ranges.Add(new IntegerRange(range.Low, constant - BigInteger.One, range.IsLowPrecise, constant == range.High ? range.IsHighPrecise : range.IsLowPrecise & range.IsHighPrecise));
                            if (constant != range.High)
                                Ranges.Add(new IntegerRange(constant + BigInteger.One, range.High, constant == range.Low ? range.IsLowPrecise : range.IsLowPrecise & range.IsHighPrecise, range.IsHighPrecise));

                            correctedSomething = true;

                            Ranges.Remove(range);
                        }
                    }
                }
            }

            // Removing every number empties the value. Otherwise the list is rebalanced only when
            // something changed, because appended pieces sit out of order at the end.
            if (Ranges.Count == 0)
                State = VirtualState.Empty;
            else if (correctedSomething)
                BalanceRanges();

            ContractExpression = other.ContractExpression;
            ContractType = other.ContractType;

            // When the constant carries annotations, they are removed from this value, or all of
            // this value's annotations are cleared if needClearAnnotations is true. A constant
            // without annotations leaves this value's annotations untouched.
            if (other.Annotations.Any())
            {
                _annotations ??= [];
                if (needClearAnnotations)
                    _annotations.Clear();
                else
                    RemoveAnnotations(other.Annotations);
            }
        }

        /// <summary>
        /// Replaces everything with one range and sets State Set. Nothing is balanced or checked
        /// against the bounds, and the annotations and contract are left as they were.
        /// </summary>
        public void SetRange(BigInteger low, BigInteger high, bool isLowPrecise = false, bool isHighPrecise = false)
        {
            Ranges.Clear();
            Ranges.Add(new IntegerRange(low, high, isLowPrecise, isHighPrecise));
            State = VirtualState.Set;
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller's edits change this value directly and
        /// bypass balancing.
        /// </summary>
        public List<IntegerRange> GetRanges()
        {
            return Ranges;
        }

        public void ExpandToMinValue()
        {
            // Collapses the list to one range from the type minimum up to the last High, so gaps
            // disappear and the low end becomes inexact. With no ranges it spans the whole type.
            // State is unchanged.
            var lastRange = Ranges.Count > 0 ? Ranges.Last() : new IntegerRange(_minValue, _maxValue);
            Ranges.Clear();
            Ranges.Add(new IntegerRange(_minValue, lastRange.High, false, lastRange.IsHighPrecise));
        }

        public void ExpandToMaxValue()
        {
            // Mirror of ExpandToMinValue: one range from the first Low up to the type maximum,
            // with an inexact high end.
            var firstRange = Ranges.Count > 0 ? Ranges.First() : new IntegerRange(_minValue, _maxValue);
            Ranges.Clear();
            Ranges.Add(new IntegerRange(firstRange.Low, _maxValue, firstRange.IsLowPrecise, false));
        }

        /// <summary>
        /// Zero does nothing. A positive target becomes the new top above the first Low, and a
        /// negative one becomes the new bottom below the last High. So [3, 5] and [8, 9] with 20
        /// give [3, 20], and with -4 give [-4, 9].
        /// </summary>
        public void ExpandToValue(BigInteger value)
        {
            if (value == BigInteger.Zero)
                return;

            var firstRange = Ranges.Count > 0 ? Ranges.First() : new IntegerRange(_minValue, _maxValue);
            var lastRange = Ranges.Count > 0 ? Ranges.Last() : new IntegerRange(_minValue, _maxValue);

            Ranges.Clear();
            Ranges.Add(value > 0 ?
                       new IntegerRange(firstRange.Low, value, firstRange.IsLowPrecise, false) :
                       new IntegerRange(value, lastRange.High, false, lastRange.IsHighPrecise));
        }

        public void ExpandToZero()
        {
            // Sets the low end to zero whatever it was, so a minimum above zero is lowered and one
            // below zero is raised. With no ranges the result is [0, _maxValue].
            var lastRange = Ranges.Count > 0 ? Ranges.Last() : new IntegerRange(BigInteger.Zero, _maxValue);
            Ranges.Clear();
            Ranges.Add(new IntegerRange(BigInteger.Zero, lastRange.High, false, lastRange.IsHighPrecise));
        }

        public void ExpandMaxBoundToInt64Max()
        {
            // Moves only the last High, keeping both precision flags. Without balancing, the end
            // may sit past the type bound. An empty list is left alone.
            if (Ranges.Count != 0)
            {
                var lastRange = Ranges[Ranges.Count - 1];
                Ranges[Ranges.Count - 1] = new IntegerRange(lastRange.Low, long.MaxValue, lastRange.IsLowPrecise, lastRange.IsHighPrecise);
            }
        }

        /// <summary>
        /// Matches only the exact single range [0, long.MaxValue], with no tolerance.
        /// </summary>
        public bool IsDefaultCount()
            => Ranges.Count == 1 && Ranges[0].Low == 0 && Ranges[0].High == long.MaxValue;

        /// <summary>
        /// Looks at the type bound, not at the ranges: an int type gives true, sbyte (-128) gives
        /// false.
        /// </summary>
        public bool MinBoundNotTooSmallForOverflow()
            => _minValue < -LoopOverflowThreshold;

        /// <summary>
        /// Same idea for the upper type bound: int gives true, byte (255) gives false.
        /// </summary>
        public bool MaxBoundNotTooBigForOverflow()
            => _maxValue > LoopOverflowThreshold;

        public BigInteger GetMinValue()
        {
            return _minValue;
        }

        public BigInteger GetMaxValue()
        {
            return _maxValue;
        }

        /// <summary>
        /// Reads the first range, so this is the minimum only while the list is ascending. With no
        /// ranges it falls back to the type minimum.
        /// </summary>
        public BigInteger GetMinBound()
        {
            return Ranges.Count > 0 ? Ranges.First().Low : _minValue;
        }

        /// <summary>
        /// Reads the last range; with no ranges it falls back to the type maximum.
        /// </summary>
        public BigInteger GetMaxBound()
        {
            return Ranges.Count > 0 ? Ranges.Last().High : _maxValue;
        }

        /// <summary>
        /// Drops leading ranges that end below the limit and cuts the range containing it, keeping
        /// that range's low precision flag. It stops at the first range starting at or above the
        /// limit. So [1, 3] and [6, 9] restricted to 5 give [6, 9], and restricted to 7 give [7,
        /// 9]. If every range is below, the list ends up empty and State is unchanged.
        /// </summary>
        public void RestrictMinBound(BigInteger minBound)
        {
            try
            {
                while (Ranges.Count > 0)
                {
                    var range = Ranges[0];
                    if (range.High < minBound)
                        Ranges.RemoveAt(0);
                    else
                    {
                        if (range.Low <= minBound && minBound <= range.High)
                        {
                            Ranges[0] = new IntegerRange(minBound, range.High, range.IsLowPrecise, range.IsHighPrecise);
                            break;
                        }
                        else if (minBound <= range.Low)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during trimming puts the value back to the full type range and
                // marks it assigned.
                ResetToDefault();
            }
        }

        /// <summary>
        /// Mirror of RestrictMinBound from the top: [1, 3] and [6, 9] restricted to 4 give [1, 3],
        /// and restricted to 2 give [1, 2]. State is unchanged even when every range is removed.
        /// </summary>
        public void RestrictMaxBound(BigInteger maxBound)
        {
            while (Ranges.Count > 0)
            {
                var range = Ranges[Ranges.Count - 1];
                if (maxBound < range.Low)
                    Ranges.RemoveAt(Ranges.Count - 1);
                else
                {
                    if (range.Low <= maxBound && maxBound <= range.High)
                    {
                        Ranges[Ranges.Count - 1] = new IntegerRange(range.Low, maxBound, range.IsLowPrecise, range.IsHighPrecise);
                        break;
                    }
                    if (range.High <= maxBound)
                        break;
                }
            }
        }

        /// <summary>
        /// An empty list counts as inexact; the same holds for the max-bound version below.
        /// </summary>
        public bool GetIsMinBoundPrecise()
        {
            return Ranges.Count > 0 ? Ranges.First().IsLowPrecise : false;
        }

        public bool GetIsMaxBoundPrecise()
        {
            return Ranges.Count > 0 ? Ranges.Last().IsHighPrecise : false;
        }

        /// <summary>
        /// Returns the first Low that is not the type minimum, skipping ranges that start there. So
        /// [min, 5] and [10, 20] give 10. Null when every range starts at the minimum or there are
        /// none.
        /// </summary>
        public BigInteger? GetNoDefaultMinValue()
        {
            foreach (var range in Ranges)
            {
                if (range.Low != _minValue)
                    return range.Low;
            }
            return null;
        }

        /// <summary>
        /// Mirror from the top: [0, 5] and [10, max] give 5. Null when every range ends at the
        /// maximum.
        /// </summary>
        public BigInteger? GetNoDefaultMaxValue()
        {
            foreach (var range in Ranges.Reverse<IntegerRange>())
            {
                if (range.High != _maxValue)
                    return range.High;
            }
            return null;
        }

        /// <summary>
        /// Returns the precision of the same end GetNoDefaultMinValue would return, or false when
        /// there is none; the max version below does the same for GetNoDefaultMaxValue.
        /// </summary>
        public bool GetIsNoDefaultMinValuePrecise()
        {
            foreach (var range in Ranges)
            {
                if (range.Low != _minValue)
                    return range.IsLowPrecise;
            }
            return false;
        }

        public bool GetIsNoDefaultMaxValuePrecise()
        {
            foreach (var range in Ranges.Reverse<IntegerRange>())
            {
                if (range.High != _maxValue)
                    return range.IsHighPrecise;
            }
            return false;
        }

        /// <summary>
        /// Replacing the bounds and rebalancing wraps any range now outside them. With bounds
        /// 0..255, [0, 300] first splits into [0, 255] and [0, 44], then merges back to [0, 255].
        /// Because 300 is at least 255/8, the flag becomes OverflowWithoutRestriction.
        /// </summary>
        public void SetBounds(BigInteger min, BigInteger max)
        {
            _minValue = min;
            _maxValue = max;
            BalanceRanges();
        }

        /// <summary>
        /// Only ranges strictly inside (-16383, 16383) get both ends marked exact; wider ranges
        /// keep their flags.
        /// </summary>
        public void MarkRangesAsPrecise()
        {
            for (int i = 0; i < Ranges.Count; i++)
            {
                var range = Ranges[i];
                if (-LoopOverflowThreshold < range.Low && range.High < LoopOverflowThreshold)
                    Ranges[i] = new IntegerRange(range.Low, range.High, true, true);
            }
        }

        /// <summary>
        /// Adds a fresh 1 but keeps the operand's own type, so the result wraps at that type's
        /// bounds instead of a promoted one.
        /// </summary>
        public static IntegerVirtualValue IncrementValue(IntegerVirtualValue value)
            => AdditionalProcess(value, One, value.Type);

        /// <summary>
        /// Subtracts a fresh 1 under the operand's own type, like IncrementValue.
        /// </summary>
        public static IntegerVirtualValue DecrementValue(IntegerVirtualValue value)
            => SubtractionProcess(value, One, value.Type);

        /// <summary>
        /// Uses promotion, so byte + byte yields an int-typed result.
        /// </summary>
        public static IntegerVirtualValue operator +(IntegerVirtualValue left, IntegerVirtualValue right)
            => AdditionalProcess(left, right, GetCommonType(left.Type, right.Type, true));

        public static IntegerVirtualValue AdditionalProcess(IntegerVirtualValue left, IntegerVirtualValue right, ITypeSymbol symbol)
        {
            // The symbol's type wins only when it is an integer type; otherwise the promoted
            // common type is used, as in the operator.
            if (symbol is { } && symbol.SpecialType.IsIntegerType())
                return AdditionalProcess(left, right, symbol.SpecialType);
            else
                return AdditionalProcess(left, right, GetCommonType(left.Type, right.Type, true));
        }

        private static IntegerVirtualValue AdditionalProcess(IntegerVirtualValue left, IntegerVirtualValue right, SpecialType type)
        {
            // Only the IntegersRelation origins of the operands carry over; other annotations are
            // dropped.
            var sumValue = new IntegerVirtualValue(type);
            sumValue.AppendAnnotations(left.FindAnnotations(OriginType.IntegersRelation));
            sumValue.AppendAnnotations(right.FindAnnotations(OriginType.IntegersRelation));

            sumValue.Ranges.Clear();
            var isInfOrSupOfRangeImprecise = false;
            foreach (var leftRange in left.Ranges)
            {
                foreach (var rightRange in right.Ranges)
                {
                    // Records whether any pair involves an inexact end sitting exactly at its
                    // operand's type bound. Such an end stands for "unknown", so wrapping it says
                    // nothing useful about overflow.
                    if (!leftRange.IsHighPrecise
                        && leftRange.High == left._maxValue
                        || !rightRange.IsHighPrecise
                        && rightRange.High == right._maxValue
                        || !leftRange.IsLowPrecise
                        && leftRange.Low == left._minValue
                        || !rightRange.IsLowPrecise
                        && rightRange.Low == right._minValue)
                    {
                        isInfOrSupOfRangeImprecise = true;
                    }

                    // Interval sum of every pair: [1, 2] + [10, 20] gives [11, 22]. Each end is
                    // exact only if both contributing ends are. Balancing then sorts and merges
                    // the pairs and wraps sums beyond the result type.
                    sumValue.Ranges.Add(new IntegerRange(
                        leftRange.Low + rightRange.Low,
                        leftRange.High + rightRange.High,
                        leftRange.IsLowPrecise & rightRange.IsLowPrecise,
                        leftRange.IsHighPrecise & rightRange.IsHighPrecise));
                }
            }
            sumValue.BalanceRanges();

            // The result is Set only when both operands are; the same rule is used by every binary
            // operator below.
            sumValue.State = left.State == VirtualState.Set && right.State == VirtualState.Set ? VirtualState.Set : VirtualState.Unknown;

            if (left.PossiblyOverflowed == OverflowState.Irrelevant || right.PossiblyOverflowed == OverflowState.Irrelevant)
                sumValue.PossiblyOverflowed = OverflowState.Irrelevant;

            // A plain Overflow or Underflow caused by an "unknown" bound end is downgraded to
            // Irrelevant. The WithoutRestriction variants and None are kept.
            if (isInfOrSupOfRangeImprecise && sumValue.PossiblyOverflowed is not (OverflowState.None or OverflowState.OverflowWithoutRestriction or OverflowState.UnderflowWithoutRestriction))
                sumValue.PossiblyOverflowed = OverflowState.Irrelevant;

            // The left operand's contract expression is preferred; the right one is used only when
            // the left has none.
            sumValue.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            sumValue.ContractType = ContainerUtils.GetContractType(left, right);

            return sumValue;
        }

        /// <summary>
        /// Promoted like +, so narrow operands give at least an int result.
        /// </summary>
        public static IntegerVirtualValue operator -(IntegerVirtualValue left, IntegerVirtualValue right)
            => SubtractionProcess(left, right, GetCommonType(left.Type, right.Type, true));

        public static IntegerVirtualValue SubtractionProcess(IntegerVirtualValue left, IntegerVirtualValue right, ITypeSymbol symbol)
        {
            if (symbol is { } && symbol.SpecialType.IsIntegerType())
                return SubtractionProcess(left, right, symbol.SpecialType);
            else
                return SubtractionProcess(left, right, GetCommonType(left.Type, right.Type, true));
        }

        /// <summary>
        /// Works in two modes. Without a shared relation site, each pair gives the interval
        /// difference [aLow - bHigh, aHigh - bLow]: [1, 5] - [2, 3] gives [-2, 3]. With a relation,
        /// ranges are paired by position and subtracted end by end, as in the examples below.
        /// </summary>
        private static IntegerVirtualValue SubtractionProcess(IntegerVirtualValue left, IntegerVirtualValue right, SpecialType type)
        {
            IntegerRange GetVectorSubstractionOfRanges(IntegerRange range1, IntegerRange range2)
            {
                // An exact end pair subtracts directly. Otherwise the smaller low (or larger high)
                // of the two ranges is used. So an inexact [2, 4] minus an exact [1, 1] gives [1,
                // 3].
                var newLow = range1.IsLowPrecise && range2.IsLowPrecise ? range1.Low - range2.Low : BigInteger.Min(range1.Low, range2.Low);
                var newHigh = range1.IsHighPrecise && range2.IsHighPrecise ? range1.High - range2.High : BigInteger.Max(range1.High, range2.High);
                // Reorders ends that came out reversed and swaps their precision flags. [1, 5]
                // minus [0, 10], all exact, gives low 1 and high -5, returned as [-5, 1].
                if (newLow >= newHigh)
                {
                    return new IntegerRange(
                        newHigh,
                        newLow,
                        range1.IsHighPrecise & range2.IsHighPrecise,
                        range1.IsLowPrecise & range2.IsLowPrecise);
                }
                return new IntegerRange(
                    newLow,
                    newHigh,
                    range1.IsLowPrecise & range2.IsLowPrecise,
                    range1.IsHighPrecise & range2.IsHighPrecise);
            }

            var subValue = new IntegerVirtualValue(type);
            subValue.AppendAnnotations(left.FindAnnotations(OriginType.IntegersRelation));
            subValue.AppendAnnotations(right.FindAnnotations(OriginType.IntegersRelation));

            subValue.Ranges.Clear();

            // a = [ 1, 5 ]
            // b = [ 1' ]
            // a - b = [ 0, 4 ] ((1-1') ^ (5 - 1'))
            // a = [ 1, 5 ]
            // b = [ 2' ]
            // a - b = [-1, 3 ] ((1-2') ^ (5 - 2'))
            var relationFound = TryGetRelationBetweenValues(left, right, out var val1Relation, out var val2Relation);
            var isInfOrSupOfRangeImprecise = false;
            foreach (var leftRange in left.Ranges)
            {
                foreach (var rightRange in right.Ranges)
                {
                    // Same "unknown bound end" test as in AdditionalProcess; it runs in both
                    // modes.
                    if (!leftRange.IsHighPrecise
                        && leftRange.High == left._maxValue
                        || !rightRange.IsHighPrecise
                        && rightRange.High == right._maxValue
                        || !leftRange.IsLowPrecise
                        && leftRange.Low == left._minValue
                        || !rightRange.IsLowPrecise
                        && rightRange.Low == right._minValue)
                    {
                        isInfOrSupOfRangeImprecise = true;
                    }

                    // Only the unrelated mode adds ranges inside the loop; the related mode builds
                    // its pairs after it.
                    if (!relationFound)
                    {
                        subValue.Ranges.Add(new IntegerRange(
                            leftRange.Low - rightRange.High,
                            leftRange.High - rightRange.Low,
                            leftRange.IsLowPrecise & rightRange.IsHighPrecise,
                            leftRange.IsHighPrecise & rightRange.IsLowPrecise));
                    }
                }
            }
            if (relationFound)
            {
                var leftRanges = left.Ranges.ToList();
                var rightRanges = right.Ranges.ToList();

                // A shorter list whose outer ends are exact is padded by cycling through its
                // ranges, so the position-wise pairing reaches every range of the longer list.
                // With one left range and three right ones, three copies are added.
                if (leftRanges.Count > 0
                    && leftRanges.Count < rightRanges.Count
                    && leftRanges.Last().IsHighPrecise
                    && leftRanges.First().IsLowPrecise)
                {
                    for (var i = 0; i < rightRanges.Count - leftRanges.Count + 1; i++)
                        leftRanges.Add(left.Ranges[i % left.Ranges.Count]);
                }
                else if (rightRanges.Count > 0
                         && rightRanges.Count < leftRanges.Count
                         && rightRanges.Last().IsHighPrecise
                         && rightRanges.First().IsLowPrecise)
                {
                    for (var i = 0; i < leftRanges.Count - rightRanges.Count + 1; i++)
                        rightRanges.Add(right.Ranges[i % right.Ranges.Count]);
                }

                // Zip stops at the shorter list; when no padding happened, the longer list's extra
                // ranges produce nothing.
                foreach ((var leftRange, var rightRange) in leftRanges.Zip(rightRanges, (l, r) => (l, r)))
                    subValue.Ranges.Add(GetVectorSubstractionOfRanges(leftRange, rightRange));
            }
            // Balancing sorts the pairwise results, merges them and wraps anything beyond the
            // result type.
            subValue.BalanceRanges();

            // Overflow flags follow the same two rules as in AdditionalProcess.
            if (left.PossiblyOverflowed == OverflowState.Irrelevant || right.PossiblyOverflowed == OverflowState.Irrelevant)
                subValue.PossiblyOverflowed = OverflowState.Irrelevant;

            if (isInfOrSupOfRangeImprecise
                && subValue.PossiblyOverflowed is not (OverflowState.None or OverflowState.OverflowWithoutRestriction or OverflowState.UnderflowWithoutRestriction))
            {
                subValue.PossiblyOverflowed = OverflowState.Irrelevant;
            }

            subValue.State = left.State == VirtualState.Set && right.State == VirtualState.Set ? VirtualState.Set : VirtualState.Unknown;

            // Contract follows the same left-first rule as the other binary operators.
            subValue.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            subValue.ContractType = ContainerUtils.GetContractType(left, right);

            return subValue;
        }

        private static bool TryGetRelationBetweenValues(IntegerVirtualValue value1, IntegerVirtualValue value2, out IntegersRelation val1Relation, out IntegersRelation val2Relation)
        {
            // Finds the first pair of relation annotations that share a Site and differ in
            // BelongsToAssignedValue, meaning one is on the assigned side and one is not. Both
            // outputs are null when no pair matches.
            foreach (var relation1 in value1.Annotations.OfType<IntegersRelation>())
            {
                foreach (var relation2 in value2.Annotations.OfType<IntegersRelation>())
                {
                    if (relation1.Site == relation2.Site && relation1.BelongsToAssignedValue != relation2.BelongsToAssignedValue)
                    {
                        val1Relation = relation1;
                        val2Relation = relation2;
                        return true;
                    }
                }
            }
            val1Relation = null;
            val2Relation = null;
            return false;
        }

        /// <summary>
        /// Promoted common type, with multiplication passed in as the combining function.
        /// </summary>
        public static IntegerVirtualValue operator *(IntegerVirtualValue left, IntegerVirtualValue right)
            => GetIntegerValueForMultiplicationOrDivision(
                                left, right,
                                (a, b) => a * b,
                                GetCommonType(left.Type, right.Type, true));

        public static IntegerVirtualValue MultiplicationProcess(IntegerVirtualValue left, IntegerVirtualValue right, ITypeSymbol symbol)
        {
            // Uses the symbol's type when it is an integer type, otherwise falls back to the
            // promoted type, as the operator does.
            if (symbol is { } && symbol.SpecialType.IsIntegerType())
                return GetIntegerValueForMultiplicationOrDivision(
                                left, right,
                                (a, b) => a * b,
                                symbol.SpecialType);
            else
                return GetIntegerValueForMultiplicationOrDivision(
                                left, right,
                                (a, b) => a * b,
                                GetCommonType(left.Type, right.Type, true));
        }

        public static IntegerVirtualValue operator /(IntegerVirtualValue left, IntegerVirtualValue right)
        {
            // Only a divisor range whose Low or High equals zero triggers this; a range containing
            // zero strictly inside does not.
            if (right.Ranges.Any(range => range.Low == BigInteger.Zero
                || range.High == BigInteger.Zero))
            {
                // The result is typed Int64 through the None mapping. It has no ranges, State
                // Unknown and no annotations.
                var stateValue = new IntegerVirtualValue(SpecialType.None);
                stateValue.Ranges.Clear();
                return stateValue;
            }

            return GetIntegerValueForMultiplicationOrDivision(
                                left, right,
                                (a, b) => a / b,
                                GetCommonType(left.Type, right.Type, true));
        }

        public static IntegerVirtualValue DivisionProcess(IntegerVirtualValue left, IntegerVirtualValue right, ITypeSymbol symbol)
        {
            // Same zero-divisor rule as the / operator, checked before the type is chosen.
            if (right.Ranges.Any(range => range.Low == BigInteger.Zero
                || range.High == BigInteger.Zero))
            {
                var stateValue = new IntegerVirtualValue(SpecialType.None);
                stateValue.Ranges.Clear();
                return stateValue;
            }

            if (symbol is { } && symbol.SpecialType.IsIntegerType())
                return GetIntegerValueForMultiplicationOrDivision(
                                left, right,
                                (a, b) => a / b,
                                symbol.SpecialType);
            else
                return GetIntegerValueForMultiplicationOrDivision(
                                left, right,
                                (a, b) => a / b,
                                GetCommonType(left.Type, right.Type, true));
        }

        private static IntegerVirtualValue GetIntegerValueForMultiplicationOrDivision(
                                IntegerVirtualValue left, IntegerVirtualValue right,
                                Func<BigInteger, BigInteger, BigInteger> calculateRange,
                                SpecialType commonType)
        {
            // Carries over only the IntegersRelation origins of both operands.
            var newValue = new IntegerVirtualValue(commonType);
            newValue.AppendAnnotations(left.FindAnnotations(OriginType.IntegersRelation));
            newValue.AppendAnnotations(right.FindAnnotations(OriginType.IntegersRelation));

            newValue.Ranges.Clear();
            var isZeroMultiplication = false;
            // A single zero operand makes the product knowable even when the other operand is a
            // wide range.
            if (left.IsSingleValue && left.GetMaxBound() == 0
                || right.IsSingleValue && right.GetMaxBound() == 0)
            {
                isZeroMultiplication = true;
            }

            // Apart from the zero case, a result is computed only when every range of both
            // operands is a single number. Otherwise the empty, Unknown value is returned.
            if (!isZeroMultiplication && (left.Ranges.Any(leftRange => leftRange.Low != leftRange.High)
                || right.Ranges.Any(rightRange => rightRange.Low != rightRange.High)))
            {
                return newValue;
            }

            foreach (var leftRange in left.Ranges)
            {
                foreach (var rightRange in right.Ranges)
                {
                    // Combines low with low and high with high. For single numbers that is exact:
                    // {2, 5} * {3} gives [6, 6] and [15, 15]. BigInteger division truncates toward
                    // zero, so 7/2 gives 3 and -7/2 gives -3. In the zero case, 0 * [1, 5] gives
                    // [0, 0], marked exact.
                    newValue.Ranges.Add(new IntegerRange(
                        calculateRange.Invoke(leftRange.Low, rightRange.Low),
                        calculateRange.Invoke(leftRange.High, rightRange.High),
                        isZeroMultiplication || leftRange.IsLowPrecise & rightRange.IsHighPrecise,
                        isZeroMultiplication || leftRange.IsHighPrecise & rightRange.IsLowPrecise));
                }
            }

            // Balancing sorts and merges the per-pair results and wraps them into the result
            // type's bounds.
            newValue.BalanceRanges();

            newValue.State = left.State == VirtualState.Set && right.State == VirtualState.Set ? VirtualState.Set : VirtualState.Unknown;

            newValue.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            newValue.ContractType = ContainerUtils.GetContractType(left, right);

            return newValue;
        }

        public static IntegerVirtualValue operator +(IntegerVirtualValue operand)
        {
            // GetCommonType with the same type twice and no promotion returns that type, except
            // that char becomes ushort.
            var newValue = new IntegerVirtualValue(GetCommonType(operand.Type, operand.Type, false));
            newValue.AppendAnnotations(operand.FindAnnotations(OriginType.IntegersRelation));

            newValue.Ranges.Clear();
            // Copies the ranges unchanged without balancing; State and contract are copied, and
            // only relation origins carry over.
            foreach (var range in operand.Ranges)
                newValue.Ranges.Add(new IntegerRange(
                    +range.Low,
                    +range.High,
                    range.IsLowPrecise,
                    range.IsHighPrecise));

            newValue.State = operand.State;

            newValue.ContractExpression = operand.ContractExpression;
            newValue.ContractType = operand.ContractType;

            return newValue;
        }

        /// <summary>
        /// Result type follows the same same-type, no-promotion rule as unary plus.
        /// </summary>
        public static IntegerVirtualValue operator -(IntegerVirtualValue operand)
        {
            var newValue = new IntegerVirtualValue(GetCommonType(operand.Type, operand.Type, false));
            newValue.AppendAnnotations(operand.FindAnnotations(OriginType.IntegersRelation));

            newValue.Ranges.Clear();
            // Walks the ranges from last to first, so negated ranges stay ascending: [2, 5] and
            // [8, 9] give [-9, -8] and [-5, -2]. Each range's precision flags are swapped along
            // with its ends. No BalanceRanges call follows, so results are not wrapped into the
            // type's bounds.
            for (var i = operand.Ranges.Count - 1; i >= 0; i--)
            {
                var range = operand.Ranges[i];
                newValue.Ranges.Add(new IntegerRange(
                    -range.High,
                    -range.Low,
                    range.IsHighPrecise,
                    range.IsLowPrecise));
            }

            newValue.State = operand.State;

            newValue.ContractExpression = operand.ContractExpression;
            newValue.ContractType = operand.ContractType;

            return newValue;
        }

        public static IntegerVirtualValue operator <(IntegerVirtualValue left, IntegerVirtualValue right)
        {
            // Narrows the left value to numbers below the right value's maximum. Only left's Value
            // and IntegersRelation origins are carried over.
            var newValue = new IntegerVirtualValue(GetCommonType(left.Type, right.Type, true));
            newValue.AppendAnnotations(left.FindAnnotations(OriginType.Value));
            newValue.AppendAnnotations(left.FindAnnotations(OriginType.IntegersRelation));

            newValue.Ranges.Clear();

            var rightMax = right.GetMaxBound();

            foreach (var range in left.Ranges)
            {
                // Ranges starting at or above rightMax are dropped. A crossing range is cut at
                // rightMax - 1 and takes right's max precision. So [0, 10] and [20, 30] below a
                // maximum of 25 give [0, 10] and [20, 24].
                if (range.Low >= rightMax)
                    continue;
                else
                {
                    var newLow = range.Low;
                    var newHigh = range.High >= rightMax ? rightMax - BigInteger.One : range.High;

                    var lowPrecise = range.IsLowPrecise;
                    var highPrecise = range.High >= rightMax ? right.GetIsMaxBoundPrecise() : range.IsHighPrecise;

                    newValue.Ranges.Add(new IntegerRange(newLow, newHigh, lowPrecise, highPrecise));
                }
            }

            newValue.BalanceRanges();

            newValue.State = left.State == VirtualState.Set && right.State == VirtualState.Set ? VirtualState.Set : VirtualState.Unknown;

            newValue.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            newValue.ContractType = ContainerUtils.GetContractType(left, right);

            return newValue;
        }

        public static IntegerVirtualValue operator <=(IntegerVirtualValue left, IntegerVirtualValue right)
        {
            // Same narrowing as <, keeping left's Value and relation origins.
            var newValue = new IntegerVirtualValue(GetCommonType(left.Type, right.Type, true));
            newValue.AppendAnnotations(left.FindAnnotations(OriginType.Value));
            newValue.AppendAnnotations(left.FindAnnotations(OriginType.IntegersRelation));

            newValue.Ranges.Clear();

            var rightMax = right.GetMaxBound();

            foreach (var range in left.Ranges)
            {
                // Inclusive version: ranges are cut at rightMax itself, so [20, 30] with a maximum
                // of 25 gives [20, 25].
                if (range.Low > rightMax)
                    continue;
                else
                {
                    var newLow = range.Low;
                    var newHigh = range.High > rightMax ? rightMax : range.High;

                    var lowPrecise = range.IsLowPrecise;
                    var highPrecise = range.High > rightMax ? right.GetIsMaxBoundPrecise() : range.IsHighPrecise;

                    newValue.Ranges.Add(new IntegerRange(newLow, newHigh, lowPrecise, highPrecise));
                }
            }

            newValue.BalanceRanges();

            newValue.State = left.State == VirtualState.Set && right.State == VirtualState.Set ? VirtualState.Set : VirtualState.Unknown;

            newValue.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            newValue.ContractType = ContainerUtils.GetContractType(left, right);

            return newValue;
        }

        public static IntegerVirtualValue operator >(IntegerVirtualValue left, IntegerVirtualValue right)
        {
            // Narrows the left value to numbers above the right value's minimum.
            var newValue = new IntegerVirtualValue(GetCommonType(left.Type, right.Type, true));
            newValue.AppendAnnotations(left.FindAnnotations(OriginType.Value));
            newValue.AppendAnnotations(left.FindAnnotations(OriginType.IntegersRelation));

            newValue.Ranges.Clear();

            var rightMin = right.GetMinBound();

            foreach (var range in left.Ranges)
            {
                // Ranges ending at or below rightMin are dropped, and a crossing range starts at
                // rightMin + 1. So [0, 10] and [20, 30] above a minimum of 5 give [6, 10] and [20,
                // 30].
                if (range.High <= rightMin)
                    continue;
                else
                {
                    var newLow = range.Low <= rightMin ? rightMin + BigInteger.One : range.Low;
                    var newHigh = range.High;

                    var lowPrecise = range.Low <= rightMin ? right.GetIsMinBoundPrecise() : range.IsLowPrecise;
                    var highPrecise = range.IsHighPrecise;

                    newValue.Ranges.Add(new IntegerRange(newLow, newHigh, lowPrecise, highPrecise));
                }
            }

            newValue.BalanceRanges();

            newValue.State = left.State == VirtualState.Set && right.State == VirtualState.Set ? VirtualState.Set : VirtualState.Unknown;

            newValue.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            newValue.ContractType = ContainerUtils.GetContractType(left, right);

            return newValue;
        }

        public static IntegerVirtualValue operator >=(IntegerVirtualValue left, IntegerVirtualValue right)
        {
            // Inclusive counterpart of >, keeping left's Value and relation origins.
            var newValue = new IntegerVirtualValue(GetCommonType(left.Type, right.Type, true));
            newValue.AppendAnnotations(left.FindAnnotations(OriginType.Value));
            newValue.AppendAnnotations(left.FindAnnotations(OriginType.IntegersRelation));

            newValue.Ranges.Clear();

            var rightMin = right.GetMinBound();

            foreach (var range in left.Ranges)
            {
                // Crossing ranges start at rightMin itself: a minimum of 5 turns [0, 10] into [5,
                // 10].
                if (range.High < rightMin)
                    continue;
                else
                {
                    var newLow = range.Low < rightMin ? rightMin : range.Low;
                    var newHigh = range.High;

                    var lowPrecise = range.Low < rightMin ? right.GetIsMinBoundPrecise() : range.IsLowPrecise;
                    var highPrecise = range.IsHighPrecise;

                    newValue.Ranges.Add(new IntegerRange(newLow, newHigh, lowPrecise, highPrecise));
                }
            }

            newValue.BalanceRanges();

            newValue.State = left.State == VirtualState.Set && right.State == VirtualState.Set ? VirtualState.Set : VirtualState.Unknown;

            newValue.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            newValue.ContractType = ContainerUtils.GetContractType(left, right);

            return newValue;
        }

        /// <summary>
        /// The cast throws InvalidCastException when the other value is not an integer value.
        /// </summary>
        IVirtualValue IVirtualValue.AndOperator(IVirtualValue other)
            => this & (IntegerVirtualValue)other;

        public static IntegerVirtualValue operator &(IntegerVirtualValue left, IntegerVirtualValue right)
        {
            // Computes the intersection of both sets, with no promotion of the type.
            var newValue = new IntegerVirtualValue(GetCommonType(left.Type, right.Type, false));

            newValue.Ranges.Clear();

            var i = 0;
            var j = 0;
            // Two-pointer walk over both ascending lists, advancing whichever range ends first, or
            // both on a tie. [0, 10] and [20, 30] intersected with [5, 25] give [5, 10] and [20,
            // 25]. Each end's precision comes from the range that supplies it; on equal lows the
            // right range's flag is used.
            while (i < left.Ranges.Count && j < right.Ranges.Count)
            {
                var leftRange = left.Ranges[i];
                var rightRange = right.Ranges[j];

                if (leftRange.High < rightRange.Low) i++;
                else if (rightRange.High < leftRange.Low) j++;
                else
                {
                    var low = leftRange.Low > rightRange.Low ? leftRange.Low : rightRange.Low;
                    var high = leftRange.High < rightRange.High ? leftRange.High : rightRange.High;

                    var lowPrecise = leftRange.Low > rightRange.Low ? leftRange.IsLowPrecise : rightRange.IsLowPrecise;
                    var highPrecise = leftRange.High < rightRange.High ? leftRange.IsHighPrecise : rightRange.IsHighPrecise;

                    newValue.Ranges.Add(new IntegerRange(low, high, lowPrecise, highPrecise));

                    if (high == leftRange.High)
                        i++;
                    if (high == rightRange.High)
                        j++;
                }
            }

            newValue.BalanceRanges();

            // An empty intersection leaves no ranges, yet State can still be Set.
            newValue.State = left.State == VirtualState.Set && right.State == VirtualState.Set ? VirtualState.Set : VirtualState.Unknown;

            newValue.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            newValue.ContractType = ContainerUtils.GetContractType(left, right);
            // Annotations are the union of both sides, except that Value origins come from the
            // left only and relation annotations survive only when both sides hold them.
            if (left.Annotations.Any() || right.Annotations.Any())
            {
                newValue._annotations = [];
                newValue._annotations.UnionWith(left.Annotations);
                newValue._annotations.UnionWith(right.Annotations);
                newValue.RemoveAnnotations(OriginType.Value);
                newValue.AppendAnnotations(left.FindAnnotations(OriginType.Value));
                newValue.RemoveAnnotations(newValue._annotations.Where(a => a is IntegersRelation
                                                            && (!left.Annotations.Contains(a)
                                                                || !right.Annotations.Contains(a))));
            }

            // The result records the left operand as its parent.
            newValue.Parent = left;

            return newValue;
        }

        public IntegerVirtualValue BitwiseAnd(IntegerVirtualValue other)
        {
            var firstValue = this;
            var secondValue = other;

            // Unpromoted common type; its bounds limit the candidate ranges built for inexact
            // cases.
            var commonType = GetCommonType(firstValue.Type, secondValue.Type, false);
            TypeUtils.GetMinAndMaxValues(commonType, out var min, out var max);

            var newValue = new IntegerVirtualValue(commonType);
            newValue.Ranges.Clear();

            // Every pair of ranges contributes candidate ranges. Balancing then merges them into
            // one over-approximation of the possible results.
            foreach (var firstRange in firstValue.Ranges)
            {
                foreach (var secondRange in secondValue.Ranges)
                {
                    BitwiseAnd(firstRange, secondRange, in min, in max, newValue.Ranges);
                }
            }

            newValue.BalanceRanges();

            newValue.State = firstValue.State == VirtualState.Set && secondValue.State == VirtualState.Set
                ? VirtualState.Set
                : VirtualState.Unknown;

            newValue.ContractExpression = firstValue.ContractExpression ?? secondValue.ContractExpression;
            newValue.ContractType = ContainerUtils.GetContractType(firstValue, secondValue);

            return newValue;
        }

        /// <summary>
        /// Two single numbers are combined exactly with two's-complement AND: 12 &amp; 10 gives 8,
        /// and -1 &amp; 5 gives 5. Otherwise candidates come from the two highs and the two lows,
        /// plus 0 whenever either range contains 0.
        /// </summary>
        private static void BitwiseAnd(IntegerRange range1, IntegerRange range2, in BigInteger min, in BigInteger max, List<IntegerRange> rangeToAppend)
        {
            if (range1.High == range1.Low && range2.High == range2.Low)
            {
                BigInteger constant = range1.High & range2.High;
                rangeToAppend.Add(new IntegerRange(constant, constant));
            }
            else
            {
                rangeToAppend.Add(CalculateAndRange(range1.High, range2.High, min, max));
                rangeToAppend.Add(CalculateAndRange(range1.Low, range2.Low, min, max));
                if (range1.Contains(0) || range2.Contains(0))
                    rangeToAppend.Add(new IntegerRange(0, 0));
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException when the other value is not an integer value.
        /// </summary>
        IVirtualValue IVirtualValue.OrOperator(IVirtualValue other) =>
            this | (IntegerVirtualValue)other;

        /// <summary>
        /// The union records the right operand as its parent, unlike &amp; which records the left.
        /// </summary>
        public static IntegerVirtualValue operator |(IntegerVirtualValue left, IntegerVirtualValue right)
        {
            var orValue = CalculateOr(left, right);
            orValue.Parent = right;
            return orValue;
        }

        /// <summary>
        /// Merges the two ascending lists: a range lying wholly before the other side's current
        /// range is copied, and an overlapping pair becomes its hull, advancing both sides. [0, 5]
        /// and [10, 12] with [3, 8] give [0, 8] and [10, 12].
        /// </summary>
        private static IntegerVirtualValue CalculateOr(IntegerVirtualValue left, IntegerVirtualValue right)
        {
            var newValue = new IntegerVirtualValue(GetCommonType(left.Type, right.Type, false));
            newValue.Ranges.Clear();

            var i = 0;
            var j = 0;
            while (i < left.Ranges.Count || j < right.Ranges.Count)
            {
                if (i == left.Ranges.Count)
                {
                    newValue.Ranges.Add(new IntegerRange(
                        right.Ranges[j].Low,
                        right.Ranges[j].High,
                        right.Ranges[j].IsLowPrecise,
                        right.Ranges[j].IsHighPrecise));
                    j++;
                }
                else if (j == right.Ranges.Count)
                {
                    newValue.Ranges.Add(new IntegerRange(
                        left.Ranges[i].Low,
                        left.Ranges[i].High,
                        left.Ranges[i].IsLowPrecise,
                        left.Ranges[i].IsHighPrecise));
                    i++;
                }
                else
                {
                    var leftRange = left.Ranges[i];
                    var rightRange = right.Ranges[j];

                    if (leftRange.High < rightRange.Low)
                    {
                        newValue.Ranges.Add(new IntegerRange(
                            leftRange.Low,
                            leftRange.High,
                            leftRange.IsLowPrecise,
                            leftRange.IsHighPrecise));
                        i++;
                    }
                    else if (rightRange.High < leftRange.Low)
                    {
                        newValue.Ranges.Add(new IntegerRange(
                            rightRange.Low,
                            rightRange.High,
                            rightRange.IsLowPrecise,
                            rightRange.IsHighPrecise));
                        j++;
                    }
                    else
                    {
                        var low = leftRange.Low <= rightRange.Low ? leftRange.Low : rightRange.Low;
                        var high = leftRange.High >= rightRange.High ? leftRange.High : rightRange.High;

                        var lowPrecise = leftRange.IsLowPrecise && rightRange.IsLowPrecise;
                        var highPrecise = leftRange.IsHighPrecise && rightRange.IsHighPrecise;

                        newValue.Ranges.Add(new IntegerRange(low, high, lowPrecise, highPrecise));

                        i++;
                        j++;
                    }
                }
            }

            newValue.ContractExpression = left.ContractExpression ?? right.ContractExpression;
            newValue.ContractType = ContainerUtils.GetContractType(left, right);
            // Needed because a hull can overlap ranges copied after it: [0, 5] with [3, 8] and [7,
            // 20] first yields [0, 8] and [7, 20], and balancing merges them into [0, 20].
            newValue.BalanceRanges();

            newValue.State = left.State == VirtualState.Set && right.State == VirtualState.Set ? VirtualState.Set : VirtualState.Unknown;
            if (left.Annotations.Any() || right.Annotations.Any())
            {
                newValue._annotations = [];
                newValue._annotations.UnionWith(left.Annotations);
                newValue._annotations.UnionWith(right.Annotations);
                // When only one side was compared to zero and that side cannot be zero, the
                // ComparedToZero mark is dropped from the union. Relation annotations are kept
                // only when both sides hold them.
                var isLeftZeroCompared = left.ContainsAnnotation(UtilizationEventType.ComparedToZero);
                var isRightZeroCompared = right.ContainsAnnotation(UtilizationEventType.ComparedToZero);
                if (isLeftZeroCompared && !left.IsInRange(BigInteger.Zero) && !isRightZeroCompared)
                {
                    newValue.RemoveAnnotations(UtilizationEventType.ComparedToZero);
                }
                else if (isRightZeroCompared && !right.IsInRange(BigInteger.Zero) && !isLeftZeroCompared)
                {
                    newValue.RemoveAnnotations(UtilizationEventType.ComparedToZero);
                }
                newValue.RemoveAnnotations(newValue._annotations.Where(a => a is IntegersRelation
                                                            && (!left.Annotations.Contains(a)
                                                                || !right.Annotations.Contains(a))));
            }

            return newValue;
        }

        /// <summary>
        /// Bounds the AND of two limits. Two positives give [0, smaller], so 12 and 10 give [0,
        /// 10]. A positive paired with the type maximum gives [0, max - |other + 1|]; with -5 that
        /// is [0, max - 4]. Any other case with a positive gives [0, larger], so 6 and -3 give [0,
        /// 6]. Two negatives give [min, ...]: [min, -1] if both are min, [min, larger] if one is,
        /// otherwise [min, smaller]. A zero paired with a non-positive gives the full range.
        /// </summary>
        internal static IntegerRange CalculateAndRange(BigInteger limit1, BigInteger limit2, in BigInteger min, in BigInteger max)
        {
            if (limit1 > 0 || limit2 > 0)
            {
                if (limit1 > 0 && limit2 > 0)
                    return new IntegerRange(0, BigInteger.Min(limit1, limit2));
                else if (limit1 == max || limit2 == max)
                {
                    return new IntegerRange(
                        0,
                        max - (BigInteger.Abs(BigInteger.Min(limit1, limit2) + BigInteger.One)));
                }
                else
                    return new IntegerRange(0, BigInteger.Max(limit1, limit2));
            }
            else if (limit1 < 0 && limit2 < 0)
            {
                if (limit1 == min && limit2 == min)
                    return new IntegerRange(min, -1);
                else if (limit1 == min || limit2 == min)
                    return new IntegerRange(min, BigInteger.Max(limit1, limit2));
                else
                    return new IntegerRange(min, BigInteger.Min(limit1, limit2));
            }
            else
                return new IntegerRange(min, max);
        }

        /// <summary>
        /// Each own range must lie wholly inside one single range of the other value, so [2, 3] and
        /// [8, 8] are a subset of [0, 5] and [7, 9]. An empty own list gives true.
        /// </summary>
        public bool IsSubsetOf(IntegerVirtualValue other)
        {
            bool result = true;
            var otherRanges = other.GetRanges();

            foreach (var range in Ranges)
            {
                bool containsRange = false;

                foreach (var otherRange in otherRanges)
                {
                    if (otherRange.Low <= range.Low && otherRange.High >= range.High)
                    {
                        containsRange = true;
                        break;
                    }
                }

                if (!containsRange)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        public IVirtualValue NotOperator()
            => !this;

        /// <summary>
        /// Complements within the unpromoted type's bounds: the gap before the first range, each
        /// gap between neighbours, and the gap after the last. For byte, [10, 20] and [30, 40] give
        /// [0, 9], [21, 29] and [41, 255].
        /// </summary>
        public static IntegerVirtualValue operator !(IntegerVirtualValue other)
        {
            var roValue = new IntegerVirtualValue(GetCommonType(other.Type, other.Type, false));

            // The complement of nothing is the whole type. ResetToDefault also sets State Unknown
            // and marks the result assigned.
            if (other.Ranges.Count == 0)
            {
                roValue.ResetToDefault();
                return roValue;
            }

            roValue.Ranges.Clear();

            var firstRange = other.Ranges.First();
            if (firstRange.Low > roValue._minValue)
                roValue.Ranges.Add(new IntegerRange(roValue._minValue, firstRange.Low - BigInteger.One));

            for (int i = 0; i < other.Ranges.Count - 1; i++)
            {
                var leftRange = other.Ranges[i];
                var rightRange = other.Ranges[i + 1];

                // A gap between two ranges takes its precision from the neighbouring ends. The
                // outer gaps use the two-argument constructor's default flags.
                roValue.Ranges.Add(new IntegerRange(leftRange.High + BigInteger.One, rightRange.Low - BigInteger.One, leftRange.IsHighPrecise, rightRange.IsLowPrecise));
            }

            var lastRange = other.Ranges.Last();
            if (lastRange.High < roValue._maxValue)
                roValue.Ranges.Add(new IntegerRange(lastRange.High + BigInteger.One, roValue._maxValue));

            roValue.BalanceRanges();

            roValue.State = other.State;

            roValue.ContractExpression = other.ContractExpression;
            roValue.ContractType = other.ContractType;

            // Annotations and contract are copied unchanged from the operand.
            if (other.Annotations.Any())
            {
                roValue._annotations = new HashSet<IVariableAnnotation>();
                roValue._annotations.UnionWith(other.Annotations);
            }

            return roValue;
        }

        /// <summary>
        /// Plain membership test against every range, with no regard to precision flags.
        /// </summary>
        public bool IsInRange(BigInteger value)
        {
            foreach (var range in Ranges)
            {
                if (range.Low <= value && value <= range.High)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts a number only where it is known exactly: at an exact end, or strictly inside a
        /// range whose two ends are both exact. For [0 exact, 10 inexact], 0 qualifies while 5 and
        /// 10 do not.
        /// </summary>
        public bool IsInPreciseRange(BigInteger value)
        {
            foreach (var range in Ranges)
            {
                if (range.IsLowPrecise && value == range.Low)
                    return true;
                if (range.IsHighPrecise && value == range.High)
                    return true;
                if (range.IsLowPrecise && range.IsHighPrecise && range.Low < value && value < range.High)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Alternates forward and backward, one number at a time, so [1, 3] yields 1, 3, 2, 2, 3,
        /// 1. It is lazy, so callers can stop after the first few extremes.
        /// </summary>
        public IEnumerator<BigInteger> GetMinAndMaxValuesEnumerator()
        {
            var enumerator = GetEnumerator();
            var reverseEnumerator = GetReverseEnumerator();
            while (enumerator.MoveNext() && reverseEnumerator.MoveNext())
            {
                yield return enumerator.Current;
                yield return reverseEnumerator.Current;
            }
        }

        /// <summary>
        /// Yields each number in list order, reading the range bounds again on every step.
        /// </summary>
        public IEnumerator<BigInteger> GetEnumerator()
        {
            for (int i = 0; i < Ranges.Count; i++)
                for (var value = Ranges[i].Low; value <= Ranges[i].High; value += BigInteger.One)
                    yield return value;
        }

        public IEnumerator<BigInteger> GetReverseEnumerator()
        {
            for (int i = Ranges.Count - 1; i >= 0; i--)
                for (var value = Ranges[i].High; value >= Ranges[i].Low; value -= BigInteger.One)
                    yield return value;
        }

        /// <summary>
        /// Compares ranges, Type and annotations, including utilization events.
        /// </summary>
        public bool PreciseEquals(IVirtualValue other)
            => Equals(other,
                      valueOnly: false,
                      compareUtilization: true);

        /// <summary>
        /// Compares ranges, Type and annotations, ignoring utilization events.
        /// </summary>
        public override bool Equals(object obj)
            => Equals(obj,
                      valueOnly: false,
                      compareUtilization: false);

        public bool Equals(object obj, bool valueOnly = false, bool compareUtilization = false)
        {
            // valueOnly skips annotations entirely, so asking for utilization comparison at the
            // same time is rejected with ArgumentException.
            if (valueOnly && compareUtilization)
                throw new ArgumentException($"'{nameof(compareUtilization)}' argument should not be set to 'true' " +
                                            $"when '{nameof(valueOnly)}' argument is set to 'true'");

            // A non-integer argument falls back to reference comparison.
            if (obj is not IntegerVirtualValue other)
                return ReferenceEquals(this, obj);

            // Ranges are compared position by position, including both precision flags. State,
            // contract, Assigned and bounds play no part.
            bool rangesEqual = Ranges.Count == other.Ranges.Count;
            if (rangesEqual)
            {
                for (var i = 0; i < Ranges.Count; i++)
                {
                    if (Ranges[i].Low != other.Ranges[i].Low
                        || Ranges[i].High != other.Ranges[i].High
                        || Ranges[i].IsHighPrecise != other.Ranges[i].IsHighPrecise
                        || Ranges[i].IsLowPrecise != other.Ranges[i].IsLowPrecise)
                    {
                        rangesEqual = false;
                    }
                }
            }

            return Type == other.Type
                   && rangesEqual
                   && (valueOnly || AnnotationUtils.AreAnnotationsEqual(_annotations, other._annotations, compareUtilization));
        }

        /// <summary>
        /// Built from the ranges alone. Values that Equals calls equal have identical range lists,
        /// so they produce the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return Ranges.Aggregate(0, (accum, prev) => accum ^ prev.GetHashCode());
        }

        /// <summary>
        /// Null-safe: two nulls are equal, and null compared with a value is not. It uses the
        /// Equals override, which ignores utilization events.
        /// </summary>
        public static bool operator ==(IntegerVirtualValue a, IntegerVirtualValue b)
            => a?.Equals(b) ?? ReferenceEquals(a, b);

        public static bool operator !=(IntegerVirtualValue a, IntegerVirtualValue b)
            => !(a?.Equals(b) ?? ReferenceEquals(a, b));

        /// <summary>
        /// The ordering BalanceRanges sorts by before merging.
        /// </summary>
        private static readonly IntegerRangesComparer IntegerRangesComparer = new IntegerRangesComparer();

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();

            // Each range prints as "[low, high]", followed by the value-wide markers for Assigned,
            // contract type and annotation types. The markers repeat after every range, and a
            // value with no ranges prints as an empty string.
            foreach (var range in Ranges)
            {
                s.AppendFormat("[{0}, {1}]{2}{3}{4} ",
                    range.Low,
                    range.High,
                    Assigned ? $"(Asgnd)" : string.Empty,
                    ContractExpression is not null ? $"(Ctr:{ContractType})" : string.Empty,
                    Annotations.Any() ? $"({string.Join(",", Annotations.Select(item => item.TypeString))})" : string.Empty);
            }

            // Ranges are separated by single spaces; the trailing one is trimmed.
            return s.ToString().TrimEnd(' ');
        }
    }
}
