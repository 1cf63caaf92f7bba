/*
 * Holds a skinned model's bind-pose data and animation clips for loading through the XNA content
 * pipeline. BoneTransform stores one bone pose as a rotation quaternion plus a translation, and
 * BoneTransformReader reads that pair back from compiled content. SkinningData keeps the clips,
 * the bone names and four bind-pose matrix arrays. It either derives a BoneTransform copy of the
 * relative bind pose when it is constructed, or builds a one-bone identity placeholder.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    #region Related Data Structures
    /// <summary>
    /// A rigid bone pose with no scale. ToMatrix rebuilds only the rotation and the translation, so
    /// any scale in a matrix passed to the Matrix constructor is not reproduced.
    /// </summary>
    public struct BoneTransform
    {
        [ContentSerializerAttribute]
        public Quaternion Rotation;

        [ContentSerializerAttribute]
        public Vector3 Translation;

        public BoneTransform( Quaternion rotation, Vector3 translation )
        {
            Rotation = rotation;
            Translation = translation;
        }

        public BoneTransform( Matrix mat )
        {
            Rotation = Quaternion.CreateFromRotationMatrix( mat );
            Translation = mat.Translation;
        }

        public Matrix ToMatrix()
        {
            Matrix mat = Matrix.CreateFromQuaternion( Rotation );
            mat.Translation = Translation;
            return mat;
        }
    }

    public class BoneTransformReader : ContentTypeReader<BoneTransform>
    {
        /// <summary>
        /// Reads the rotation before the translation, which must match the order the content was
        /// written in. existingInstance is not used, and a new value is always returned.
        /// </summary>
        protected override BoneTransform Read( ContentReader input, BoneTransform existingInstance )
        {
            BoneTransform ret = new BoneTransform();
            ret.Rotation = input.ReadObject<Quaternion>( ret.Rotation );
            ret.Translation = input.ReadVector3();
            return ret;
        }
    }

    public class SkinningData
    {
        /// <summary>
        /// The arrays are stored as given, not copied. RelativeBindPoseQuaternions gets one
        /// BoneTransform per entry of relativeBindPose, so both arrays have the same length and
        /// bone order.
        /// </summary>
        public SkinningData( Dictionary<string, SkinnedAnimationClip> animationClips,
                            String[] boneNames,
                            Matrix[] relativeBindPose,
                            Matrix[] absoluteBindPose,
                            Matrix[] relativeInverseBindPose,
                            Matrix[] absoluteInverseBindPose,                            
                            int[] skeletonHierarchy )
        {
            AnimationClips = animationClips;
            BoneNames = boneNames;
            RelativeBindPoseQuaternions = new BoneTransform[relativeBindPose.Length];
            for( int i = 0; i < relativeBindPose.Length; i++ )
            {
                RelativeBindPoseQuaternions[i] = new BoneTransform( relativeBindPose[i] );
            }
            RelativeBindPose = relativeBindPose;
            AbsoluteBindPose = absoluteBindPose;
            RelativeInverseBindPose = relativeInverseBindPose;
            AbsoluteInverseBindPose = absoluteInverseBindPose;            
            SkeletonHierarchy = skeletonHierarchy;
        }

        /// <summary>
        /// With false, every property stays null. With true, the result is a single placeholder
        /// bone named "Invalid" whose poses are all identity and whose hierarchy entry is 0.
        /// AnimationClips stays null in both cases.
        /// </summary>
        public SkinningData( bool bInitialize )
        {
            if( !bInitialize )
            {
                return;
            }
            BoneNames = new string[1];
            BoneNames[0] = "Invalid";
            RelativeBindPoseQuaternions = CreateDefaultBoneTransformArray();
            RelativeBindPose = CreateDefaulMatrixArray();
            AbsoluteBindPose = CreateDefaulMatrixArray();
            RelativeInverseBindPose = CreateDefaulMatrixArray();
            AbsoluteInverseBindPose = CreateDefaulMatrixArray();            
            SkeletonHierarchy = new int[1];
            SkeletonHierarchy[0] = 0;
        }

        private BoneTransform[] CreateDefaultBoneTransformArray()
        {
            return new BoneTransform[] { new BoneTransform( Matrix.Identity ) };
        }

        private Matrix[] CreateDefaulMatrixArray()
        {
            return new Matrix[] { Matrix.Identity };
        }

        private SkinningData()
        {
        }

        [ContentSerializerAttribute]
        public Dictionary<string, SkinnedAnimationClip> AnimationClips { get; private set; }

        [ContentSerializerAttribute]
        public String[] BoneNames { get; private set; }

        /// <summary>
        /// Same bones in the same order as RelativeBindPose, in rotation-plus-translation form.
        /// </summary>
        [ContentSerializerAttribute]
        public BoneTransform[] RelativeBindPoseQuaternions { get; private set; }

        [ContentSerializerAttribute]
        public Matrix[] RelativeBindPose { get; private set; }

        [ContentSerializerAttribute]
        public Matrix[] AbsoluteBindPose { get; private set; }

        [ContentSerializerAttribute]
        public Matrix[] RelativeInverseBindPose { get; private set; }

        [ContentSerializerAttribute]
        public Matrix[] AbsoluteInverseBindPose { get; private set; }

        [ContentSerializerAttribute]
        public int[] SkeletonHierarchy { get; private set; }        
    }
    #endregion
}
