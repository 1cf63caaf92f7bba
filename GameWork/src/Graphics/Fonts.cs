/*
 * Keeps a process-wide list of named bitmap fonts behind a multi-reader, single-writer lock, and
 * derives on-screen text sizes and scales from measured text. Init clears the list, loads the
 * named default through ContentStreamer and makes it the default; LoadFont and AddFont append
 * fonts, and GetFont finds them by name. The DefaultFont property fills in a default lazily when
 * none is set. The size helpers measure text with a font, may convert pixels to viewport
 * fractions, and then fill in a negative width or height from the text's aspect ratio.
 */
using System;
using System.Linq;
using System.Text;
using GameWork.Streaming;
using GameWork.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace GameWork.Graphics
{
    public class Fonts
    {
        struct FontEntry
        {
            public String Name;
            public BitmapFont Font;

            public FontEntry(String name, BitmapFont font)
            {
                Name = name;
                Font = font;
            }
        }

        public static ContentManager Content;

        static BitmapFont _DefaultFont = null;
        public static BitmapFont DefaultFont
        {
            get
            {
                AccessController.BeginRead();
                BitmapFont outVal = _DefaultFont;
                AccessController.FinishRead();

                // A null default is filled in lazily: the first registered font is used, otherwise
                // whatever is registered as "Amaranth"; if neither exists the getter still returns
                // null.
                if (outVal == null)
                {
                    // Looked up before taking the write lock: GetFont's read lock would wait on it forever.
                    BitmapFont fallbackFont = GetFont("Amaranth");
                    AccessController.BeginWrite(null);
                    // Checked again under the write lock because another thread may have set
                    // _DefaultFont between the read above and this point.
                    if (_DefaultFont == null && FontList.Count > 0)
                    {
                        _DefaultFont = FontList[0].Font;
                    }

                    if (_DefaultFont == null)
                    {
                        _DefaultFont = fallbackFont;
                    }
                    outVal = _DefaultFont;
                    AccessController.FinishWrite(null);
                }
                return outVal;
            }

            set
            {
                AccessController.BeginWrite(null);
                // The swap call receives both the previous and the new default while the write
                // lock is still held, before the field changes.
                ScreenTextControlProxy.SetDefaultFontSwap(_DefaultFont, value);
                _DefaultFont = value;
                AccessController.FinishWrite(null);
            }
        }

        /// <summary>
        /// One lock object guards both FontList and _DefaultFont, and every read or write of either
        /// goes through it.
        /// </summary>
        static MultiReadSingleWriteController AccessController = new MultiReadSingleWriteController(false);
        static DynamicArray<FontEntry> FontList = new DynamicArray<FontEntry>();

        public static BitmapFont GetFont(String name)
        {
            AccessController.BeginRead();
            BitmapFont resultFont = null;
            // Linear scan with case-sensitive ordinal comparison; the first matching entry is
            // returned, null when none matches, and a null name throws.
            for (int i = 0; i < FontList.Count; ++i)
            {
                FontEntry entry = FontList[i];
                String FontName = entry.Name;
                if (name.Equals(FontName))
                {
                    resultFont = entry.Font;
                    break;
                }                
            }
            AccessController.FinishRead();
            return resultFont;
        }

        public static void AddFont(String name, BitmapFont font)
        {
            if (font == null)
            {
                throw new Exception("Adding null font " + name);
            }
            AccessController.BeginWrite(font);
            // A name already present keeps its original font, and the new one is dropped without
            // an error.
            bool bExists = false;
            for (int i = 0; i < FontList.Count; ++i)
            {
                FontEntry entry = FontList[i];
                if (name.Equals(entry.Name))
                {
                    bExists = true;
                    break;
                }                
            }
            if (!bExists)
            {
                FontList.Add(new FontEntry(name, font));
            }
            AccessController.FinishWrite(font);
        }

        public static bool IsInitialized()
        {
            AccessController.BeginRead();
            // True once any font is registered, which AddFont alone can bring about without Init
            // having run.
            bool test = (0 != FontList.Count);
            AccessController.FinishRead();
            return test;
        }

        public static void Init(ContentManager contentManager, String defaultFontName)
        {
            AccessController.BeginWrite(contentManager);
            Content = contentManager;
            // Setting Count to 0 empties the list in place, so the LoadFont call below finds no
            // older entry for the default name and loads it again.
            FontList.Count = 0;
            AccessController.FinishWrite(contentManager);

            LoadFont(defaultFontName);
            BitmapFont defaultFont = GetFont(defaultFontName);
            AccessController.BeginWrite(defaultFont);
            _DefaultFont = defaultFont;
            AccessController.FinishWrite(defaultFont);
        }

        public static void LoadFont(String fontName)
        {
            // Names already registered return early, so repeated calls cost only a lookup; a null
            // content result throws instead of registering null.
            if (GetFont(fontName) != null)
                return; // font loaded already

            GameWork.Threading.ThreadHelpers.SetThreadID(1);
            ContentStreamer.LoadContent(fontName, EContentType.Font, 0);
            BitmapFont font = ContentStreamer.GetContent<BitmapFont>(fontName, EContentType.Font, true);
            if (font == null)
            {
                throw new Exception("Unexpected error loading font " + fontName);
            }
            AccessController.BeginWrite(fontName);
            FontList.Add(new FontEntry(fontName, font));
            AccessController.FinishWrite(fontName);
        }


        public static Vector2 GetTextSizeOnScreen(string text, Vector2 size, BitmapFont font)
        {
	        // These four overloads pass the measured pixel size straight through, so
	        // ComputeTextSize uses only its width-to-height ratio and the viewport plays no part.
	        Vector2 normalizedTextSize = font.MeasureString(text);            
	        return ComputeTextSize(ref size, ref normalizedTextSize);
        }

        public static Vector2 GetTextSizeOnScreen(string text, Vector2 size, Vector2 normalizedTextSize)
        {
	        Vector2 normalizedTextSize2 = normalizedTextSize;	            
	        return ComputeTextSize(ref size, ref normalizedTextSize2);
        }

        public static Vector2 GetTextSizeOnScreen(StringBuilder text, Vector2 size, BitmapFont font)
        {
	        Vector2 normalizedTextSize = font.MeasureString(text);	        

	        return ComputeTextSize(ref size, ref normalizedTextSize);
        }

        public static Vector2 GetTextSizeOnScreen(StringBuilder text, Vector2 size, Vector2 normalizedTextSize)
        {
	        Vector2 normalizedTextSize2 = normalizedTextSize;
            return ComputeTextSize(ref size, ref normalizedTextSize2);
        }

        public static Vector2 GetAspectCorrectTextSizeOnScreen(string text, Vector2 size, BitmapFont font, Vector2 ViewportSize)
        {
            Vector2 normalizedTextSize = font.MeasureString(text);
            // A zero height would make the ratio in ComputeTextSize divide by zero, so the height
            // of "|" stands in for text that measures zero high.
            if (0 == normalizedTextSize.Y)
            {
                normalizedTextSize.Y = font.MeasureString("|").Y;
            }
            // Dividing by the viewport turns pixels into screen fractions, which changes the
            // ratio: 200x50 px on an 800x600 viewport becomes 0.25x0.083, a ratio of 3 instead of
            // 4.
            normalizedTextSize /= ViewportSize;
            return ComputeTextSize(ref size, ref normalizedTextSize);
        }

        public static Vector2 GetAspectCorrectTextSizeOnScreen(StringBuilder text, Vector2 size, BitmapFont font, Vector2 viewportSize)
        {
            Vector2 normalizedTextSize = font.MeasureString(text);
            normalizedTextSize /= viewportSize;
            return ComputeTextSize(ref size, ref normalizedTextSize);
        }

        public static Vector2 GetAspectCorrectTextSizeOnScreen(Vector2 size, Vector2 screenTextSize, Vector2 viewportSize)
        {
            Vector2 normalizedTextSize = screenTextSize;
            normalizedTextSize /= viewportSize;
            return ComputeTextSize(ref size, ref normalizedTextSize);
        }

        /// <summary>
        /// A negative component is derived from the other one. With Size (-1, 0.1) and fontSize
        /// (0.25, 0.083), the width is 0.1*3 = 0.3 and the height is 0.1. Non-negative sizes pass
        /// through unchanged, and when both are negative the first branch runs and keeps the
        /// negative height.
        /// </summary>
        private static Vector2 ComputeTextSize(ref Vector2 Size, ref Vector2 fontSize)
        {
            Vector2 outSize;
            outSize = new Vector2();
            if (Size.X < 0)
            {
                outSize.X = Size.Y * (fontSize.X / fontSize.Y);
                outSize.Y = Size.Y;
            }
            else if (Size.Y < 0)
            {
                outSize.X = Size.X;
                outSize.Y = Size.X * (fontSize.Y / fontSize.X);
            }
            else
            {
                outSize = Size;
            }

            return outSize;
        }

        public static Vector2 GetFontRelativeScale(String Text, Vector2 Size, BitmapFont Font, Vector2 ViewportSize)
        {
            // The scale is the wanted size over the measured size in screen fractions, and a
            // negative component copies the other axis so the text keeps its shape. For example,
            // 100x40 px text on 800x600 is 0.125x0.067, so Size (-1, 0.05) gives 0.75 on both
            // axes.
            Vector2 fontScale = Font.MeasureString(Text);
            fontScale /= ViewportSize;

            Vector2 outScale;
            outScale = new Vector2();

            if (Size.X < 0)
            {
                outScale.Y = Size.Y / fontScale.Y;
                outScale.X = outScale.Y;
            }
            else if (Size.Y < 0)
            {
                outScale.X = Size.X / fontScale.X;
                outScale.Y = outScale.X;
            }
            else
            {
                outScale.X = Size.X / fontScale.X;
                outScale.Y = Size.Y / fontScale.Y;            
            }

            return outScale;
        }
    }
}
