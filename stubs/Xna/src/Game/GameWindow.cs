// Part of the XNA Framework stand-in (stubs/Xna, see README.md): the game's window is a real
// Windows Forms form; its keyboard and mouse events feed Keyboard/Mouse.GetState.
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Unlike XNA's abstract GameWindow, this stub has no Title, AllowUserResizing,
    /// CurrentOrientation or ScreenDeviceName and raises no ClientSizeChanged event; the caption is
    /// set only in the constructor.
    /// </summary>
    public class GameWindow
    {
        private readonly GameForm form;
        private Rectangle clientBounds;
        private volatile bool isActive;
        private bool mouseVisible = true;

        internal GameWindow(Game game)
        {
            form = new GameForm();
            form.Text = AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "");
            form.ClientSize = new System.Drawing.Size(GraphicsDeviceManager.DefaultBackBufferWidth, GraphicsDeviceManager.DefaultBackBufferHeight);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Activated += delegate { isActive = true; };
            form.Deactivate += delegate { isActive = false; Keyboard.ReleaseAll(); };
            // Without a window manager (Xvfb) no activation is reported; keyboard focus counts as active.
            form.GotFocus += delegate { isActive = true; };
            form.LostFocus += delegate { isActive = false; Keyboard.ReleaseAll(); };
            form.Resize += delegate { UpdateBounds(); };
            form.Move += delegate { UpdateBounds(); };
            form.Shown += delegate { UpdateBounds(); isActive = Form.ActiveForm == form || form.Focused || form.ContainsFocus; };
            Keyboard.Attach(form);
            Mouse.Attach(form);
            UpdateBounds();
        }

        internal Form Form { get { return form; } }
        internal bool IsActive { get { return isActive; } }

        public IntPtr Handle { get { return form.Handle; } }

        public Rectangle ClientBounds { get { return clientBounds; } }

        internal bool MouseVisible
        {
            get { return mouseVisible; }
            set
            {
                if (mouseVisible == value)
                    return;
                mouseVisible = value;
                if (value) Cursor.Show(); else Cursor.Hide();
            }
        }

        internal void SetClientSize(int width, int height)
        {
            form.ClientSize = new System.Drawing.Size(width, height);
            UpdateBounds();
        }

        private void UpdateBounds()
        {
            System.Drawing.Point origin = form.IsHandleCreated ? form.PointToScreen(System.Drawing.Point.Empty) : form.Location;
            System.Drawing.Size size = form.ClientSize;
            clientBounds = new Rectangle(origin.X, origin.Y, size.Width, size.Height);
            Mouse.WindowOrigin = origin;
        }

        /// <summary>The form of the game: every key goes to its key events (no dialog navigation).</summary>
        private class GameForm : Form
        {
            protected override bool IsInputKey(System.Windows.Forms.Keys keyData) { return true; }
            protected override bool ProcessDialogKey(System.Windows.Forms.Keys keyData) { return false; }
        }
    }
}
