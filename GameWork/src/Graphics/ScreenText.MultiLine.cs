/*
 * Lets DrawMultiLine take StringBuilder text by turning it into a string and forwarding every
 * other argument unchanged.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;

namespace GameWork.Graphics
{
    public partial class ScreenText
    {
        /// <summary>
        /// StringBuilder text takes the same wrapping path as string text.
        /// </summary>
        public static Vector2 DrawMultiLine(StringBuilder text, BitmapFont font, Vector2 loc, float angle, EImageAlignment justification, bool bUICoordinates,
        int layer, Color color, float textHeight, float maxWidth, char separator, Vector2 viewportSize, RenderSettings settings, bool bMeasureOnly)
        {
            // A null builder is passed on as a null string, so the string overload decides what
            // happens with no text.
            return DrawMultiLine(text == null ? null : text.ToString(), font, loc, angle, justification, bUICoordinates, layer, color, textHeight, maxWidth, separator, viewportSize, settings, bMeasureOnly);
        }
    }
}
