/*
 * Draws and measures text with a bitmap font whose glyph rectangles, offsets and advances come
 * from a parsed font description, and whose glyph images sit in one texture. The constructor
 * indexes the glyphs by character code. Each method walks the requested character range and skips
 * characters that have no glyph. It also moves a pen position by each glyph's advance plus the
 * outline thickness. DrawText issues one SpriteBatch draw per glyph with rotation and scale
 * applied. MeasureString sums advances without scale, and CreateBoundingBoxes repeats the pen walk
 * to return word or whole-range rectangles instead of drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;

namespace GameWork.Graphics
{
    public class BitmapFont
    {
        public readonly String Name;
        public readonly BmFont.FontFile FontDesc;
        public readonly Dictionary<int, BmFont.FontChar> CharacterMap;
        public readonly Texture2D Bitmap;
        /// <summary>
        /// Line height from the font's common block; every measurement reports this as its height,
        /// whatever the text contains.
        /// </summary>
        public readonly float Height;
        /// <summary>
        /// Added to every glyph's advance so outlined glyphs do not overlap.
        /// </summary>
        public readonly int OutlineThickness;

        public BitmapFont(String name, BmFont.FontFile fontDesc, Texture2D bitmap)
        {
            this.Name = name;
            this.FontDesc = fontDesc;
            this.Bitmap = bitmap;

            this.Height = fontDesc.Common.LineHeight;
            this.OutlineThickness = fontDesc.Info.OutLine;

            this.CharacterMap = new Dictionary<int, BmFont.FontChar>();
            int character;
            foreach ( BmFont.FontChar charDesc in this.FontDesc.Chars )
            {
                character = charDesc.ID;
                // Dictionary.Add throws if two glyphs share an ID.
                this.CharacterMap.Add( character, charDesc );
            }
        }

        public Vector2 MeasureString( string str, int startIndex = 0, int length = 0 )
        {
            // Null or empty input measures as zero in both axes, not as one empty line.
            if ( str == null || str == "" ) return new Vector2();

            // A length of zero or less means the rest of the string from startIndex.
            if ( length <= 0 )
                length = str.Length - startIndex;

            int end = startIndex + length;


            Vector2 dimensions = new Vector2();
            dimensions.Y = this.Height;

            //	Compute length
            for ( int i = startIndex; i < end; i++ )
            {
                int character = str[ i ];

                BmFont.FontChar desc;
                if ( !this.CharacterMap.TryGetValue( character, out desc ) )
                    continue;

                Logger.Assert( 0 == desc.Page, "Tried to render multi-page font", false );

                // Width is unscaled font units; for example advances 10 and 12 with outline 1 give
                // a width of 25.
                dimensions.X += ( desc.XAdvance + this.OutlineThickness );
            }

            return dimensions;
        }

        public Vector2 MeasureString( StringBuilder str, int startIndex = 0, int length = 0 )
        {
            // Unlike the string overload, an empty builder passes this check and returns width 0
            // with the full line height.
            if ( str == null ) return new Vector2();

            if ( length <= 0 )
                length = str.Length - startIndex;

            int end = startIndex + length;


            Vector2 dimensions = new Vector2();
            dimensions.Y = this.Height;

            //	Compute length
            for ( int i = startIndex; i < end; i++ )
            {
                char character = str[ i ];

                BmFont.FontChar desc;
                if ( !this.CharacterMap.TryGetValue( (int)character, out desc ) )
                    continue;

                Logger.Assert( 0 == desc.Page, "Tried to render multi-page font", false );

                dimensions.X += ( desc.XAdvance + this.OutlineThickness );
            }

            return dimensions;
        }

        /// <summary>
        /// Returns rectangles as (left, top, right, bottom) packed into a Vector4, one per word
        /// when bSeparateWords is set, otherwise one for the whole range from the first
        /// non-whitespace glyph.
        /// </summary>
        public DynamicArray<Vector4> CreateBoundingBoxes( SpriteBatch spriteBatch, Vector2 topLeft, Vector2 scale, float angle, string text, Color color, bool bSeparateWords, int startIndex = 0, int length = 0 )
        {
            DynamicArray<Vector4> rects = new DynamicArray<Vector4>();

            Matrix rotMatrix = Matrix.CreateRotationZ( angle );
            // Unit pen direction for the given angle, (cos, sin); at angle 0 it is (1, 0).
            Vector2 advanceDir = new Vector2( rotMatrix.Right.X, rotMatrix.Right.Y );
            // Perpendicular to the pen direction, pointing down the screen at angle 0, (0, 1);
            // glyph tops and bottoms are projected onto it.
            Vector2 lineAdvanceDir = new Vector2( -advanceDir.Y, advanceDir.X );
            Vector2 curPosition = topLeft;

            if ( length <= 0 )
                length = text.Length - startIndex;

            int end = startIndex + length;

            float Min_AlongAdvanceDir = 0;
            float Max_AlongLineDir = float.MinValue;
            float Min_AlongLineDir = float.MaxValue;

            bool bWordStarted = false;
            for ( int i = startIndex; i < end; i++ )
            {
                char character = text[ i ];

                BmFont.FontChar desc;
                if ( !this.CharacterMap.TryGetValue( (int)character, out desc ) )
                    continue;

                Vector2 relPos = new Vector2( (float)desc.XOffset, (float)desc.YOffset );
                // Same glyph placement as DrawText, so the boxes line up with drawn text.
                Vector2 pos = curPosition + Vector2.TransformNormal( relPos * scale, rotMatrix );

                bool bIsWhiteSpace = char.IsWhiteSpace( character );
                // A word's left edge is the pen position at its first visible glyph.
                if ( !bIsWhiteSpace && !bWordStarted )
                {   //  For the first non-whitespace character, initialize the point selection to our minimums. This is perpendicular to the computations when
                    //  we don't initialize it, which selects the minimums/maximums of those values.
                    Min_AlongAdvanceDir = Vector2.Dot( curPosition, advanceDir );
                    Max_AlongLineDir = float.MinValue;
                    Min_AlongLineDir = float.MaxValue;
                    bWordStarted = true;
                }

                if ( !bIsWhiteSpace )
                {
                    // The glyph's top edge is projected onto the line direction. Every glyph of the
                    // word contributes to its vertical extent.
                    Max_AlongLineDir = Math.Max( Max_AlongLineDir, Vector2.Dot( pos, lineAdvanceDir ) );		//	The projection onto the linedir is equivalent to the relative offsets
                    // Projects the glyph's bottom edge, its top moved by its scaled height along
                    // the line direction.
                    Min_AlongLineDir = Math.Min( Min_AlongLineDir, Vector2.Dot( pos + lineAdvanceDir * ( desc.Height * scale ), lineAdvanceDir ) );
                }

                // A whitespace character with no glyph in the map was already skipped above, so it
                // neither closes a word nor advances the pen.
                if ( bSeparateWords && bIsWhiteSpace )
                {   //  If we're separating bounding boxes at word-granularity, compute a word boundingbox on a whitespace character
                    // The right edge is the pen before the whitespace's own advance, so trailing
                    // spaces are not part of the box.
                    if ( bWordStarted )
                    {
                        Vector2 BL_AlongLine = Min_AlongAdvanceDir * advanceDir;
                        Vector2 BL_AlongAdvance = Vector2.Dot( curPosition, advanceDir ) * advanceDir;

                        Vector2 min_line = Max_AlongLineDir * lineAdvanceDir;
                        Vector2 max_line = Min_AlongLineDir * lineAdvanceDir;

                        Vector2 TLpos = BL_AlongLine + max_line;
                        Vector2 BRpos = BL_AlongAdvance + min_line;

                        // At angle 0, a word starting at x 0 with the pen at x 25, glyph top 5 and
                        // bottom 15 yields (0, 5, 25, 15).
                        rects.Add( new Vector4( TLpos.X, BRpos.Y, BRpos.X, TLpos.Y ) );
                        bWordStarted = false;
                    }
                }

                // The advance is scaled by scale.X only.
                curPosition = curPosition + advanceDir * (float)( desc.XAdvance + this.OutlineThickness ) * scale.X;
            }

            // Closes the last word, or the single box when words are not separated; text of only
            // whitespace produces no rectangle.
            if ( bWordStarted )
            {
                Vector2 BL_AlongLine = Min_AlongAdvanceDir * advanceDir;
                Vector2 BL_AlongAdvance = Vector2.Dot( curPosition, advanceDir ) * advanceDir;

                Vector2 min_line = Max_AlongLineDir * lineAdvanceDir;
                Vector2 max_line = Min_AlongLineDir * lineAdvanceDir;

                Vector2 TLpos = BL_AlongLine + max_line;
                Vector2 BRpos = BL_AlongAdvance + min_line;

                rects.Add( new Vector4( TLpos.X, BRpos.Y, BRpos.X, TLpos.Y ) );
            }

            return rects;
        }

        public void DrawText( SpriteBatch spriteBatch, Vector2 topLeft, Vector2 scale, float angle, string text, Color color, int startIndex = 0, int length = 0 )
        {
            Matrix rotMatrix = Matrix.CreateRotationZ( angle );
            Vector2 advanceDir = new Vector2( rotMatrix.Right.X, rotMatrix.Right.Y );
            Vector2 curPosition = topLeft;
            byte A = color.A;
            // Multiplying a Color scales all four channels, so alpha is restored afterwards and
            // only RGB ends up premultiplied: (255, 0, 0, 128) becomes (128, 0, 0, 128).
            color *= A / 255f;
            color.A = A;

            if ( length <= 0 )
                length = text.Length - startIndex;
            for ( int i = startIndex, end = startIndex + length; i < end; i++ )
            {
                char character = text[ i ];

                BmFont.FontChar desc;
                if ( !this.CharacterMap.TryGetValue( (int)character, out desc ) )
                    continue;


                Rectangle srcRect = new Rectangle( desc.X, desc.Y, desc.Width, desc.Height );
                Vector2 relPos = new Vector2( (float)desc.XOffset, (float)desc.YOffset );

                Vector2 pos = curPosition + Vector2.TransformNormal( relPos * scale, rotMatrix );
                // Origin is the glyph's top-left, so the rotation pivots there; layer depth is
                // fixed at 1.
                spriteBatch.Draw( this.Bitmap, pos, srcRect, color, angle, new Vector2(), new Vector2( scale.X, scale.Y ), SpriteEffects.None, 1f );

                // Moves the pen along the rotated baseline by the advance plus outline, scaled by
                // scale.X only.
                curPosition = curPosition + advanceDir*(float)(desc.XAdvance + this.OutlineThickness) * scale.X;
            }
        }
        /// <summary>
        /// Same drawing as the string overload, reading characters from a StringBuilder so callers
        /// can reuse one buffer.
        /// </summary>
        public void DrawText( SpriteBatch spriteBatch, Vector2 topLeft, Vector2 scale, float angle, StringBuilder text, Color color, int startIndex = 0, int length = 0 )
        {
            Matrix rotMatrix = Matrix.CreateRotationZ( angle );
            Vector2 advanceDir = new Vector2( rotMatrix.Right.X, rotMatrix.Right.Y );
            Vector2 curPosition = topLeft;
            byte A = color.A;
            color *= A / 255f;
            color.A = A;

            if ( length <= 0 )
                length = text.Length - startIndex;
            for ( int i = startIndex, end = startIndex + length; i < end; i++ )
            {
                char character = text[ i ];

                BmFont.FontChar desc;
                if ( !this.CharacterMap.TryGetValue( (int)character, out desc ) )
                    continue;


                Rectangle srcRect = new Rectangle( desc.X, desc.Y, desc.Width, desc.Height );
                Vector2 relPos = new Vector2( (float)desc.XOffset, (float)desc.YOffset );

                Vector2 pos = curPosition + Vector2.TransformNormal( relPos * scale, rotMatrix );
                spriteBatch.Draw( this.Bitmap, pos, srcRect, color, angle, new Vector2(), new Vector2( scale.X, scale.Y ), SpriteEffects.None, 1f );

                curPosition = curPosition + advanceDir * (float)( desc.XAdvance + this.OutlineThickness ) * scale.X;
            }
        }
    }
}
