using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork.Threading;
using GameWork.Types;

namespace GameWork.Graphics
{
    public class RenderCamera : IThreadedControlObject
    {
        // Enum that controls which RenderPasses an IRenderable listens to
        /// <summary>
        /// Defines specific RenderCamera pass that a Renderable listens to.
        /// </summary>
        [BitField(ConversionToBitfieldFileVersion = 5)]
        public enum ERenderPass
        {
            // Passes that the camera can render
            /// <summary>
            /// Pass that renders everything for collection
            /// </summary>
            Collision = 1, 
            /// <summary>
            /// Pass that updates all dynamically generated textures
            /// </summary>
            Simulation = 2,
            /// <summary>
            /// Pass that renders scene to color buffer
            /// </summary>
            Regular = 4,
            /// <summary>
            /// Default is Collision | Regular.
            /// </summary>
            Default = 5,
            PostProcess = 8,
            // Passes that a Renderable can listen to
            /// <summary>
            /// An object don't render
            /// </summary>
            None = 0,
            /// <summary>
            /// An object render in all passes
            /// </summary>
            All = unchecked((int)0xFFFFFFFF)
        };

        public string Name;
        public CameraData Data;
        public bool bEnabled;
        public bool bCreateRenderTargetTexture;

        /// <summary>
        /// Default output target, might be null if backbuffer
        /// </summary>
        private RenderTargetObject _DefaultRenderTarget;
        /// <summary>
        /// The main color buffer to render into
        /// </summary>
        private RenderTargetObject _MainRenderTarget;
        /// <summary>
        /// For postprocessing and double buffering in some failure cases
        /// </summary>
        private RenderTargetObject _PostProcessRenderTarget;
        /// <summary>
        /// For simulations
        /// </summary>
        private RenderTargetObject _CollisionRenderTarget;

        /// <summary>
        /// Max resolution of the render target
        /// </summary>
        public readonly int ResolutionX; 
        /// <summary>
        /// Max resolution of the render target
        /// </summary>
        public readonly int ResolutionY; 

        protected int CameraNumber;
        protected int ProxyID;

        public readonly ERenderPass SupportedRenderPasses;
        public DynamicArray<PostProcessRenderer> PostProcesses = new DynamicArray<PostProcessRenderer>();

		public struct RenderTarget
		{
            public RenderTargetObject Resource;
			
            public void ClearReferences()
            {
                Resource = null;
            }
		}

        public RenderTargetObject MainRenderTarget { get { return _MainRenderTarget; } }
        public RenderTargetObject PostProcessRenderTarget { get { return _PostProcessRenderTarget; } }
        public RenderTargetObject CollisionRenderTarget { get { return _CollisionRenderTarget; } }
        public ERenderPass CurrentRenderPass { get; protected set; }
        public string CurrentTexturedOverrideName { get; protected set; }
        public string CurrentUntexturedOverrideName { get; protected set; }

        public static readonly string[] TexturedRenderPassOverrideNames = new string[] { "CollisionPassTechnique", "SimulationPassTechnique", "RegularPassTechnique", "PostProcessPassTechnique" };
        public static readonly string[] UntexturedRenderPassOverrideNames = new string[] { "CollisionPassNoTextureTechnique", "SimulationPassTechnique", "RegularPassNoTextureTechnique", "PostProcessPassNoTextureTechnique" };

        public RenderCamera(CameraControlProxy proxy, GraphicsDevice device)
        {
            CameraNumber = proxy.GetNumber();
            ProxyID = proxy.ID;
            Name = proxy.Name;
            bEnabled = proxy.bEnabled;
            bCreateRenderTargetTexture = proxy.bCreateRenderTargetTexture;

            ResolutionX = proxy.ResolutionX > 0 ? proxy.ResolutionX : device.Viewport.Width;
            ResolutionY = proxy.ResolutionY > 0 ? proxy.ResolutionY : device.Viewport.Height;

            SupportedRenderPasses = proxy.SupportedRenderPasses;

            CurrentRenderPass = ERenderPass.None;

            Data.InitDefaults();

            AssignRenderTargetsFromControlProxy( proxy );
        }

