/*
 * Reads keyboard state and turns keys into characters. Key and modifier queries go through the XNA
 * keyboard state, and caps lock comes from the console. ConvertToChar maps a key plus a shift flag
 * to the character a US layout would give, or to the null character when no mapping exists.
 */
using System.Runtime.InteropServices;

using Microsoft.Xna.Framework.Input;

namespace GameWork.Input
{
    public class KeyboardInput
    {
        /// <summary>
        /// Windows API import that reports a key's state by virtual-key code, such as the values in
        /// EVirtualKey.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Windows virtual-key codes, usable as the argument to GetAsyncKeyState after an int cast.
        /// </summary>
        public enum EVirtualKey
        {
            VK_Return = 0x0D,
            VK_Shift = 0x10,
            VK_Control = 0x11,
            VK_Alt = 0x12,
            VK_Pause = 0x13,
            VK_CapsLock = 0x14,
            VK_Esc = 0x1B,
        }

        // Alternatively, this can be obtained from (short)TextBoxUtil.GetKeyboardState([whatever vk for caps lock is])
        // But it seems that keyboard state isn't updated when we're not pumping windows messages through our app
        // So we'll just query the system directly
        public static bool IsCapsLockOn()
        {
            return System.Console.CapsLock;
        }

        /// <summary>
        /// Each call takes a fresh keyboard snapshot, so two calls can see different states.
        /// </summary>
        public static bool IsKeyPressed(Keys key)
        {
            return Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown( key );
        }

        public static char ConvertToChar(Keys key,  bool bShift)
        {
            // A-Z is same in either mode
            if (key >= Keys.A && key <= Keys.Z)
            {
                // Letters always come out lower case, whatever bShift is; for example Keys.C minus
                // Keys.A is 2, giving 'c'.
                return (char)('a' + (key-Keys.A));
            }

            if (key >= Keys.D0 && key <= Keys.D9)
            {
                if (bShift) // shifted?
                {
                    // Shifted digits follow the symbols printed on the number row, with D0 giving
                    // ')'.
                    if (key == Keys.D1) return '!';
                    else if (key == Keys.D2) return '@';
                    else if (key == Keys.D3) return '#';
                    else if (key == Keys.D4) return '$';
                    else if (key == Keys.D5) return '%';
                    else if (key == Keys.D6) return '^';
                    else if (key == Keys.D7) return '&';
                    else if (key == Keys.D8) return '*';
                    else if (key == Keys.D9) return '(';
                    else if (key == Keys.D0) return ')';
                }

                // Unshifted digits use the offset from D0, so Keys.D7 gives '0' plus 7, which is
                // '7'.
                return (char)('0' + (key - Keys.D0));
            }
            
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
            {
                // Number pad digits ignore bShift.
                return (char)('0' + (key - Keys.NumPad0));
            }
            
            if (key == Keys.Space)
                return ' ';

            // Punctuation keys from here on map to their unshifted and shifted US-layout symbols;
            // Decimal, Add and Subtract are number pad keys and ignore bShift.
            if (key == Keys.OemComma)
            {
                if (bShift)
                {
                    return '<';
                }
                return ',';
            }
            
            if (key == Keys.OemPeriod)
            {
                if (bShift)
                {
                    return '>';
                }
                return '.';
            }

            if (key == Keys.Decimal)
                return '.';
            
            if (key == Keys.OemPlus)
            {
                if (bShift)
                {
                    return '+';
                }
                return '=';
            }

            if (key == Keys.Add)
                return '+';
            
            if (key == Keys.OemMinus)
            {
                if (bShift)
                {
                    return '_';
                }
                return '-';
            }

            if (key == Keys.Subtract)
                return '-';
            
            if (key == Keys.OemQuestion)
            {
                if (bShift)
                {
                    return '?';
                }
                return '/';
            }
            
            if (key == Keys.OemSemicolon)
            {
                if (bShift)
                {
                    return ':';
                }
                return ';';
            }
            
            if (key == Keys.OemOpenBrackets)
            {
                if (bShift)
                {
                    return '{';
                }
                return '[';
            }
            
            if (key == Keys.OemCloseBrackets)
            {
                if (bShift)
                {
                    return '}';
                }
                return ']';
            }
            
            // OemBackslash gives a backslash with or without shift.
            if (key == Keys.OemBackslash)
            {
                return '\\';
            }
            
            if (key == Keys.OemTilde)
            {
                if (bShift)
                {
                    return '~';
                }
                return '`';
            }

            if (key == Keys.OemQuotes)
            {
                if (bShift)
                {
                    return '"';
                }
                return '\'';
            }

            if (key == Keys.OemPipe)
            {
                if (bShift)
                {
                    return '|';
                }
                return '\\';
            }
            
            // Unmapped keys, including Enter, Tab and Back, return the null character, which
            // callers can test for as no character.
            return (char)0;
        }

        /// <summary>
        /// Bit flags, so several modifiers combine with bitwise or.
        /// </summary>
        public enum EModifier
        {
            None = 0,
            Shift = 1,
            Control = 2,
            Alt = 4,
        }

        /// <summary>
        /// Each modifier counts if either its left or right key is down; for example LeftShift with
        /// RightControl held gives Shift | Control, value 3. Up to six separate keyboard snapshots
        /// are read.
        /// </summary>
        public static EModifier GetModifiers()
        {
            EModifier modifiers = EModifier.None;

            if (IsKeyPressed(Keys.LeftShift) || IsKeyPressed(Keys.RightShift))
                modifiers |= EModifier.Shift;

            if (IsKeyPressed(Keys.LeftControl) || IsKeyPressed(Keys.RightControl))
                modifiers |= EModifier.Control;

            if (IsKeyPressed(Keys.LeftAlt) || IsKeyPressed(Keys.RightAlt))
                modifiers |= EModifier.Alt;

            return modifiers;
        }
    }
}
