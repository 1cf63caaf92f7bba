/*
 * A WinForms control that hosts XNA rendering of an editor scene. SetScene attaches a new camera
 * and geometry batcher to the scene. Each Draw clears to BackgroundColor, advances animated
 * sprites by the wall-clock time since the previous draw, and renders the scene through the shared
 * GameRenderer. Key and mouse-button messages go through ProcessCmdKey to a list of hot-key
 * bindings before default handling. Helpers convert the cursor between client pixels, screen
 * points and an aspect-corrected normalized space with Y up.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;
using GameWork.Graphics;
using System.Diagnostics;

using Color = Microsoft.Xna.Framework.Color;
using Point = System.Drawing.Point;


namespace Inversion2DEditor
{
    public class EditorViewportControl : GraphicsDeviceControl
    {
        protected Editor Editor;
        protected Scene Scene;
        protected CameraControlProxy Camera;
        protected GeometryBatcher2DControlProxy Batcher;

        public Color BackgroundColor = Color.CornflowerBlue;

        // hot keys

        public struct HotKeyBinding
        {
            /// <summary>
            /// Buttons that must accompany the key; None means the key alone triggers the binding.
            /// </summary>
            public readonly MouseButtons MouseButtons;
            public readonly Keys HotKey;
            public readonly HotKeyCallback Action;
            public readonly String Description;

            public HotKeyBinding(Keys hotKey, MouseButtons mouseButtons, HotKeyCallback action, String description)
            {
                HotKey = hotKey; MouseButtons = mouseButtons; Action = action; Description = description;
            }

            /// <summary>
            /// The callback receives the pressed keys, the live mouse button state and the
            /// normalized cursor position from GetMousePos.
            /// </summary>
            public delegate void HotKeyCallback(Keys keys, MouseButtons mouseButtons, Vector2 MousePos);

        }

        /// <summary>
        /// ProcessHotkey scans these in order, and the first matching binding wins.
        /// </summary>
        public DynamicArray<HotKeyBinding> HotKeys = new DynamicArray<HotKeyBinding>();

        /// <summary>
        /// TimeCounter seconds at the previous draw, used to compute the animation step.
        /// </summary>
        double LastDrawTime;
        protected Stopwatch TimeCounter;
        

        /// <summary>
        /// Shared by all viewports, so every camera gets a distinct name suffix and index.
        /// </summary>
        private static int NumCamerasCreated = 0;


        public EditorViewportControl(string name)
        {
            Name = name;
        }

        //----------------------------------
        // virtual methods

        protected override void Initialize()
        {
            // The renderer is a single shared instance, created by the first control to initialize
            // and reused by later ones.
            if (null == GameRenderer.GetRenderer())
            {
                GameRenderer.CreateRenderer(GraphicsDevice);
            }

            // needed because the control is "idle" when it's first shown?
            Application.Idle += delegate { Invalidate(); };

            // Started here, and LastDrawTime starts at 0, so the first Draw's animation step is
            // the time since initialization.
            TimeCounter = Stopwatch.StartNew();
        }

        public virtual void OnClose()
        {
            // Batcher is destroyed and nulled, so a second call skips it; the scene is only
            // scheduled for destruction.
            if (null != Batcher)
                Batcher.Destroy();
            Batcher = null;

            if (null != Scene)
                Scene.ScheduleDestruction(true);
        }

        protected override void Draw()
        {
            // Points the shared renderer at this control's device before drawing, since other
            // controls may use the same renderer.
            GameRenderer.SetDevice(GraphicsDevice);

            GameRenderer.GetRenderer().ClearBackBuffer(BackgroundColor);
            if (null != Scene && null != Camera)
            {
                // update the animating sprites - assume this is where the control draws the scene
                double tmp = TimeCounter.ElapsedMilliseconds / 1000.0;
                // Example: draws at 2.50 s and 2.53 s advance sprites by 0.03 s.
                // ElapsedMilliseconds is whole milliseconds, so steps are multiples of 0.001 s.
                double secsPassed = tmp - LastDrawTime;
                LastDrawTime = tmp;

                Scene.UpdateAnimatingSprites((float)secsPassed);

                // A fresh GameTime carries no elapsed time; sprite timing comes from the step
                // computed above instead.
                GameRenderer.GetRenderer().RenderScene(Scene, new GameTime());
            }                
        }


        public virtual void SetScene(Scene scene)
        {
            // Setting the same scene again is a no-op, so the camera and batcher are not
            // recreated.
            if (scene == Scene)
                return;

            // The old camera is removed from the old scene before the reference is switched. scene
            // must be non-null, since its device is read below.
            if (null != Scene && null != Camera)
            {
                Scene.RemoveCamera(Camera);
            }
            
            Scene = scene;
            
            // The camera name and index come from the shared counter. For example, a viewport
            // named Main creating the third camera gets the name Main2 and index 2.
            Camera = new CameraControlProxy(scene.CurrentDevice, Name + NumCamerasCreated, NumCamerasCreated, 0, 0, false, RenderCamera.ERenderPass.Regular, 1);
            ++NumCamerasCreated;
            Camera.bEnabled = true;
            scene.AddCamera(Camera);

            Batcher = new GeometryBatcher2DControlProxy(scene);
            Batcher.Name = "Editor Viewport GeometryBatcher " + Batcher.Name;
        }

        public Scene GetScene()
        {
            return Scene;
        }

        public Editor GetEditor()
        {
            return Editor;
        }

        public CameraControlProxy GetCamera()
        {
            return Camera;
        }

        //-------------------------------------
        // event processing

        protected bool IsKeyDownEvent(ref Message msg)
        {
            // Compares the message id to one fixed value; together with IsMouseEvent, this limits
            // which messages can trigger hot keys.
            return 0x0100 == msg.Msg;
        }

        protected bool IsMouseEvent(ref Message msg)
        {
            int m = msg.Msg;
            // Accepts five message ids: the four that ProcessHotkey matches to binding buttons,
            // plus 0x020A. No button test matches 0x020A, so it can fire only bindings with
            // MouseButtons.None.
            return 0x0201 == m || 0x0204 == m || 0x0207 == m || 0x020B == m || 0x020A == m;
        }

        public bool ProcessHotkey(ref Message msg, Keys keyData)
        {            
            // Captured before matching, so the callback gets the live button state and cursor
            // position rather than the binding's buttons.
            MouseButtons buttons = Control.MouseButtons;
            Vector2 mousePos = GetMousePos();

            if (IsKeyDownEvent(ref msg) || IsMouseEvent(ref msg))
            {
                foreach(HotKeyBinding binding in HotKeys)
                {
                    // keyData must equal HotKey exactly, modifier bits included, so a binding for
                    // a plain key does not fire while Ctrl or Shift is held.
                    if (keyData == binding.HotKey)
                    {
                        bool bIsBindingCorrect = false;
                        if (MouseButtons.None == binding.MouseButtons)                        
                        {
                            bIsBindingCorrect = true;
                        }
                        else
                        {
                            // message is not in queue yet at this point - assume pretend it has been and check
                            int m = msg.Msg;
                            // The binding is matched against the button-down message for each
                            // button; 0x1800000 covers both extra buttons, so either one matches
                            // an X-button message.
                            if ((0x0201 == m && 0 != (binding.MouseButtons & MouseButtons.Left)) ||
                                (0x0204 == m && 0 != (binding.MouseButtons & MouseButtons.Right)) ||
                                (0x0207 == m && 0 != (binding.MouseButtons & MouseButtons.Middle)) ||
                                (0x020B == m && 0 != ((int)binding.MouseButtons & 0x1800000)))
                            {
                                bIsBindingCorrect = true;
                            }
                        }

                        if (bIsBindingCorrect)
                        {
                            // Only the first matching binding runs; returning true makes
                            // ProcessCmdKey skip default handling.
                            binding.Action(keyData, buttons, mousePos);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Hot keys take precedence over the base key handling.
            if (ProcessHotkey(ref msg, keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        //----------------------------------
        // virtual methods

        public virtual void DefaultMouseDown(EditableObject obj, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
        }

        //----------------------------------
        // non-virtual methods

        public System.Windows.Forms.Form GetParentWindowForm()
        {
            System.Windows.Forms.Control parent = Parent;
            // Walks up to the topmost parent. IsSubclassOf is false for Form itself, so only a
            // top-level control whose type derives from Form is returned. A control with no parent
            // gives null.
            if (null == parent) return null;

            while (null != parent.Parent)
            {
                parent = parent.Parent;
            }

            if (parent.GetType().IsSubclassOf(typeof(System.Windows.Forms.Form)))
            {
                return (System.Windows.Forms.Form)parent;
            }

            return null;
        }

        // retrieve the mouse position at the current time in normalized coords
        public Vector2 GetMousePos()
        {
            // Worked example for an 800x600 client: pixel (400,300) maps to (0,0), and pixel
            // (800,0) maps to (1,1) before X is scaled by the aspect ratio to 1.333. Y therefore
            // runs from 1 at the top to -1 at the bottom, and X runs from -1.333 to 1.333.
            Size sz = ClientSize;
            Point clientMousePos = GetMousePosAsPoint();
            Vector2 normalizedMousePos = new Vector2((float)clientMousePos.X / (float)sz.Width,
                                                      (float)clientMousePos.Y / (float)sz.Height);
            normalizedMousePos = normalizedMousePos * new Vector2(2, -2) - new Vector2(1, -1);

            normalizedMousePos.X = normalizedMousePos.X * ((float)sz.Width / (float)sz.Height);
            return normalizedMousePos;
        }

        // converts a normalized coordinate to the central position on the screen
        public Point ConvertMousePosToCursorScreenPoint(Vector2 mousePos)
        {
            Size sz = ClientSize;
            Vector2 vecCenter = mousePos;
            vecCenter.X = vecCenter.X * ((float)sz.Height / (float)sz.Width); // the x coordinate is based on aspect ratio not actual width/height
            // Exact inverse of GetMousePos before the client-to-screen step: in an 800x600 client,
            // (1.333,1) returns to pixel (800,0). The int casts truncate fractions.
            vecCenter = (vecCenter + new Vector2(1, -1)) / new Vector2(2, -2);
            vecCenter *= new Vector2(sz.Width, sz.Height);

            Point pt = new Point((int)vecCenter.X, (int)vecCenter.Y);
            return PointToScreen(pt);
        }

        private Point GetClientTopLeft()
        {
            Size size = ClientSize;

            // Requires GetParentWindowForm to find a form. Half the width difference is taken as
            // the side border and the rest of the height difference as the title bar. For example,
            // an 816x639 form around an 800x600 client gives 8 and 23, so the offset from
            // Parent.Location is (8+Left, 31+Top).
            Form form = GetParentWindowForm();
            int size_w = (form.Width - form.ClientSize.Width) / 2; // this routine doesn't get the actual size of the window
            int size_h = form.Height - form.ClientSize.Height - 2 * size_w; // unless it's formatted with the titlebar visible at the top

            Point pt = Parent.Location + new Size(size_w + Left, size_w + size_h + Top);

            return pt;
        }

        public Point GetMousePosAsPoint()
        {
            // retrieve normalized mouse coordinates: constrain 'mouse' to window as OpenGL does
            // patched together from information from the following sources:
            // http://msdn.microsoft.com/en-us/library/system.windows.forms.control.pointtoclient.aspx
            // http://msdn.microsoft.com/en-us/library/system.windows.forms.control.mouseposition.aspx
            Point point = Control.MousePosition;
            // Converts the global cursor position to this control's client pixels, the input that
            // GetMousePos normalizes.
            point = PointToClient(point);
            return point;
        }

        public GeometryBatcher2DControlProxy GetGeometryBatcher()
        {
            return Batcher;
        }
    }
}
