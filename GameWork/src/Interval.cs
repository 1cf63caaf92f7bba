/*
 * Holds a closed range of floats from Min to Max, with overlap tests, set operations and interval
 * arithmetic. Intersection and union return InvalidInterval, with both ends at positive infinity,
 * when the inputs are disjoint, so callers test results with IsInvalid. Arithmetic builds each
 * result bound from the extreme combinations of the input bounds.
 */
using System;

namespace GameWork
{
    public struct Interval
    {
        public static Interval InvalidInterval = new Interval(float.PositiveInfinity, float.PositiveInfinity);
        public const float InvalidCoordinate = float.PositiveInfinity;
        /// <summary>
        /// Its ends are finite, so IsInfinite is false for it, and IsBounded is true.
        /// </summary>
        public static Interval LargestInterval = new Interval(float.MinValue, float.MaxValue);
        public float Min;
        public float Max;
        public Interval(float min, float max)
        {
            Min = min;
            Max = max;
        }
        public bool Equals(Interval i)
        {
            return i.Min == Min && i.Max == Max;
        }
        public bool Overlaps(Interval i)
        {
            // Touching endpoints count as overlap: [0,1] overlaps [1,2].
            return Max >= i.Min && Min <= i.Max;
        }
        public bool OverlapsOpen(Interval i)
        {
            // Touching endpoints don't count: [0,1] and [1,2] give false.
            return Max > i.Min && Min < i.Max;
        }
        public bool Contains(float val)
        {
            return Min <= val && Max >= val;
        }
        public bool IsZeroSize()
        {
            return Min == Max;
        }

        /// <summary>
        /// answer whether this interval is invalid
        /// </summary>
        public bool IsInvalid()
        {
            return Min == Max && InvalidCoordinate == Min;
        }
        public bool IsBounded()
        {
            // True when at least one end is finite, so [0, +infinity] passes.
            return MiscMath.IsFinite(Min) || MiscMath.IsFinite(Max);
        }
        public bool IsInfinite()
        {
            return Min == Single.NegativeInfinity && Max == Single.PositiveInfinity;
        }

        public static Interval Intersection(Interval a, Interval b)
        {
            // Touching inputs give a zero-size result: [0,1] and [1,2] give [1,1].
            if (a.Max >= b.Min && a.Min <= b.Max)
            {
                Interval c = new Interval(
                  Math.Max(a.Min, b.Min),
                  Math.Min(a.Max, b.Max));
                return c;
            }
            else
                return InvalidInterval;
        }
        public static Interval UnionOfOverlappingIntervals(Interval a, Interval b)
        {
            if (a.Max >= b.Min && a.Min <= b.Max)
            {
                return new Interval(
                  Math.Min(a.Min, b.Min),
                  Math.Max(a.Max, b.Max)
                  );
            }
            else
                return InvalidInterval;
        }
        /// <summary>
        /// Overlapping inputs merge into one span; disjoint ones yield whichever starts first, e.g.
        /// [5,6] and [0,1] give [0,1].
        /// </summary>
        public static Interval EarliestContinuousInterval(Interval a, Interval b)
        {
            if (a.Max >= b.Min && a.Min <= b.Max)
                return UnionOfOverlappingIntervals(a, b);
            else
            {
                if (a.Min < b.Min)
                    return a;
                else
                    return b;
            }
        }
        /// <summary>
        /// Changes this value in place; called on a copy, such as one returned by a property, the
        /// original stays the same.
        /// </summary>
        public void Expand(Interval a)
        {
            Min = Math.Min(Min, a.Min);
            Max = Math.Max(Max, a.Max);
        }

        public static Interval operator +(Interval a, float f)
        {
            Interval c;
            c.Min = a.Min + f;
            c.Max = a.Max + f;
            return c;
        }
        public static Interval operator -(Interval a, float f)
        {
            Interval c;
            c.Min = a.Min - f;
            c.Max = a.Max - f;
            return c;
        }
        /// <summary>
        /// multiplies interval by scalar
        /// </summary>
        public static Interval operator *(Interval a, float f)
        {
            Interval c;
            // A negative scalar flips the order of the bounds: [1,3] * -2 gives [-6,-2].
            c.Min = Math.Min(a.Min * f, a.Max * f);
            c.Max = Math.Max(a.Min * f, a.Max * f);
            return c;
        }
        public static Interval operator +(Interval a, Interval b)
        {
            Interval c;
            c.Min = a.Min + b.Min;
            c.Max = a.Max + b.Max;
            return c;
        }
        public static Interval operator -(Interval a, Interval b)
        {
            Interval c;
            // Each bound subtracts the opposite bound of b: [1,3] - [0,2] gives [-1,3].
            c.Min = a.Min - b.Max;
            c.Max = a.Max - b.Min;
            return c;
        }
        /// <summary>
        /// multiplies interval by interval
        /// </summary>
        public static Interval operator *(Interval a, Interval b)
        {
            Interval c;
            // All four products are needed when signs mix: [-1,2] * [3,4] gives products -3, -4,
            // 6, 8, so [-4,8].
            c.Min = Math.Min(Math.Min(a.Min * b.Min, a.Min * b.Max), Math.Min(a.Max * b.Min, a.Max * b.Max));
            c.Max = Math.Max(Math.Max(a.Min * b.Min, a.Min * b.Max), Math.Max(a.Max * b.Min, a.Max * b.Max));
            return c;
        }
        public static Interval operator /(Interval num, Interval den)
        {
            Interval factor;
            // The reciprocals swap ends: [2,4] / [1,2] uses factor [0.5,1] and gives [1,4].
            factor.Min = 1f / den.Max;
            factor.Max = 1f / den.Min;
            return num * factor;
        }
    }
}
