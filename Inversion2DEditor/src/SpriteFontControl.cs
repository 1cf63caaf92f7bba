/*
 * A sample GraphicsDeviceControl that loads a sprite font through a ContentManager rooted at the
 * compiled content folder and draws a fixed block of white text at (23,23) each frame. Initialize
 * must run before Draw, because Draw uses the batch and font it creates. Disposing the control
 * unloads the loaded content.
 */
using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using GameWork;

namespace Inversion2DEditor   
{
    class SpriteFontControl : GraphicsDeviceControl
    {
        ContentManager content;
        SpriteBatch spriteBatch;
        SpriteFont font;

        protected override void Initialize()
        {
            // Uses the control's Services, so the content manager can reach the graphics device.
            content = new ContentManager(Services, FileHelpers.GetCompiledContentPath());

            spriteBatch = new SpriteBatch(GraphicsDevice);
            
            font = content.Load<SpriteFont>("Arial");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Content is unloaded only on explicit disposal, following the standard dispose
                // pattern.
                content.Unload();
            }

            base.Dispose(disposing);
        }

        protected override void Draw()
        {
            GraphicsDevice.Clear(DefaultBackgroundColor_XNA);

            // Begin and End bracket the DrawString call, and the batch is submitted on End.
            spriteBatch.Begin();

            spriteBatch.DrawString(font, "Hello, World!\n\n" +
                                         "I'm an XNA Framework GraphicsDevice,\n" +
                                         "running inside a WinForms application.\n\n" +
                                         "This text is drawn using SpriteBatch,\n"+
                                         "with a SpriteFont that was loaded\n" +
                                         "through the ContentManager.\n\n" +
                                         "The pane to my right contains a\n" +
                                         "spinning 3D triangle.",
                                         new Vector2(23, 23),
                                         Color.White);

            spriteBatch.End();
        }
    }
}
