/*
 * Viewport control for a thumbnail. It is bound to a given scene, and that scene's first camera is
 * zoomed to 0.5. It collects what it draws: an optional render item, an optional caption text
 * proxy, and an optional animating sprite that is added to the scene. On close it destroys every
 * collected proxy and, if the control's Tag holds a scriptable object, destroys that too.
 */
using System.Windows.Forms;
using GameWork;
using GameWork.Graphics;
using Microsoft.Xna.Framework;
using Inversion2D;

namespace Inversion2DEditor
{
    public class ThumbnailViewportControl : EditorViewportControl
    {
        public Sprite2DAnimating Sprite = null;
        /// <summary>
        /// Starts with room for one entry; the caption text proxy is appended after the render
        /// item.
        /// </summary>
        public DynamicArray<RenderControlProxy> Renderables = new DynamicArray<RenderControlProxy>(1);

        #region Construction
        public ThumbnailViewportControl(
            Scene scene, 
            string caption, 
            RenderControlProxy renderItem, 
            Sprite2DAnimating sprite
            )
            : base("ThumbnailViewportControl " + caption)
        {
            // Note that this is rendered into an offscreen buffer and reproduced elsewhere, so no origin correction is 
            // necessary

            SetScene(scene);

            // Set up the camera zoom
            var cam = scene.GetCameraControlProxy(0);
            cam.Data.SetZoom(0.5f, default(Vector2));

            // Fill out renderables
            if (null != renderItem)
                Renderables.Add(renderItem);

            if (null != caption)
            {
                var text = new ScreenTextControlProxy(scene);
                text.Size = new Vector2(3.5f, -1);
                text.Location = new Vector2(0, 1.3f);
                text.Text = caption;
                var textSize = text.GetSizeOnScreen(cam.Data.Viewport.Size);
                float font_aspect = textSize.X / textSize.Y;
                // The caption is measured at width 3.5 first. If the measured aspect is below 4,
                // for example 300 by 100 on screen giving 3, the size switches to height 0.5
                // instead.
                if (font_aspect < 4)    // Cap the relative optimal height
                    text.Size = new Vector2(-1, 0.5f);
                Renderables.Add(text);
            }

            Sprite = sprite;
            if (null != sprite)
                Scene.AddAnimatingSprite(sprite);
        }
        #endregion


        #region Event handling
        public override void OnClose()
        {
            base.OnClose();

            foreach( RenderControlProxy rcp in Renderables )
            {
                // Only the proxies in Renderables are destroyed here; the sprite added to the
                // scene is not included.
                rcp.Destroy();
            }
            
            var editView = Tag as Inversion2D.ScriptableObject;
            if (null != editView)
                editView.Destroy(null);
        }
        #endregion
    }
}
