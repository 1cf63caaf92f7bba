/*
 * Keeps the game-thread side of a camera. CameraProxyData holds the view, viewport, projection and
 * clear settings, and CameraControlProxy owns that data along with the camera's render targets and
 * post-process list. The proxy builds its render targets in its constructor from the requested
 * passes and creates its RenderCamera through CreateCamera. Each frame, Propagate copies the name,
 * data, targets and post-processes onto that render-thread object. Zoom changes move the view
 * translation along Z, so SetZoom must be called after any change of projection mode or major
 * axis. Two comparers order proxies by CameraNumber.
 */
using System;

using GameWork.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using MatFloat2x2 = Microsoft.Xna.Framework.Matrix;

namespace GameWork.Graphics
{
    /// <summary>
    /// Value-type camera settings that Propagate copies into the render camera with Data.Set. Call
    /// InitDefaults before use, because a default struct has an all-zero view matrix rather than
    /// identity.
    /// </summary>
    public struct CameraProxyData
    {
        public WindowViewport Viewport;
        public Matrix ViewMatrix;
        public Matrix ColorTransform;

        public bool bUseAspectRatio;
        public bool bOrthoProjection;
        public bool bApplyLayerParallax;
        public float ParallaxStrength;
        /// <summary>
        /// Private, so it changes only through InitDefaults and SetZoom, and SetZoom also moves the
        /// camera along Z to suit the new value.
        /// </summary>
        private float OrthoZoom;
        public float DepthRange;
        public float ZNear;
        public EAxis MajorScreenAxis;
        public float PerspectiveFOV;

		public bool bForceClear;
        public Color ClearColor;

        public const float DefaultOrthoZoom = 0.1f;
        public const float DefaultOrthoDepthRange = 100.0f;
        public const float DefaultPerspectiveFOV = 90.0f;
        public const float DefaultZNear = 0.5f;

        public void InitDefaults()
        {
		    Viewport.InitDefaults();
		    ViewMatrix = Matrix.Identity;
		    MajorScreenAxis = EAxis.Y_Axis;
		    ColorTransform = Matrix.Identity;
		    bUseAspectRatio = true;
		    bOrthoProjection = true;
		    bApplyLayerParallax = true;
		    ParallaxStrength = 1.0f;
            OrthoZoom = DefaultOrthoZoom;
            DepthRange = DefaultOrthoDepthRange;
            ZNear = 0.5f;
            PerspectiveFOV = DefaultPerspectiveFOV;
            bForceClear = false;
            ClearColor = default(Color);
        }

		/// <summary>
		/// Camera origin is in world space; the translation is in local space.
		/// This is the world space position.
		/// </summary>
		public Vector3 GetOrigin() { return Matrix.Invert(ViewMatrix).Translation; }

		/// <summary>
		/// Camera origin is in world space; the translation is in local space.
		/// This is the local space translation (relative to the camera system).
		/// </summary>
		public Vector3 GetTranslation() { return ViewMatrix.Translation; }

		public void SetOrigin(Vector3 origin) 
		{
			// TransformNormal applies only the rotation and scale part of the view matrix.
			// Negating the result makes the given world point land on the view-space origin. For
			// example, with no rotation, origin (3,4,0) gives a translation of (-3,-4,0).
			Vector3 localOrigin = Vector3.TransformNormal(origin, ViewMatrix);
			ViewMatrix.Translation = -localOrigin;
		}
		public void SetTranslation(Vector3 translation) { ViewMatrix.Translation = translation; }

        public Matrix GetViewMatrix() { return ViewMatrix; }
        public void SetViewMatrix(Matrix viewMatrix) { ViewMatrix = viewMatrix; }

        public Matrix ComputeProjectionMatrix(Vector2 renderTargetSize)
        {
            Vector2 viewportScale = Viewport.Size;
            // The viewport size is passed as a scale, so a camera that covers part of the window
            // gets a projection for that part only.
            return CameraData.ComputeProjectionMatrix(renderTargetSize, viewportScale, bUseAspectRatio, bOrthoProjection, OrthoZoom, ZNear, DepthRange, PerspectiveFOV, MajorScreenAxis);
        }

