using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GameWork.Animation
{
    /// <summary>
    /// An animation stack for skeletal animation.  The target is a SkinnedModelControlProxy, which contains the skin data, and the RelativeBoneTransforms array which
    /// stores the output of the animation stack.  The animation stack is responsible for exporting to RelativeBoneTransforms at the end of an update.
    /// </summary>
    public class AnimationStackSkeletal : AnimationStack
    {
        /// <summary>
        /// Buffers the copy from bind pose transforms to decompressed BoneTransforms which contain position/scale and rotation Quaternion information.
        /// They are compressed back into Matrix format in RelativeBoneTransforms at the end of the update.
        /// </summary>
        public GameWork.Graphics.BoneTransform[] BoneBuffer = new GameWork.Graphics.BoneTransform[60];

        /// <summary>
        /// Starts every frame from the bind pose, applies the animation layers over it, then
        /// converts the result to matrices.
        /// </summary>
        public override void Update(object target, Dictionary<string, AnimationEntry> animations, float deltaTime)
        {
            var skinnedModel = (GameWork.Graphics.SkinnedModelControlProxy)target;

            // BoneBuffer starts at 60 bones and grows to fit a skeleton with more bones.
            if (BoneBuffer.Length < skinnedModel.SkinData.RelativeBindPoseQuaternions.Length)
                BoneBuffer = new GameWork.Graphics.BoneTransform[skinnedModel.SkinData.RelativeBindPoseQuaternions.Length];
            Array.Copy( skinnedModel.SkinData.RelativeBindPoseQuaternions, BoneBuffer, skinnedModel.SkinData.RelativeBindPoseQuaternions.Length );
            UpdateLayers( skinnedModel, animations, deltaTime );
            Matrix[] transforms = skinnedModel.RelativeBoneTransforms;
            // Iterates over the output array length, which must not exceed the bind pose bone
            // count.
            for (int i = 0; i < transforms.Length; ++i)
            {
                transforms[i] = BoneBuffer[i].ToMatrix();
            }
        }
    }
}
