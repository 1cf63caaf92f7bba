using System;

using Microsoft.Xna.Framework;

using GameWork;
using GameWork.Types;

namespace GameWork.Graphics
{
    public struct WindowViewport
    {
        /// <summary>
        /// Both fields are fractions of the render target. The default covers the whole target,
        /// from 0,0 with size 1,1.
        /// </summary>
        public Vector2 TopLeft;
        public Vector2 Size;

        public void InitDefaults()
        {
            TopLeft = new Vector2(0.0f, 0.0f);
            Size = new Vector2(1.0f, 1.0f);
        }
    }

    public struct CameraData
    {
        public Plane[] CullingPlanes;
        public WindowViewport Viewport;
        public Matrix ViewMatrix;
        public Matrix ProjectionMatrix;
        public Matrix ViewProjectionMatrix;
        public Matrix InvViewMatrix;
        public Matrix ColorTransform;
        public EAxis MajorScreenAxis;

        public bool bUseAspectRatio;
        public bool bOrthoProjection;
        public bool bApplyLayerParallax;
        public float ParallaxStrength;
        public float OrthoZoom;

        public float DepthRange; 
		public float ZNear;
		public float PerspectiveFOV;
        public bool bForceClear;
        public Color ClearColor;

        public void InitDefaults()
        {
            Viewport.InitDefaults();
            SetViewport(Viewport);
            ViewMatrix = Matrix.Identity;
            ProjectionMatrix = Matrix.Identity;
            ViewProjectionMatrix = Matrix.Identity;
            MajorScreenAxis = EAxis.Y_Axis;
            ColorTransform = Matrix.Identity;
            bOrthoProjection = true;
            bApplyLayerParallax = true;
            ParallaxStrength = 1.0f;
            bUseAspectRatio = true;
            OrthoZoom = .1f;
            DepthRange = 100f;
            ZNear = .5f;
            PerspectiveFOV = 90f;
            bForceClear = false;
            ClearColor = new Color();

            // CullingPlanes is created only when null, so calling InitDefaults again reuses the
            // existing array.
            if (null == CullingPlanes)
            {
                CullingPlanes = new Plane[6];
            }

            ComputeCullingPlanes();
        }

		public void Set(ref CameraProxyData proxyData)
        {
		    ColorTransform = proxyData.ColorTransform;
            bUseAspectRatio = proxyData.bUseAspectRatio;
            bOrthoProjection = proxyData.bOrthoProjection;
            bApplyLayerParallax = proxyData.bApplyLayerParallax;
            ParallaxStrength = proxyData.ParallaxStrength;
            OrthoZoom = proxyData.GetZoom();
            DepthRange = proxyData.DepthRange;
            ZNear = proxyData.ZNear;
            MajorScreenAxis = proxyData.MajorScreenAxis;
            PerspectiveFOV = proxyData.PerspectiveFOV;
            bForceClear = proxyData.bForceClear;
            ClearColor = proxyData.ClearColor;

            SetViewport(proxyData.Viewport);
            SetViewMatrix(proxyData.ViewMatrix);
        }