		public float GetZoom() { return OrthoZoom; }
		public void SetZoom(float zoom, Vector2 windowDimensions)
		{
			// A zero-size window is never used. The editor substitutes (1,1) and the game asks for
			// the real window dimensions; the value matters only in the perspective branch.
			if (default(Vector2) == windowDimensions)
			{
				if (EngineGlobalSettings.bEditor)
				{
					windowDimensions = new Vector2(1.0f);
				}
				else
				{
					windowDimensions = GraphicsHelpers.GetWindowDimensions();
				}
			}

            // The zoom is stored before the branch because the perspective branch builds its
            // projection from OrthoZoom.
            OrthoZoom = zoom;
            if (bOrthoProjection)
            {
                // In orthographic mode, the zoom lives only in OrthoZoom. The camera just sits a
                // fixed ZNear of 0.5 back from the plane.
                ZNear = 0.5f;
                ViewMatrix.Translation = new Vector3( ViewMatrix.Translation.X, ViewMatrix.Translation.Y, -ZNear );
            }
            else
            {
                MatFloat2x2 proj = ComputeProjectionMatrix(windowDimensions);

                // The projection scale on the major axis decides how far back the camera must be
                // for the requested zoom.
                float projRatio = MajorScreenAxis == EAxis.X_Axis ? proj.M11 : proj.M22;

                // Example: a projection scale of 1 and a zoom of 0.1 give a camDepth of 10, a
                // ZNear of max(9, 0.1) = 9 and a Z translation of -10.0001.
                float camDepth = projRatio / zoom;
                ZNear = Math.Max(Math.Abs( camDepth ) - 1, CameraProxyData.DefaultOrthoZoom);
                ViewMatrix.Translation = new Vector3(ViewMatrix.Translation.X, ViewMatrix.Translation.Y, -(camDepth + 0.0001f));
            }
         }

        public void UseUICoordinates( Vector2 viewportOrigin, Vector2 viewportSize )
        {
            // The ortho flag must be set before SetZoom so that SetZoom takes its fixed-depth
            // branch.
            bOrthoProjection = true;
            Viewport.TopLeft = viewportOrigin;
            Viewport.Size = viewportSize;
            // Shifts by the origin plus half a pixel, then scales the size to a span of 2 and
            // flips Y. With origin (0,0) and size (800,600), the pixel (400,300) maps to about
            // (0.99875, -0.99833).
            ViewMatrix = Matrix.CreateTranslation(new Vector3(-viewportOrigin - new Vector2(0.5f, 0.5f), 0))
                        * Matrix.CreateScale(new Vector3(2 / viewportSize.X, -2 / viewportSize.Y, 1));
            SetZoom(1, GraphicsHelpers.GetWindowDimensions());
            bUseAspectRatio = false;
        }

        public void UseHUDCoordinates( Vector2 viewportOrigin, Vector2 viewportSize)
        {
            bOrthoProjection = true;
            bUseAspectRatio = true;
            // Unlike UI coordinates, the HUD keeps an identity view and the aspect ratio, and the
            // X axis is its major axis.
            MajorScreenAxis = EAxis.X_Axis;
            Viewport.TopLeft = viewportOrigin;
            Viewport.Size = viewportSize;
            ViewMatrix = Matrix.Identity;
            SetZoom(1, GraphicsHelpers.GetWindowDimensions());
        }
    }


    /// <summary>
    /// Proxy for a RenderCamera object.  Used at the game thread to set up rendering state and each frame.
    /// </summary>
    public class CameraControlProxy : ThreadedControlProxy
    {
        public string Name;                             // copied from the game thread version.
        public CameraProxyData Data;
        public bool bEnabled;                           // copied from the game thread version.  Determines if this camera is rendered this frame or not.
        public readonly bool bCreateRenderTargetTexture;
        public GraphicsDevice Device;                   // graphics device required for creating the corresponding rendercamera.

        /// <summary>
        /// Set to true by CreateCamera; nothing in this class sets it back.
        /// </summary>
        public bool bRenderCameraCreated;

        public readonly int CameraNumber;
		public readonly int ResolutionX;
		public readonly int ResolutionY;
        public readonly int MSAASampleCount;
        public readonly RenderCamera.ERenderPass SupportedRenderPasses;

        /// <summary>
        /// Owned by this proxy and released in Destroy. MainRenderTarget points either to this
        /// target or to one passed to SetRenderTarget.
        /// </summary>
        RenderTargetControlProxy _DefaultRenderTarget;
        public RenderTargetControlProxy DefaultRenderTarget         { get { return _DefaultRenderTarget; } }

