/*
 * Drives the camera zoom from whether the controlled fighter is moving. Each Update measures how
 * long the fighter has stood still; after a delay the zoom eases toward the still value, and any
 * movement eases it back toward the moving value. Progress is kept as a 0-to-1 fraction that a
 * Catmull-Rom curve maps to a zoom. That zoom is then scaled for the screen safe zone and applied
 * to camera 0.
 */
using System;
using System.Linq;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork;
using GameWork.Geometry;
using Microsoft.Xna.Framework;

namespace Inversion2D.Camera
{
	public struct CameraIdleZoomParameters
	{
		/// <summary>
		/// The defaults give equal still and moving zooms, so with them the zoom does not visibly
		/// change; only the timing values differ.
		/// </summary>
		public static CameraIdleZoomParameters CreateDefault()
        {
			var idleZoomParameters = new CameraIdleZoomParameters();
			idleZoomParameters.StillZoomDelayTime = 0.5f;
			idleZoomParameters.StillCameraZoom = 0.05f;
			idleZoomParameters.MovingCameraZoom = 0.05f;
			idleZoomParameters.StillCameraAdjustTime = 1.5f;
			idleZoomParameters.MovingCameraAdjustTime = 1.0f;
			return idleZoomParameters;
        }

        [DiskSerializable]
        [GameWork.Editable]
		public float StillZoomDelayTime;

		[GameWork.Editable]
        [DiskSerializable]
		public float StillCameraZoom;

		[GameWork.Editable]
        [DiskSerializable]
		public float MovingCameraZoom;

        [GameWork.Editable]
		[DiskSerializable]
		public float StillCameraAdjustTime;

        [GameWork.Editable]
		[DiskSerializable]
		public float MovingCameraAdjustTime;
	}

	public class CameraBehaviorIdleZoom : CameraBehavior
    {
	    public CameraIdleZoomParameters Parameters;
	    /// <summary>
	    /// Fraction along the curve: 0 gives StillCameraZoom and 1 gives MovingCameraZoom, so
	    /// starting at 1 puts the camera at the moving zoom.
	    /// </summary>
	    float CameraMovingLerp;
	    public CameraBehaviorIdleZoom()
	    {
		    CameraMovingLerp = 1.0f;
	    }

	    protected override void Update(float deltaTime, GameWork.Graphics.CameraControlProxy camera, CameraStyle cameraStyle, FighterController controller)
	    {
		    AdjustCameraZoom(controller.Fighter, deltaTime);
	    }

		public void Reset()
        {
	        StillTime = 0;
	        bStartedStillZoom = false;
	        CameraMovingLerp = 1.0f;
        }

		float StillTime;
		bool bStartedStillZoom;

		void AdjustCameraZoom(Fighter playerFighter, float deltaTime)
	    {
		    if (playerFighter == null)
		    {
				return;
		    }

		    Scene scene = playerFighter.Scene;
		    // With no fighter or no camera the method returns before the still timer advances, so
		    // the state is left as it was.
		    if (0 >= scene.GetNumCameras())
		    {
				return;
		    }

		    if (!playerFighter.MovedLastFrame(0.1f))
		    {
			    StillTime += deltaTime;
			    if (!bStartedStillZoom && StillTime >= Parameters.StillZoomDelayTime)
			    {
				    bStartedStillZoom = true;
			    }
		    }
		    else
		    {
			    // Any movement restarts the still timer, so the full delay must pass again before
			    // the still zoom begins.
			    bStartedStillZoom = false;
			    StillTime = 0;
		    }

		    float fractionChangeRate;

		    if (bStartedStillZoom)
		    {
			    // A negative rate drives the fraction toward 0; with the default 1.5 s at 60
			    // frames per second, each frame subtracts about 0.011, so a full change takes 1.5
			    // s.
			    fractionChangeRate = -1.0f / Parameters.StillCameraAdjustTime;
		    }
		    else
		    {
			    fractionChangeRate = 1.0f / Parameters.MovingCameraAdjustTime;
		    }


		    GameWork.Graphics.CameraControlProxy cameraProxy = scene.GetCameraControlProxy(0);
		    float fractionIncrement = deltaTime * fractionChangeRate;
		    float currentZoom = InterpolateCameraZoom(Parameters.StillCameraZoom, Parameters.MovingCameraZoom, ref CameraMovingLerp,
			    fractionIncrement);

		    float currentSafeZoneBorder = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();

		    const float maxSafeZoneBorder = 0.08f;
		    // Example: with a current border of 0.08 the safe zone is 1.0 and the zoom is
		    // unchanged; with a border of 0 it is 1 - 0.16 = 0.84, so the zoom is multiplied by
		    // about 1.19.
		    float maxSafeZone = 1.0f - 2.0f * (maxSafeZoneBorder - currentSafeZoneBorder);
		    float zoomReductionScale = 1.0f / maxSafeZone;

		    float reducedZoom = currentZoom * zoomReductionScale;
		    cameraProxy.Data.SetZoom(reducedZoom, GameWork.Graphics.GraphicsHelpers.GetWindowDimensions());
	    }

	    private float InterpolateCameraZoom(float source, float target, ref float currentPercentage, float increment)
	    {
		    Vector3 startControlPoint = new Vector3(-1, source, 0);
		    Vector3 startPoint = new Vector3(0, source, 0);
		    Vector3 endPoint = new Vector3(1, target, 0);
		    Vector3 endControlPoint = new Vector3(2, target, 0);

		    // Clamping keeps the fraction in [0,1], so once an end is reached, further frames hold
		    // it there.
		    float endPercentage = Math.Min(Math.Max((currentPercentage + increment), 0.0f), 1.0f);
		    
		    Vector3 centripetalCatmullResult = CatmullRomSpline.EvaluatePosition(startControlPoint, startPoint, endPoint, endControlPoint, endPercentage);
		    currentPercentage = endPercentage;
		    return centripetalCatmullResult.Y;
	    }
    }
}