        public static Matrix ComputeProjectionMatrix( Vector2 renderTargetSize, Vector2 viewportSize,
                                                      bool bUseAspectRatio, bool bOrthoProjection, 
                                                      float orthoZoom, float zNear, float depthRange, float perspectiveFOV,
                                                      EAxis majorScreenAxis )
        {
            // Viewport pixel size. For example, a 1280x720 target with size 0.5,1 gives 640x720,
            // so aspectRatio is about 0.889.
            Vector2 viewportDimensions = renderTargetSize * viewportSize;
            Vector2 viewportDimRounded = viewportDimensions;
            viewportDimRounded.X = (float)Math.Round(viewportDimRounded.X);
            viewportDimRounded.Y = (float)Math.Round(viewportDimRounded.Y);

            float aspectRatio;
            float compAspectRatio;
            if( bUseAspectRatio )
            {
                // A viewport that rounds to zero pixels in either dimension produces an infinite
                // or NaN aspect ratio.
                aspectRatio = viewportDimRounded.X / viewportDimRounded.Y;
                compAspectRatio = viewportDimRounded.Y / viewportDimRounded.X;
            }
            else
            {
                aspectRatio = 1f;
                compAspectRatio = 1f;
            }

            Matrix projMatrix;

			if (bOrthoProjection)
            {
				projMatrix = Matrix.Identity;

                if( EAxis.Y_Axis == majorScreenAxis )
                {
					// With the Y axis major, the vertical scale is orthoZoom and X is scaled by
					// height over width so pixels stay square. For example, zoom 0.1 at 16:9 gives
					// M11 = 0.05625.
					projMatrix.M22 = orthoZoom;
					projMatrix.M11 = orthoZoom*(compAspectRatio);
                }
                else
                {
                    projMatrix.M11 = orthoZoom;
                    projMatrix.M22 = orthoZoom*aspectRatio;
                }

				// The clamp keeps a zero or negative depth range from dividing by zero.
				projMatrix.M33 = -1 / Math.Max(zNear + depthRange, 0.0001f);
            }
            else
            {
                // The extra 0.1 keeps zFar strictly beyond zNear even when depthRange is 0, which
                // CreatePerspectiveFieldOfView requires.
                float zFar = zNear + depthRange + .1f;
                float radFOV = MathHelper.Pi * perspectiveFOV / 180f;

                if (EAxis.Y_Axis == majorScreenAxis)
                {
                    projMatrix = Matrix.CreatePerspectiveFieldOfView(
								radFOV,
								aspectRatio,
								zNear, zFar);
                }
                else
                {
                    // projection matrices always use major axis as Y Axis
                    // we need to adjust our Field-of-View to account for this
                    double halfFOV = Math.Tan(radFOV * 0.5) * compAspectRatio; // half-width compared to half-height
                    // Converts a horizontal FOV to a vertical one. For example, 90 degrees at 16:9
                    // gives tan(45)*0.5625, about 0.5625, so adjFOV is about 58.7 degrees.
                    float adjFOV = (float)(Math.Atan(halfFOV) * 2.0);

                    projMatrix = Matrix.CreatePerspectiveFieldOfView(
                                adjFOV,
                                aspectRatio,
                                zNear, zFar);
                }
            }

			return projMatrix;
        }

        public void UpdateProjectionMatrix( Vector2 renderTargetSize )
        {
            Matrix projMatrix = ComputeProjectionMatrix(renderTargetSize, Viewport.Size, bUseAspectRatio, bOrthoProjection, OrthoZoom, ZNear,DepthRange, PerspectiveFOV, MajorScreenAxis);

            SetProjectionMatrix(projMatrix);
        }

        public void ComputeCullingPlanes()
        {
            // Planes are taken from the rows of ViewProjectionMatrix, so it must be current before
            // this is called. InitDefaults runs this on the identity matrix.
            Matrix cameraMatrix = ViewProjectionMatrix;

            CullingPlanes[0] = new Plane(cameraMatrix.M14 - cameraMatrix.M11,
                                         cameraMatrix.M24 - cameraMatrix.M21,
                                         cameraMatrix.M34 - cameraMatrix.M31,
                                         cameraMatrix.M44 - cameraMatrix.M41);
            CullingPlanes[1] = new Plane(cameraMatrix.M14 + cameraMatrix.M11,
                                         cameraMatrix.M24 + cameraMatrix.M21,
                                         cameraMatrix.M34 + cameraMatrix.M31,
                                         cameraMatrix.M44 + cameraMatrix.M41);
            CullingPlanes[2] = new Plane(cameraMatrix.M14 - cameraMatrix.M12,
                                         cameraMatrix.M24 - cameraMatrix.M22,
                                         cameraMatrix.M34 - cameraMatrix.M32,
                                         cameraMatrix.M44 - cameraMatrix.M42);
            CullingPlanes[3] = new Plane(cameraMatrix.M14 + cameraMatrix.M12,
                                         cameraMatrix.M24 + cameraMatrix.M22,
                                         cameraMatrix.M34 + cameraMatrix.M32,
                                         cameraMatrix.M44 + cameraMatrix.M42);
            CullingPlanes[4] = new Plane(cameraMatrix.M14 - cameraMatrix.M13,
                                         cameraMatrix.M24 - cameraMatrix.M23,
                                         cameraMatrix.M34 - cameraMatrix.M33,
                                         cameraMatrix.M44 - cameraMatrix.M43);
            // The near plane uses only the third column, which suits the 0-to-1 depth range that
            // XNA projections produce.
            CullingPlanes[5] = new Plane(cameraMatrix.M13,
                                         cameraMatrix.M23,
                                         cameraMatrix.M33,
                                         cameraMatrix.M43);

            for (int i = 0; i < 6; ++i)
            {
                float fLength = CullingPlanes[i].Normal.Length();
                // A plane with a zero-length normal, for example from a degenerate matrix, makes
                // these values infinite or NaN.
                float invLength = 1.0f / fLength;
                CullingPlanes[i].Normal *= invLength;
                CullingPlanes[i].D *= invLength;
            }
        } 

