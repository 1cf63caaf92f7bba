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
        /// overlap found in the middle stops the search.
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
                    // Setting min and max to middle ends the loop with middle as the overlapping
                    // slot.
                    min = max = middle;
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
                    // Merges only with this one interval; if newInt is wide enough to also reach
                    // the next ones, they are not merged here.
                    Intervals[middle] = Interval.UnionOfOverlappingIntervals(newInt, overlappingInterval);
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
