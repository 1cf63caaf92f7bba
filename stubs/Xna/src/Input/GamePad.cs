// Part of the XNA Framework stand-in (stubs/Xna, see README.md): no game pad is ever connected;
// the state types hold what they are constructed with.
namespace Microsoft.Xna.Framework.Input
{
    public static class GamePad
    {
        /// <summary>
        /// Always a default state: disconnected, sticks centred and nothing pressed. XNA reads the
        /// controller for that player instead.
        /// </summary>
        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            return new GamePadState();
        }

        /// <summary>
        /// Always false here, whereas XNA returns true when the controller is connected and takes
        /// the vibration.
        /// </summary>
        public static bool SetVibration(PlayerIndex playerIndex, float leftMotor, float rightMotor)
        {
            return false;
        }
    }

    public struct GamePadState
    {
        private readonly bool isConnected;
        private readonly GamePadThumbSticks thumbSticks;
        private readonly GamePadTriggers triggers;
        private readonly GamePadButtons buttons;
        private readonly GamePadDPad dPad;

        public GamePadState(GamePadThumbSticks thumbSticks, GamePadTriggers triggers, GamePadButtons buttons, GamePadDPad dPad)
        {
            isConnected = true;
            this.thumbSticks = thumbSticks;
            this.triggers = triggers;
            this.buttons = buttons;
            this.dPad = dPad;
        }

        public bool IsConnected { get { return isConnected; } }
        public GamePadThumbSticks ThumbSticks { get { return thumbSticks; } }
        public GamePadTriggers Triggers { get { return triggers; } }
        public GamePadButtons Buttons { get { return buttons; } }
        public GamePadDPad DPad { get { return dPad; } }
    }

    public struct GamePadButtons
    {
        private readonly Buttons buttons;

        public GamePadButtons(Buttons buttons)
        {
            this.buttons = buttons;
        }

        private ButtonState Get(Buttons b) { return (buttons & b) == b ? ButtonState.Pressed : ButtonState.Released; }

        public ButtonState A { get { return Get(Input.Buttons.A); } }
        public ButtonState B { get { return Get(Input.Buttons.B); } }
        public ButtonState X { get { return Get(Input.Buttons.X); } }
        public ButtonState Y { get { return Get(Input.Buttons.Y); } }
        public ButtonState Back { get { return Get(Input.Buttons.Back); } }
        public ButtonState Start { get { return Get(Input.Buttons.Start); } }
        public ButtonState BigButton { get { return Get(Input.Buttons.BigButton); } }
        public ButtonState LeftShoulder { get { return Get(Input.Buttons.LeftShoulder); } }
        public ButtonState RightShoulder { get { return Get(Input.Buttons.RightShoulder); } }
        public ButtonState LeftStick { get { return Get(Input.Buttons.LeftStick); } }
        public ButtonState RightStick { get { return Get(Input.Buttons.RightStick); } }
    }

    public struct GamePadDPad
    {
        private readonly ButtonState up, down, left, right;

        public GamePadDPad(ButtonState upValue, ButtonState downValue, ButtonState leftValue, ButtonState rightValue)
        {
            up = upValue;
            down = downValue;
            left = leftValue;
            right = rightValue;
        }

        public ButtonState Up { get { return up; } }
        public ButtonState Down { get { return down; } }
        public ButtonState Left { get { return left; } }
        public ButtonState Right { get { return right; } }
    }

    public struct GamePadThumbSticks
    {
        private readonly Vector2 left, right;

        public GamePadThumbSticks(Vector2 leftThumbstick, Vector2 rightThumbstick)
        {
            left = Vector2.Clamp(leftThumbstick, -Vector2.One, Vector2.One);
            right = Vector2.Clamp(rightThumbstick, -Vector2.One, Vector2.One);
        }

        public Vector2 Left { get { return left; } }
        public Vector2 Right { get { return right; } }
    }

    public struct GamePadTriggers
    {
        private readonly float left, right;

        public GamePadTriggers(float leftTrigger, float rightTrigger)
        {
            left = MathHelper.Clamp(leftTrigger, 0f, 1f);
            right = MathHelper.Clamp(rightTrigger, 0f, 1f);
        }

        public float Left { get { return left; } }
        public float Right { get { return right; } }
    }
}
