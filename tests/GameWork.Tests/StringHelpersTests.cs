/*
 * Tests two StringBuilder number appenders. AppendInt is run on the largest int inside a task with
 * a ten-second wait, so a call that never returns fails the test instead of hanging the run.
 * AppendDouble is given values below one, which must keep the 0 before the decimal point.
 */
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GameWork.Tests
{
    public class StringHelpersTests
    {
        [Fact]
        public void AppendIntWritesIntMaxValue()
        {
            // Game Logic Options shows GameParameters.MaxSimultaneousEnemies, which is int.MaxValue.
            StringBuilder text = new StringBuilder();
            Task append = Task.Run(() => StringHelpers.AppendInt(text, int.MaxValue));
            Assert.True(append.Wait(10000), "AppendInt did not return");
            Assert.Equal("2147483647", text.ToString());
        }

        [Fact]
        public void AppendDoubleKeepsTheLeadingZeroOfSmallValues()
        {
            StringBuilder text = new StringBuilder();
            StringHelpers.AppendDouble(text, 0.05, 3);
            text.Append(' ');
            // Both values go into one builder, separated by a space, so the expected string also
            // shows that each call appends to the end.
            StringHelpers.AppendDouble(text, 0.0625, 4);
            Assert.Equal("0.05 0.0625", text.ToString());
        }
    }
}
