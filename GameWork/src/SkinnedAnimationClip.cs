#region Using Directives
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


#endregion

namespace GameWork
{
namespace Graphics
{
    /// <summary>
    /// Data class for skinned animation clips (collection of keyframes containing the bone
    /// matrices of all bones arranged in hierarchy).
    /// </summary>
    public class SkinnedAnimationClip
    {
        #region Initialization
        /// <summary>
        /// Initializes a new instance of the AnimationClip class.
        /// </summary>
        /// <param name="duration">Duration of an animation clip.</param>
        /// <param name="boneNames">Array of all bone names.</param>
        /// <param name="transforms">List of all keyframes.</param>
        public SkinnedAnimationClip( float duration, string[] boneNames, BoneTransform[] transforms )
        {
            Init( duration, boneNames, transforms );
        }

        /// <summary>
        /// Initializes members of an instance.
        /// </summary>
        /// <param name="duration">Duration of an animation clip.</param>
        /// <param name="boneNames">Array of all bone names.</param>
        /// <param name="transforms">List of all keyframes.</param>
        private void Init( float duration, string[] boneNames, BoneTransform[] transforms )
        {
            Duration = duration;

            // Transforms holds FrameCount blocks, each with one transform per bone. For example 3
            // bones and 30 transforms gives 10 frames. An empty boneNames array throws a
            // DivideByZeroException here.
            if( transforms.Length % boneNames.Length != 0 )
            {
                throw new Exception( "SkinnedAnimationClip transforms do not yield an integer number of frames" );
            }
            BoneNames = boneNames;
            Transforms = transforms;
            FrameCount = transforms.Length / boneNames.Length;
        }

        /// <summary>
        /// Initializes a new instance of the AnimationClip class. Used in .XNB content
        /// loading.
        /// </summary>
        private SkinnedAnimationClip()
        {
        }
        #endregion

        #region Properties

        [ContentSerializer]
        public float Duration
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of keyframes in an animation.
        /// </summary>
        [ContentSerializer]
        public int FrameCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the name of each skeleton bone
        /// </summary>
        [ContentSerializer]
        public string[] BoneNames
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the list of all keyframes of an animation.
        /// </summary>
        [ContentSerializer]
        public BoneTransform[] Transforms
        {
            get;
            private set;
        }
        #endregion
    }
}
}
