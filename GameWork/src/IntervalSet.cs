using System;
using System.Linq;

namespace GameWork
{
    /**
     * A set of non-overlapping intervals.
     */
    public class IntervalSet
    {
        /// <summary>
        /// Kept sorted by Min and non-overlapping, which the binary search in AddInterval depends
        /// on.
        /// </summary>
        public readonly DynamicArray<Interval> Intervals;

        public IntervalSet()
        {
            Intervals = new DynamicArray<Interval>();
        }

        /// <summary>
        /// Binary search for the first interval that the new one does not lie entirely after; an
        /// overlap found in the middle goes on searching to its left.
        /// </summary>
        public void AddInterval(Interval newInt)
        {
            int min = 0;
            int max = Intervals.Count;
            int middle = 0;

            while (min < max)
            {
                middle = (min + max) / 2;

                Interval middleInt = Intervals[middle];
                if (newInt.Min > middleInt.Max)
                {
                    min = middle + 1;
                }
                else if (newInt.Max < middleInt.Min)
                {
                    max = middle;
                }
                else
                {
                    // An earlier interval may overlap too, so the search goes on to the left.
                    max = middle;
                }
            }
            middle = min;

            // add the interval in the position
            if (Intervals.Count == middle)
            {
                Intervals.Add(newInt);
            }
            else
            {
                Interval overlappingInterval = Intervals[middle];
                if (newInt.Overlaps(overlappingInterval))
                {
                    // Merges with this first overlapping interval and then with every next one the
                    // union reaches.
                    Intervals[middle] = Interval.UnionOfOverlappingIntervals(newInt, overlappingInterval);
                    while (middle + 1 < Intervals.Count && Intervals[middle].Overlaps(Intervals[middle + 1]))
                    {
                        Intervals[middle] = Interval.UnionOfOverlappingIntervals(Intervals[middle], Intervals[middle + 1]);
                        Intervals.Remove(middle + 1);
                    }
                }
                else
                {
                    // No overlap means newInt lies wholly before this interval, so inserting it
                    // here keeps the order.
                    Intervals.Insert(newInt, middle);
                }
            }
        }
    }
}
