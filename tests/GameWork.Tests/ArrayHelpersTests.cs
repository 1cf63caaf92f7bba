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

            values.AddUniqueItemInOrder(5, new IntComparer());

            Assert.Equal(3, values.Count);
            Assert.Equal(2, values[2]);
        }
    }
}