        public void AssignRenderTargetsFromControlProxy( CameraControlProxy proxy )
        {
            _DefaultRenderTarget = RenderTargetObject.GetRenderTarget( proxy.DefaultRenderTarget );
            _MainRenderTarget = RenderTargetObject.GetRenderTarget( proxy.MainRenderTarget );

            if( null != proxy.PostProcessRenderTarget )
            {
                _PostProcessRenderTarget = RenderTargetObject.GetRenderTarget( proxy.PostProcessRenderTarget );
            }

            if( null != proxy.CollisionRenderTarget )
            {
                _CollisionRenderTarget = RenderTargetObject.GetRenderTarget( proxy.CollisionRenderTarget );
            }
        }

        /// <summary>
        /// Determines whether an IRenderable should be submitted to this RenderCamera during traversal.
        /// If it's draworder is too low, this could leave gaps in the depth buffer for renderers that
        /// use Z-depth to determine whether to skip rendering a fragment
        /// </summary>
        /// <param name="renderObj"> ReanderObj to test </param>
        /// <returns> True if object should be rendered </returns>
        public virtual bool ShouldRender(IRenderable renderObj)
        {
            RenderFlags flags = renderObj.GetRenderFlags();

            // Each camera owns one bit of CameraIDBits, so CameraNumber must stay between 0 and
            // 31.
            uint camBit = 1U << CameraNumber;
		    if( 0U == (flags.CameraIDBits & camBit) )
            {
                return false;
            }

            // The renderable must support every bit of the current pass. With None active, this
            // test always passes.
            if ((flags.SupportedRenderPasses & CurrentRenderPass) != CurrentRenderPass)
            {
                return false;
            }


            return true;
        }

        public void BeginRendering(RenderSettings settings)
        {
        }

        public void EndRendering(RenderSettings settings)
        {
        }

        private bool ShouldRenderToTexture()
        {
            return (false == _MainRenderTarget.Parameters.bRenderToBackBuffer || 0 != PostProcesses.Count);
        }

        private int GetFirstRenderTargetIndex()
        {
            if (PostProcesses.Count == 0)
            {
                return 0;
            }

            // Chooses the starting buffer so the ping-pong between the two targets ends on the
            // main target. For example, 1 post process starts in the post-process target and
            // writes to main, while 2 start and finish in main.
            return PostProcesses.Count % 2;
        }

        private RenderTargetObject GetRenderTarget(int index)
        {
            switch (index)
            {
                case 0:
                    return MainRenderTarget;
                default:
                    return PostProcessRenderTarget;
            }
        }

        public void BeginPass(ERenderPass pass, RenderSettings settings)
        {
            CurrentRenderPass = pass;

            if (ERenderPass.Regular == pass)
            {
                settings.GlobalColorTransform = settings.Scene.RenderThreadGlobalColorTransform * Data.ColorTransform;
                settings.LayerColorTransforms = settings.Scene.GetLayerColorTransforms();
            }
            else
            {
                settings.GlobalColorTransform = Matrix.Identity;
                settings.LayerColorTransforms = null;
            }

            RenderTargetObject renderTarget = null;
            if (ERenderPass.Collision == CurrentRenderPass)
            {
                renderTarget = CollisionRenderTarget;
                settings.Device.SetRenderTarget(renderTarget.Resource);
                settings.Device.Clear(new Color(0,0,0,0));
            }
            else if (ERenderPass.Regular == CurrentRenderPass)
            {
                // Setup renderTarget
                bool bShouldRenderToTexture = ShouldRenderToTexture();
                if (bShouldRenderToTexture)
                {                    
                    renderTarget = GetRenderTarget(GetFirstRenderTargetIndex());
                    settings.Device.SetRenderTarget(renderTarget.Resource);
                }
                else
                {
                    renderTarget = null;
                    settings.Device.SetRenderTarget(null);
                }

                // Cameras that feed collision or simulation always clear. Other cameras clear only
                // when forced, so they draw over earlier output.
                if ( (SupportedRenderPasses & (ERenderPass.Collision | ERenderPass.Simulation)) != 0 || Data.bForceClear )
                {
                    ClearOptions options = ClearOptions.Target | ClearOptions.DepthBuffer;
                    settings.Device.Clear(options, Data.ClearColor, 1.0f, 0);
                }
            }
            // Update the viewport 
            settings.Viewport = settings.Device.Viewport;

            GraphicsHelpers.SetGamma(settings, renderTarget);

            // Compute technique override name to search for
            int passIndex = (int)CurrentRenderPass;
            int ret = 0;
            // Turns the single-bit pass into a log2 index. Collision maps to 0, Simulation to 1,
            // Regular to 2 and PostProcess to 3. Flag combinations fall to their highest bit.
            while (passIndex > 1)
            {
                passIndex >>= 1;
                ret++;
            }

            CurrentTexturedOverrideName = TexturedRenderPassOverrideNames[ret];
            CurrentUntexturedOverrideName = UntexturedRenderPassOverrideNames[ret];
        }

