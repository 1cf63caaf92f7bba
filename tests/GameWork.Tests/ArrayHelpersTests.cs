/*
 * Checks two sorted-collection helpers: AddUniqueItemInOrder with IntComparer must skip a value
 * the DynamicArray already holds, and IntervalSet.AddInterval must fuse a new interval with every
 * stored interval it overlaps.
 */
using GameWork.Types;
using Xunit;

namespace GameWork.Tests
{
    public class ArrayHelpersTests
    {
        [Fact]
        public void AddUniqueItemInOrderSkipsAValueAlreadyPresent()
        {
            DynamicArray<int> values = new DynamicArray<int>();
            values.AddUniqueItemInOrder(9, new IntComparer());
            values.AddUniqueItemInOrder(5, new IntComparer());
            values.AddUniqueItemInOrder(2, new IntComparer());

            // The repeated 5 must not be inserted, so Count stays 3 and the item at index 2 is
            // still 2.
            values.AddUniqueItemInOrder(5, new IntComparer());

            Assert.Equal(3, values.Count);
            Assert.Equal(2, values[2]);
        }

        [Fact]
        public void IntervalSetMergesEveryIntervalANewOneOverlaps()
        {
            IntervalSet set = new IntervalSet();
            set.AddInterval(new Interval(0, 1));
            set.AddInterval(new Interval(2, 3));
            set.AddInterval(new Interval(4, 5));
            set.AddInterval(new Interval(6, 7));

            // [0.5, 4.5] overlaps [0,1], [2,3] and [4,5], which fuse into [0,5]; [6,7] does not
            // overlap it and stays separate.
            set.AddInterval(new Interval(0.5f, 4.5f));

            Assert.Equal(2, set.Intervals.Count);
            Assert.Equal(new Interval(0, 5), set.Intervals[0]);
            Assert.Equal(new Interval(6, 7), set.Intervals[1]);
        }
    }
}
