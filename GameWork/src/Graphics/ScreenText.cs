using System;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    // draws text to the screen, where a virtual grid of [0,1] is stretched across the screen
    // so if the text was of size [0.5, 0.1] on a 1280x720 screen it would be 640x72 pixels
    public partial class ScreenText : ThreadedRenderObject
    {
        public string Text;
        public StringBuilder TextBuilder;

        public BitmapFont Font;
        public Vector2 Location;
        public float Angle;

        // if UIcoordinates is false then this size may be adjusted for the current RenderSettings perspective
        // if bUIcoordinates is true then it will be treated like UI elements (ie. nearby text is closer to 0,0 location than far away text)
        // if bUIcoordinates is false it will be treated the same as any other 3d object in the world
        public Vector2 Size;
        public Color Color;
        public Color OutlineColor;

        //what corner of the expected bounds will the origin be located
        public EImageAlignment Justification;

        // how long lines of the text may extend before getting split into separate lines 
        public float MultiLineMaxWidth;
        public char MultiLineSeparator;

        protected static SpriteBatch Drawer = null;

        public ScreenText(RenderControlProxy proxy) : base(proxy)
        {
        }

        /// <summary>
        /// Creates the shared SpriteBatch on first use, and again whenever the device differs from
        /// the one it was built on. Every ScreenText draws through this one static batcher.
        /// </summary>
        public override bool Initialize(GraphicsDevice device)
        {
            // need to reset this because of device reset.. maybe it'll be cleared properly one day..
            if (Drawer == null || Drawer.GraphicsDevice != device)
            {
                Drawer = new SpriteBatch(device);
            }

            return true;
        }

        /// <summary>
        /// Draws this object's text as a single line or wrapped. Bounds are never requested here,
        /// so the return value is ignored.
        /// </summary>
        public override void Render(RenderSettings settings)
        {
            // UI elements do not move when the screen changes resolution
            Vector2 viewportSize = new Vector2(settings.Viewport.Width, settings.Viewport.Height);

            RenderText(settings, viewportSize, Text, TextBuilder, Font, Transform, Location, Size, Justification, Angle, MultiLineMaxWidth,  MultiLineSeparator, bUIcoordinates, RenderFlags, Color, false);
        }

        /// <summary>
        /// Shared entry point for drawing text or measuring its bounds. It returns per-line or
        /// per-glyph rectangles only when bRenderBounds is set, and null otherwise. If Text and
        /// TextBuilder are both set, TextBuilder wins on every path except the bounds path.
        /// </summary>
        public static DynamicArray<Vector4> RenderText(RenderSettings settings, Vector2 viewportSize, string Text, StringBuilder TextBuilder, 
                                                BitmapFont Font, Matrix Transform, Vector2 Location, Vector2 Size, EImageAlignment Justification,
                                                float Angle, float MultiLineMaxWidth, char MultiLineSeparator, bool bUIcoordinates, RenderFlags RenderFlags, 
                                                Color Color, bool bRenderBounds)
        {
            if (Text == null && TextBuilder == null)
            {
                // empty text 
                return null;
            }

            Logger.Assert(MiscMath.IsFinite(Size), "ScreenText has invalid size");
            // A size with one zero component still passes this check. The check only rejects text
            // where both X and Y are zero or negative.
            Logger.Assert(Size.X > 0 || Size.Y > 0, "ScreenText must have positive size");

            Vector2 justification = GetJustificationOrigin(Justification);

            // Any positive MultiLineMaxWidth sends the text down the wrapping path. Only Size.Y is
            // passed on, because each line's width comes from its glyphs and the height is fixed
            // per line.
            if (MultiLineMaxWidth > 0)
            {
                if (TextBuilder != null)
                {
                    Logger.Assert(!bRenderBounds, "Tried to render word bounds with StringBuilder. This is not supported.");
                    DrawMultiLine(TextBuilder, Font, Location, Angle, Justification, bUIcoordinates, (int)RenderFlags.Layer, Color, Size.Y, MultiLineMaxWidth, MultiLineSeparator, viewportSize, settings, false);
                }
                else
                {
                    // Bounds are collected only for string text. A non-null array also tells
                    // DrawMultiLine to skip Begin/End and actual drawing.
                    DynamicArray<Vector4> givenRects = (bRenderBounds) ? new DynamicArray<Vector4>() : null;
                    DrawMultiLine(Text, Font, Location, Angle, Justification, bUIcoordinates, (int)RenderFlags.Layer, Color, Size.Y, MultiLineMaxWidth, MultiLineSeparator, viewportSize, settings, false, ref givenRects);
                    if (bRenderBounds)
                    {
                        return givenRects;
                    }
                }

                return null;
            }

            // Measures in font units. Every scale below maps this measured size onto the requested
            // Size.
            Vector2 StringSize = (TextBuilder != null) ? Font.MeasureString(TextBuilder) : Font.MeasureString(Text);

            Vector2 TransformedLoc = Vector2.Transform(Location, Transform); // probably zero anyway because UI objs.. but this is just slow and works so whatevs
            Matrix RotationTransform = Matrix.CreateRotationZ(Angle);        // because we need the rotated justification offset

            Vector2 OffsetScale = new Vector2(1f);        // size / StringSize

            if (bUIcoordinates)
            {
                Vector2 AspectScale;  // stretch with aspect ratio

                // Both branches make the same call. StringSize already reflects whichever source
                // was measured.
                AspectScale = (TextBuilder != null) ? Fonts.GetAspectCorrectTextSizeOnScreen(Size, StringSize, viewportSize)
                                                    : Fonts.GetAspectCorrectTextSizeOnScreen(Size, StringSize, viewportSize);
                System.Diagnostics.Debug.Assert((Math.Abs(1 - AspectScale.X) < 0.01f && Math.Abs(1 - AspectScale.Y) < 0.01f) || !AspectScale.Equals(new Vector2(0, 0)),
                                                "AspectScale should be 1, but was: " + AspectScale);

                // Gives pixels per font unit. For example, AspectScale (0.5, 0.1) on 1280x720 with
                // a string of 200x40 units gives (640/200, 72/40) = (3.2, 1.8).
                OffsetScale = AspectScale / StringSize * viewportSize; // we pre-lossify by dividing by viewportSize because we always want integer coordinates
                // Justification is a fraction of the box, so scaling it by AspectScale turns it
                // into an offset in the same [0,1] screen space as Location.
                justification *= AspectScale;

                // The justification offset is rotated with the text, so the anchor corner stays
                // fixed when Angle is not zero.
                TransformedLoc -= Vector2.TransformNormal(justification, RotationTransform);
                TransformedLoc *= viewportSize;
            }
            else
            {
                // always pass raw Size into the ApplyPerspectiveToSizeAndLoc() function so available for application in multi-line strings
                Vector2 TransformedSize = Size;
                // Turns Location into clip space [-1,1] and shrinks Size by the perspective
                // divide. When settings is null, both stay unchanged.
                ApplyPerspectiveToSizeAndLocation(settings, viewportSize, (int)RenderFlags.Layer, ref TransformedLoc, ref TransformedSize);

                if (settings != null)
                {
                    // input loc is in [-1,1], so we have to map it to [0,1] and then to real screen coords
                    TransformedLoc.Y = -TransformedLoc.Y;
                    TransformedLoc = TransformedLoc * 0.5f + new Vector2(0.5f, 0.5f);
                    TransformedLoc *= viewportSize;
                }

                // for non-UI text, we compute this in ApplyPerspective...() too
                Vector2 DesiredSize = (TextBuilder != null) ? Fonts.GetTextSizeOnScreen(TextBuilder, TransformedSize, StringSize) : Fonts.GetTextSizeOnScreen(Text, TransformedSize, StringSize);

                // non-UI text is in [-1,1] space, so we have to transform relative to viewport size to get real screen coords
                Vector2 Dims = DesiredSize;
                if (settings != null)
                {
                    // really.. we need to use the inverse of the game projection matrix or something.. but this works for now
                    Dims *= new Vector2(settings.GameProjectionMatrix.M11, settings.GameProjectionMatrix.M22);
                    Dims *= (0.5f * viewportSize);
                }

                // Pixels per font unit, as in the UI branch, but built from the projected size
                // instead of the aspect-corrected size.
                OffsetScale = Dims / StringSize;
                justification *= Dims;
                TransformedLoc -= Vector2.TransformNormal(justification, RotationTransform);
            }

            if (bRenderBounds)
            {
                Logger.Assert(null == TextBuilder, "Tried to render word bounds with StringBuilder. This is not supported.");
                // Bounds use the same location, scale and angle as drawing would, so the boxes
                // match the drawn glyphs.
                return Font.CreateBoundingBoxes(Drawer, TransformedLoc, OffsetScale, Angle, Text, Color, true);
            }
            else
            {
                Vector2 localSize = StringSize * OffsetScale;
                // The margin is the text's own width plus height. Text whose anchor lies within
                // that margin outside the viewport is still drawn, so rotated or justified text
                // that partly overlaps the screen is not culled.
                float localPadding = localSize.X + localSize.Y;
                const bool bStringClipping = true;  // we don't need to run this for each individual string.. FBOs wait for all strings that might need to clip out

                if (   (!bStringClipping)
                    || (   TransformedLoc.X > -localPadding && TransformedLoc.Y > -localPadding
                        && TransformedLoc.X < viewportSize.X + localPadding && TransformedLoc.Y < viewportSize.Y + localPadding))
                {
                    // Each single-line draw is its own Begin/End pair on the shared batcher.
                    Drawer.Begin();
                    if (TextBuilder != null)
                    {
                        Font.DrawText(Drawer, TransformedLoc, OffsetScale, Angle, TextBuilder, Color);
                    }
                    else
                    {
                        Font.DrawText(Drawer, TransformedLoc, OffsetScale, Angle, Text, Color);
                    }
                    Drawer.End();
                }

                return null;
            }
        }

        /// <summary>
        /// Projects a world-space point into clip space and scales the size by 1/|w|. On a
        /// perspective camera with layer parallax, it first applies that layer's distance
        /// transform. If settings is null, loc and perspectiveSize are left unchanged.
        /// </summary>
        private static void ApplyPerspectiveToSizeAndLocation(RenderSettings settings, Vector2 viewportSize, int layer, ref Vector2 loc, ref Vector2 perspectiveSize)
        {
            // some things, like the big horizontal parallelepiped things that line the foes side of the screen, don't render with their perspective applied.. don't do it to the text either
            if (settings != null)
            {
                Vector3 v3 = new Vector3(loc, 0);

                RenderCamera cam = settings.Camera;

                if (!cam.Data.bOrthoProjection && cam.Data.bApplyLayerParallax)
                {
                    // ParallaxStrength is applied once, inside the
                    // ComputeLayerAdjustedTransform argument.
                    float distanceFromCamera = settings.Scene.GetLayerDistances()[layer];
                    Matrix layerMatrix = RenderObject.ComputeLayerAdjustedTransform(settings.Scene, cam.Data.ViewMatrix, distanceFromCamera * cam.Data.ParallaxStrength);

                    v3 = Vector3.Transform(v3, layerMatrix);
                    // M11 of the layer matrix is taken as the uniform scale that the layer
                    // transform applies to sizes.
                    perspectiveSize *= layerMatrix.M11;
                }
            
                Vector4 Pv4 = Vector4.Transform(new Vector4(v3, 1), settings.GameViewMatrix);
                Vector4 XFv4 = Vector4.Transform(new Vector4(v3, 1), settings.GameViewProjectionMatrix);

                if (!settings.Camera.Data.bOrthoProjection)
                {
                    // perspectiveSize: perspective scaled, absolute scale value, after transformation
                    perspectiveSize /= Math.Abs(XFv4.W);

                    XFv4 /= XFv4.W;
                }

                loc.X = XFv4.X;
                                loc.Y = XFv4.Y;

                Logger.Assert(MiscMath.IsFinite(loc), "Non-finite result from perspective text adjustment");
            }
        }

        /// <summary>
        /// Returns the anchor as a fraction of the text box, where (0,0) is top-left and (1,1) is
        /// bottom-right. Values with no case, such as the left or right centre, fall back to (0,0)
        /// and log a message.
        /// </summary>
        public static Vector2 GetJustificationOrigin(EImageAlignment justification)
        {
            Vector2 Origin = new Vector2(0, 0);
            switch (justification)
            {
                case EImageAlignment.TopLeft:
                    Origin = new Vector2(0, 0);
                    break;
                case EImageAlignment.TopRight:
                    Origin = new Vector2(1, 0);
                    break;
                case EImageAlignment.Center:
                    Origin = new Vector2(0.5f, 0.5f);
                    break;
                case EImageAlignment.TopCenter:
                    Origin = new Vector2(0.5f, 0f);
                    break;
                case EImageAlignment.BottomCenter:
                    Origin = new Vector2(0.5f, 1);
                    break;
                case EImageAlignment.BottomLeft:
                    Origin = new Vector2(0, 1);
                    break;
                case EImageAlignment.BottomRight:
                    Origin = new Vector2(1, 1);
                    break;
                default:
                    Console.WriteLine("ScreenText does not have a valid justification. Defaulting to TopLeft");
                    break;
            }

            return Origin;
        }

        public override bool UsesEffect() { return false; }

        // non allocating version
        public static Vector2 DrawMultiLine(string text, BitmapFont font, Vector2 loc, float angle, EImageAlignment justification, bool bUICoordinates,
        int layer, Color color, float textHeight, float maxWidth, char separator, Vector2 viewportSize, RenderSettings settings, bool bMeasureOnly)
        {
            DynamicArray<Vector4> rects = null;
            return DrawMultiLine(text, font, loc, angle, justification, bUICoordinates, layer, color, textHeight, maxWidth, separator, viewportSize, settings, bMeasureOnly, ref rects);
        }

        // non allocating version. if you want to compute rectangles for carat counting you should pass an empty array
        public static Vector2 DrawMultiLine(string text, BitmapFont font, Vector2 loc, float angle, EImageAlignment justification, bool bUICoordinates,
                                        int layer, Color color, float textHeight, float maxWidth, char separator, Vector2 viewportSize, RenderSettings settings, bool bMeasureOnly, ref DynamicArray<Vector4> rects)
        {
            Logger.Assert(maxWidth > 0, "GetMultiLineSize requires positive maxWidth");

            if (text == null)
            {
                // Null text measures as one empty line of full height.
                return new Vector2(0, textHeight);
            }

            Vector2 BoxSize = new Vector2();
            if (!bMeasureOnly)
            {
                // first measure, so we know how to position the block of text
                BoxSize = DrawMultiLine(text, font, loc, angle, justification, bUICoordinates, layer, color, textHeight, maxWidth, separator, viewportSize, settings, true);

                // but if we're building a list of bounding boxes, we'll be rendering the text separately from here
                if (null == rects)      // not building list of bounding boxes
                {
                    Drawer.Begin();
                }
            }

            // Y runs downward for UI text and when building rects, and upward for world text. This
            // sign sets the direction in which successive lines advance.
            float coordSign = bUICoordinates || rects != null ? 1.0f : -1.0f; 
            Vector2 JustificationOrigin = ScreenText.GetJustificationOrigin(justification);
            JustificationOrigin.Y *= coordSign; // for ui elements y is up, for world objs, y is down

            Vector2 UIpixelScale = new Vector2(1, 1) / viewportSize; // seems to get passed around a lot.. :\

            Vector2 EstimatedSize = new Vector2(0, textHeight); // when we find out otherwise when calling DrawMultiLine with bMeasureOnly = false
            Vector2 Offset = new Vector2(0, 0);

            // This is the unit "down one line" vector for the text's angle. With angle 0 it is (0,
            // 1).
            Vector2 RotatedOffset = new Vector2(-(float)Math.Sin((double)angle), (float)Math.Cos((double)angle));

            int lineCount = 0;

            int symbolIndex = 0;
            int substringIndex = 0;
            while (symbolIndex < text.Length)
            {
                // the unsubstring MUST be added to the line, because we're guaranteed it will fit in the current line...
                int yetAnotherSeparator = text.IndexOf(separator, symbolIndex + 1);
                if (yetAnotherSeparator < 0)
                {
                    yetAnotherSeparator = text.Length;
                }

                // Measures the candidate line from the start of the current line through the next
                // separator.
                Vector2 currentLineSize = font.MeasureString(text, substringIndex, yetAnotherSeparator - substringIndex);
                Vector2 actualCurrentLine = currentLineSize;

                // pixel scale the font
                if (bUICoordinates)
                {
                    actualCurrentLine *= UIpixelScale;
                }
                // Scales the line uniformly so its height equals textHeight. The width is then
                // compared against maxWidth in the same units.
                Vector2 scale = new Vector2(textHeight / actualCurrentLine.Y);
                actualCurrentLine *= scale;

                // this char would make the width of the resulting line too long, go back to the first separator and wrap there
                if (actualCurrentLine.X > maxWidth && symbolIndex > substringIndex)
                {
                    // figure out size of the substring including 'c'
                    Vector2 maxLineSize = font.MeasureString(text, substringIndex, Math.Min(symbolIndex+1, text.Length) - substringIndex) * scale * (bUICoordinates ? UIpixelScale.X : 1);

                    // only clip on 'c' being an actual separator. allows a single word to occupy more than one line
                    if (Char.IsWhiteSpace(text[symbolIndex]) || separator == text[symbolIndex] || maxLineSize.X > maxWidth)
                    {
                        // then draw the current buffered substring because we're now ready for a new substring to continue building the current line
                        if (!bMeasureOnly)
                        {
                            Logger.Assert(BoxSize.X >= EstimatedSize.X && BoxSize.Y >= EstimatedSize.Y, "Error calculating multi-line text size");

                            // The line width for justification comes from this line's estimate.
                            // The block height comes from the pre-measured BoxSize, so every line
                            // shares one vertical anchor.
                            Vector2 drawLoc = loc - JustificationOrigin * new Vector2(EstimatedSize.X, BoxSize.Y) + lineCount * coordSign * textHeight * RotatedOffset;

                            if (null != rects)  // must be building list of bounding boxes
                            {
                                Logger.Assert(0 == angle, "Computing text rects for rotated text is not implemented");
                                rects.Add(new Vector4(drawLoc.X, drawLoc.Y, drawLoc.X + EstimatedSize.X, drawLoc.Y + EstimatedSize.Y));
                            }
                            else
                            {
                                Vector2 PerspectiveScale; // perspective scale, returned for application in multi-line strings
                                if (!bUICoordinates && settings != null)
                                {
                                    PerspectiveScale = actualCurrentLine;
                                    ApplyPerspectiveToSizeAndLocation(settings, viewportSize, layer, ref drawLoc, ref PerspectiveScale);

                                    drawLoc.Y = -drawLoc.Y; // input loc is in [-1,1], so we have to map it to [0,1] and then to real screen coords
                                    drawLoc = drawLoc * 0.5f + new Vector2(0.5f, 0.5f);

                                    // Rebuilds the pixel scale from the perspective-adjusted size,
                                    // in the same way as the single-line non-UI path.
                                    scale = PerspectiveScale / currentLineSize;
                                    scale *= new Vector2(settings.GameProjectionMatrix.M11, settings.GameProjectionMatrix.M22);
                                    scale *= (0.5f * viewportSize);
                                }

                                drawLoc *= viewportSize;

                                Vector2 bounds = currentLineSize * scale; // to be clear!
                                float padding = bounds.X + bounds.Y;
                                bool bStringClipping = true;
                                // This substring is built on each wrapped line but never used. The
                                // draw call takes the index and length instead.
                                string substring = text.Substring(substringIndex, symbolIndex - substringIndex);

                                if (!bStringClipping || (drawLoc.X > -padding && drawLoc.Y > -padding
                                    && drawLoc.X < viewportSize.X + padding && drawLoc.Y < viewportSize.Y + padding))
                                {
                                    font.DrawText(Drawer, drawLoc, scale, angle, text, color, substringIndex, symbolIndex - substringIndex);
                                }
                            }
                        }

                        Offset.Y = Offset.Y + (EstimatedSize.Y);
                        Offset.X = Math.Max(Offset.X, EstimatedSize.X);
                        
                        // Skips the break character itself. The next scan starts one further on,
                        // because IndexOf searches after symbolIndex.
                        substringIndex = symbolIndex+1;
                        symbolIndex = substringIndex + 1;

                        ++lineCount;
                    }
                    else
                    {
                        // stop at the first canbreak char, if still haven't found one, fail
                        ++symbolIndex;
                        // Remembers the last measured width that still fit, for when the line is
                        // eventually broken here.
                        EstimatedSize = maxLineSize;
                    }
                }
                else
                {
                    EstimatedSize = actualCurrentLine;
                    // The whole span fits, so the scan jumps straight to the next separator.
                    symbolIndex = yetAnotherSeparator;

                    // push any word after the separator into the new line..
                    if (yetAnotherSeparator < text.Length && !Char.IsWhiteSpace(text[yetAnotherSeparator]) && text[yetAnotherSeparator] != separator)
                    {                        
                        ++symbolIndex;
                    }
                }
            }

            // then draw the current buffered substring because we're now ready for a new substring to continue building the current line
            if (symbolIndex - substringIndex > 0 && substringIndex < text.Length)
            {
                symbolIndex = Math.Min(symbolIndex, text.Length); // the last separator might push us over the edge when the number of separators is odd at the end of a text string
                Vector2 currentLineSize = font.MeasureString(text, substringIndex, symbolIndex - substringIndex);
                Vector2 actualCurrentLine = currentLineSize;

                // pixel scale the font
                if (bUICoordinates)
                {
                    actualCurrentLine *= UIpixelScale;
                }
                Vector2 scale = new Vector2(textHeight / actualCurrentLine.Y);
                actualCurrentLine *= scale;

                // The trailing line is also recorded when measuring with a rects array.
                if (!bMeasureOnly || null != rects)
                {
                    Logger.Assert(BoxSize.X >= EstimatedSize.X && BoxSize.Y >= EstimatedSize.Y, "Error calculating multi-line text size");

                    Vector2 drawLoc = loc - JustificationOrigin * new Vector2(EstimatedSize.X, BoxSize.Y) + lineCount * coordSign * textHeight * RotatedOffset;

                    if (null != rects)  // must be building list of bounding boxes
                    {
                        Logger.Assert(0 == angle, "Computing text rects for rotated text is not implemented");
                        // The last line's rect uses its real measured width rather than the
                        // estimate.
                        rects.Add(new Vector4(drawLoc.X, drawLoc.Y, drawLoc.X + actualCurrentLine.X, drawLoc.Y + EstimatedSize.Y));
                    }
                    else
                    {
                        Vector2 PerspectiveScale; // perspective scale, returned for application in multi-line strings
                        if (!bUICoordinates && settings != null)
                        {
                            PerspectiveScale = actualCurrentLine;
                            ApplyPerspectiveToSizeAndLocation(settings, viewportSize, layer, ref drawLoc, ref PerspectiveScale);

                            drawLoc.Y = -drawLoc.Y; // input loc is in [-1,1], so we have to map it to [0,1] and then to real screen coords
                            drawLoc = drawLoc * 0.5f + new Vector2(0.5f, 0.5f);
                            scale = PerspectiveScale / currentLineSize;
                            scale *= new Vector2(settings.GameProjectionMatrix.M11, settings.GameProjectionMatrix.M22);
                            scale *= (0.5f * viewportSize);
                        }
                        drawLoc *= viewportSize;

                        Vector2 bounds = currentLineSize * scale; // to be clear!
                        float padding = bounds.X + bounds.Y;
                        bool bStringClipping = true;

                        if (!bStringClipping || (drawLoc.X > -padding && drawLoc.Y > -padding
                            && drawLoc.X < viewportSize.X + padding && drawLoc.Y < viewportSize.Y + padding))
                        {
                            font.DrawText(Drawer, drawLoc, scale, angle, text, color, substringIndex, symbolIndex - substringIndex);
                        }
                    }
                }

                Offset.Y = Offset.Y + (actualCurrentLine.Y);
                Offset.X = Math.Max(actualCurrentLine.X, Offset.X);
                ++lineCount;
            }

            // Closes the batch that was opened only when drawing without collecting rects.
            if (!bMeasureOnly && null == rects)
            {
                Drawer.End();
            }

            return Offset;
        }
    }
}
