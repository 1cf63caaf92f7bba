// Part of the XNA Framework stand-in (stubs/Xna, see README.md): the keys held are those the game's
// form received KeyDown for and not yet KeyUp (System.Windows.Forms.Keys codes are the same virtual-key
// codes as XNA's Keys; the generic Shift/Control/Alt codes count as the left-hand keys). A key pressed and
// released between two GetState calls is reported down once, so short taps are not lost.
using System;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Input
{
    public static class Keyboard
    {
        private static readonly bool[] held = new bool[256];
        private static readonly bool[] unseen = new bool[256];

        public static KeyboardState GetState()
        {
            lock (held)
            {
                bool[] down = new bool[256];
                for (int i = 0; i < down.Length; i++)
                    down[i] = held[i] || unseen[i];
                Array.Clear(unseen, 0, unseen.Length);
                return new KeyboardState(down);
            }
        }

        internal static void Attach(Form form)
        {
            form.KeyDown += delegate(object sender, KeyEventArgs e) { Set(e.KeyCode, true); };
            form.KeyUp += delegate(object sender, KeyEventArgs e) { Set(e.KeyCode, false); };
        }

        internal static void ReleaseAll()
        {
            lock (held)
            {
                Array.Clear(held, 0, held.Length);
                Array.Clear(unseen, 0, unseen.Length);
            }
        }

        private static void Set(System.Windows.Forms.Keys code, bool down)
        {
            int key = (int)code;
            if (code == System.Windows.Forms.Keys.ShiftKey) key = (int)Keys.LeftShift;
            else if (code == System.Windows.Forms.Keys.ControlKey) key = (int)Keys.LeftControl;
            else if (code == System.Windows.Forms.Keys.Menu) key = (int)Keys.LeftAlt;
            if (key <= 0 || key >= 256)
                return;
            lock (held)
            {
                held[key] = down;
                if (down)
                    unseen[key] = true;
            }
        }
    }

    public struct KeyboardState
    {
        private ulong k0, k1, k2, k3;

        internal KeyboardState(bool[] held)
        {
            k0 = k1 = k2 = k3 = 0;
            for (int i = 0; i < held.Length; i++)
            {
                if (!held[i])
                    continue;
                ulong bit = 1UL << (i & 63);
                switch (i >> 6)
                {
                    case 0: k0 |= bit; break;
                    case 1: k1 |= bit; break;
                    case 2: k2 |= bit; break;
                    default: k3 |= bit; break;
                }
            }
        }

        public bool IsKeyDown(Keys key)
        {
            int i = (int)key;
            if (i < 0 || i >= 256)
                return false;
            ulong word = (i >> 6) == 0 ? k0 : (i >> 6) == 1 ? k1 : (i >> 6) == 2 ? k2 : k3;
            return (word & (1UL << (i & 63))) != 0;
        }
    }
}
