/*
 * Static helpers for converting between UI, NDC and HUD coordinate spaces, and for converting
 * colours between RGB and HSV. The class also builds a saturation matrix, resolves texture sizes,
 * and pushes matrices and gamma into effects. Window size is shared static state set through
 * SetWindowDimensions, and the aspect-ratio and HUD conversions depend on it. SetEffectParameters
 * is the main entry point for drawing: it routes BasicEffect to its typed properties, and other
 * effects to parameters found by semantic or by name. It always finishes by writing the inverse
 * gamma.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
static public class GraphicsHelpers
    {
        static public void SetWindowDimensions(int width, int height)
        {
            // Until this is called both properties stay 0, so the aspect ratio and render-target
            // fallbacks below would see a zero window.
            WindowWidth = width;
            WindowHeight = height;
        }

        static public int WindowWidth { get; private set; }
        static public int WindowHeight { get; private set; }

        static public Vector2 GetWindowDimensions()
        {
            // In the editor a unit size is returned instead of the stored window size, so the
            // results depend only on camera resolution and viewport size.
            if( EngineGlobalSettings.bEditor )
            {
                return new Vector2(1, 1);
            }
            else
            {
                return new Vector2(WindowWidth, WindowHeight);
            }
        }

        static public float GetAspectRatio(CameraControlProxy cam)
        {
            Vector2 winDims = GetWindowDimensions();
            // A camera drawing to its own target uses its own resolution per axis; a zero
            // resolution on an axis keeps the window value for that axis.
            if( !cam.MainRenderTarget.Parameters.bRenderToBackBuffer )
            {
                if( 0 != cam.ResolutionX )
                {
                    winDims.X = cam.ResolutionX;
                }

                if( 0 != cam.ResolutionY )
                {
                    winDims.Y = cam.ResolutionY;
                }
            }

            // The viewport size scales the window dimensions per axis.
            Vector2 size = winDims * cam.Data.Viewport.Size;

            // The result is height over width: an 800x600 window with a full viewport gives 0.75.
            return size.Y / size.X;
        }

        static public Vector2 UICoordsToNDC_Point(Vector2 uiPos)
        {
            // Maps UI space (0..1, Y down) to NDC (-1..1, Y up): (0,0) becomes (-1,1) and (1,1)
            // becomes (1,-1).
            return new Vector2(uiPos.X * 2.0f - 1.0f, uiPos.Y * -2.0f + 1.0f);
        }

        static public Vector2 UICoordsToNDC_Vector(Vector2 uiPos)
        {
            // Directions only scale and flip Y; the -1/+1 offset used for points is left out,
            // because offsets do not translate.
            return new Vector2(uiPos.X * 2.0f, uiPos.Y * -2.0f);
        }

        static public Vector2 NDCToUICoords_Point(Vector2 screenPos)
        {
            // Exact inverse of UICoordsToNDC_Point: (-1,1) returns to (0,0).
            return new Vector2(screenPos.X * 0.5f + 0.5f, screenPos.Y * -0.5f + 0.5f);
        }

        static public Vector2 NDCToUICoords_Vector(Vector2 screenPos)
        {
            return new Vector2(screenPos.X * 0.5f, screenPos.Y * -0.5f);
        }

        static public Vector2 HUDNormalizedCoordsToAbsoluteCoords(Vector2 normalizedCoords, CameraControlProxy cam)
        {
            float aspectRatio = GetAspectRatio(cam);

            // The centre moves to 0 and X spans -1..1, while Y is flipped and spans plus or minus
            // the aspect ratio. With aspect 0.75, (1,0) becomes (1,0.75).
            Vector2 hudPos = (normalizedCoords - new Vector2(0.5f)) * new Vector2(2.0f, -2.0f * aspectRatio);

            return hudPos;
        }

        static public Vector2 HUDAbsoluteCoordsToNormalizedCoords(Vector2 normalizedCoords, CameraControlProxy cam)
        {
            float aspectRatio = GetAspectRatio(cam);

            // Inverts the HUD mapping above: with aspect 0.75, (1,0.75) becomes (0.5,-0.5)+0.5 =
            // (1,0).
            Vector2 hudPos = normalizedCoords * new Vector2(0.5f, -0.5f / aspectRatio) + new Vector2(0.5f);

            return hudPos;
        }

        static public EffectParameter GetParameterBySemantic(Effect effect, string semantic)
        {
            return effect.Parameters.GetParameterBySemantic(semantic);
        }

        static public Vector4 RGB2HSV(Vector4 rgba)
        {
            float max = Math.Max(Math.Max(rgba.X, rgba.Y), rgba.Z);
            float min = Math.Min(Math.Min(rgba.X, rgba.Y), rgba.Z);
            float delta = max - min;

            // Clamping delta keeps a gray input from dividing by zero; there Y-Z is 0, so hue
            // comes out 0 and saturation 0.
            float deltaRecip = 1.0f / Math.Max(delta, 0.0001f);
            float hue;

            if (max == rgba.X)
            {
                // Worked case: (1,0.5,0) has max 1 on X and delta 1, so hue = 0.5 sectors, which
                // becomes 30 degrees, with saturation 1 and value 1.
                hue = 0.0f + (rgba.Y - rgba.Z) * deltaRecip; // between yellow & magenta
            }
            else if (max == rgba.Y)
            {
                hue = 2.0f + (rgba.Z - rgba.X) * deltaRecip; // between cyan & yellow
            }
            else
            {
                hue = 4.0f + (rgba.X - rgba.Y) * deltaRecip; // between magenta & cyan
            }

            // Red-dominant colours with more blue than green give a negative sector; adding 6
            // wraps it into 0..6 before the conversion to degrees.
            if( hue < 0.0f )
            {
                hue += 6.0f;
            }

            hue *= 60.0f;
            float val = max;
            float sat = delta / Math.Max(max, 0.0001f);

            Logger.Assert(!float.IsNaN(hue), "RGB2HSV generated NaN for hue", false);
            Logger.Assert(!float.IsNaN(val), "RGB2HSV generated NaN for value", false);
            Logger.Assert(!float.IsNaN(sat), "RGB2HSV generated NaN for saturation", false);
            
            Vector4 hsv = new Vector4(hue, sat, val, rgba.W);

            // Every call converts back with HSV2RGB only so that the assert below can check the
            // round trip.
            Vector4 rgb2 = HSV2RGB(hsv);

            Logger.Assert((rgba - rgb2).LengthSquared() < 0.0001f, "RGB2HSV and HSV2RGB are not producing inverse results!", false);

            return hsv;
        }

        static public Vector4 HSV2RGB(Vector4 hsva)
        {
            float hue = hsva.X;
            float sat = hsva.Y;
            float val = hsva.Z;
            float alpha = hsva.W;

            // Zero saturation is pure gray, so hue is ignored.
            if( 0.0f == sat )
            {
                return new Vector4(val, val, val, alpha);
            }

            // h is the 60-degree sector and j is the fraction within it. Hue 30 gives h=0 and
            // j=0.5, so with full saturation and value p=0, q=0.5 and t=0.5, which yields
            // (1,0.5,0).
            float i = hue / 60.0f;
            float h = (float)Math.Floor(i);
            float j = i - h;

            float p = val * (1.0f - sat);
            float q = val * (1.0f - sat * j);
            float t = val * (1.0f - sat * (1.0f - j));

            if (0.0f == h)
            {
                return new Vector4(val, t, p, alpha);
            }

            if (1.0f == h)
            {
                return new Vector4(q, val, p, alpha);
            }

            if (2.0f == h)
            {
                return new Vector4(p, val, t, alpha);
            }

            if (3.0f == h)
            {
                return new Vector4(p, q, val, alpha);
            }

            if (4.0f == h)
            {
                return new Vector4(t, p, val, alpha);
            }

            // Reached for h of 5 and for any sector value not matched above.
            return new Vector4(val, p, q, alpha);
        }

        /// <summary>
        /// These weights sum to 1, so a gray input keeps its brightness.
        /// </summary>
        static public Vector3 LuminanceFactors = new Vector3(0.3f, 0.59f, 0.11f);

        /// <summary>
        /// Saturation 0 puts the luminance weights in every column, so each output channel is
        /// 0.3r+0.59g+0.11b (gray). Saturation 1 gives the identity on RGB, and the value lerps
        /// between the two. Unset members stay zero except M44.
        /// </summary>
        static public Matrix ComputeColorSaturationMatrix( float saturation )
        {
            Vector3 lum = GraphicsHelpers.LuminanceFactors;            
            return new Matrix
            {
                Right = Vector3.Lerp(new Vector3(lum.X), new Vector3(1.0f, 0.0f, 0.0f), saturation),
                Up = Vector3.Lerp(new Vector3(lum.Y), new Vector3(0.0f, 1.0f, 0.0f), saturation),
                Backward = Vector3.Lerp(new Vector3(lum.Z), new Vector3(0.0f, 0.0f, 1.0f), saturation),
                M44 = 1.0f
            };
        }

        static public Vector2 GetTextureResolution(string textureName)
        {
            // The texture is looked up first; if it is not found, the name is tried as a render
            // target.
            Texture2D tex2D = GameWork.Streaming.ContentStreamer.GetContent<Texture2D>(textureName, GameWork.Streaming.EContentType.Texture, false);
            if( null != tex2D )
            {
                return new Vector2((float)tex2D.Width, (float)tex2D.Height);
            }
            else
            {
                RenderTargetControlProxy rtProxy = RenderTargetControlProxy.GetRenderTarget(textureName);

                if( null != rtProxy )
                {
                    Vector2 res = new Vector2(rtProxy.Parameters.ResolutionX, rtProxy.Parameters.ResolutionY);

                    // A zero render-target resolution on an axis means that axis follows the
                    // window, or 1 in the editor.
                    if(0.0f == res.X )
                    {
                        res.X = GetWindowDimensions().X;
                    }
                    if(0.0f == res.Y )
                    {
                        res.Y = GetWindowDimensions().Y;
                    }

                    return res;
                }
            }

            // Returned when the name matches neither a loaded texture nor a render target.
            return new Vector2(128.0f, 128.0f);
        }

        static public void SetEffectParameter( Effect effect, string paramName, float val )
        {
            // Every SetEffectParameter overload looks the name up and silently does nothing when
            // the effect has no such parameter.
            EffectParameter param = effect.Parameters[paramName];
            if( null != param )
            {
                param.SetValue( val );
            }
        }

        static public void SetEffectParameter( Effect effect, string paramName, Vector2 val )
        {
            EffectParameter param = effect.Parameters[paramName];
            if( null != param )
            {
                param.SetValue( val );
            }
        }

        static public void SetEffectParameter( Effect effect, string paramName, Vector3 val )
        {
            EffectParameter param = effect.Parameters[paramName];
            if( null != param )
            {
                param.SetValue( val );
            }
        }

        static public void SetEffectParameter( Effect effect, string paramName, Vector4 val )
        {
            EffectParameter param = effect.Parameters[paramName];
            if( null != param )
            {
                param.SetValue( val );
            }
        }

        static public void SetEffectParameter( Effect effect, string paramName, Matrix val )
        {
            EffectParameter param = effect.Parameters[paramName];
            if( null != param )
            {
                param.SetValue( val );
            }
        }

        static public void SetEffectParameter( Effect effect, string paramName, Texture val )
        {
            EffectParameter param = effect.Parameters[paramName];
            if( null != param )
            {
                param.SetValue( val );
            }
        }

        static public void SetEffectParameters(Effect effect, Matrix transform, RenderSettings settings, bool bUIcoordinates)
        {
            // The exact type is checked, so subclasses of BasicEffect take the parameter-lookup
            // path. This branch clears all lighting and colour terms before setting world, view
            // and projection.
            if (typeof(BasicEffect) == effect.GetType())
            {
                BasicEffect fx = (BasicEffect)effect;
                fx.Alpha = 1.0f;
                fx.DiffuseColor = new Vector3(0.0f, 0.0f, 0.0f);
                fx.SpecularColor = new Vector3(0.0f, 0.0f, 0.0f);
                fx.SpecularPower = 5.0f;
                fx.AmbientLightColor = new Vector3(0.0f, 0.0f, 0.0f);
                fx.DirectionalLight0.Enabled = false;
                fx.DirectionalLight1.Enabled = false;
                fx.DirectionalLight2.Enabled = false;
                fx.LightingEnabled = false;

                fx.World = transform;
                fx.View = settings.GameViewMatrix;
                fx.Projection = settings.GameProjectionMatrix;
            }
            else if( !bUIcoordinates )
            {
                SetWorldMatrixParameter(effect, transform, false);
                SetViewMatrixParameter(effect, settings.GameViewMatrix, false);
                SetProjectionMatrixParameter(effect, settings.GameProjectionMatrix, false);
                SetViewProjectionMatrixParameter(effect, settings.GameViewProjectionMatrix, false);
                // XNA uses row vectors, so world comes first: transform then view-projection.
                SetWVPMatrixParameter(effect, transform * settings.GameViewProjectionMatrix, false);
            }

            // UI mode builds a pixel-to-NDC matrix. For an 800x600 viewport, pixel (0,0) maps to
            // (-1,1) and (800,600) maps to (1,-1). For a BasicEffect this replaces the matrices
            // set above with identity world and view.
            if (bUIcoordinates)
            {
                WindowViewport winView = settings.Camera.Data.GetViewport();

                Matrix scaleUIMatrix = Matrix.CreateScale(2.0f / winView.Size.X, -2.0f / winView.Size.Y, 1.0f);
                Matrix translateUIMatrix = Matrix.CreateTranslation(new Vector3(-1.0f, 1.0f, 0.0f));

                Matrix UItransform = scaleUIMatrix * translateUIMatrix;
                SetWVPMatrixParameter(effect, UItransform, true);
            }

            // Gamma is written last, for both the world and UI paths.
            SetEffectGamma(effect, settings);
        }

        static public void SetGamma(RenderSettings settings, RenderTargetObject renderTarget)
        {
            // Only a missing render target, or one without a resource, takes the global gamma, and
            // only when global settings exist; every other case uses 1.
            if ((null == renderTarget) || (null == renderTarget.Resource))
            {
                if (null != EngineGlobalSettings.GraphicsSettings)
                {
                    settings.Gamma = EngineGlobalSettings.GraphicsSettings.Gamma;
                    return;
                }
            }

            settings.Gamma = 1.0f;
        }
        
        static public void SetEffectGamma(Effect effect, RenderSettings settings)
        {
            GameWork.Logger.Assert( settings.Gamma > 0, "Gamma must be greater than zero", false );
            // The shader receives the reciprocal, so a gamma of 2.2 is sent as about 0.4545.
            SetEffectParameter(effect, "Gamma", 1.0f / settings.Gamma);
        }

        static public void SetWorldMatrixParameter(Effect effect, Matrix mat, bool bVerbose = true)
        {
            if (typeof(BasicEffect) == effect.GetType())
            {
                ((BasicEffect)effect).World = mat;
            }
            else
            {
                // The semantic is tried first, then the conventional parameter name; if both are
                // absent the effect is left unchanged. The view, projection, view-projection and
                // WVP setters follow the same lookup.
                EffectParameter worldParam = GetParameterBySemantic(effect, "WORLD");
                if (null == worldParam)
                {
                    worldParam = effect.Parameters["World"];
                }

                if (null != worldParam)
                {
                    worldParam.SetValue(mat);
                }
            }
        }

        static public void SetViewMatrixParameter(Effect effect, Matrix mat, bool bVerbose = true)
        {
            if( typeof(BasicEffect) == effect.GetType() )
            {
                ((BasicEffect)effect).View = mat;
            }
            else
            {
                EffectParameter viewParam = GetParameterBySemantic(effect, "VIEW");
                if (null == viewParam)
                {
                    viewParam = effect.Parameters["View"];
                }

                if (null != viewParam)
                {
                    viewParam.SetValue(mat);
                }
            }
        }

        static public void SetProjectionMatrixParameter(Effect effect, Matrix mat, bool bVerbose = true)
        {
            if (typeof(BasicEffect) == effect.GetType())
            {
                ((BasicEffect)effect).Projection = mat;
            }
            else
            {
                EffectParameter projParam = GetParameterBySemantic(effect, "PROJECTION");
                if (null == projParam)
                {
                    projParam = effect.Parameters["Projection"];
                }

                if (null != projParam)
                {
                    projParam.SetValue(mat);
                }
            }
        }

        static public void SetViewProjectionMatrixParameter(Effect effect, Matrix mat, bool bVerbose = true)
        {
            if (typeof(BasicEffect) == effect.GetType())
            {
                ((BasicEffect)effect).Projection = mat;
            }
            else
            {
                EffectParameter viewProjParam = GetParameterBySemantic(effect, "VIEWPROJECTION");
                if (null == viewProjParam)
                {
                    viewProjParam = effect.Parameters["ViewProjection"];
                }

                if (null != viewProjParam)
                {
                    viewProjParam.SetValue(mat);
                }
            }
        }

        static public void SetWVPMatrixParameter(Effect effect, Matrix mat, bool bVerbose = true)
        {
            if (typeof(BasicEffect) == effect.GetType())
            {
                BasicEffect fx = (BasicEffect)effect;
                // A BasicEffect has no combined WVP slot, so the whole transform goes into
                // Projection with identity world and view.
                fx.World = Matrix.Identity;
                fx.View = Matrix.Identity;
                fx.Projection = mat;
            }
            else
            {
                EffectParameter wvpParam = GetParameterBySemantic(effect, "WORLDVIEWPROJECTION");
                if (null == wvpParam)
                {
                    wvpParam = effect.Parameters["WorldViewProjection"];
                }

                if (null != wvpParam)
                {
                    wvpParam.SetValue(mat);
                }
            }
        }
    }
}
