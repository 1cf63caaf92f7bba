/*
 * Named skeleton bone indices, with NumBones as the bone count, and the playback state of one
 * fighter animation.
 */
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public enum EPumpketonBone
    {
        LowerLeftArm = 6,
        LowerRightArm = 7,
        NumBones = 8,
    };

    public struct FighterAnimation
    {
        public int AnimIndex;
        public bool bLooping;
        public float AnimSpeed;
        public float Progress;
        public Vector3 Vector0;
    };
}
