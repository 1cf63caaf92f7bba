/*
 * Plain data for one camera shake: where it starts and how far it reaches, how long it lasts and
 * how much of that has passed, plus a time offset, size and rate for each of horizontal movement,
 * vertical movement and rotation.
 */
using Microsoft.Xna.Framework;

// NCrunch pragmas
#pragma warning disable 1591   // Disable "missing XML comment" warning

namespace Inversion2D.Camera
{
    public struct CameraShakeData
    {
        public Vector3 Origin;
        public float Radius;
        public double Duration;
        public double ElapsedTime;
        public float HorizontalTranslationTimeOffset;
        public float HorizontalTranslationMagnitude;
        public float HorizontalTranslationFrequency;
        public float VerticalTranslationTimeOffset;
        public float VerticalTranslationMagnitude;
        public float VerticalTranslationFrequency;
        public float RotationTimeOffset;
        public float RotationMaxAngle;
        public float RotationFrequency;
    }
}
