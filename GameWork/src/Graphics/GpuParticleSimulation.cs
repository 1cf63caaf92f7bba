/*
 * Runs a particle system whose per-particle state lives in sets of render targets on the GPU; in
 * CPU mode it only prepares quad indices and skips simulation. Initialize creates two sets of
 * state targets, a shared fullscreen quad, and an instanced quad mesh with one state-texture
 * offset per particle. Each Simulation pass fills the state once with the initialization effect.
 * It then runs the simulation effect from one set into the other, splats queued spawn batches into
 * the same set, and flips bStatePingPong. Regular and Collision passes draw ParticleCount
 * instanced quads that read the set last written.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace GameWork.Graphics
{
    public class GpuParticleSimulation : ThreadedRenderObject
    {
        protected const string NoiseTextureParamName = "NoiseTexture";
        /// <summary>
        /// Only the first data set's target is bound under this name, by both the simulation and
        /// the drawing effects.
        /// </summary>
        protected const string StateTextureParamName = "ParticleStateTexture0";
        protected const string CollisionTextureParamName = "CollisionTexture";

        #region Types
        /// <summary>
        /// Vertex layout with a position at byte 0 and a texture coordinate at byte 8, 16 bytes in
        /// all; its declaration is prepared only in CPU mode.
        /// </summary>
        public struct ParticleWithTexCoordsVertex : IVertexType
        {
            public Vector2 Position;
            public Vector2 TexCoord;

            #region IVertexType Members
            public VertexDeclaration VertexDeclaration
            {
                get
                {
                    return VDecl;
                }
            }

            private static VertexDeclaration VDecl;

            /// <summary>
            /// Builds the shared static declaration on the first call and reuses it afterwards;
            /// until this runs, VertexDeclaration returns null, so it must come before any buffer
            /// or draw that uses the type.
            /// </summary>
            public static bool Initialize(GraphicsDevice device)
            {
                if (null == VDecl)
                {
                    VertexElement[] Elements =
                        {
                            new VertexElement(0, VertexElementFormat.Vector2, VertexElementUsage.Position, 0),
                            new VertexElement(sizeof(float) * 2, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
                    };
                    VDecl = new VertexDeclaration(Elements);
                    // Both elements are two floats (8 bytes), so the stride must come out as a
                    // multiple of 8; here it is 16.
                    Logger.Assert(0 == VDecl.VertexStride % (sizeof(float) * 2), "ParticleWithTexCoordsVertex declaration is not a multiple of 8-bytes");
                }
                return (null != VDecl);
            }
            #endregion
        }
        /// <summary>
        /// Bare 2D position, used for the fullscreen quad and, in GPU mode, for the geometry stream
        /// of the instanced particle quad.
        /// </summary>
        public struct Position2DVertex : IVertexType
        {
            public Vector2 Position;

            #region IVertexType Members
            public VertexDeclaration VertexDeclaration
            {
                get
                {
                    return VDecl;
                }
            }

            private static VertexDeclaration VDecl;

            public Position2DVertex(Vector2 position)
            {
                this.Position = position;
            }

            /// <summary>
            /// Same lazy one-time setup as ParticleWithTexCoordsVertex.Initialize.
            /// </summary>
            public static bool Initialize(GraphicsDevice device)
            {
                if (null == VDecl)
                {
                    VertexElement[] Elements =
                        {
                            new VertexElement(0, VertexElementFormat.Vector2, VertexElementUsage.Position, 0)
                    };
                    VDecl = new VertexDeclaration(Elements);
                }
                return (null != VDecl);
            }
            #endregion
        }

        /// <summary>
        /// Per-instance element holding one particle's coordinate in the state texture, declared as
        /// TEXCOORD0 so the drawing shader can sample that particle's state.
        /// </summary>
        private struct ParticleInstanceVertex : IVertexType
        {
            public Vector2 Offset;

            #region IVertexType Members
            public VertexDeclaration VertexDeclaration
            {
                get
                {
                    return VDecl;
                }
            }

            private static VertexDeclaration VDecl;
            /// <summary>
            /// Same lazy one-time setup as the other vertex types.
            /// </summary>
            public static bool Initialize(GraphicsDevice device)
            {
                if (null == VDecl)
                {
                    VertexElement[] Elements =
                        {
                            new VertexElement(0, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
                    };
                    VDecl = new VertexDeclaration(Elements);
                }
                return (null != VDecl);
            }
            #endregion
        }

        /// <summary>
        /// One queued spawn request; the base class reads only Count, and the other fields reach
        /// the effect only through an override of SetPerBatchSpawnParameters.
        /// </summary>
        public struct SpawnBatch
        {
            public Vector2 Center;
            public Vector2 Extents;
            public Vector3 Parameter0;
            public Vector3 Parameter1;
            public int Count;
        }
        #endregion

        #region Members
        /// <summary>
        /// When true, no state targets or instance buffers are made, the Simulation pass is removed
        /// from the supported passes, and only ParticleIndices are built.
        /// </summary>
        protected readonly bool bCPUSimulation;
        /// <summary>
        /// Particles in use; its ratio to MaxParticleCount sets how much of the state texture is
        /// simulated and spawned into, and how many instances are drawn.
        /// </summary>
        public int ParticleCount;
        /// <summary>
        /// Power-of-two sizes from ComputeTextureSizes, set once in the constructor.
        /// </summary>
        protected int StateTexWidth, StateTexHeight;
        protected string InitializationEffectName;
        protected string SimulationEffectName;
        protected string DrawingEffectName;
        protected string NoiseTextureName;

        /// <summary>
        /// Number of state targets in each set; all targets of a set are bound together as multiple
        /// render targets.
        /// </summary>
        public readonly int DataSetCount;
        /// <summary>
        /// ParticleStateA and ParticleStateB are the two halves of the ping-pong, and BindingsA and
        /// BindingsB wrap the same targets by index.
        /// </summary>
        protected RenderTarget2D[] ParticleStateA;
        protected RenderTarget2D[] ParticleStateB;
        protected RenderTargetBinding[] BindingsA;
        protected RenderTargetBinding[] BindingsB;

        /// <summary>
        /// False until the initialization effect has filled BindingsA; Simulate does that on its
        /// first run and again after ResetSimulation.
        /// </summary>
        private bool bStateInitialized = false;
        /// <summary>
        /// Fullscreen quad drawn straight from CPU memory; Simulate edits vertices 1 and 2 in
        /// place, so changes take effect on the next draw.
        /// </summary>
        protected Position2DVertex[] QuadVerts = null;
        protected int[] QuadIndices = null;

        protected VertexBuffer GeometryBuffer = null;
        protected VertexBuffer InstanceBuffer = null;
        protected VertexBufferBinding[] VertexBindings = null;
        /// <summary>
        /// Six indices per particle, built only in CPU mode.
        /// </summary>
        protected int[] ParticleIndices = null;
        protected IndexBuffer GeometryIndexBuffer = null;

        public DynamicArray<SpawnBatch> SpawnBatches = new DynamicArray<SpawnBatch>(32);
        /// <summary>
        /// Row of the state texture where the next spawn batch starts; it persists across frames
        /// and wraps in SpawnNewParticles.
        /// </summary>
        int NextSpawnRow = 0;
        protected int MaxParticleCount { get; private set; }
        /// <summary>
        /// When false, simulation reads A and writes B; when true, it reads B and writes A.
        /// Simulate flips it after every step.
        /// </summary>
        protected bool bStatePingPong { get; private set; }
        #endregion

        public GpuParticleSimulation(RenderControlProxy proxy) : base(proxy)
        {
            GpuParticleSimulationControlProxy ParticleProxy = (GpuParticleSimulationControlProxy)proxy;

            bCPUSimulation = ParticleProxy.bCPUSimulation;

            MaxParticleCount = ParticleProxy.MaxParticleCount;
            ParticleCount = ParticleProxy.ParticleCount;
            DataSetCount = ParticleProxy.DataSetCount;
            // Relies on MaxParticleCount being assigned just above.
            ComputeTextureSizes();

            InitializationEffectName = ParticleProxy.InitializationEffectName;
            SimulationEffectName = ParticleProxy.SimulationEffectName;
            DrawingEffectName = ParticleProxy.DrawingEffectName;
            NoiseTextureName = ParticleProxy.NoiseTextureName;

            // All three passes are supported on the GPU path; CPU mode clears the Simulation bit,
            // which is what the assert in Render expects.
            RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.Regular | RenderCamera.ERenderPass.Collision | RenderCamera.ERenderPass.Simulation;

            if (bCPUSimulation)
            {
                RenderFlags.SupportedRenderPasses &= ~RenderCamera.ERenderPass.Simulation;
            }

        }

        /// <summary>
        /// Nulling the buffers lets a later InitParticleVertexBuffers build them again, because
        /// that method returns early while GeometryBuffer is set.
        /// </summary>
        public override void Destroy()
        {
            if (null != GeometryBuffer)
            {
                GeometryBuffer.Dispose();
                GeometryBuffer = null;
            }

            if (null != GeometryIndexBuffer)
            {
                GeometryIndexBuffer.Dispose();
                GeometryIndexBuffer = null;
            }

            if (null != InstanceBuffer)
            {
                InstanceBuffer.Dispose();
                InstanceBuffer = null;
            }
            // In CPU mode the state arrays stay null, hence the null checks inside the loop.
            for (int i = 0; i < DataSetCount; i++)
            {
                if (null != ParticleStateA)
                {
                    ParticleStateA[i].Dispose();
                }
                if (null != ParticleStateB)
                {
                    ParticleStateB[i].Dispose();
                }
            }
            base.Destroy();
        }

        /// <summary>
        /// The next Simulate reruns the initialization into BindingsA and, with the flag cleared,
        /// reads A first, the same start as a new object.
        /// </summary>
        public void ResetSimulation()
        {
            bStateInitialized = false;
            bStatePingPong = false;
        }

        /// <summary>
        /// Width is the smallest power of two, at least 16, that is not below the truncated square
        /// root of the count; height doubles from 16 until width times height holds the count. For
        /// example, 1000 gives sqrt 31 and width 32; height 16 (512 texels) is too few, so it
        /// doubles to 32 (1024). A count of 100 gives the 16x16 minimum.
        /// </summary>
        public static void ComputeTextureSizes(int maxParticleCount, out int stateTexWidth, out int stateTexHeight)
        {
            int textureTexelSize = (int)Math.Sqrt(maxParticleCount);
            int minimumTextureSize = 16;
            while (minimumTextureSize < textureTexelSize)
            {
                minimumTextureSize *= 2;
            }
            int totalStateTexelCount = minimumTextureSize;

            int texY = 16;
            while (totalStateTexelCount * texY < maxParticleCount)
            {
                texY *= 2;
            }

            stateTexWidth = totalStateTexelCount;
            stateTexHeight = texY;
        }

        private void ComputeTextureSizes()
        {
            ComputeTextureSizes(MaxParticleCount, out StateTexWidth, out StateTexHeight);
        }

        /// <summary>
        /// Builds the clip-space quad spanning -1 to 1 on both axes; later calls return true at
        /// once.
        /// </summary>
        private bool InitFullscreenQuad(GraphicsDevice device)
        {
            if (null != QuadVerts)
            {
                return true;
            }

            if (bCPUSimulation)
            {
                if (!ParticleWithTexCoordsVertex.Initialize(device))
                {
                    return false;
                }
            }

            if (!Position2DVertex.Initialize(device))
            {
                return false;
            }

            //Fullscreen quad
            QuadVerts = new Position2DVertex[4];
            // Corners run top-left, bottom-left, bottom-right, top-right, so vertices 1 and 2 form
            // the bottom edge that Simulate moves.
            QuadVerts[0].Position = new Vector2(-1, 1);
            QuadVerts[1].Position = new Vector2(-1, -1);
            QuadVerts[2].Position = new Vector2(1, -1);
            QuadVerts[3].Position = new Vector2(1, 1);

            //quad indices
            QuadIndices = new int[6];
            // Triangles 0,1,2 and 0,2,3 share one winding.
            QuadIndices[0] = 0;
            QuadIndices[1] = 1;
            QuadIndices[2] = 2;
            QuadIndices[3] = 0;
            QuadIndices[4] = 2;
            QuadIndices[5] = 3;
            return true;
        }

        public override bool Initialize(GraphicsDevice device)
        {
            // Four half-precision floats per texel, one texel per particle in each data set.
            SurfaceFormat stateFormat = SurfaceFormat.HalfVector4;
            if (!bCPUSimulation)
            {
                ParticleStateA = new RenderTarget2D[DataSetCount];
                ParticleStateB = new RenderTarget2D[DataSetCount];
                BindingsA = new RenderTargetBinding[DataSetCount];
                BindingsB = new RenderTargetBinding[DataSetCount];
                for (int i = 0; i < DataSetCount; i++)
                {
                    ParticleStateA[i] = new RenderTarget2D(device, StateTexWidth, StateTexHeight, false, stateFormat, DepthFormat.None);
                    ParticleStateB[i] = new RenderTarget2D(device, StateTexWidth, StateTexHeight, false, stateFormat, DepthFormat.None);
                    BindingsA[i] = new RenderTargetBinding(ParticleStateA[i]);
                    BindingsB[i] = new RenderTargetBinding(ParticleStateB[i]);
                }
            }
            // Must run before InitParticleVertexBuffers, which copies QuadIndices into the GPU
            // index buffer.
            if (!InitFullscreenQuad(device))
            {
                return false;
            }

            if (!InitParticleVertexBuffers(device))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Repeats the quad index pattern for every particle over four vertices each; for example,
        /// particle 2 gets 8,9,10,8,10,11.
        /// </summary>
        private void InitParticleIndices()
        {
            if (null != ParticleIndices)
            {
                return;
            }

            ParticleIndices = new int[6 * MaxParticleCount];
            for (int ParticleIndex = 0; ParticleIndex < MaxParticleCount; ParticleIndex++)
            {
                ParticleIndices[ParticleIndex * 6 + 0] = ParticleIndex * 4 + 0;
                ParticleIndices[ParticleIndex * 6 + 1] = ParticleIndex * 4 + 1;
                ParticleIndices[ParticleIndex * 6 + 2] = ParticleIndex * 4 + 2;
                ParticleIndices[ParticleIndex * 6 + 3] = ParticleIndex * 4 + 0;
                ParticleIndices[ParticleIndex * 6 + 4] = ParticleIndex * 4 + 2;
                ParticleIndices[ParticleIndex * 6 + 5] = ParticleIndex * 4 + 3;
            }
        }

        /// <summary>
        /// In GPU mode, builds one quad mesh plus a per-particle instance stream of state-texture
        /// coordinates, so a single instanced draw covers every particle.
        /// </summary>
        private bool InitParticleVertexBuffers(GraphicsDevice device)
        {
            if (null != GeometryBuffer)  //already created
            {
                return true;
            }

            if (bCPUSimulation)
            {
                InitParticleIndices();
                return true;
            }

            if (!Position2DVertex.Initialize(device))
            {
                return false;
            }

            if (!ParticleInstanceVertex.Initialize(device))
            {
                return false;
            }

            if (null != GeometryIndexBuffer)
            {
                GeometryIndexBuffer.Dispose();
            }
            GeometryIndexBuffer = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, 6, BufferUsage.WriteOnly);
            GeometryIndexBuffer.SetData(QuadIndices);

            // Same corners as QuadVerts, but uploaded from a separate array, so Simulate's edits
            // to QuadVerts do not change the drawing mesh.
            Position2DVertex[] VertexData = new Position2DVertex[4];
            VertexData[0].Position = new Vector2(-1, 1);
            VertexData[1].Position = new Vector2(-1, -1);
            VertexData[2].Position = new Vector2(1, -1);
            VertexData[3].Position = new Vector2(1, 1);
            GeometryBuffer = new VertexBuffer(device, typeof(Position2DVertex), 4, BufferUsage.WriteOnly);
            GeometryBuffer.SetData(VertexData);

            ParticleInstanceVertex[] ParticleData = new ParticleInstanceVertex[MaxParticleCount];
            // Y starts half a texel above the texture because index 0 counts as a row start and
            // adds one row stride first; every offset then lands on a texel centre. With a 16x16
            // texture, particle 0 gets (0.03125, 0.03125) and particle 16 starts the next row at
            // (0.03125, 0.09375).
            Vector2 TexCoordStart = new Vector2(0.5f / StateTexWidth, -0.5f / StateTexHeight);
            Vector2 ParticleOffsetStride = new Vector2(1f / StateTexWidth, 1f / StateTexHeight);
            Vector2 ParticleOffset = TexCoordStart;
            for (int ParticleIndex = 0; ParticleIndex < MaxParticleCount; ParticleIndex++)
            {
                if ((ParticleIndex % StateTexWidth) == 0)
                {
                    ParticleOffset.X = TexCoordStart.X;
                    ParticleOffset.Y += ParticleOffsetStride.Y;
                }
                ParticleData[ParticleIndex].Offset = ParticleOffset;
                ParticleOffset.X += ParticleOffsetStride.X;
            }

            InstanceBuffer = new VertexBuffer(device, typeof(ParticleInstanceVertex), MaxParticleCount, BufferUsage.WriteOnly);
            InstanceBuffer.SetData(ParticleData);

            VertexBindings = new VertexBufferBinding[2];
            VertexBindings[0] = new VertexBufferBinding(GeometryBuffer);
            // An instance frequency of 1 advances the offset stream once per instance, while the
            // geometry stream repeats for every instance.
            VertexBindings[1] = new VertexBufferBinding(InstanceBuffer, 0, 1);

            return true;
        }

        /// <summary>
        /// Draws the quad once per effect pass from CPU arrays. Render targets are set, and
        /// afterwards reset to the back buffer, only when passed in; with null, the caller's
        /// binding is kept, which Simulate relies on for its simulation and spawn draws.
        /// </summary>
        protected void DrawFullscreenEffect(Effect effect, RenderTargetBinding[] renderTargets, GraphicsDevice device)
        {
            try
            {
                if (null != renderTargets)
                {
                    device.SetRenderTargets(renderTargets);
                }
                for (int Pass = 0; Pass < effect.CurrentTechnique.Passes.Count; Pass++)
                {
                    EffectPass pass = effect.CurrentTechnique.Passes[Pass];
                    pass.Apply();

                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, QuadVerts, 0, 4, QuadIndices, 0, 2);
                }
            }
            finally
            {
                if (null != renderTargets)
                {
                    device.SetRenderTarget(null);
                }
            }
        }

        /// <summary>
        /// The Simulation pass advances the state, the Regular and Collision passes draw particles,
        /// and any other pass does nothing.
        /// </summary>
        public override void Render(RenderSettings settings)
        {
            RenderCamera.ERenderPass CurrentPass = settings.Camera.CurrentRenderPass;
            if (RenderCamera.ERenderPass.Simulation == CurrentPass)
            {
                Logger.Assert(!bCPUSimulation, "Particle simulation should not be rendering during simulation pass if using CPU simulation");
                Simulate(settings);
            }
            else if (RenderCamera.ERenderPass.Regular == CurrentPass || RenderCamera.ERenderPass.Collision == CurrentPass)
            {
                DrawParticlesToScreen(settings);
            }
        }

        #region Simulation
        /// <summary>
        /// Splats each queued batch into a band of whole rows of the currently bound state targets,
        /// using the initialization effect.
        /// </summary>
        protected virtual void SpawnNewParticles(RenderSettings settings)
        {
            if (0 == SpawnBatches.Count)
            {
                return;
            }
            Effect effect = GraphicsResourceManager<Effect>.Get(InitializationEffectName);

            SetParticleSpawnParameters(settings, effect);

            // When the lookup yields null, the effect keeps its current technique.
            EffectTechnique technique = effect.Techniques["ParticleBatch"];
            if (null != technique)
            {
                effect.CurrentTechnique = technique;
            }

            // Rows covered by the active particles; for example, width 32 and ParticleCount 512
            // give 16.
            int MaxRowsPerTexture = ParticleCount / StateTexWidth;
            for (int i = 0; i < SpawnBatches.Count; ++i)
            {
                SpawnBatch Batch = SpawnBatches[i];
                SetPerBatchSpawnParameters(effect, ref Batch);

                // Partial rows are dropped: with width 32, a batch of 100 covers 3 rows, starting
                // at NextSpawnRow/32 and spanning 3/32 of the height.
                int BatchRows = Batch.Count / StateTexWidth;
                float texYStart = (float)NextSpawnRow / StateTexHeight;
                float texYEnd = (float)(BatchRows) / StateTexHeight;
                float texXEnd = 1.0f;
                effect.Parameters["TexCoordsStart"].SetValue(new Vector2(0f, texYStart));
                effect.Parameters["TexCoordsEnd"].SetValue(new Vector2(texXEnd, texYStart + texYEnd));
                // The small tolerance lets a band end exactly at the used fraction despite float
                // rounding.
                Logger.Assert(texYStart + texYEnd - 1e-05f < (float)ParticleCount / MaxParticleCount, "Splatted particles past end of usable range");

                // Null targets keep the destination set that Simulate bound.
                DrawFullscreenEffect(effect, null, settings.Device);

                // Wraps within the used rows, so later batches reuse the oldest rows. A
                // ParticleCount smaller than StateTexWidth makes MaxRowsPerTexture zero, and the
                // row then stays at 0.
                NextSpawnRow = MaxRowsPerTexture > 0 ? (NextSpawnRow + BatchRows) % MaxRowsPerTexture : 0;
            }
        }
        /// <summary>
        /// Hook for passing a batch's Center, Extents and parameters to the effect; the base
        /// version sets nothing.
        /// </summary>
        protected virtual void SetPerBatchSpawnParameters(Effect effect, ref SpawnBatch batch)
        {
        }
        /// <summary>
        /// Shared by initialization, spawning and simulation: camera distance plus the noise
        /// texture.
        /// </summary>
        protected virtual void SetParticleSpawnParameters(RenderSettings settings, Effect effect)
        {
            SetCameraParameters(effect, settings);
            Texture2D noiseTexture = GraphicsResourceManager<Texture2D>.Get(NoiseTextureName);
            GraphicsHelpers.SetEffectParameter(effect, NoiseTextureParamName, noiseTexture);
        }

        /// <summary>
        /// Fills the A set, which matches the first Simulate reading A.
        /// </summary>
        protected virtual void InitParticleStateTextures(RenderSettings settings)
        {
            Effect effect = GraphicsResourceManager<Effect>.Get(InitializationEffectName);

            SetParticleInitParameters(settings, effect);

            DrawFullscreenEffect(effect, BindingsA, settings.Device);
        }
        
        protected virtual void SetParticleInitParameters(RenderSettings settings, Effect effect)
        {
            SetParticleSpawnParameters(settings, effect);

            EffectTechnique technique = effect.Techniques["ParticleInit"];
            if (null != technique)
            {
                effect.CurrentTechnique = technique;
            }
            // The full 0 to 1 range gives every texel an initial state, not just the rows in use.
            GraphicsHelpers.SetEffectParameter(effect, "TexCoordsStart", new Vector2(0f, 0f));
            GraphicsHelpers.SetEffectParameter(effect, "TexCoordsEnd", new Vector2(1f, 1f));
        }



        /// <summary>
        /// Order per frame: initialize once, simulate into the destination set, spawn into that
        /// same set, unbind, then flip.
        /// </summary>
        private void Simulate(RenderSettings settings)
        {
            settings.Renderer.PushMarker("GPUParticleSimulation", Color.WhiteSmoke);
            if (false == bStateInitialized)
            {
                InitParticleStateTextures(settings);
                bStateInitialized = true;
            }

            Effect simEffect = GraphicsResourceManager<Effect>.Get(SimulationEffectName);

            SetSimulationEffectParameters(simEffect, settings);

            //move the quad to cover just the region of the render target that has particles
            float particleVisiblePercent = (float)ParticleCount / MaxParticleCount;
            // With p the used fraction, moving the bottom corners to 1 - 2p leaves the quad over
            // the top p of clip space; p = 0.5 gives Y 0, so only the upper half of the target is
            // simulated.
            float quadYStart = 1f - 2f * particleVisiblePercent;
            QuadVerts[1].Position.Y = quadYStart;
            QuadVerts[2].Position.Y = quadYStart;

            try
            {
                // The destination is the set not being read: B while the flag is false, A while it
                // is true.
                settings.Device.SetRenderTargets(bStatePingPong ? BindingsA : BindingsB);

                DrawFullscreenEffect(simEffect, null, settings.Device);

                // Restored before spawning so batch draws use the full quad; each batch band is
                // passed through TexCoordsStart and TexCoordsEnd instead.
                QuadVerts[1].Position.Y = -1f;
                QuadVerts[2].Position.Y = -1f;

                SpawnNewParticles(settings);
            }
            finally
            {
                // Unbinds the state targets even if a draw throws, so later passes can sample
                // them.
                settings.Device.SetRenderTargets(null);
            }

            // Leaves the shared quad at full height for later fullscreen draws.
            QuadVerts[1].Position.Y = -1f;
            QuadVerts[2].Position.Y = -1f;

            // After the flip, the flag names the set just written, which
            // SetDrawingEffectParameters then reads.
            bStatePingPong = !bStatePingPong;

            settings.Renderer.PopMarker();
        }

        protected virtual void SetSimulationEffectParameters(Effect simEffect, RenderSettings settings)
        {
            SetEffectParameters(simEffect, settings);
            SetParticleSpawnParameters(settings, simEffect);

            // Reads the set this frame does not write: A while the flag is false.
            simEffect.Parameters[StateTextureParamName].SetValue(bStatePingPong ? BindingsB[0].RenderTarget :BindingsA[0].RenderTarget);

            float particleVisiblePercent = (float)ParticleCount / MaxParticleCount;
            // Scaling Y by 1/p maps the used band back onto 0 to 1; for example, ParticleCount 256
            // of 1024 gives (1, 4).
            GraphicsHelpers.SetEffectParameter(simEffect, "InvRenderTargetUsedPercent", new Vector2(1f, 1f / particleVisiblePercent));
        }
        #endregion

        #region Drawing
        /// <summary>
        /// One instanced draw per pass: the two triangles of the shared quad, repeated
        /// ParticleCount times, with each instance taking its offset from InstanceBuffer.
        /// </summary>
        protected virtual void DrawParticlesToScreen(RenderSettings settings)
        {
            settings.Renderer.PushMarker("Draw GPU Particles To Screen", Color.WhiteSmoke);
            Effect drawingEffect = GraphicsResourceManager<Effect>.Get(DrawingEffectName);

            SetDrawingEffectParameters(settings, drawingEffect);

            settings.Device.SetVertexBuffers(VertexBindings);
            settings.Device.Indices = GeometryIndexBuffer;

            for (int Pass = 0; Pass < drawingEffect.CurrentTechnique.Passes.Count; Pass++)
            {
                drawingEffect.CurrentTechnique.Passes[Pass].Apply();

                settings.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, 6, 0, 2, ParticleCount);
            }

            settings.Renderer.PopMarker();
        }
        protected virtual void SetDrawingEffectParameters(RenderSettings settings, Effect drawingEffect)
        {
            SetEffectParameters(drawingEffect, settings);
            SetCameraParameters(drawingEffect, settings);
            
            if (!bCPUSimulation)
            {
                // This is the same choice as SetSimulationEffectParameters. After the flip in
                // Simulate, it selects the target the last simulation wrote.
                drawingEffect.Parameters[StateTextureParamName].SetValue(bStatePingPong ? BindingsB[0].RenderTarget :BindingsA[0].RenderTarget);
            }
        }
        #endregion

        /// <summary>
        /// Sets CameraDistanceParams only if the effect declares it: (0, 1) for orthographic
        /// cameras, otherwise the absolute view-translation Z and its reciprocal, so Z of -10 gives
        /// (10, 0.1).
        /// </summary>
        protected virtual void SetCameraParameters(Effect effect, RenderSettings settings)
        {
            if (null == effect.Parameters["CameraDistanceParams"])
            {
                return;
            }

            Vector2 CameraDistanceParams = new Vector2(0f, 1f);
            if (false == settings.Camera.Data.bOrthoProjection)
            {
                float DistanceFromCamera = Math.Abs(settings.Camera.Data.ViewMatrix.Translation.Z);

                float OneOverDistanceFromCamera = 1f;
                // A camera at distance zero keeps the reciprocal at 1 instead of dividing by zero.
                if (0.0f != DistanceFromCamera)
                {
                    OneOverDistanceFromCamera = 1f / DistanceFromCamera;
                }

                CameraDistanceParams = new Vector2(DistanceFromCamera, OneOverDistanceFromCamera);
            }

            effect.Parameters["CameraDistanceParams"].SetValue(CameraDistanceParams);
        }
    }
}
