/*
 * Extends the 2D dust particle simulation into an ink effect. It feeds ink-specific spawn,
 * simulation and drawing parameters to the shaders and can draw CPU-simulated particles from its
 * own vertex array. Particles are first drawn into a metaball target. In the PostProcess pass they
 * are composited to the screen from the camera's collision render target. SpawnNewParticles
 * refreshes RemainingDrawTime, each Simulation pass counts it down, and PostProcess keeps drawing
 * until it reaches zero, so the last simulated output stays visible after spawning stops.
 */
using System;
using System.Linq;
using System.Threading;
using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Streaming;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
	public class InkParticleSimulation : Dust2DParticleSimulation
	{
		/// <summary>
		/// Scales the post-spawn draw window and is also reused as the highlight sharpness.
		/// </summary>
		public const float MaxLifeTime = 10;

		/// <summary>
		/// Sent to the spawn shader; LifespanRange.Y times MaxLifeTime sets the draw window, so a Y
		/// of 0.5 keeps the composite running for 5 seconds.
		/// </summary>
		public Vector2 SizeRange;
		public Vector2 LifespanRange;

		public float MinBounceSize;
		public float Bounciness;

		/// <summary>
		/// In seconds. At 60 fps with a half-life of 0.5, the ratio is 0.0333 and the viscosity
		/// factor is about 0.977 per frame.
		/// </summary>
		public float ViscosityHalfLife;

		/// <summary>
		/// Number of particles drawn by the CPU path; each uses 4 vertices and 2 triangles, and 0
		/// skips drawing.
		/// </summary>
		public int CPUDrawCount = 0;
		/// <summary>
		/// Seconds left to keep compositing in PostProcess, never below 0.
		/// </summary>
		public float RemainingDrawTime = 0.0f;
		public InkParticleCPUVertex[] UserVertexBuffer;		// Some drivers reject shared buffers with different vertex sizes, and we need some but not all to be CPU

		/// <summary>
		/// Shared by all instances so the static vertex declaration and base setup are built by one
		/// thread at a time.
		/// </summary>
		private static Mutex InitializationMutex = new Mutex();

		public InkParticleSimulation( RenderControlProxy proxy )
			: base( proxy )
		{
			// The cast requires the proxy to be an ink control proxy, otherwise construction
			// throws.
			InkParticleSimulationControlProxy pcProxy = (InkParticleSimulationControlProxy)proxy;
		}
		/// <summary>
		/// On the early failure path the mutex is released before returning false. The CPU buffer
		/// holds four vertices per possible particle.
		/// </summary>
		public override bool Initialize( GraphicsDevice device )
		{
			InitializationMutex.WaitOne();
			if ( bCPUSimulation )
			{
				if ( !InkParticleCPUVertex.Initialize(device) )
				{
					InitializationMutex.ReleaseMutex();
					return false;
				}
				UserVertexBuffer = new InkParticleCPUVertex[ MaxParticleCount * 4 ];
			}
			bool success = base.Initialize( device );
			InitializationMutex.ReleaseMutex();
			return success;
		}

        // Custom vertex type requried to make this run on the CPU
        public struct InkParticleCPUVertex : IVertexType
        {

            /// <summary>
            /// Field sizes and order match the declaration offsets: two Vector2 at 0 and 8 and four
            /// floats at 16 to 28, making a 32-byte vertex.
            /// </summary>
            public Vector2 Center;
            public Vector2 Offset;
            public float Size;
            public float Alpha;
            public float LifeLeft;
            public float Pad0;

			/// <summary>
			/// Built once and shared by every vertex and every instance.
			/// </summary>
			static VertexDeclaration VDecl = null;
			public static bool Initialize(GraphicsDevice device)
			{
				if ( null == VDecl )
				{
					// Reuses standard vertex semantics to carry the custom fields: centre as
					// position, offset as normal, size as binormal, alpha as tangent, and life
					// left plus padding as two blend weights.
					VertexElement[] VertexElements =
						new VertexElement[]
						{
                            new VertexElement( 0, VertexElementFormat.Vector2, VertexElementUsage.Position, 0 ),
                            new VertexElement( 8, VertexElementFormat.Vector2, VertexElementUsage.Normal, 0 ),
                            new VertexElement( 16, VertexElementFormat.Single, VertexElementUsage.Binormal, 0 ),
                            new VertexElement( 20, VertexElementFormat.Single, VertexElementUsage.Tangent, 0 ),
                            new VertexElement( 24, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 0 ),
                            new VertexElement( 28, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 1 ),
						};
					VDecl = new VertexDeclaration( VertexElements );
					// The stride here is 32, which satisfies the 8-byte rule.
					Logger.Assert( 0 == VDecl.VertexStride % 8, "InkParticleCPUVertex declaration is not a multiple of 8-bytes" );
				}
				return null != VDecl;
			}

			public VertexDeclaration VertexDeclaration
			{
				get { return VDecl; }
			}
        }

		/// <summary>
		/// PostProcess only composites and returns before the base render runs; the timer counts
		/// down only in the Simulation pass, so it drops once per frame.
		/// </summary>
		public override void Render( RenderSettings settings )
		{
			RenderCamera.ERenderPass pass = settings.Camera.CurrentRenderPass;
			if ( RenderCamera.ERenderPass.PostProcess == pass )
			{
				// Allow to run this pass extra frames so we can show the last output of the simulation
				if (RemainingDrawTime > 0.0f )
				{
					DrawMetaballsToScreen( settings );
				}

				// Do not proceed
				return;
			}

			base.Render( settings );

			// Update timer after rendering all the required frames
			if ( RenderCamera.ERenderPass.Simulation == pass )
			{
				// Each frame's step is capped at 500 ms: a 16.7 ms frame subtracts 0.0167 s, while
				// a 2 s hitch subtracts only 0.5 s.
				RemainingDrawTime -= (float)(Math.Min(settings.CurrentTime.ElapsedGameTime.TotalMilliseconds, 500.0)/1000.0);
				RemainingDrawTime = Math.Max( RemainingDrawTime, 0 );
			}
		}
		protected override void SetParticleSpawnParameters( RenderSettings settings, Effect effect )
		{
			base.SetParticleSpawnParameters( settings, effect );
			GraphicsHelpers.SetEffectParameter( effect, "LifespanRange", LifespanRange );
			GraphicsHelpers.SetEffectParameter( effect, "SizeRange", SizeRange );

			Vector4 rand = new Vector4();
			// Four fresh non-reproducible random values are sent as the seed on every spawn.
			rand.X = (float)MiscMath.NonDeterministicRandDouble();
			rand.Y = (float)MiscMath.NonDeterministicRandDouble();
			rand.Z = (float)MiscMath.NonDeterministicRandDouble();
			rand.W = (float)MiscMath.NonDeterministicRandDouble();

			GraphicsHelpers.SetEffectParameter( effect, "RandomSeed", rand );
		}
		// Indicates new particles are being spawned from buffered spawn batches
		protected override void SpawnNewParticles( RenderSettings settings )
		{
			// With nothing queued, the draw timer is not refreshed.
			if ( 0 == SpawnBatches.Count )
			{
				return;
			}

			RemainingDrawTime = LifespanRange.Y * MaxLifeTime;

			base.SpawnNewParticles( settings );
		}

		protected override void SetPerBatchSpawnParameters( Effect effect, ref SpawnBatch batch )
		{
			base.SetPerBatchSpawnParameters( effect, ref batch );
		}

		protected override void SetParticleInitParameters( RenderSettings settings, Effect effect )
		{
			base.SetParticleInitParameters(settings, effect);
			// A zero lifespan makes every particle start dead until spawn parameters give real
			// lifetimes.
			effect.Parameters["LifespanRange"].SetValue(new Vector2( 0, 0 ));		// reset lifetimes to dead
		}

		protected override void SetSimulationEffectParameters( Effect simEffect, RenderSettings settings )
		{
			base.SetSimulationEffectParameters( simEffect, settings );

			// For now we intentionally ignore the collision texture and restitution values for bounce probability (Ink just looks better without it)
			GraphicsHelpers.SetEffectParameter(simEffect, "BounceProbability", 0.75f);
			simEffect.Parameters["Bounciness"].SetValue(Bounciness);	// Needs to be global because we don't have a collision texture right now
			simEffect.Parameters["MinBounceSize"].SetValue(MinBounceSize);

			// We use an absurdly small half-life to simulate hitting something and immediately sticking
			const double kSurfaceHalfLife = 0.0025f;
			double deltaTime = settings.CurrentTime.ElapsedGameTime.TotalMilliseconds / 1000.0;
			// At 60 fps the step of 0.01667 s divided by 0.0025 is 6.67, clamped to 1, giving a
			// factor of 0.5; any frame of 2.5 ms or more gives the same.
			float surfaceFriction = (float)Math.Pow(0.5, MiscMath.Clamp<double>(deltaTime / kSurfaceHalfLife, 0.0, 1.0 ));
			GraphicsHelpers.SetEffectParameter(simEffect, "SurfaceFrictionFactor", surfaceFriction);

            float viscosityFactor = (float)Math.Pow(0.5, MiscMath.Clamp<double>(deltaTime / ViscosityHalfLife, 0.0, 1.0 ));
			simEffect.Parameters["ViscosityFactor"].SetValue(viscosityFactor);

			GraphicsHelpers.SetEffectParameter(simEffect, "DripSpeed", 0f);		// Ink just looks better without drip for now
		}

		// Actually do the rendering work for particles
		protected override void DrawParticlesToScreen(RenderSettings settings)
		{
			// The CPU path draws from UserVertexBuffer with ParticleIndices: 100 particles give
			// 400 vertices and 200 triangles per pass.
			if (bCPUSimulation)
			{
				// Do CPU draw call!
				if (0 == CPUDrawCount)
				{
					return;
				}
				settings.Renderer.PushMarker("Draw CPU Ink Particles To Metaball Target", Color.Black);
				Effect drawingEffect = GraphicsResourceManager<Effect>.Get(this.DrawingEffectName);
				SetDrawingEffectParameters(settings, drawingEffect);
				Logger.Assert( null != drawingEffect.CurrentTechnique, "drawing effect has null technique");
				// The draw is issued once for each pass of the technique chosen in
				// SetDrawingEffectParameters.
				for (int i = 0; i < drawingEffect.CurrentTechnique.Passes.Count; i++)
				{
					drawingEffect.CurrentTechnique.Passes[i].Apply();

					settings.Device.DrawUserIndexedPrimitives<InkParticleCPUVertex>(
						PrimitiveType.TriangleList,
						UserVertexBuffer,
						0,
						4*CPUDrawCount, // Number of vertices
						ParticleIndices, //index array
						0, //offset in the index array
						2*CPUDrawCount
						);
				}
				settings.Renderer.PopMarker();
			}
			else
			{
				settings.Renderer.PushMarker("Draw Ink Particles To Metaball Target", Color.Black);
				base.DrawParticlesToScreen( settings );
				settings.Renderer.PopMarker();
			}
		}

		//==============
		// Result draw
		//==============
		protected void DrawMetaballsToScreen(RenderSettings settings)
		{
			// Thresholds the metaball field read from the collision render target and draws the
			// result as a fullscreen effect.
			settings.Renderer.PushMarker("Draw Ink Metaballs to Screen", Color.Black);
			Effect drawingEffect = GraphicsResourceManager<Effect>.Get(DrawingEffectName);
			drawingEffect.CurrentTechnique = drawingEffect.Techniques["RenderMetaballsToScreen"];

			drawingEffect.Parameters["InkThreshold"].SetValue(0.4f);				// Transition value for ink vs. not-ink
			drawingEffect.Parameters["InkSharpness"].SetValue(40.0f);				// How sharp/edgy the ink partitions should be

			drawingEffect.Parameters["HighlightSharpness"].SetValue(MaxLifeTime);
			drawingEffect.Parameters["HighlightInset"].SetValue(new Vector2(0.1f, 0.2f));
			drawingEffect.Parameters["InkTexture"].SetValue( settings.Camera.CollisionRenderTarget.Resource );

			this.DrawFullscreenEffect(drawingEffect, null, settings.Device);
			settings.Renderer.PopMarker();
		}

		/// <summary>
		/// Picks the CPU or GPU metaball technique after the base sets its parameters; the CPU
		/// branch of DrawParticlesToScreen depends on this choice.
		/// </summary>
		protected override void SetDrawingEffectParameters(RenderSettings settings, Effect drawingEffect)
		{
			base.SetDrawingEffectParameters( settings,drawingEffect );
			if ( bCPUSimulation )
			{
				drawingEffect.CurrentTechnique = drawingEffect.Techniques["RenderCPUParticlesToMetaballRenderTarget"];
			}
			else
			{
				drawingEffect.CurrentTechnique = drawingEffect.Techniques["RenderToMetaballRenderTarget"];
			}
		}
	}
}
