/*
 * Shows a soft animated glow at the object's transform. It is drawn either as a self-animating
 * scene sprite or, when built with bPolygon, as a single quad that this object drives itself; the
 * choice is fixed at construction. Both paths share one material whose color, fade radius and
 * occlusion and cloud-noise transforms GlowAnim rewrites each animated frame. Activation creates
 * the glow from Layer, Duration, Size and GlowColor. Deactivation raises the animation rate, and
 * the object only finishes deactivating once the sprite has reported finished or the quad is
 * hidden.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Streaming;
using GameWork.Types;
using Steamworks;

namespace Inversion2D
{
    public class OcclusionGlow : ScriptableObject
    {

        /*****************************************
         *************** Delegates ***************
         *****************************************/

        #region delegates

        private Sprite2DAnimating.AnimationValueFunc    GlowAnimDelegate;
        /// <summary>
        /// Both delegates are created once in the constructor, so each CreateGlowSprite call hooks
        /// up the same delegate objects.
        /// </summary>
        private Sprite2DAnimating.SpriteFunc            SpriteFinishedDelegate;

        #endregion // delegates

        /*****************************************
         ************ Member Variables ***********
         *****************************************/

        #region member variables 

        private Material            GlowMaterial;

        private GameSprite          GlowSprite;
        private PolygonListControlProxy GlowPoly;

        /// <summary>
        /// Quad-path progress, advanced by deltaTime * AnimationRate so it reaches 1 after Duration
        /// seconds; the sprite path uses the sprite's own progress instead.
        /// </summary>
        private float               AnimationProgress;
        private float               AnimationRate;
        /// <summary>
        /// Fixed at construction; true selects the quad path in CreateGlow, IsRendering and
        /// UpdateGlow.
        /// </summary>
        private readonly bool       bPolygonal;

        #endregion // member variables 

        /*****************************************
         **************** Properties ****************
         *****************************************/

        #region properties

        public uint                     Layer;
        public Vector2                  Size;
        public Color                    GlowColor;
        public float                    OcclusionTranslationSpeed = 0.5f;
        public float                    OcclusionRotationSpeed = 7.5f;
        public float                    Duration;
        /// <summary>
        /// Set only in CreateGlowSprite, so a polygon glow keeps its default of zero. It offsets
        /// the noise drift so that separate sprite glows move out of step.
        /// </summary>
        private float                   RandomVal;
        /// <summary>
        /// Seconds since the last CreateGlow; it drives the occlusion rotation and both drifts in
        /// GlowAnim.
        /// </summary>
        private float                   GlowTimer;
        public bool                     bIndefinite;

        #endregion // properties 

        /*****************************************
         *************** Methods *****************
         *****************************************/

        #region Interface

        protected OcclusionGlow()
        : base(-1)
        { }
        public OcclusionGlow(uint layer, float duration, Vector2 size, Color color, bool indefinite, bool bPolygon = false)
            : base(-1)
        {
            bCollide = false;
            bPolygonal = bPolygon;
            bAllowWorldlessDestroy = bPolygon;

            // Parameters are only stored here; nothing is drawn until OnActivated or Create builds
            // the glow.
            SetParameters(layer, duration, size, color, indefinite);

            GlowMaterial = new Material();
            GlowMaterial.Effect = "TearGlow.fx";
            GlowMaterial.Technique = "OcclusionGlowSpriteTechnique";

            // Initialize the material parameters
            GlowMaterial.SetTextureParameter("OpacityTexture", "FX/CloudTiling01");
            GlowMaterial.SetTextureParameter("OcclusionTexture", "FX/RandomText");
            // These are starting values only; ObjectColor, FadeRadius and both transforms are
            // overwritten by GlowAnim on every animated frame.
            GlowMaterial.SetVectorParameter("ObjectColor", Color.White.ToVector4());
            GlowMaterial.SetFloatParameter("OcclusionRadius", 0.3f);
            GlowMaterial.SetFloatParameter("FadeRadius", 1.0f);
            GlowMaterial.SetVectorParameter("InnerBoxSize", new Vector4());
            GlowMaterial.SetFloatParameter("Openness", 0.0f);
            GlowMaterial.SetFloatParameter("CloudNoiseScale", 1.0f);
            GlowMaterial.SetFloatParameter("RayLengthChangeFrequency", 1.0f);
            GlowMaterial.SetMatrixParameter("OcclusionTransform", Matrix.Identity);
            GlowMaterial.SetMatrixParameter("GlowNoiseTransform", Matrix.Identity);

            GlowAnimDelegate = GlowAnim;
            SpriteFinishedDelegate = SpriteFinished;
        }

        public void SetParameters(uint layer, float duration, Vector2 size, Color color, bool indefinite)
        {
            Layer = layer;
            Size = size;
            Duration = duration;
            GlowColor = color;
            bIndefinite = indefinite;
        }

        public override void Destroy()
        { Destroy(null); }
        /// <summary>
        /// Only the quad is destroyed here; the sprite reference is left for SpriteFinished or
        /// OnFinishDeactivation to clear.
        /// </summary>
        public override void Destroy(GameWorld world)
        {
            base.Destroy(world);

            if (null != GlowPoly)
            {
                GlowPoly.Destroy();
                GlowPoly = null;
            }
        }

        /// <summary>
        /// A sprite counts as rendering until SpriteFinished or OnFinishDeactivation clears the
        /// reference, and a quad only while it is visible.
        /// </summary>
        public bool IsRendering()
        {
            if (bPolygonal)
            {
                return null != GlowPoly && GlowPoly.bVisible;
            }
            else
            {
                return null != GlowSprite;
            }
        }

        private void CreateGlow(GameWork.Graphics.Scene scene, uint layer, float duration
            , Vector2 center, Vector2 size, Vector2 right, Color color)
        {
            GlowTimer = 0.0f;
            AnimationProgress = 0.0f;
            // The rate is progress per second: Duration 2 gives 0.5, reaching 1 after two seconds.
            // A zero Duration falls back to 1 instead of dividing by zero.
            AnimationRate = (0.0f != duration) ?
            (1.0f / duration)
            : (1.0f);

            if (bPolygonal)
            {
                CreateGlowPolygon(scene, layer, duration, center, size, right, color);
            }
            else
            {
                CreateGlowSprite(scene, layer, duration, center, size, right, color);
            }
        }

        private void CreateGlowSprite(GameWork.Graphics.Scene scene, uint layer, float duration
            , Vector2 center, Vector2 size, Vector2 right, Color color)
        {
            RandomVal = (float)MiscMath.NonDeterministicRandDouble();
            // Create must not run again while the sprite from the last call is still held.
            Logger.Assert(null == GlowSprite, "Creating new GlowSprite twice");

            // No texture name is passed; the material's own texture parameters supply the look.
            GlowSprite = (GameSprite)scene.SpawnAnimatingSprite(
                  center
                , size
                , right
                , GameWork.Graphics.RenderCamera.ERenderPass.Regular
                , layer
                , GlowMaterial
                , null
                , color
                , duration, false);
            // The sprite calls GlowAnim to compute its animation and SpriteFinished when it ends,
            // which lets this object deactivate.
            GlowSprite.AnimationComputationFunc = GlowAnimDelegate;
            GlowSprite.OnFinished = SpriteFinishedDelegate;
        }

        private void CreateGlowPolygon(GameWork.Graphics.Scene scene, uint layer, float duration
            , Vector2 center, Vector2 size, Vector2 right, Color color)
        {
            // The quad is built once and reused by later Create calls. Its corners sit at ±half
            // Size around the origin, with UV (0,0) at the corner (-0.5, 0.5).
            if (null == GlowPoly)
            {
                GlowPoly = new PolygonListControlProxy(scene, "GlowPoly");
                GlowPoly.Material = GlowMaterial;
                GlowPoly.RenderMode= PolygonList.ERenderMode.TriangleList;
 
                RenderPolygon quad = new RenderPolygon(4);
                quad.AddPoint(size * new Vector2(-0.5f, 0.5f), new Vector2(0.0f, 0.0f));
                quad.AddPoint(size * new Vector2(-0.5f, -0.5f), new Vector2(0.0f, 1.0f));
                quad.AddPoint(size * new Vector2(0.5f, -0.5f), new Vector2(1.0f, 1.0f));
                quad.AddPoint(size * new Vector2(0.5f, 0.5f), new Vector2(1.0f, 0.0f));
                quad.bClosed = true;

                GlowPoly.Polygons = new DynamicArray<RenderPolygon>(1);
                GlowPoly.Polygons.Add(quad);
            }

            // Places the quad from the current transform and pushes the layer and color before its
            // first update.
            OnSetTransform();

            PropagateGlowParameters();
        }

        protected override void OnActivated(GameWorld world)
        {
            base.OnActivated(world);

            GameWork.Graphics.Scene scene = world.Scene;
            Create(scene);
        }
        public void Create(GameWork.Graphics.Scene scene)
        {
            // The center and right axis come from the object's transform at this moment, so the
            // glow starts wherever the object currently is.
            Matrix trans = GetTransform();
            CreateGlow(scene, Layer, Duration
                , new Vector2(trans.Translation.X, trans.Translation.Y)
                , Size
                , new Vector2(trans.Right.X, trans.Right.Y), GlowColor);
        }

        protected override void OnBeginDeactivation(GameWorld world)
        {
            base.OnBeginDeactivation(world);

            // Speeds up the fade-out. For example, Duration 4 gives a rate of 0.25, which is
            // raised to 1 so a remaining 0-to-1 progress runs out within a second; faster rates
            // are kept. Once deactivation is pending, a sprite glow is also no longer treated as
            // infinite, so its progress can pass 0.5.
            AnimationRate = Math.Max(AnimationRate, 1.0f);
            if (null != GlowSprite)
            {
                GlowSprite.AnimationRate = AnimationRate;
            }
        }

        protected override void OnFinishDeactivation(GameWorld world)
        {
            // The sprite reference is dropped, while the quad is kept and only hidden, so a later
            // Create can show it again.
            if (null != GlowSprite)
            {
                GlowSprite = null;
            }
            if (null != GlowPoly)
            {
                GlowPoly.bVisible = false;
            }
        }

        /// <summary>
        /// Deactivation waits until SpriteFinished has cleared the sprite and the quad is hidden.
        /// </summary>
        protected override bool CanDeactivate()
        {
            return base.CanDeactivate()
            && null == GlowSprite
            && (null == GlowPoly || !GlowPoly.bVisible);
        }

        /// <summary>
        /// Keeps whichever glow exists aligned with the object; the quad also gets Size folded into
        /// its matrix as a scale.
        /// </summary>
        protected override void OnSetTransform()
        {
            base.OnSetTransform();

            if (null != GlowSprite)
            {
                GlowSprite.Location = new Vector2(Transform.Translation.X, Transform.Translation.Y);
                GlowSprite.XAxis = new Vector2(Transform.Right.X, Transform.Right.Y);
                GlowSprite.Size = Size;
            }
            if (null != GlowPoly)
            {
                GlowPoly.Transform = Matrix.CreateScale(new Vector3(Size, 1.0f)) * Transform;
            }
        }


        protected override void DoUpdate(GameWorld world, float deltaTime)
        {
            base.DoUpdate(world, deltaTime);

            UpdateGlow(deltaTime);
        }

        /// <summary>
        /// GlowTimer advances here for both paths, but only the quad is animated here. A sprite
        /// glow advances itself and reaches GlowAnim through its AnimationComputationFunc.
        /// </summary>
        public void UpdateGlow(float deltaTime)
        {
            GlowTimer += deltaTime;
            PropagateGlowParameters();

            if (null != GlowPoly)
            {
                UpdateGlowPoly(deltaTime);
            }
        }

        /// <summary>
        /// Vertex color stays white; GlowColor reaches the shader through the ObjectColor parameter
        /// that GlowAnim sets.
        /// </summary>
        private void PropagateGlowParameters()
        {
            if (null != GlowSprite)
            {
                GlowSprite.Layer = Layer;
                GlowSprite.Color = Color.White;
            }
            if (null != GlowPoly)
            {
                GlowPoly.SetColor(Color.White);
                GlowPoly.RenderFlags.Layer = Layer;
            }
        }

        private void UpdateGlowPoly(float deltaTime)
        {
            // Progress is advanced, then GlowAnim rewrites the material and returns it, capped at
            // 0.5 while the glow counts as infinite. That cap gives FadeRadius 1, so an indefinite
            // quad holds at full glow.
            AnimationProgress += deltaTime * AnimationRate;
            AnimationProgress = GlowAnim(null, GlowPoly.GetScene());

            GlowPoly.Transform = Matrix.CreateScale(new Vector3(Size, 1.0f)) * Transform;
            // The quad hides itself whenever GlowColor alpha is zero, which is one way
            // CanDeactivate can pass in polygon mode.
            GlowPoly.bVisible = (GlowColor.A > 0);
        }

        private float GlowAnim(Sprite2DAnimating sprite, GameWork.Graphics.Scene scene)
        {
            Material glowMatref;

            float CurrentProgress, AnimationRateRef, RawProgress;

            // Sprite calls read the sprite's own material, progress and rate; the quad path passes
            // a null sprite and uses this object's fields.
            if (null != sprite)
            {
                glowMatref = sprite.Material;
                RawProgress = CurrentProgress = sprite.AnimationProgress;
                AnimationRateRef = sprite.AnimationRate;
            }
            else
            {
                glowMatref = GlowMaterial;
                RawProgress = CurrentProgress = AnimationProgress;
                AnimationRateRef = AnimationRate;
            }

            // Update animation state
            Vector4 color = GlowColor.ToVector4();
            glowMatref.SetVectorParameter("ObjectColor", color);

            var bInfinite = IsInfiniteDuration();
            // Progress is sped up by 10% and capped at 0.5 while the glow is infinite, otherwise
            // at 1.
            CurrentProgress = MiscMath.Clamp(CurrentProgress * 1.1f, 0.0f, bInfinite ? 0.5f : 1.0f);
            float FadeRadius = 1.0f;
            if (0.0f != AnimationRateRef)
            {
                float offset = CurrentProgress - 0.5f;
                offset *= offset;
                // FadeRadius follows a parabola in progress: 0 and 1 give 0, 0.5 gives 1, and 0.75
                // gives 1 - 4*0.0625 = 0.75, so the glow fades in and then out. A zero rate keeps
                // it at 1.
                FadeRadius = MiscMath.Clamp(1.0f - 4.0f * offset, 0.0f, 1.0f);
            }
            glowMatref.SetFloatParameter("FadeRadius", FadeRadius);

            // Both noise drifts start from RandomVal, so sprite glows created at the same moment
            // do not line up.
            float RandomAnimOffset = RandomVal + GlowTimer;

            // Translation speed can be whatever we want
            Vector2 OcclusionTranslate = new Vector2(0.707f, 0.707f) * RandomAnimOffset * OcclusionTranslationSpeed;

            // Circle complete in 6.28 seconds, so we want to convert that to over the course of 1 second with GlowTimer
            float OcclusionRotate = (float)(GlowTimer * OcclusionRotationSpeed / (2.0 * Math.PI));
            // XNA applies the left matrix first, so the occlusion pattern is rotated about its
            // origin and then shifted. At the default speed, after one second the angle is 7.5 /
            // 6.283 ≈ 1.19 radians.
            Matrix OcclusionTransform = Matrix.CreateRotationZ(OcclusionRotate) * Matrix.CreateTranslation(new Vector3(OcclusionTranslate, 0.0f));
            glowMatref.SetMatrixParameter("OcclusionTransform", OcclusionTransform);

            // The cloud noise drifts along the other diagonal at 0.2 per unit of offset, slower
            // than the occlusion pattern at its default speed of 0.5.
            Vector2 CloudTranlate = new Vector2(-0.707f, 0.707f) * RandomAnimOffset * 0.2f;
            glowMatref.SetMatrixParameter("GlowNoiseTransform", Matrix.CreateTranslation(new Vector3(CloudTranlate, 0.0f)));

            // Returns the unclamped progress, except that an infinite glow is held at 0.5 or
            // below; UpdateGlowPoly stores this back as its progress.
            return bInfinite ? MiscMath.Clamp(RawProgress, 0.0f, 0.5f) : RawProgress;
        }

        private bool IsInfiniteDuration()
        {
            // A polygon glow built with bIndefinite stays infinite even during deactivation, since
            // GlowPoly is only cleared in Destroy. A sprite glow stops being infinite once
            // deactivation is pending or the object is inactive.
            var bInfinite = bIndefinite && ((IsActive() && !IsPendingDeactivation()) || null != GlowPoly);
            return bInfinite;
        }

        private void SpriteFinished(Sprite2DAnimating self, float deltaTime, GameWork.Graphics.Scene scene)
        {
            // Clearing the reference is what lets CanDeactivate succeed and IsRendering return
            // false for a sprite glow.
            GlowSprite = null;
        }

        #endregion // Interface
    }

}