        public void EndPass(ERenderPass pass, RenderSettings settings)
        {
            // Unload the previous pass's renderTarget
            if (ERenderPass.Collision == CurrentRenderPass)
            {
                settings.Device.SetRenderTarget(null);
            }
            CurrentRenderPass = ERenderPass.None;
        }

        /// <summary>
        /// Given an effect with a given texturedoverridename and untexturedoverridename passes,
        /// sets the effect's technique based on the current renderpass and whether the effect has
        /// the capability to render w/a texture. Overridden for special cases such as rendering to
        /// a texture to do computation on it.
        /// </summary>
        /// <param name="effect"></param>
        public void OverrideTechnique(Effect effect)
        {
            bool bTextured = !effect.CurrentTechnique.Name.Contains("NoTexture");
            EffectTechnique tech;

            // Replace the effect technique on demand based on the current pass
            // If this effect doesn't have a texture, we don't replace it as it will
            // just end up looking for whether the object has a texture
            if (bTextured)
            {
                tech = effect.Techniques[CurrentTexturedOverrideName];
            }
            else
            {
                tech = effect.Techniques[CurrentUntexturedOverrideName];
            }

            if (null != tech)
            {
                effect.CurrentTechnique = tech;
            }
        }

        public void RenderPostProcesses(RenderSettings settings, Scene scene)
        {
            if (0 == PostProcesses.Count)
            {
                return;
            }

            for (int i = 0; i < PostProcesses.Count; ++i)
            {
                int firstRtIndex = GetFirstRenderTargetIndex();
                int srcRtIndex = (firstRtIndex + i) % 2;
                int dstRtIndex = (firstRtIndex + i + 1) % 2;

                RenderTargetObject dstRenderTarget;

                // When the camera draws straight to its default target and no texture was
                // requested, the last post process writes to the back buffer.
                if (false == bCreateRenderTargetTexture && _MainRenderTarget == _DefaultRenderTarget && i >= PostProcesses.Count-1)
                { 
                    dstRenderTarget = null;
                }
                else
                {
                    dstRenderTarget = GetRenderTarget(dstRtIndex);
                }

                settings.Device.SetRenderTarget((dstRenderTarget != null) ? dstRenderTarget.Resource : null);
                GraphicsHelpers.SetGamma(settings, dstRenderTarget);
                PostProcesses[i].Render(settings, GetRenderTarget(srcRtIndex).Resource);
            }
        }

        public int GetCameraNumber()
        {
            return CameraNumber;
        }

        public int GetID()
        {
            return ProxyID;
        }

        public void Destroy()
        {
            if (null != PostProcesses)
            {
                for (int i = 0; i < PostProcesses.Count; ++i)
                {
                    PostProcesses[i].Destroy();
                }
            }
        }
    };

    public class RenderCamComparer : TypeComparer<RenderCamera, RenderCamera>
    {
        public int Compare(RenderCamera a, RenderCamera b)
        {
            if (a.GetCameraNumber() != b.GetCameraNumber())
            {
                return (a.GetCameraNumber() > b.GetCameraNumber()) ? 1 : -1;
            }

            return 0;
        }
    };

    public class RenderCamNumberComparer : TypeComparer<RenderCamera, int>
    {
        public int Compare(RenderCamera a, int b)
        {
            if (a.GetCameraNumber() != b)
            {
                return (a.GetCameraNumber() > b) ? 1 : -1;
            }

            return 0;
        }
    };
}
