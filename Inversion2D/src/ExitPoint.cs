/*
 * Runs one exit portal: a torn-page sprite that opens and closes, a set of rotating light beams,
 * and a soft occlusion glow, all tinted by PlayerColor. StaticInit builds the shared template
 * materials and collision meshes. PostLoad binds the animation delegates that SetupMainSprite and
 * SetupDistortionSprite hand to the sprites, and SetScene creates per-instance glow visuals
 * outside the editor. Each frame UpdateExitPoint caches the world, animates whichever glow visuals
 * are visible and queues the tear sprite with the arena. While functionality is enabled, it also
 * reports fighters inside the inner or outer volume to the listeners. Enabling and disabling play
 * sounds, record replay events and broadcast AI events.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;

namespace Inversion2D
{
	public class ExitPoint : SpriteVolume
	{
		/// <summary>
		/// Per-beam state, created by InitLightBeams, advanced by AnimateLightBeams and turned into
		/// a quad by GenerateLightBeamGeometry.
		/// </summary>
		private struct LightBeamInfo
		{
			/// <summary>
			/// Beam centre angle in radians; AnimateLightBeams keeps it within about ±2π by
			/// wrapping once per frame.
			/// </summary>
			public float DirectionAngle;

			/// <summary>
			/// Full angular width of the beam; half of it is added or subtracted on each side of
			/// DirectionAngle to place the far edge.
			/// </summary>
			public float SpreadAngle;

			/// <summary>
			/// Width of the beam's base at the portal centre; InitLightBeams sets it to zero, so
			/// both base corners coincide and each beam is a wedge.
			/// </summary>
			public float InitialWidth;

			/// <summary>
			/// Length the beam reaches once the opening finishes; CurrentLength is the per-frame
			/// fraction of it.
			/// </summary>
			public float TargetLength;

			public float CurrentLength;

			public float RotationsPerSecond;

			/// <summary>
			/// Seconds since the beam was initialised; it drives the two-stage growth in
			/// AnimateLightBeams.
			/// </summary>
			public float TimeAlive;

			public Color Color;
		}

		/// <summary>
		/// Tint shared by the tear sprite, the beams and the glow; StopGlow resets it to
		/// transparent black once the main sprite is gone.
		/// </summary>
		public Color PlayerColor = default(Color);

		[Editable]
		[DiskSerializable]
		public EExitPointPurpose Purpose = EExitPointPurpose.Normal;

		/// <summary>
		/// Makes the finish-opening sound play once per opening; PageTearOpenAnim sets it, and
		/// OnEnabled and OnDisabled clear it.
		/// </summary>
		private bool bPlayedFinishOpeningSound;

		private GameWork.Graphics.Material LightBeamsMaterial;

		private PolygonListControlProxy LightBeamVisual;

		private PolygonListControlProxy OcclusionGlowVisual;

		private GameWork.Graphics.Material OcclusionGlowMaterial;

		private int NumLightBeams = 18;

		/// <summary>
		/// Count zero means the beams are not yet randomised; UpdateLightBeams initialises them on
		/// the next visible frame, and StopLightBeams sets the count back to zero.
		/// </summary>
		private DynamicArray<LightBeamInfo> LightBeamData = new DynamicArray<LightBeamInfo>(10);

		private int NumOcclusionGlowEdges = 24;

		private bool bDoOcclusionGlow = true;

		/// <summary>
		/// OcclusionOffset, OcclusionAngle and GlowNoiseOffset accumulate across frames to scroll
		/// the glow's shader textures.
		/// </summary>
		private Vector2 OcclusionOffset;

		private float OcclusionAngle;

		private Vector2 GlowNoiseOffset;

		/// <summary>
		/// Notified from UpdateExitPoint once per fighter per frame while functionality is enabled.
		/// </summary>
		private DynamicArray<IExitPointListener> Listeners = new DynamicArray<IExitPointListener>(1);

		private bool bDoLightBeams;

		private bool bFadingOutGlow;

		public int SpecifiedTeam = -1;

		/// <summary>
		/// Set on every UpdateExitPoint call; OnEnabled, OnDisabled, the occlusion glow and
		/// SetOverlayParams read it, so they rely on an earlier update having stored it.
		/// </summary>
		private GameWorld World;

		/// <summary>
		/// Shared templates built by StaticInit; CreateGlowVisuals copies the glow templates into
		/// per-instance materials, so one portal's parameter changes stay off the others.
		/// </summary>
		protected static GameWork.Graphics.Material TearTemplateMaterial;

		protected static GameWork.Graphics.Material DistortionTemplateMaterial;

		protected static GameWork.Graphics.Material LightBeamsTemplateMaterial;

		protected static GameWork.Graphics.Material OcclusionGlowTemplateMaterial;

		protected static GameWork.Collision.CollisionMesh InnerVolumeTemplate;

		protected static GameWork.Collision.CollisionMesh OuterVolumeTemplate;

		/// <summary>
		/// Bound in PostLoad to PageTearOpenAnim, PageTearCloseAnim and SpriteFinishedFunc; the
		/// sprite setup and stop overrides assign these to the sprites.
		/// </summary>
		private GameWork.Graphics.Sprite2DAnimating.AnimationValueFunc TearOpenAnimDelegate;

		private GameWork.Graphics.Sprite2DAnimating.AnimationValueFunc TearCloseAnimDelegate;

		private GameWork.Graphics.Sprite2DAnimating.SpriteFunc OnSpriteFinished;

		public ExitPoint(Matrix xform)
			: base(xform)
		{
			SetDefaults();
		}

		protected ExitPoint()
		{
			SetDefaults();
		}

		/// <summary>
		/// Used by both constructors. The 3-second OpeningDelay also sets when the light beams
		/// start their final growth, at 2.7 seconds.
		/// </summary>
		private void SetDefaults()
		{
			OpeningDelay = 3f;
			SpriteSize = new Vector2(7f);
			SpriteLayer = 26u;
		}

		/// <summary>
		/// Light beam and glow visuals are destroyed only if SetScene created them.
		/// </summary>
		public override void Destroy(GameWorld world)
		{
			base.Destroy(world);
			if (LightBeamVisual != null)
			{
				LightBeamVisual.Destroy();
			}
			if (OcclusionGlowVisual != null)
			{
				OcclusionGlowVisual.Destroy();
			}
		}

		/// <summary>
		/// Reads World, so an UpdateExitPoint must have run before the first enable.
		/// </summary>
		protected override void OnEnabled()
		{
			base.OnEnabled();
			World.TheReplaySystem.WriteExitTearOpenEvent(this);
			bPlayedFinishOpeningSound = false;
			if (Sounds.Asset != null)
			{
				Sounds.Asset.PlayRandomSound("StartOpenPortal", 1f);
			}
			// Re-shows the glow visuals; their beam data and geometry are rebuilt by the next
			// update.
			FadeInGlow();
			World.TheGameType.BroadcastAIEvent(World, AIBrain.EEvent.ExitPointOpened, this);
		}

		protected override void OnDisabled(bool bSuccess)
		{
			base.OnDisabled(bSuccess);
			World.TheReplaySystem.WriteExitTearCloseEvent(this, bSuccess);
			if (Sounds.Asset != null)
			{
				string soundGroupKey = (bSuccess ? "ClosePortalSuccess" : "ClosePortalFailure");
				Sounds.Asset.PlayRandomSound(soundGroupKey, 1f);
			}
			bPlayedFinishOpeningSound = false;
			World.TheGameType.BroadcastAIEvent(World, AIBrain.EEvent.ExitPointClosed, this);
		}

		public void AddListener(IExitPointListener listener)
		{
			GameWork.Types.ArrayHelpers.AddUniqueReference(Listeners, listener);
		}

		/// <summary>
		/// World is cached first because the glow and overlay code called below read it.
		/// </summary>
		public void UpdateExitPoint(GameWorld world, float deltaTime)
		{
			World = world;
			UpdateTimers(world, deltaTime);
			// A null main sprite means SpriteFinishedFunc has released it after closing, so the
			// glow is hidden and its state reset.
			if (MainSprite == null)
			{
				StopGlow();
			}
			else
			{
				if (LightBeamVisual != null && LightBeamVisual.bVisible)
				{
					UpdateLightBeams(deltaTime);
				}
				if (OcclusionGlowVisual != null && OcclusionGlowVisual.bVisible)
				{
					UpdateOcclusionGlow(deltaTime);
				}
			}
			if (MainSprite != null && MainSprite.bVisible)
			{
				world.TheArena.AddPageTearSprite(MainSprite);
			}
			// The visuals above keep animating while closing; listener callbacks and the
			// keep-alive replay event happen only while functionality is enabled.
			if (!IsFunctionalityEnabled())
			{
				return;
			}
			for (int i = 0; i < world.CollisionWorld.Fighters.Count; i++)
			{
				Fighter fighter = world.CollisionWorld.Fighters[i];
				for (int j = 0; j < Listeners.Count; j++)
				{
					IExitPointListener iExitPointListener = Listeners[j];
					// The inner volume takes precedence: a fighter touching both gets only the
					// inner callback, and each listener sees every fighter.
					if (InnerVolume.IsAlreadyTouching(fighter))
					{
						iExitPointListener.OnTouchingExitPointInnerVolume(this, fighter, world);
					}
					else if (OuterVolume.IsAlreadyTouching(fighter))
					{
						iExitPointListener.OnTouchingOnlyExitPointOuterVolume(this, fighter, world);
					}
				}
			}
			world.TheReplaySystem.WriteKeepAliveEvent(this);
		}

		/// <summary>
		/// Places the beams one layer below the tear sprite, then feeds the mask shader the same
		/// animation frame as the sprite so the beams follow the tear's outline.
		/// </summary>
		private void UpdateLightBeams(float deltaTime)
		{
			LightBeamVisual.Transform = GetTransform();
			LightBeamVisual.RenderFlags.Layer = MainSprite.Layer - 1u;
			// The first visible frame only randomises the beams, and animation starts on the next
			// frame.
			if (LightBeamData.Count == 0)
			{
				InitLightBeams();
			}
			else
			{
				AnimateLightBeams(deltaTime);
			}
			GenerateLightBeamGeometry();
			LightBeamsMaterial.SetVectorParameter("MaskTextureScale", new Vector4(MainSprite.Size * 0.5f, 0f, 0f));
			// Uses the sprite's animation function when present so the mask frame matches what the
			// sprite itself shows.
			float num = MainSprite.AnimationProgress;
			if (MainSprite.AnimationComputationFunc != null)
			{
				num = MainSprite.AnimationComputationFunc(MainSprite, LightBeamVisual.GetScene());
			}
			// The frame index is (FrameCount − 1) × min(progress, 1) + StartFrame. For example,
			// FrameCount 6, progress 0.5 and StartFrame 0 give frame 2.5.
			Vector4 value = new Vector4(MainSprite.TileSize.X, MainSprite.TileSize.Y, (float)(MainSprite.FrameCount - 1f) * Math.Min(num, 1f) + (float)MainSprite.StartFrame, 0f);
			LightBeamsMaterial.SetVectorParameter("MaskAnimParams", value);
		}

		/// <summary>
		/// Gives each of the NumLightBeams beams a random slot angle, length, speed and spin
		/// direction. The colour is taken from PlayerColor at this moment.
		/// </summary>
		private void InitLightBeams()
		{
			LightBeamData.Count=NumLightBeams;
			_ = LightBeamData.Count;
			// Angular slot per beam: with 18 beams, 2π/18 = 20°.
			double num = Math.PI * 2.0 / (double)LightBeamData.Count;
			for (int i = 0; i < LightBeamData.Count; i++)
			{
				LightBeamData.Data[i] = default(LightBeamInfo);
				// Random spin direction, +1 or −1 with equal chance, applied to RotationsPerSecond
				// below.
				float num2 = ((GameWork.MiscMath.NonDeterministicRandDouble() > 0.5) ? 1 : (-1));
				// Beam i lands randomly within its own slot, for example i = 3 with random 0.5
				// gives 20° × 3.5 = 70°, which spreads the beams evenly around the circle.
				LightBeamData.Data[i].DirectionAngle = (float)(num * ((double)i + GameWork.MiscMath.NonDeterministicRandDouble()));
				// A spread of π/36 is 5° of full width.
				LightBeamData.Data[i].SpreadAngle = (float)System.Math.PI / 36f;
				LightBeamData.Data[i].InitialWidth = 0f;
				LightBeamData.Data[i].Color = PlayerColor;
				LightBeamData.Data[i].TargetLength = GameWork.MiscMath.Lerp(3f, 10f, (float)GameWork.MiscMath.NonDeterministicRandDouble());
				LightBeamData.Data[i].RotationsPerSecond = GameWork.MiscMath.Lerp(0.1f, 0.4f, (float)GameWork.MiscMath.NonDeterministicRandDouble()) * num2;
			}
		}

		/// <summary>
		/// Rotates each beam and grows its length in two stages tied to OpeningDelay. TimeAlive is
		/// advanced after the length is computed, so each frame uses the time before it.
		/// </summary>
		private void AnimateLightBeams(float deltaTime)
		{
			for (int i = 0; i < LightBeamData.Count; i++)
			{
				// RotationsPerSecond × deltaTime revolutions, converted to radians by × 2π.
				float num = LightBeamData[i].DirectionAngle + (float)((double)(LightBeamData.Data[i].RotationsPerSecond * deltaTime) * Math.PI * 2.0);
				// Only one wrap per frame, which is enough while a frame turns a beam by less than
				// a full revolution.
				if (num > Math.PI * 2.0)
				{
					num -= (float)Math.PI * 2f;
				}
				else if (num < -Math.PI * 2.0)
				{
					num += (float)Math.PI * 2f;
				}
				float timeAlive = LightBeamData[i].TimeAlive;
				float targetLength = LightBeamData[i].TargetLength;
				float value;
				// With OpeningDelay 3 the threshold is 2.7 s: beams first grow to 20% of
				// TargetLength over 0.2 s and hold there.
				float num2 = OpeningDelay - 0.3f;
				if (timeAlive < num2)
				{
					value = targetLength * 0.2f * Math.Min(timeAlive * 5f, 1f);
				}
				else
				{
					// During the last 0.3 s they grow from 20% to 100%. For example, TargetLength
					// 10 at 2.85 s gives lerp(0.2, 1, 0.5) = 0.6, so length 6.
					value = targetLength * GameWork.MiscMath.Lerp(0.2f, 1f, GameWork.MiscMath.Clamp((timeAlive - num2) / 0.3f, 0f, 1f));
				}
				LightBeamData.Data[i].CurrentLength = value;
				LightBeamData.Data[i].DirectionAngle = num;
				ref LightBeamInfo reference = ref LightBeamData.Data[i];
				reference.TimeAlive += deltaTime;
			}
		}

		/// <summary>
		/// Rebuilds one quad per beam each frame, adding polygons if the beam count exceeds those
		/// pre-created.
		/// </summary>
		private void GenerateLightBeamGeometry()
		{
			for (int i = 0; i < LightBeamData.Count; i++)
			{
				if (LightBeamVisual.Polygons.Count < i + 1)
				{
					LightBeamVisual.Polygons.Add(new RenderPolygon(4));
				}
				RenderPolygon renderPolygon = LightBeamVisual.Polygons[i];
				renderPolygon.bClosed = true;
				renderPolygon.ClearVertices();
				renderPolygon.DefaultVertexColor = PlayerColor;
				// Beams are drawn at half opacity in the player colour.
				renderPolygon.DefaultVertexColor.A = 128;
				float directionAngle = LightBeamData[i].DirectionAngle;
				float num = LightBeamData[i].SpreadAngle * 0.5f;
				float currentLength = LightBeamData[i].CurrentLength;
				Vector2 vector = new Vector2((float)Math.Cos(directionAngle), (float)Math.Sin(directionAngle));
				// Perpendicular to the beam direction, used to offset the two base corners by half
				// of InitialWidth.
				Vector2 vector2 = new Vector2(0f - vector.Y, vector.X);
				Vector3 vector3 = new Vector3((float)Math.Cos((double)(directionAngle - num)), (float)Math.Sin((double)(directionAngle - num)), 0f);
				Vector3 vector4 = new Vector3((float)Math.Cos((double)(directionAngle + num)), (float)Math.Sin((double)(directionAngle + num)), 0f);
				float num2 = 0.5f * LightBeamData[i].InitialWidth;
				// The vertices run from the base corners to the far corners, with UVs (0,0),
				// (1,0), (1,1), (0,1), so V runs along the beam's length.
				renderPolygon.AddPoint(vector2 * num2, new Vector2(0f, 0f));
				renderPolygon.AddPoint(vector2 * (0f - num2), new Vector2(1f, 0f));
				// The far corners are measured from the base corners already added, pushed out by
				// CurrentLength along the two edge directions at ± half SpreadAngle.
				renderPolygon.AddPoint(((DynamicArray<VertexPositionColorTexture>) renderPolygon)[1].Position + vector3 * currentLength, new Vector2(1f, 1f));
				renderPolygon.AddPoint(((DynamicArray<VertexPositionColorTexture>) renderPolygon)[0].Position + vector4 * currentLength, new Vector2(0f, 1f));
			}
		}

		/// <summary>
		/// Pre-creates a four-vertex polygon per beam; it starts hidden until FadeInGlow shows it.
		/// </summary>
		protected void CreateLightBeams()
		{
			LightBeamVisual = new PolygonListControlProxy(Scene, "LightBeams");
			LightBeamVisual.Material = LightBeamsMaterial;
			LightBeamVisual.RenderMode = PolygonList.ERenderMode.TriangleList;
			LightBeamVisual.bVisible = false;
			for (int i = 0; i < NumLightBeams; i++)
			{
				LightBeamVisual.Polygons.Add(new RenderPolygon(4));
			}
		}

		/// <summary>
		/// Each visual becomes visible only if it exists and its enable flag is set, and the glow
		/// also leaves fade-out mode.
		/// </summary>
		private void FadeInGlow()
		{
			bFadingOutGlow = false;
			if (LightBeamVisual != null && bDoLightBeams)
			{
				LightBeamVisual.bVisible = true;
			}
			if (OcclusionGlowVisual != null && bDoOcclusionGlow)
			{
				OcclusionGlowVisual.bVisible = true;
			}
		}

		private void StopGlow()
		{
			StopLightBeams();
			StopOcclusionGlow();
			PlayerColor = default(Color);
		}

		private void StopLightBeams()
		{
			if (LightBeamVisual != null)
			{
				LightBeamVisual.bVisible = false;
				// Zeroing the count makes the next visible update call InitLightBeams and
				// re-randomise the beams.
				LightBeamData.Count=0;
				for (int i = 0; i < LightBeamVisual.Polygons.Count; i++)
				{
					LightBeamVisual.Polygons[i].ClearVertices();
				}
			}
		}

		private void StopOcclusionGlow()
		{
			if (OcclusionGlowVisual != null)
			{
				OcclusionGlowVisual.bVisible = false;
				OcclusionGlowVisual.Polygons[0].ClearVertices();
			}
		}

		private void CreateOcclusionGlowVisual()
		{
			OcclusionGlowVisual = new PolygonListControlProxy(Scene, "ExitPointOcclusionGlow");
			OcclusionGlowVisual.Material = OcclusionGlowMaterial;
			OcclusionGlowVisual.RenderMode = PolygonList.ERenderMode.TriangleList;
			OcclusionGlowVisual.bVisible = false;
			// One closed polygon with an edge count of NumOcclusionGlowEdges holds the glow disc.
			OcclusionGlowVisual.Polygons.Add(new RenderPolygon(NumOcclusionGlowEdges));
			OcclusionGlowVisual.Polygons[0].bClosed = true;
		}

		/// <summary>
		/// Builds a circle of NumOcclusionGlowEdges vertices at the given radius: 24 edges give one
		/// vertex every 15°.
		/// </summary>
		private void GenerateOcclusionGlowGeometry(float radius)
		{
			RenderPolygon renderPolygon = OcclusionGlowVisual.Polygons[0];
			renderPolygon.DefaultVertexColor = PlayerColor;
			// Each colour channel has a floor of 32, so a black or reset PlayerColor still yields
			// a dim grey glow.
			renderPolygon.DefaultVertexColor.R = Math.Max(renderPolygon.DefaultVertexColor.R, (byte)32);
			renderPolygon.DefaultVertexColor.G = Math.Max(renderPolygon.DefaultVertexColor.G, (byte)32);
			renderPolygon.DefaultVertexColor.B = Math.Max(renderPolygon.DefaultVertexColor.B, (byte)32);
			renderPolygon.DefaultVertexColor.A = 192;
			renderPolygon.ClearVertices();
			float num = 0f;
			float num2 = (float)(Math.PI * 2.0 / (double)NumOcclusionGlowEdges);
			for (int i = 0; i < NumOcclusionGlowEdges; i++)
			{
				Vector2 pos = new Vector2((float)Math.Cos(num), (float)Math.Sin(num)) * radius;
				renderPolygon.AddPoint(pos);
				num += num2;
			}
		}

		/// <summary>
		/// Sizes and fades the glow from the tear sprite's animation progress, drifts its noise
		/// textures and rebuilds the disc geometry.
		/// </summary>
		private void UpdateOcclusionGlow(float deltaTime)
		{
			// Scale factor: a fixed 2.5 in the two listed game types; otherwise 0.2 divided by
			// camera zoom, for example zoom 0.1 gives 2, so the glow keeps a steady on-screen
			// size.
			float num = 2.5f;
			if (World.TheGameType.LaunchParams.GameType != GameLaunching.EGameType.PreventEscape && World.TheGameType.LaunchParams.GameType != GameLaunching.EGameType.NoneShallPass)
			{
				CameraControlProxy cameraControlProxy = World.Scene.GetCameraControlProxy(0);
				float zoom = cameraControlProxy.Data.GetZoom();
				num = 0.2f / zoom;
			}
			float num2 = MainSprite.Size.X * num;
			float num3 = MainSprite.AnimationProgress;
			if (MainSprite.AnimationComputationFunc != null)
			{
				num3 = MainSprite.AnimationComputationFunc(MainSprite, LightBeamVisual.GetScene());
			}
			float value;
			// While closing, both the fade radius and the openness follow the clamped progress
			// directly.
			if (bFadingOutGlow)
			{
				float value2 = GameWork.MiscMath.Clamp(num3, 0f, 1f);
				num2 = MainSprite.Size.X * value2;
				value = value2;
			}
			else
			{
				// While opening, openness rises steeply at 7 × progress up to progress 0.09,
				// reaching 0.63, then more slowly to 1. For example, progress 0.5 gives 0.63 +
				// (0.41/0.91) × 0.37 ≈ 0.80.
				float num4 = 0.09f;
				float num5 = 7f;
				float num6 = Math.Min(num3, num4);
				float num7 = num6 * num5;
				float num8 = (num3 - num4) / (1f - num4);
				float num9 = 1f - num4 * num5;
				float num10 = num8 * num9;
				value = (float)Math.Min(num7 + num10, 1.0);
				num2 *= value;
			}
			OcclusionGlowVisual.Transform = GetTransform();
			// Drawn one layer above the tear sprite, whereas the beams sit one below it.
			OcclusionGlowVisual.RenderFlags.Layer = MainSprite.Layer + 1u;
			OcclusionGlowMaterial.SetFloatParameter("OcclusionRadius", 0.15f);
			OcclusionGlowMaterial.SetFloatParameter("FadeRadius", num2);
			OcclusionGlowMaterial.SetFloatParameter("Openness", value);
			OcclusionGlowMaterial.SetFloatParameter("CloudNoiseScale", 2f);
			OcclusionGlowMaterial.SetFloatParameter("RayLengthChangeFrequency", 20f);

			float glowVariationScale = 0.1f;
			// The occlusion texture drifts diagonally at 0.04 units per second and turns at
			// 0.25/(2π) ≈ 0.04 radians per second.
			OcclusionOffset += new Vector2(0.707f, 0.707f) * deltaTime * 0.4f * glowVariationScale;
			OcclusionAngle += (float)((double)(deltaTime * 2.5f * glowVariationScale) / (Math.PI * 2.0));
			Matrix value3 = Matrix.CreateRotationZ(OcclusionAngle) * Matrix.CreateTranslation(new Vector3(OcclusionOffset, 0f));
			OcclusionGlowMaterial.SetMatrixParameter("OcclusionTransform", value3);
			// The noise texture drifts along the other diagonal, at 0.2 units per second.
			GlowNoiseOffset += new Vector2(-0.707f, 0.707f) * deltaTime * 0.2f;
			OcclusionGlowMaterial.SetMatrixParameter("GlowNoiseTransform", Matrix.CreateTranslation(new Vector3(GlowNoiseOffset, 0f)));
			float radius = 1.41f;
			// The disc radius ignores openness, so the geometry stays full-size and the shader's
			// FadeRadius and Openness control the visible extent.
			GenerateOcclusionGlowGeometry(MainSprite.Size.X * num * radius);
		}

		protected override GameWork.Graphics.Material GetTemplateMaterial()
		{
			return TearTemplateMaterial;
		}

		protected override GameWork.Graphics.Material GetDistortionTemplateMaterial()
		{
			return DistortionTemplateMaterial;
		}

		protected override GameWork.Collision.CollisionMesh GetInnerVolumeTemplate()
		{
			return InnerVolumeTemplate;
		}

		protected override GameWork.Collision.CollisionMesh GetOuterVolumeTemplate()
		{
			return OuterVolumeTemplate;
		}

		protected override void SetupMainSprite()
		{
			// Both tear sprites use the open animation function until StopMainSprite or
			// StopDistortionSprite swaps in the close one.
			MainSprite.AnimationComputationFunc = TearOpenAnimDelegate;
			MainSprite.OnFinished = OnSpriteFinished;
			MainSprite.InitAnimation(2, 3, 0, -1);
			MainSprite.Color = PlayerColor;
		}

		protected override void SetupDistortionSprite()
		{
			// Fills the scene texture once with the first camera's postprocess target name; the
			// template leaves it empty.
			if (string.IsNullOrEmpty(DistortionSpriteMaterial.GetTextureParameter("SceneTexture")))
			{
				DistortionSpriteMaterial.SetTextureParameter("SceneTexture", Scene.GetCameraControlProxy(0).Name + ".Postprocess");
			}
			DistortionSprite.AnimationComputationFunc = TearOpenAnimDelegate;
			DistortionSprite.OnFinished = OnSpriteFinished;
        }

		/// <summary>
		/// Runs on every animation evaluation. It applies the arena's saturation matrix, and for
		/// distortion sprites only it copies the overlay matrix and opacity from the first camera
		/// postprocess whose effect matches.
		/// </summary>
		private void SetOverlayParams(Sprite2DAnimating sprite, GameWork.Graphics.Scene scene)
		{
			sprite.Material.bUseColorTransform = true;
			(sprite.Material).ColorTransform = World.TheArena.ComputeColorSaturationMatrix();
			if (!sprite.Material.Effect.Equals(DistortionTemplateMaterial.Effect))
			{
				return;
			}
			if (scene.GetNumCameraControlProxies() != 0)
			{
				CameraControlProxy cameraControlProxy = scene.GetCameraControlProxy(0);
				if (cameraControlProxy.PostProcesses == null)
				{
					return;
				}
				for (int i = 0; i < cameraControlProxy.PostProcesses.Count; i++)
				{
					GameWork.Graphics.Material material = cameraControlProxy.PostProcesses[i].Material;
					if (material != null && material.Effect.Equals("PaperboundPostProcess.fx"))
					{
						sprite.Material.SetMatrixParameter("WorldToOverlay", material.GetMatrixParameter("WorldToOverlay").Value);
						sprite.Material.SetFloatParameter("OverlayOpacity", material.GetFloatParameter("OverlayOpacity").Value);
						break;
					}
				}
			}
		}

		protected override void StopSprite()
		{
			base.StopSprite();
			// Switches UpdateOcclusionGlow to its fade-out branch.
			bFadingOutGlow = true;
		}

		/// <summary>
		/// Remaps progress for the close function. An open tear held at progress 0.5 becomes 0, and
		/// PageTearCloseAnim then returns 1 − progress, shrinking from fully open at triple speed.
		/// </summary>
		protected override void StopDistortionSprite()
		{
			DistortionSprite.AnimationProgress = 1f - 2f * DistortionSprite.AnimationProgress;
			DistortionSprite.AnimationRate = 3f;
			DistortionSprite.AnimationComputationFunc = TearCloseAnimDelegate;
		}

		protected override void StopMainSprite()
		{
			MainSprite.AnimationProgress = 1f - 2f * MainSprite.AnimationProgress;
			MainSprite.AnimationRate = 3f;
			MainSprite.AnimationComputationFunc = TearCloseAnimDelegate;
            }

        public override void SetScene(GameWork.Graphics.Scene scene)
        {
            base.SetScene(scene);

            if (!GameWork.EngineGlobalSettings.bEditor)
            {
                CreateGlowVisuals(scene);
            }
        }

        /// <summary>
        /// The light beam material is copied once and kept across SetScene calls, while the
        /// occlusion material is recopied on every call; existing visuals just move to the new
        /// scene.
        /// </summary>
        private void CreateGlowVisuals(GameWork.Graphics.Scene scene)
        {
            if (LightBeamsTemplateMaterial == null)
            {
                LightBeamsMaterial = null;
            }
            else if (LightBeamsMaterial == null)
            {
                LightBeamsMaterial = new GameWork.Graphics.Material();
                LightBeamsMaterial.CopyFrom(LightBeamsTemplateMaterial);
            }
            if (LightBeamsMaterial != null)
            {
                if (LightBeamVisual == null)
                {
                    CreateLightBeams();
                }
                else
                {
                    LightBeamVisual.SetScene(scene);
                }
            }
            if (OcclusionGlowTemplateMaterial == null)
            {
                OcclusionGlowMaterial = null;
            }
            else
            {
                OcclusionGlowMaterial = new GameWork.Graphics.Material();
                OcclusionGlowMaterial.CopyFrom(OcclusionGlowTemplateMaterial);
            }
            if (OcclusionGlowVisual == null)
            {
                CreateOcclusionGlowVisual();
            }
            else
            {
                OcclusionGlowVisual.SetScene(scene);
            }
        }

        /// <summary>
        /// Only the beams are hidden here; their data is kept until StopGlow runs.
        /// </summary>
        protected override void OnFinishDeactivation(GameWorld world)
        {
            base.OnFinishDeactivation(world);
            if (LightBeamVisual != null)
            {
                LightBeamVisual.bVisible = false;
            }
        }

        /// <summary>
        /// Must run before instances set their scene or load, since CreateGlowVisuals and
        /// LoadDependencies read these templates.
        /// </summary>
        public static void StaticInit()
        {
            TearTemplateMaterial = new GameWork.Graphics.Material();
            TearTemplateMaterial.Effect = "SpriteBatcher.fx";
            TearTemplateMaterial.Technique = "TransparentFlipbookTechnique";
            TearTemplateMaterial.SetTextureParameter("SpriteTexture", "FX/Portals_2a_White");
            TearTemplateMaterial.bUseGlobalColorTransform = false;
            DistortionTemplateMaterial = new GameWork.Graphics.Material();
            DistortionTemplateMaterial.Effect = "PaperDistortion.fx";
            DistortionTemplateMaterial.Technique = "ReversedMaskFlipbookTechnique";
            DistortionTemplateMaterial.SetTextureParameter("OverlayTexture", "PaperOverlay");
            DistortionTemplateMaterial.SetTextureParameter("MaskTexture", "FX/PaperTear01");
            DistortionTemplateMaterial.SetTextureParameter("WarpTexture", "FX/PaperCrinkle");
            DistortionTemplateMaterial.SetTextureParameter("SceneTexture", "");
            DistortionTemplateMaterial.SetFloatParameter("BumpStrength", 0.5f);
            DistortionTemplateMaterial.SetFloatParameter("WarpScale", 0.00390625f);
            DistortionTemplateMaterial.bUseGlobalColorTransform = false;
            LightBeamsTemplateMaterial = new GameWork.Graphics.Material();
            LightBeamsTemplateMaterial.Effect = "TearGlow.fx";
            LightBeamsTemplateMaterial.Technique = "GeoBeamsTechnique";
            LightBeamsTemplateMaterial.SetTextureParameter("OpacityTexture", "FX/CloudTiling01");
            LightBeamsTemplateMaterial.SetTextureParameter("MaskTexture", "FX/PaperTear01_Mask");
            LightBeamsTemplateMaterial.SetVectorParameter("MaskTextureScale", default(Vector4));
            LightBeamsTemplateMaterial.SetVectorParameter("MaskAnimParams", default(Vector4));
            LightBeamsTemplateMaterial.bUseGlobalColorTransform = false;
            OcclusionGlowTemplateMaterial = new GameWork.Graphics.Material();
            OcclusionGlowTemplateMaterial.Effect = "TearGlow.fx";
            OcclusionGlowTemplateMaterial.Technique = "OcclusionGlowTechnique";
            OcclusionGlowTemplateMaterial.SetTextureParameter("OpacityTexture", "FX/CloudTiling01");
            OcclusionGlowTemplateMaterial.SetTextureParameter("OcclusionTexture", "FX/RandomText");
            OcclusionGlowTemplateMaterial.SetFloatParameter("OcclusionRadius", 1f);
            OcclusionGlowTemplateMaterial.SetFloatParameter("FadeRadius", 1f);
            OcclusionGlowTemplateMaterial.SetFloatParameter("Openness", 1f);
            OcclusionGlowTemplateMaterial.SetVectorParameter("InnerBoxSize", new Vector4(0f));
            OcclusionGlowTemplateMaterial.SetFloatParameter("CloudNoiseScale", 1f);
            OcclusionGlowTemplateMaterial.SetFloatParameter("RayLengthChangeFrequency", 1f);
            OcclusionGlowTemplateMaterial.SetMatrixParameter("OcclusionTransform", Matrix.Identity);
            OcclusionGlowTemplateMaterial.SetMatrixParameter("GlowNoiseTransform", Matrix.Identity);
            OcclusionGlowTemplateMaterial.bUseGlobalColorTransform = false;
            // The inner volume is a 0.8 × 0.8 square centred on the portal.
            float num = 0.4f;
            Vector3[] vertices = new Vector3[4]
            {
                new Vector3(0f - num, 0f - num, 0f),
                new Vector3(num, 0f - num, 0f),
                new Vector3(num, num, 0f),
                new Vector3(0f - num, num, 0f)
            };
            InnerVolumeTemplate = new GameWork.Collision.CollisionMesh(Matrix.Identity, vertices, false);
            // The outer volume is a 3 × 6 rectangle (half extents 1.5 and 3) centred on the
            // portal.
            Vector2 vector = new Vector2(1.5f, 3f);
            Vector3[] vertices2 = new Vector3[4]
            {
                new Vector3(0f - vector.X, 0f - vector.Y, 0f),
                new Vector3(vector.X, 0f - vector.Y, 0f),
                new Vector3(vector.X, vector.Y, 0f),
                new Vector3(0f - vector.X, vector.Y, 0f)
            };
            OuterVolumeTemplate = new GameWork.Collision.CollisionMesh(Matrix.Identity, vertices2, false);
        }

        /// <summary>
        /// Maps raw progress to a flipbook position. Progress is capped at 0.5 and written back, so
        /// the sprite holds there once open. Doubled, it runs from 0 to 1: the position holds at
        /// 1/12 until 0.885, then jumps to 1 at slope 8, and the finish sound plays once at that
        /// point.
        /// </summary>
        private float PageTearOpenAnim(Sprite2DAnimating sprite, GameWork.Graphics.Scene scene)
        {
            SetOverlayParams(sprite, scene);
            sprite.AnimationProgress = Math.Min(sprite.AnimationProgress, 0.5f);
            float num = sprite.AnimationProgress * 2f;
            float num2 = 1f / 6f;
            float num3 = 0.5f * num2;
            float num4 = num3;
            float num5 = 1f;
            float num6 = 8f;
            float num7 = 1f;
            float num8 = 1f;
            float num9 = (num7 - num4) / num6;
            float num10 = num8 - num9;
            // With num4 = 1/12 and slope 8, num10 = 1 − (11/12)/8 ≈ 0.885. For example, doubled
            // progress 0.95 gives 1/12 + 0.065 × 8 ≈ 0.60.
            if (num < num10)
            {
                return MiscMath.Clamp(num * num5, 0f, num4);
            }
            if (!bPlayedFinishOpeningSound)
            {
                bPlayedFinishOpeningSound = true;
                if (Sounds.Asset != null)
                {
                    Sounds.Asset.PlayRandomSound("FinishOpenPortal", 1f);
                }
            }
            num = num4 + (num - num10) * num6;
            num = MiscMath.Clamp(num, num4, 1f);
            return num;
        }

        /// <summary>
        /// Progress rises from the value set by the stop override, so the tear plays backwards to
        /// 0.
        /// </summary>
        private float PageTearCloseAnim(Sprite2DAnimating sprite, GameWork.Graphics.Scene scene)
        {
            SetOverlayParams(sprite, scene);
            return MiscMath.Clamp(1f - sprite.AnimationProgress, 0f, 1f);
        }

        /// <summary>
        /// Clearing MainSprite makes the next UpdateExitPoint call StopGlow; the finished sprite is
        /// also taken out of the arena's page tear list.
        /// </summary>
        private void SpriteFinishedFunc(Sprite2DAnimating self, float deltaTime, GameWork.Graphics.Scene scene)
        {
            if (self == MainSprite)
            {
                MainSprite = null;
                if (World != null && World.TheArena != null)
                {
                    World.TheArena.RemovePageTearSprite(self);
                }
            }
            if (self == DistortionSprite)
            {
                DistortionSprite = null;
            }
        }

        /// <summary>
        /// The editor gets an empty sound reference, so every sound call in this class is guarded
        /// by a null check on Sounds.Asset.
        /// </summary>
        public override void LoadDependencies()
        {
            base.LoadDependencies();
            if (GameWork.EngineGlobalSettings.bEditor)
            {
                Sounds = new GameWork.AssetReference<GameWork.Audio.SoundLibrary>();
                return;
            }
            SerializableAssetInfo assetInfo = default(SerializableAssetInfo);
            assetInfo.AssetPath = "Presets/Objects/ExitPointSounds.xml";
            assetInfo.AssetType = typeof(GameWork.Audio.SoundLibrary).FullName;
            assetInfo.Format = SerializableAssetInfo.EFileFormat.Xml;
            GameWork.Serialization.AssetLoader.LoadAssetReference_Recursive<GameWork.Audio.SoundLibrary>(ref assetInfo, null);
            Sounds = new GameWork.AssetReference<GameWork.Audio.SoundLibrary>((GameWork.Audio.SoundLibrary)assetInfo.Asset);
            if (LightBeamsTemplateMaterial != null)
            {
                LightBeamsTemplateMaterial.LoadDependencies();
            }
            if (OcclusionGlowTemplateMaterial != null)
            {
                OcclusionGlowTemplateMaterial.LoadDependencies();
            }
        }

        /// <summary>
        /// Binds the delegate fields once, so later sprite setups reuse the same delegate
        /// instances.
        /// </summary>
        public override void PostLoad()
        {
            base.PostLoad();
            TearOpenAnimDelegate = PageTearOpenAnim;
            TearCloseAnimDelegate = PageTearCloseAnim;
            OnSpriteFinished = SpriteFinishedFunc;
        }

    }
}