        RenderTargetControlProxy _MainRenderTarget;
        public RenderTargetControlProxy MainRenderTarget           { get { return _MainRenderTarget; } }

        RenderTargetControlProxy _PostProcessRenderTarget;
        public RenderTargetControlProxy PostProcessRenderTarget     { get { return _PostProcessRenderTarget; } }

        RenderTargetControlProxy _CollisionRenderTarget;
        public RenderTargetControlProxy CollisionRenderTarget       { get { return _CollisionRenderTarget; } }

        public DynamicArray<PostProcessControlProxy> PostProcesses = new DynamicArray<PostProcessControlProxy>();

        private bool bDestroyed;

        public CameraControlProxy(GraphicsDevice device, string name, int camNumber, int resolutionX, int resolutionY, bool renderToTexture, RenderCamera.ERenderPass supportedRenderPasses, int msaaSampleCount = 1)
        {
            // For example, name "Player" with number 2 gives "Player_2", and its targets are named
            // "Player_2.Main" and so on.
            Name = name + "_" + camNumber;
            bEnabled = true;
            bCreateRenderTargetTexture = renderToTexture;
            Device = device;

            CameraNumber = camNumber;
            ResolutionX = resolutionX;
            ResolutionY = resolutionY;
            MSAASampleCount = msaaSampleCount;
            SupportedRenderPasses = supportedRenderPasses;

            Data.InitDefaults();
            // Re-applies the default zoom so that ZNear and the Z translation match the default
            // orthographic setup for this resolution.
            Data.SetZoom(Data.GetZoom(), new Vector2(ResolutionX, ResolutionY));

            if (bCreateRenderTargetTexture)
            {
                // Only the main target uses the requested MSAA sample count; the collision and
                // post-process targets use 1.
                _DefaultRenderTarget = CreateRenderTarget("Main", SurfaceFormat.Color, true, MSAASampleCount);
            }

            if ((SupportedRenderPasses & RenderCamera.ERenderPass.Collision) != 0)
            {
                _CollisionRenderTarget = CreateRenderTarget("Collision", SurfaceFormat.Color, true, 1);
            }

            if ((SupportedRenderPasses & RenderCamera.ERenderPass.PostProcess) != 0)
            {
                // The post-process pass needs a texture-backed main target to read from, so one is
                // created even if rendering to a texture was not requested.
                if (null == _DefaultRenderTarget)
                {
                    _DefaultRenderTarget = CreateRenderTarget("Main", SurfaceFormat.Color, true, MSAASampleCount);
                }

                // Postprocess targets don't need MSAA sample count.
                _PostProcessRenderTarget = CreateRenderTarget("Postprocess", SurfaceFormat.Color, true, 1);
            }

			// When no pass asked for a texture, Main is created through the name-only constructor,
			// without a texture.
			if (null == _DefaultRenderTarget)
			{
				_DefaultRenderTarget = CreateRenderTarget("Main", SurfaceFormat.Color, false, 1);
			}
			
			// Rendering goes to the default target until SetRenderTarget chooses another one.
			_MainRenderTarget = _DefaultRenderTarget;
		}

        public int GetNumber()
        {
            return CameraNumber;
        }

		public Vector2 GetResolution()
		{
			// Starts from the window size. When the main target does not render to the back
			// buffer, each nonzero configured resolution replaces its axis, and the result is then
			// scaled by the viewport size. For example, a 1920x1080 window, a resolution of 1280x0
			// and a viewport size of (0.5,1) give (640,1080).
			Vector2 res = GraphicsHelpers.GetWindowDimensions();
			if (false == MainRenderTarget.Parameters.bRenderToBackBuffer)
			{
				if (0 != ResolutionX)
				{
					res.X = ResolutionX;
				}
				if (0 != ResolutionY)
				{
					res.Y = ResolutionY;
				}
			}
			res *= Data.Viewport.Size;
			return res;
		}
        
        RenderTargetControlProxy CreateRenderTarget( string name, SurfaceFormat format, bool bCreateTexture, int msaaSampleCount)
        {
            string targetName = Name + "." + name;
            // Texture-backed targets are sized by this camera's ResolutionX and ResolutionY.
            if (bCreateTexture)
            {
                return new RenderTargetControlProxy( targetName, ResolutionX, ResolutionY, SurfaceFormat.Color, msaaSampleCount );
            }
            else
            {
                return new RenderTargetControlProxy( targetName );
            }
        }

