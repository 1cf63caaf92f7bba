using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace GameWork.Graphics
{
    /// <summary>
    /// Generic keyframe used by skeletal and 2d animation.
    /// </summary>
    public class Keyframe
    {
        /// <summary>
        /// Keeps only the rotation and translation of the matrix; any scale in it is dropped.
        /// </summary>
        public Keyframe(int bone, TimeSpan time, Matrix transform)
        {
            Bone = bone;
            // Converts the TimeSpan to seconds, so 1500 ms becomes 1.5.
            Time = (float)(time.TotalMilliseconds / 1000);
            Transform = new BoneTransform(Quaternion.CreateFromRotationMatrix(transform), transform.Translation);
        }

        /// <summary>
        /// Needed by the content serializer, which fills the private setters when loading.
        /// </summary>
        private Keyframe() { }

        /// <summary>
        /// Gets the index of the target bone that is animated by this keyframe.
        /// </summary>
        [ContentSerializer]
        public int Bone
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the time offset from the start of the animation to this keyframe.
        /// </summary>
        [ContentSerializer]
        public float Time
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the bone transform for this keyframe.
        /// </summary>
        [ContentSerializer]
        public BoneTransform Transform
        {
            get;
            private set;
        }
    }
}
