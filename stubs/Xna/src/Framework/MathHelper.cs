// Part of the XNA Framework 4.0 stand-in (stubs/Xna, see README.md): Microsoft.Xna.Framework.MathHelper.
using System;

namespace Microsoft.Xna.Framework
{
    public static class MathHelper
    {
        public const float Pi = (float)Math.PI;
        public const float PiOver2 = (float)(Math.PI / 2.0);
        public const float TwoPi = (float)(Math.PI * 2.0);

        // Computed in double precision, returned as float.
        public static float ToRadians(float degrees) { return (float)(degrees * (Math.PI / 180.0)); }

        public static float Clamp(float value, float min, float max)
        {
            value = value > max ? max : value;
            return value < min ? min : value;
        }

        public static float Max(float value1, float value2) { return Math.Max(value1, value2); }
    }
}
