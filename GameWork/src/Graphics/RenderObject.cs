/*
 * Base class for objects the renderer draws, holding a transform, render flags, a local bounding
 * sphere and visibility. SetEffectParameters builds the world matrix, optionally with per-layer
 * parallax, and without a material also sets the layer's color transform. IsVisible(cam) culls the
 * bounding sphere against the camera frustum.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Streaming;

namespace GameWork.Graphics
{
    public abstract class RenderObject : IRenderable
    {
        #region Members
        public BoundingSphere LocalBoundingSphere;
        public RenderFlags RenderFlags;
        public bool bUIcoordinates;
        /// <summary>
        /// Should we prevent this object from moving towards the eye as
        /// scene->Parallax.parallax increases?
        /// </summary>
        public bool bApplyLayerParallax;
        public readonly Scene Scene;
        private bool bVisibleBeforeReset;

        public Matrix Transform = Matrix.Identity;
        public bool bVisible = true;
        #endregion Members
        #region Base Functions
        public RenderObject(Scene scene)
        {
            RenderFlags.InitDefaults();
            // A radius of float.MaxValue reaches past every culling plane, so IsVisible(cam) keeps
            // the object until a subclass sets a real bound.
            LocalBoundingSphere = new BoundingSphere(new Vector3(), float.MaxValue);
            Scene = scene;
            bApplyLayerParallax = true;
        }
        public virtual void Process(GameTime currentTime)
        {
        }
        public abstract void Render(RenderSettings settings);
        public abstract bool Initialize(GraphicsDevice device);
        /// <summary>
        /// Makes sure the effect gets rendered because the sprite batchers mess it up before executing the Render function.
        /// </summary>
        /// <param name="device"></param>
        public virtual void PostRenderCleanup(Effect effect, RenderSettings settings)
        { }
        public virtual Effect GetEffect()
        {
            return null;
        }
        public virtual void SetEffectParameters(Effect effect, RenderSettings settings)
        {
            SetEffectParameters(effect, settings, false);
        }
        public static Matrix ComputeLayerAdjustedTransform(Scene scene, Matrix viewMatrix, float layerDistance)
        {
            float parallax = CameraData.Compute2DPerspectiveScale(layerDistance, viewMatrix);
            Matrix parallaxScale = Matrix.CreateScale(parallax, parallax, parallax);
            // M43 is the z translation in XNA's row-vector matrices, so the scaled object is
            // shifted by -layerDistance along z.
            parallaxScale.M43 = parallaxScale.M43 - layerDistance;

            return parallaxScale;
        }
        protected void SetEffectParameters(Effect effect, RenderSettings settings, bool bHasMaterial)
        {
            Matrix adjustedTransform = Transform;

            RenderCamera renderCam = settings.Camera;
            // Parallax applies only when the object, the camera and a non-orthographic projection
            // all allow it; otherwise the plain Transform is used.
            if (bApplyLayerParallax && !renderCam.Data.bOrthoProjection && renderCam.Data.bApplyLayerParallax)
            {
                // The layer enum value indexes the scene's distance table, and the camera's
                // ParallaxStrength scales it.
                float dist = Scene.GetLayerDistances()[(int)RenderFlags.Layer];
                // With XNA's row vectors, the object's own transform is applied before the layer
                // scale and z shift.
                adjustedTransform = Transform * ComputeLayerAdjustedTransform(Scene, renderCam.Data.ViewMatrix, dist * renderCam.Data.ParallaxStrength);
            }
            GraphicsHelpers.SetEffectParameters(effect, adjustedTransform, settings, bUIcoordinates);

            // Without a material, the layer's color transform goes to the effect's ColorTransform
            // parameter when the effect has one.
            if (!bHasMaterial)
            {
                EffectParameter ColorTransformParameter = effect.Parameters["ColorTransform"];

                if (null != ColorTransformParameter)
                {
                    DynamicArray<Matrix> colorTransforms = settings.LayerColorTransforms;
                    // With no per-layer list, identity leaves colors unchanged.
                    Matrix colorTransform = (null != colorTransforms) ? colorTransforms[(int)RenderFlags.Layer]
                        : Matrix.Identity;

                    ColorTransformParameter.SetValue(colorTransform);
                }
            }
        }
        public virtual bool IsEnabled()
        {
            return true;
        }
        public virtual bool IsVisible()
        {
            return bVisible;
        }
        public virtual bool IsVisible(RenderCamera cam)
        {
            // A sphere of radius 2 whose center is 3 units behind any plane is culled; at -1 it
            // still touches the frustum and stays visible.
            BoundingSphere TransformedSphere = LocalBoundingSphere.Transform(Transform);
            Plane[] frustum = cam.Data.CullingPlanes;
            for (int i = 0; i < 6; i++)
            {
                float fDist = frustum[i].DotCoordinate(TransformedSphere.Center);
                if (fDist < -TransformedSphere.Radius)
                {
                    return false;
                }
            }
            return true;
        }
        public virtual RenderFlags GetRenderFlags()
        {
            return RenderFlags;
        }
        public virtual string GetName()
        {
            return this.GetType().Name;
        }

        public virtual bool UsesEffect()
        {
            return true;
        }
        public virtual void OnGraphicsDeviceLost(object sender, EventArgs args)
        {
            // OnGraphicsDeviceRestored puts the saved flag back, so a lost/restore pair leaves
            // visibility as it was.
            bVisibleBeforeReset = bVisible;
            bVisible = false;
        }
        public virtual void OnGraphicsDeviceRestored(object sender, EventArgs args)
        {
            bVisible = bVisibleBeforeReset;
        }
        #endregion Base Functions
    }




}
