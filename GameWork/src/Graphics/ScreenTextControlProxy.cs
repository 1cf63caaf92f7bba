using System.Runtime.CompilerServices;
using System.Linq;
using System.Text;
using GameWork.Threading;
using GameWork.Localization;
using GameWork.Performance;

using Microsoft.Xna.Framework;
using GameWork.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// render control proxy for on screen bitmap fonts
    /// </summary>
    public class ScreenTextControlProxy : RenderControlProxy, I2DRenderProxy
    {
        /// <summary>
        /// the text to be displayed
        /// </summary>
        public string Text;

        /// <summary>
        /// text data
        /// </summary>
        public StringBuilder TextBuilder;

        /// <summary>
        /// rendering data - a font in the database of available fonts
        /// </summary>
        private BitmapFont _Font = Fonts.DefaultFont;
        /// <summary>
        /// Stays true until Font is assigned; only text still on the default font follows a default
        /// font swap.
        /// </summary>
        private bool bUsingDefaultFont = true;
        /// <summary>
        /// rendering data - a font in the database of available fonts
        /// </summary>
        public BitmapFont Font
        {
            get { return _Font; }
            // Any explicit assignment opts this text out of default font swaps, even when the
            // assigned font is the default font itself.
            set { _Font = value; bUsingDefaultFont = false; }
        }
        /// <summary>
        /// where to render it
        /// </summary>
        public Vector2 Location;

        /// <summary>
        /// in radians, angle of counter clockwise rotation relative to the X axis in world space
        /// ...the UI X axis?
        /// </summary>
        public float Angle;

        /// <summary>
        /// color of the text - Color.Transparent to omit
        /// </summary>
        public Color Color = Color.Black;

        /// <summary>
        /// outline color of the text - Color.Transparent to omit
        /// </summary>
        public Color OutlineColor = Color.Black;

        /// <summary>
        /// left to right, center, or right to left
        /// </summary>
        public EImageAlignment Justification;

        /// <summary>
        /// either normalized or fixed CONST depending on the camera this may be displayed with. negative is width aware up to abs(OriginalHeight) - so full scale stays the same until it has to get smaller
        /// </summary>
        public Vector2 Size = DefaultSize;
        /// <summary>
        /// if 0, no wrapping will occur. if non-zero - this is the new line location on the screen. NOTE: if text has been localized this MUST BE RECALCULATED AFTERWARDS!
        /// </summary>
        public float MultiLineMaxWidth;

        /// <summary>
        /// must be set if mulitline is being used, can be something like '\n'
        /// </summary>
        public char MultiLineSeparator = ' ';

        /// <summary>
        /// when not NULL, this means we are doing a font swap from OldDefaultFont to NewDefaultFont - this should only happen on this class
        /// </summary>
        public static BitmapFont OldDefaultFont = null;

        /// <summary>
        /// existing ScreenTextControlProxies that have Font == OldDefaultFont will switch to this *during* Render thread Propagation - when OldDefaultFont is not null
        /// </summary>
        public static BitmapFont NewDefaultFont = null;

        /// <summary>
        /// Written by SetDefaultFontSwap under FontSwapMutex and moved into OldDefaultFont by
        /// BeginDefaultFontSwap.
        /// </summary>
        public static BitmapFont PendingOldDefaultFont = null;

        /// <summary>
        /// Paired with PendingOldDefaultFont; both are cleared once a swap has been started.
        /// </summary>
        public static BitmapFont PendingNewDefaultFont = null;
        /// <summary>
        /// guards the default font swap fields between threads
        /// </summary>
        public static System.Threading.Mutex FontSwapMutex = new System.Threading.Mutex();
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="scene"></param>
        public ScreenTextControlProxy(Scene scene) : base(scene) 
        {
            // Screen text only takes part in the regular render pass.
            RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.Regular;
        }

        /// <summary>
        /// useful for swapping backups of the default font
        /// </summary>
        /// <param name="oldFont"></param>
        /// <param name="newFont"></param>
        public static void SetDefaultFontSwap(BitmapFont oldFont, BitmapFont newFont)
        {
            // Only queues the swap; it takes effect at the next BeginDefaultFontSwap, so calling
            // this twice before then keeps only the last pair.
            FontSwapMutex.WaitOne();
            PendingOldDefaultFont = oldFont;
            PendingNewDefaultFont = newFont;
            FontSwapMutex.ReleaseMutex();
        }


        /// <summary>
        /// called before ThreadedControlProxyManager Update
        /// </summary>
        public static void BeginDefaultFontSwap()
        {
            // Moves the pending pair into the active pair and clears the pending one, so each
            // queued swap is applied during exactly one propagation round.
            FontSwapMutex.WaitOne();
            

            OldDefaultFont = PendingOldDefaultFont;
            NewDefaultFont = PendingNewDefaultFont;

            PendingOldDefaultFont = null;
            PendingNewDefaultFont = null;
            FontSwapMutex.ReleaseMutex();
        }

        /// <summary>
        /// make sure you do this
        /// </summary>
        public static void EndDefaultFontSwap()
        {
            // Clears the active pair so the swap is not applied again on later frames.
            FontSwapMutex.WaitOne();
            OldDefaultFont = null;
            NewDefaultFont = null;
            FontSwapMutex.ReleaseMutex();
        }

        /// <summary>
        /// the return value is like how 'new' is overloaded, returning a new class inheriting from ThreadedRenderObject
        /// </summary>
        /// <returns></returns>
        public override ThreadedRenderObject CreateRenderObject()
        {
            return new ScreenText(this);
        }

        /// <summary>
        /// copies the text state to the render thread screen text
        /// </summary>
        /// <param name="o"></param>
        public override void Propagate(IThreadedControlObject o)
        {
            // The base state is copied first, before the text-specific fields.
            base.Propagate(o);

            // Only asserts; a null font still reaches the render object below.
            Logger.Assert(null != Font, "ScreenTextControlProxy has no font");

            ScreenText textControl = (ScreenText)o;

            //copy text builder data. this instance of a text builder is now unused on this thread
            if (TextBuilder != null)
            {
                // The render copy keeps its own StringBuilder and reuses it, so it is allocated
                // only the first time; later copies clear it and append.
                if (textControl.TextBuilder == null)
                {
                    //need to create an instance
                    textControl.TextBuilder = new StringBuilder(TextBuilder.Capacity);
                }

                // Clear keeps the existing capacity, so repeated propagation of similar lengths
                // avoids new allocations.
                textControl.TextBuilder.Clear();

                //modify text - capacity kept on the text builder
                for(int i = 0; i < TextBuilder.Length; ++i)
                {
                    textControl.TextBuilder.Append(TextBuilder[i]);
                }
            }
            else
            {
                //null out textcontrol text builder
                textControl.TextBuilder = null;
            }

            //font swap?
            if (bUsingDefaultFont
                && NewDefaultFont != null && Font == OldDefaultFont) 
            {

                //swap out the default font with a new one
                _Font = NewDefaultFont;
            }

            //simplify
            textControl.Text = LocalizationDatabase.GetLocalizedString(Text);
            // Assigned after the swap check, so the render object gets the font that was just
            // swapped in.
            textControl.Font = _Font;

            // The remaining fields are plain value copies from the game thread state.
            textControl.Location = Location;
            textControl.Angle = Angle;
            textControl.Color = Color;
            textControl.OutlineColor = OutlineColor;
            textControl.Justification = Justification;
            textControl.Size = Size;

            // Multi-line settings are copied as is; they are not recalculated for the localized
            // string.
            textControl.MultiLineMaxWidth = MultiLineMaxWidth;
            textControl.MultiLineSeparator = MultiLineSeparator;
        }
        #region I2DRenderControlProxy Interface

        /// <summary>
        /// screen pos that is effected by the JustificationMode
        /// </summary>
        /// <returns></returns>
        public Vector2 GetPosition()
        {
            return Location;
        }

        /// <summary>
        /// set screen pos
        /// </summary>
        /// <param name="pos"></param>
        public void SetPosition(Vector2 pos)
        {
            Location = pos;
        }


        /// <summary>
        /// gets aspect corrected text size
        /// </summary>
        /// <returns></returns>
        public Vector2 GetSizeOnScreen(Vector2 viewportSize)
        {
            return GetSizeOnScreen(viewportSize, Size);
        }

        /// <summary>
        /// gets aspect corrected text size
        /// </summary>
        /// <returns></returns>
        public Vector2 GetSizeOnScreen(Vector2 viewportSize, Vector2 fontSize)
        {
            // A non-zero wrap width always takes the multi-line measurement, whichever of Text or
            // TextBuilder is set.
            if (0.0f != MultiLineMaxWidth)
            {
                return GetMultiLineSize(viewportSize, fontSize);
            }

            // When TextBuilder is set it is measured as is, without localization; otherwise Text
            // is localized before it is measured.
            if (null != TextBuilder)
            {
                return Fonts.GetAspectCorrectTextSizeOnScreen(TextBuilder, fontSize, Font, viewportSize);
            }
            else
            {
                return Fonts.GetAspectCorrectTextSizeOnScreen(LocalizationDatabase.GetLocalizedString(Text), fontSize, Font, viewportSize);
            }
        }

        /// <summary>
        /// returns the size of the drawn string - taking into account the line break width
        /// </summary>
        /// <returns></returns>
        private Vector2 GetMultiLineSize(Vector2 viewportSize)
        {
            return GetMultiLineSize(viewportSize, Size);
        }

        /// <summary>
        /// returns the size of the drawn string - taking into account the line break width
        /// </summary>
        /// <returns></returns>
        private Vector2 GetMultiLineSize(Vector2 viewportSize, Vector2 fontSize)
        {
            if (null != TextBuilder)
            {
                // Measures through the draw routine; the final true argument together with the
                // null target presumably makes this a measure-only call.
                return ScreenText.DrawMultiLine(TextBuilder, Font, Location, Angle, Justification, bUIcoordinates, (int)RenderFlags.Layer, Color, fontSize.Y, MultiLineMaxWidth, MultiLineSeparator, viewportSize, null, true);
            }
            else
            {
                return ScreenText.DrawMultiLine(LocalizationDatabase.GetLocalizedString(Text), Font, Location, Angle, Justification, bUIcoordinates, (int)RenderFlags.Layer, Color, fontSize.Y, MultiLineMaxWidth, MultiLineSeparator, viewportSize, null, true);
            }
        }


        /// <summary>
        /// default
        /// </summary>
        public static Vector2 DefaultSize = new Vector2(-1, 0.1f);
        #endregion
    }
}
