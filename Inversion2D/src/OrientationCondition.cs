/*
 * Scripted condition that passes only when a Fighter source's up vector lies within AngleTolerance
 * degrees of the owner's UpAxis, rotated into world space.
 */
using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
	public class OrientationCondition : ScriptableActionCondition
    {
		[DiskSerializable]
		[Editable]
        public Vector2 UpAxis = new Vector2(0, 1);

		[DiskSerializable]
		[Editable]
        public float AngleTolerance = 15.0f;

        /// <summary>
        /// Cosine of AngleTolerance, computed on first use; zero means it is not yet computed.
        /// </summary>
        float CosineTolerance = 0.0f;

        public override bool IsConditionMet(EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
        {
            if (source == null)
                return false;

            if (!TypeHelpers.IsA(source, typeof(Fighter)))
                return false;

            Fighter sourceAsFighter = (Fighter)source;

            // Test whether the fighter is vertical
            Vector3 fighterUp = sourceAsFighter.Transform.Up;
            Vector2 up2D = new Vector2(fighterUp.X, fighterUp.Y);
            Matrix blockTransform;
            owner.GetTransform(out blockTransform);
            // UpAxis is in the owner's local frame, so it is rotated by the owner's transform with
            // translation ignored.
            Vector2 rotatedUpAxis = Vector2.TransformNormal(UpAxis, blockTransform);
            float dotProduct = Vector2.Dot(up2D, rotatedUpAxis);

            if(0.0f == CosineTolerance)
            {
                CosineTolerance = (float)System.Math.Cos(AngleTolerance * System.Math.PI / 180.0);
            }

            // Assuming unit vectors, the dot product is the cosine of the angle between them; at
            // 15 degrees the limit is about 0.966.
            if (dotProduct < CosineTolerance)
            {
                // Not pointing in the right direction
                return false;
            }
            
            return true;
        }
    }
}
