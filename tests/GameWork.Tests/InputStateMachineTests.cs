/*
 * Feeds two frames of spoofed gamepad input to an InputReceiver and checks that pressing A moves
 * its state machine from Menu to Confirmed. It also checks that exactly one Accept event reaches
 * HandleEvent. TestData.UseAsGamePath runs before the receiver is built.
 */
using System;
using System.Collections.Generic;
using GameWork.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace GameWork.Tests
{
    public class InputStateMachineTests
    {
        /// <summary>
        /// Records the name of every event it is given and reports each one as handled.
        /// </summary>
        class MenuInputReceiver : InputReceiver
        {
            public List<string> Handled = new List<string>();

            public override bool HandleEvent(InputReceiverEvent e)
            {
                Handled.Add(e.Name);
                return true;
            }
        }

        /// <summary>
        /// Ignores the real pad and reports only the buttons in Held, with sticks, triggers and
        /// D-pad at rest.
        /// </summary>
        class PadSpoofer : IInputSpoofer
        {
            public Buttons Held;

            public GamePadState GetGamePadState(GamePadState original, PlayerIndex player, GameTime currentGameTime)
            {
                return new GamePadState(new GamePadThumbSticks(), new GamePadTriggers(), new GamePadButtons(Held), new GamePadDPad());
            }
        }

        [Fact]
        public void PressingAFollowsTheIsmLinkAndQueuesItsEvent()
        {
            TestData.UseAsGamePath();
            MenuInputReceiver receiver = new MenuInputReceiver();
            Assert.Equal("Menu", receiver.StateMachine.GetCurrentStateName());

            PlayerInputState input = new PlayerInputState(PlayerIndex.One);
            PadSpoofer pad = new PadSpoofer();
            // One frame at 60 Hz; the second Update passes a total time of two frames, so it
            // counts as the following frame.
            TimeSpan frame = TimeSpan.FromSeconds(1.0 / 60.0);

            // Frame 1: nothing held; frame 2: A goes down.
            input.Update(new GameTime(frame, frame), new KeyboardStateContainer(), false, pad, Vector2.Zero, false);
            receiver.ReceivePlayerInput(input);
            receiver.ProcessInputEventQueue();
            // With nothing held, no event is queued, so the next frame's press is a change from
            // released to down.
            Assert.Empty(receiver.Handled);

            pad.Held = Buttons.A;
            input.Update(new GameTime(frame + frame, frame), new KeyboardStateContainer(), false, pad, Vector2.Zero, false);
            receiver.ReceivePlayerInput(input);
            receiver.ProcessInputEventQueue();

            Assert.Equal("Confirmed", receiver.StateMachine.GetCurrentStateName());
            Assert.Equal(new[] { "Accept" }, receiver.Handled.ToArray());
        }
    }
}
