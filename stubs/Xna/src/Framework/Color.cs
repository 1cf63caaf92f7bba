// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.Color
// (packed as R in the low byte, then G, B, and A in the high byte).
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        private uint packedValue;

        private Color(uint packed) { packedValue = packed; }

        public Color(int r, int g, int b) : this(r, g, b, 255) { }

        public Color(int r, int g, int b, int a)
        {
            packedValue = (uint)ClampByte(r) | ((uint)ClampByte(g) << 8) | ((uint)ClampByte(b) << 16) | ((uint)ClampByte(a) << 24);
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public Color(float r, float g, float b, float a)
        {
            packedValue = PackUNorm(r) | (PackUNorm(g) << 8) | (PackUNorm(b) << 16) | (PackUNorm(a) << 24);
        }

        public Color(Vector4 vector) : this(vector.X, vector.Y, vector.Z, vector.W) { }

        private static int ClampByte(int value) { return value < 0 ? 0 : (value > 255 ? 255 : value); }

        // Scales a 0..1 float to 0..255 and rounds (NaN packs as 0).
        private static uint PackUNorm(float value)
        {
            value *= 255f;
            if (float.IsNaN(value)) return 0;
            if (value > 255f) return 255;
            if (value < 0f) return 0;
            return (uint)Math.Round(value);
        }

        public byte R
        {
            get { return (byte)packedValue; }
            set { packedValue = (packedValue & 0xFFFFFF00u) | value; }
        }

        public byte G
        {
            get { return (byte)(packedValue >> 8); }
            set { packedValue = (packedValue & 0xFFFF00FFu) | ((uint)value << 8); }
        }

        public byte B
        {
            get { return (byte)(packedValue >> 16); }
            set { packedValue = (packedValue & 0xFF00FFFFu) | ((uint)value << 16); }
        }

        public byte A
        {
            get { return (byte)(packedValue >> 24); }
            set { packedValue = (packedValue & 0x00FFFFFFu) | ((uint)value << 24); }
        }

        public uint PackedValue
        {
            get { return packedValue; }
            set { packedValue = value; }
        }

        public Vector3 ToVector3() { return new Vector3(R / 255f, G / 255f, B / 255f); }
        public Vector4 ToVector4() { return new Vector4(R / 255f, G / 255f, B / 255f, A / 255f); }

        // Each channel moves from value1 to value2 in 16.16 fixed point; amount is clamped to 0..1.
        public static Color Lerp(Color value1, Color value2, float amount)
        {
            float f = amount * 65536f;
            int t = float.IsNaN(f) || f < 0f ? 0 : (f > 65536f ? 65536 : (int)Math.Round(f));
            Color c;
            c.packedValue = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                int a = (int)((value1.packedValue >> shift) & 0xFF), b = (int)((value2.packedValue >> shift) & 0xFF);
                c.packedValue |= (uint)((a + (((b - a) * t) >> 16)) & 0xFF) << shift;
            }
            return c;
        }

        // Each channel (alpha too) times scale, in 16.16 fixed point, clamped to 255.
        public static Color operator *(Color value, float scale)
        {
            float f = scale * 65536f;
            uint s = f >= 0f ? (f <= 16777215f ? (uint)f : 16777215u) : 0u;
            Color c;
            c.packedValue = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                ulong ch = (((value.packedValue >> shift) & 0xFFul) * s) >> 16;
                c.packedValue |= (uint)(ch > 255ul ? 255ul : ch) << shift;
            }
            return c;
        }

        public static bool operator ==(Color a, Color b) { return a.packedValue == b.packedValue; }
        public static bool operator !=(Color a, Color b) { return a.packedValue != b.packedValue; }

        public bool Equals(Color other) { return packedValue == other.packedValue; }
        public override bool Equals(object obj) { return obj is Color && Equals((Color)obj); }
        public override int GetHashCode() { return packedValue.GetHashCode(); }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "{{R:{0} G:{1} B:{2} A:{3}}}", R, G, B, A);
        }

        // Named colours: packed 0xAABBGGRR.
        public static Color Beige { get { return new Color(0xFFDCF5F5u); } }
        /// <summary>
        /// These are the only named colours in this stub. XNA 4.0's Color also has the rest of its
        /// named set, such as Transparent, Cyan and Magenta, and those are not defined here.
        /// </summary>
        public static Color Black { get { return new Color(0xFF000000u); } }
        public static Color BlanchedAlmond { get { return new Color(0xFFCDEBFFu); } }
        public static Color Blue { get { return new Color(0xFFFF0000u); } }
        public static Color CornflowerBlue { get { return new Color(0xFFED9564u); } }
        public static Color DarkBlue { get { return new Color(0xFF8B0000u); } }
        public static Color DarkCyan { get { return new Color(0xFF8B8B00u); } }
        public static Color DarkGray { get { return new Color(0xFFA9A9A9u); } }
        public static Color DarkGreen { get { return new Color(0xFF006400u); } }
        public static Color DarkRed { get { return new Color(0xFF00008Bu); } }
        public static Color DarkSlateGray { get { return new Color(0xFF4F4F2Fu); } }
        public static Color DeepSkyBlue { get { return new Color(0xFFFFBF00u); } }
        public static Color Gray { get { return new Color(0xFF808080u); } }
        public static Color Green { get { return new Color(0xFF008000u); } }
        public static Color IndianRed { get { return new Color(0xFF5C5CCDu); } }
        public static Color LightBlue { get { return new Color(0xFFE6D8ADu); } }
        public static Color LightGray { get { return new Color(0xFFD3D3D3u); } }
        public static Color LightGreen { get { return new Color(0xFF90EE90u); } }
        public static Color MistyRose { get { return new Color(0xFFE1E4FFu); } }
        public static Color Orange { get { return new Color(0xFF00A5FFu); } }
        public static Color Purple { get { return new Color(0xFF800080u); } }
        public static Color Red { get { return new Color(0xFF0000FFu); } }
        public static Color SaddleBrown { get { return new Color(0xFF13458Bu); } }
        public static Color Sienna { get { return new Color(0xFF2D52A0u); } }
        public static Color SlateGray { get { return new Color(0xFF908070u); } }
        public static Color Tan { get { return new Color(0xFF8CB4D2u); } }
        public static Color White { get { return new Color(0xFFFFFFFFu); } }
        public static Color WhiteSmoke { get { return new Color(0xFFF5F5F5u); } }
        public static Color Yellow { get { return new Color(0xFF00FFFFu); } }
        public static Color YellowGreen { get { return new Color(0xFF32CD9Au); } }
    }
}
