/*
 * Checks that a ReplayController enabled on a replay system in EReplayMode.None reports a
 * SkipForward event as unhandled.
 */
using GameWork.Input;
using Xunit;

namespace Inversion2D.Tests
{
    public class ReplayControllerTests
    {
        [Fact]
        public void OutsidePlaybackTheControllerLeavesEventsUnhandled()
        {
            var tw = new TestWorld();
            var controller = new ReplayController(null);
            controller.Enable(tw.World.TheReplaySystem);

            Assert.False(controller.HandleEvent(new InputReceiverEvent { Name = "SkipForward" }));
        }
    }
}
