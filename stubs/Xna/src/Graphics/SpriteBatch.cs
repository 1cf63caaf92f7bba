// Part of the XNA Framework stand-in (stubs/Xna, see README.md): sprite batches draw nothing but
// check Begin/End pairing as XNA does; sprite fonts keep their glyph data.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    public class SpriteBatch : GraphicsResource
    {
        private bool inBeginEnd;

        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            if (graphicsDevice == null)
                throw new ArgumentNullException("graphicsDevice");
            GraphicsDevice = graphicsDevice;
        }

        public void Begin()
        {
            if (inBeginEnd)
                throw new InvalidOperationException("Begin cannot be called again until End has been successfully called.");
            inBeginEnd = true;
        }

        /// <summary>
        /// Only the Begin check is made, so a null texture is accepted, where XNA throws
        /// ArgumentNullException.
        /// </summary>
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            CheckBegun("Draw");
        }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            CheckBegun("DrawString");
            // Null text is not checked, where XNA throws ArgumentNullException.
            if (spriteFont == null)
                throw new ArgumentNullException("spriteFont");
        }

        public void End()
        {
            if (!inBeginEnd)
                throw new InvalidOperationException("Begin must be called successfully before End can be called.");
            inBeginEnd = false;
        }

        private void CheckBegun(string method)
        {
            if (!inBeginEnd)
                throw new InvalidOperationException("Begin must be called successfully before " + method + " can be called.");
        }
    }

    public sealed class SpriteFont
    {
        internal SpriteFont(Texture2D texture, List<Rectangle> glyphs, List<Rectangle> cropping, List<char> characters, int lineSpacing, float spacing, List<Vector3> kerning, char? defaultCharacter)
        {
            Texture = texture;
            Glyphs = glyphs;
            Cropping = cropping;
            Characters = characters.AsReadOnly();
            LineSpacing = lineSpacing;
            Spacing = spacing;
            Kerning = kerning;
            DefaultCharacter = defaultCharacter;
        }

        internal Texture2D Texture { get; private set; }
        internal List<Rectangle> Glyphs { get; private set; }
        internal List<Rectangle> Cropping { get; private set; }
        internal List<Vector3> Kerning { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<char> Characters { get; private set; }
        public int LineSpacing { get; set; }
        public float Spacing { get; set; }
        public char? DefaultCharacter { get; set; }
    }
}