        public RenderCamera CreateCamera(GraphicsDevice device)
        {
            RenderCamera cam = new RenderCamera(this, device);
            bRenderCameraCreated = true;
            return cam;
        }

        ~CameraControlProxy()
        {
            // The flag stops the finalizer from releasing targets a second time after an explicit
            // Destroy.
            if (false == bDestroyed)
            {
                Destroy();
            }
        }

        public virtual void Destroy()
        {
            // MainRenderTarget is not released here, since it is either the default target or a
            // target owned elsewhere.
            DestroyRenderTarget(ref _DefaultRenderTarget);
            DestroyRenderTarget(ref _PostProcessRenderTarget);
            DestroyRenderTarget(ref _CollisionRenderTarget);

            bDestroyed = true;
        }

        private void DestroyRenderTarget( ref RenderTargetControlProxy rt )
        {
            if (null != rt )
            {
                rt.Destroy();
                // Clearing the field makes a second Destroy skip this target.
                rt = null;
            }
        }

        public void SetRenderTarget(RenderTargetControlProxy rt )
        {
            // Passing null restores the camera's own default target.
            if (null != rt)
            {
                _MainRenderTarget = rt;
            }
            else
            {
                _MainRenderTarget = _DefaultRenderTarget;
            }
        }

        /// <summary>
        /// Called every game frame to update the state of the render thread version of this camera.
        /// </summary>       
        public override void Propagate(IThreadedControlObject o)
        {
            base.Propagate(o);

            RenderCamera cam = (RenderCamera)o;

            cam.Name = Name;
            // Passes the data by reference and lets Data.Set do the copying.
            cam.Data.Set(ref Data);

            cam.bEnabled = bEnabled;
            cam.bCreateRenderTargetTexture = bCreateRenderTargetTexture;
            cam.AssignRenderTargetsFromControlProxy(this);

            // A null list on this side clears the render camera's post-processes as well.
            if (null == PostProcesses)
            {
                cam.PostProcesses = null;
            }
            else
            {
                if (null == cam.PostProcesses)
                {
                    cam.PostProcesses = new DynamicArray<PostProcessRenderer>();
                }

                // Each render-side slot is rebuilt when it is empty or holds a renderer of a
                // different type than its proxy needs. Otherwise it is kept and only receives the
                // proxy's current state.
                cam.PostProcesses.Count = PostProcesses.Count;
                for (int i = 0; i < PostProcesses.Count; ++i)
                {
                    if ((null == cam.PostProcesses[i]) 
                        || cam.PostProcesses[i].GetType() != PostProcesses[i].RendererType)
                    {
                        cam.PostProcesses[i] = PostProcesses[i].CreateRenderThreadObject(cam);
                    }
                    PostProcesses[i].Propagate(cam.PostProcesses[i]);
                }
            }
        }

        public void AddPostProcess( PostProcessControlProxy pp )
        {
            // The list is recreated here because Propagate treats a null list as clearing all
            // post-processes.
            if (null == PostProcesses)
            {
                PostProcesses = new DynamicArray<PostProcessControlProxy>();
            }
            GameWork.Types.ArrayHelpers.AddUniqueReference(PostProcesses, pp);
        }

        public void RemovePostProcess( PostProcessControlProxy pp )
        {
            GameWork.Types.ArrayHelpers.RemoveUniqueReference(PostProcesses, pp);
        }
    }

    /// <summary>
    /// Sorts CameraControlProxies based on their numbers.  Important for processing them in the correct order.
    /// </summary>
    public class CamProxyComparer : GameWork.Types.TypeComparer<CameraControlProxy, CameraControlProxy>
    {
        /// <summary>
        /// Orders by CameraNumber in ascending order; equal numbers compare as 0.
        /// </summary>
        public int Compare(CameraControlProxy a, CameraControlProxy b)
        {
            if (a.CameraNumber != b.CameraNumber)
            {
                return a.CameraNumber > b.CameraNumber ? 1 : -1;
            }
            return 0;
        }
    }

    public class CamProxyNumberComparer : GameWork.Types.TypeComparer<CameraControlProxy, Int32>
    {
        /// <summary>
        /// Compares a proxy directly with a camera number, using the same ascending order as
        /// CamProxyComparer.
        /// </summary>
        public int Compare(CameraControlProxy a, int b)
        {
            if (a.CameraNumber != b)
            {
                return a.CameraNumber > b ? 1 : -1;
            }
            return 0;
        }
    }
}