        #region Viewport Properties

        /// <summary>
        /// Returns the viewport
        /// </summary>
        public WindowViewport GetViewport()
        {
            return Viewport;
        }

        /// <summary>
        /// Sets the viewport
        /// </summary>
        public void SetViewport(WindowViewport viewport)
        {
            Viewport = viewport;
        }

        #endregion

        #region View Matrix Properties

        /// <summary>
        /// Gets the origin of the camera
        /// </summary>
        public Vector3 GetOrigin()
        {
            return Matrix.Invert(ViewMatrix).Translation;
        }

        /// <summary>
        /// Sets the origin of the camera
        /// </summary>
        public void SetOrigin(Vector3 origin)
        {
            // Rotating the origin into view space and negating it keeps the current rotation.
            // GetOrigin recovers it by inverting the matrix.
            Vector3 transformed = Vector3.TransformNormal(origin, ViewMatrix);
            ViewMatrix.Translation = -transformed;
            ViewProjectionMatrix = ViewMatrix * ProjectionMatrix;
        }

        /// <summary>
        /// Sets the translation without messing with the rotation of the view matrix. DOES NOT DO ORIGIN COORDINATE TRANSFORM!
        /// </summary>
        public void SetTranslation(Vector3 translation)      
        {
            ViewMatrix.Translation = translation;
            ViewProjectionMatrix = ViewMatrix * ProjectionMatrix;
        }

        /// <summary>
        /// Returns the camera's view matrix
        /// </summary>
        public Matrix GetViewMatrix()
        {
            return ViewMatrix;
        }

        /// <summary>
        /// Sets the camera's view matrix
        /// </summary>
        public void SetViewMatrix(Matrix viewMatrix)
        {
            ViewMatrix = viewMatrix;
            // InvViewMatrix is refreshed only here. SetOrigin, SetTranslation and
            // SetViewAndProjectionMatrices leave it stale.
            ViewProjectionMatrix = ViewMatrix * ProjectionMatrix;
            InvViewMatrix = Matrix.Invert(viewMatrix);
        }

        #endregion

        #region Projection Matrix Properties

        /// <summary>
        /// Returns the camera's projection matrix
        /// </summary>
        public Matrix GetProjectionMatrix()
        {
            return ProjectionMatrix;
        }

        /// <summary>
        /// Sets the camera's projection matrix
        /// </summary>
        public void SetProjectionMatrix(Matrix projectionMatrix)
        {
            ProjectionMatrix = projectionMatrix;
            ViewProjectionMatrix = ViewMatrix * ProjectionMatrix;
        }

        #endregion

        #region View-Projection Matrix Properties

        /// <summary>
        /// Returns the camera's composite view-projection matrix
        /// </summary>
        public Matrix GetViewProjectionMatrix()
        {
            return ViewProjectionMatrix;
        }

        /// <summary>
        /// Sets the camera's view and projection matrices and updates the camera's composite view-projection matrix simultaneously
        /// </summary>
        public void SetViewAndProjectionMatrices(ref Matrix viewMat, ref Matrix projMat)
        {
            ViewMatrix = viewMat;
            ProjectionMatrix = projMat;
            ViewProjectionMatrix = ViewMatrix * ProjectionMatrix;
        }

        #endregion

        /**
        Computes the scale to apply on layers to simulate perspective from this camera at a given layer distance
        Layer distance is how much in front or behind Z=0 the layer is, where positive is going towards the camera
        @return 2d perspective scale
        */
        public float Compute2DPerspectiveScale(float layerDistance)
        {
            return Compute2DPerspectiveScale(layerDistance, ViewMatrix);
        }

        public static float Compute2DPerspectiveScale(float layerDistance, Matrix viewMatrix)
        {
            float newCamDistance = -layerDistance;    

            float camDistance = Math.Abs(viewMatrix.Translation.Z);
            // Scale grows as the layer moves from Z=0 toward the camera and shrinks as it moves away,
            // relative to the camera distance. The
            // camera distance is floored at 1 to avoid dividing by zero. For example, a camera at
            // Z=10 and a layer 5 toward it give (5+10)/10 = 1.5.
            float fScale = (camDistance - newCamDistance) / MathHelper.Max(camDistance, 1.0f);

            if (0.0f == fScale)  // shouldn't ever be exactly 0, but if it is then just set it to 1 to avoid NaNs
            {
                fScale = 1.0f;
            } 

            return fScale;

        }
    };
}
