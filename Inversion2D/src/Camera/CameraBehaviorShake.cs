/*
 * Sums a set of timed sinusoidal camera shakes into one position offset and one roll offset each
 * frame, and folds them into the camera's view matrix. Each shake is dropped once its elapsed time
 * passes its duration.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;

namespace Inversion2D.Camera
{
	public class CameraBehaviorShake : CameraBehavior
	{
		public DynamicArray<CameraShakeData> Shakes = new DynamicArray<CameraShakeData>( 12 );
		
		/// <summary>
		/// Shakes are ignored while the behavior is disabled; the struct is added to the array by
		/// value.
		/// </summary>
		public void AddShake( ref CameraShakeData shake )
		{
			if ( bEnabled )
			{
				Shakes.Add( shake );
			}
		}
		
		protected override void Update(float deltaTime, CameraControlProxy camera, CameraStyle cameraStyle, FighterController controller)
		{
			Vector2 posOffset = new Vector2();
			float rotOffset = 0f;
			for ( int index = 0; index < Shakes.Count; ++index )
			{
				Vector2 posOffsetShake = new Vector2();
				float rotOffsetShake = 0f;

				float dist = (camera.Data.GetOrigin() - Shakes[index].Origin).Length() / Shakes[index].Radius;
				float progress = (float)(Shakes[index].ElapsedTime / Shakes[index].Duration);

				double iT			= Shakes[index].ElapsedTime;
				double hT			= iT + Shakes[index].HorizontalTranslationTimeOffset;
				double vT			= iT + Shakes[index].VerticalTranslationTimeOffset;
				double cT			= iT + Shakes[index].RotationTimeOffset;
			
				// Each axis is an independent sine wave: time plus that axis's offset, times a
				// frequency in cycles per time unit, scaled by a magnitude; e.g. frequency 2,
				// magnitude 0.5 and offset 0 at time 0.125 give sin(π/2)·0.5 = 0.5.
				float hShake		= (float)Math.Sin( hT * Shakes[index].HorizontalTranslationFrequency * 2.0 * Math.PI ) * Shakes[index].HorizontalTranslationMagnitude;
				float vShake		= (float)Math.Sin( vT * Shakes[index].VerticalTranslationFrequency * 2.0 * Math.PI ) * Shakes[index].VerticalTranslationMagnitude;
				float rShake		= (float)Math.Sin( cT * Shakes[index].RotationFrequency * 2.0 * Math.PI ) * Shakes[index].RotationMaxAngle;
			
				posOffsetShake		+= new Vector2( 1f, 0f ) * hShake;
				posOffsetShake		+= new Vector2( 0f, 1f ) * vShake;
				rotOffsetShake		+= rShake;

				// Time advances after sampling, so a shake that has just finished adds nothing
				// this frame; the index steps back so that the element now in this slot is still
				// visited.
				Shakes.Data[index].ElapsedTime += deltaTime;
				if ( Shakes[index].ElapsedTime > Shakes[index].Duration )
				{
					Shakes.Remove( index );
					--index;
					continue;
				}
				else
				{
					posOffset += posOffsetShake;
					rotOffset += rotOffsetShake;
				}
			}

			Matrix viewMatrix	= camera.Data.GetViewMatrix();
			Matrix rotMatrix	= Matrix.CreateRotationZ( rotOffset );
			Matrix transMatrix	= Matrix.CreateTranslation( new Vector3( posOffset, 0f ) );
			// In XNA's row-vector order, points are rotated about the origin, then shifted, and
			// only then pass through the unshaken view.
			Matrix newMatrix	= rotMatrix * transMatrix * viewMatrix;
			
			camera.Data.SetViewMatrix( newMatrix );
		}
	}
}
