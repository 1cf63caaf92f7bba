// Part of the XNA Framework stand-in (stubs/Xna, see README.md): the mouse state is what the game's
// form received (position in client coordinates, buttons held, wheel total in 120-per-notch units).
using System;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Input
{
    public static class Mouse
    {
        private static readonly object sync = new object();
        private static Form target;
        private static int x, y, wheel;
        private static MouseButtons buttons;
        internal static System.Drawing.Point WindowOrigin;

        /// <summary>
        /// Until Attach wires a form, this reports position (0, 0) and no buttons held, whereas XNA
        /// reads the real cursor.
        /// </summary>
        public static MouseState GetState()
        {
            lock (sync)
                return new MouseState(x, y, wheel, State(MouseButtons.Left), State(MouseButtons.Middle), State(MouseButtons.Right), State(MouseButtons.XButton1), State(MouseButtons.XButton2));
        }

        /// <summary>Moves the cursor to (x, y) in the game window's client coordinates.</summary>
        public static void SetPosition(int newX, int newY)
        {
            // Before Attach, or while the form has no handle, only the reported position changes
            // and the cursor does not move, unlike XNA.
            lock (sync)
            {
                x = newX;
                y = newY;
            }
            Form form = target;
            if (form == null || !form.IsHandleCreated)
                return;
            System.Drawing.Point screen = new System.Drawing.Point(WindowOrigin.X + newX, WindowOrigin.Y + newY);
            if (form.InvokeRequired)
                form.BeginInvoke((Action)delegate { Cursor.Position = screen; });
            else
                Cursor.Position = screen;
        }

        internal static void Attach(Form form)
        {
            target = form;
            form.MouseMove += delegate(object sender, MouseEventArgs e) { lock (sync) { x = e.X; y = e.Y; } };
            form.MouseDown += delegate(object sender, MouseEventArgs e) { lock (sync) { x = e.X; y = e.Y; buttons |= e.Button; } };
            form.MouseUp += delegate(object sender, MouseEventArgs e) { lock (sync) { x = e.X; y = e.Y; buttons &= ~e.Button; } };
            form.MouseWheel += delegate(object sender, MouseEventArgs e) { lock (sync) wheel += e.Delta; };
            form.Deactivate += delegate { lock (sync) buttons = MouseButtons.None; };
        }

        private static ButtonState State(MouseButtons button)
        {
            return (buttons & button) != 0 ? ButtonState.Pressed : ButtonState.Released;
        }
    }

    public struct MouseState
    {
        private readonly int x, y, scrollWheelValue;
        private readonly ButtonState left, middle, right, xButton1, xButton2;

        public MouseState(int x, int y, int scrollWheel, ButtonState leftButton, ButtonState middleButton, ButtonState rightButton, ButtonState xButton1, ButtonState xButton2)
        {
            this.x = x;
            this.y = y;
            scrollWheelValue = scrollWheel;
            left = leftButton;
            middle = middleButton;
            right = rightButton;
            this.xButton1 = xButton1;
            this.xButton2 = xButton2;
        }

        public int X { get { return x; } }
        public int Y { get { return y; } }
        public int ScrollWheelValue { get { return scrollWheelValue; } }
        public ButtonState LeftButton { get { return left; } }
        public ButtonState MiddleButton { get { return middle; } }
        public ButtonState RightButton { get { return right; } }
        public ButtonState XButton1 { get { return xButton1; } }
        public ButtonState XButton2 { get { return xButton2; } }
    }
}
