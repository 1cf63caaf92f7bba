/*
 * Describes a six-bone 2D fighter skeleton scaled by SkeletonSize. The constructor allocates the
 * bone array and poses it with SetToBindPose, which fills lengths, parents and angles;
 * ComputeMaximalBoundingBox turns the fixed 0.7 × 1.0 size into an axis-aligned box through the
 * current Transform.
 */
using System;
using System.Linq;

using GameWork;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Streaming;
using GameWork.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D.Graphics
{
	public class FighterSkeleton : Skeleton2DControlProxy
	{
		/// <summary>
		/// Values double as indices into Bones; NumBones is the count, sizing the array and
		/// bounding the loop in ApplyVisuals.
		/// </summary>
		public enum EFighterBone : int
		{
			Torso            = 0,
			LeftLeg          = 1,
			RightLeg         = 2,
			LeftArm          = 3,
			RightArm         = 4,
			Neck             = 5,

			NumBones         = 6,
		}

		public readonly float SkeletonSize;

		public FighterSkeleton( Scene scene, float skeletonSize )
		:	base( scene )
		{
			Bones = new BoneDesc[ (int)EFighterBone.NumBones ];
			SkeletonSize = skeletonSize;
			SetToBindPose( true );
		}

		public void SetToBindPose( bool bWideStance )
		{
			RootMotion = Matrix.Identity;

			// W scales the leg spread: 1 for the wide stance, 0 for legs together.
			float W = 1.0f;
			if ( !bWideStance )
			{
				W = 0.0f;
			}

			// Torso
			{
				ref BoneDesc bone = ref Bones[ (int)EFighterBone.Torso ];

				// Torso and legs use ParentIndex -1, while the arms and neck name index 0, the
				// torso.
				bone.ParentIndex = -1;
				bone.Length      = 0.3f * SkeletonSize;
				bone.Angle       = MathHelper.PiOver2;
			}

			// Left Leg
			{
				ref BoneDesc bone = ref Bones[ (int)EFighterBone.LeftLeg ];

				bone.ParentIndex = -1;
				bone.Length      = 0.5f * SkeletonSize;
				// Wide stance gives the left leg −0.65π and the right −0.35π, 0.15π either side of
				// −π/2; with W = 0 both are −π/2.
				bone.Angle       = MathHelper.Pi * -( 0.5f + 0.15f * W );
			}

			// Right Leg
			{
				ref BoneDesc bone = ref Bones[ (int)EFighterBone.RightLeg ];

				bone.ParentIndex = -1;
				bone.Length      = 0.5f * SkeletonSize;
				bone.Angle       = MathHelper.Pi * -( 0.5f - 0.15f * W );
			}

			// Left Arm
			{
				ref BoneDesc bone = ref Bones[ (int)EFighterBone.LeftArm ];

				bone.ParentIndex = 0;
				bone.Length      = 0.35f * SkeletonSize;
				// Arm angles read the torso angle set above, so the torso block must run first;
				// with the torso at π/2 the left arm gets π/2 and the right −π/2.
				bone.Angle       = MathHelper.Pi - Bones[ (int)EFighterBone.Torso ].Angle;
			}

			// Right Arm
			{
				ref BoneDesc bone = ref Bones[ (int)EFighterBone.RightArm ];

				bone.ParentIndex = 0;
				bone.Length      = 0.35f * SkeletonSize;
				bone.Angle       = 0.0f - Bones[ (int)EFighterBone.Torso ].Angle;
			}

			// Neck
			{
				ref BoneDesc bone = ref Bones[ (int)EFighterBone.Neck ];

				bone.ParentIndex = 0;
				bone.Length      = 0.14f * SkeletonSize;
				bone.Angle       = MathHelper.Pi - MathHelper.Pi;
			}

		}

		public Vector3 GetMaximalBoundingBoxSize()
		{
			return new Vector3( 0.7f, 1.0f, 0.0f ) * SkeletonSize;
		}

		public BoundingBox ComputeMaximalBoundingBox()
		{
			Vector3 size = GetMaximalBoundingBoxSize() * 0.5f;

			// All four corners are transformed because under rotation any of them can be the
			// extreme in X or Y; SkeletonSize 2 with an identity Transform gives a box from (−0.7,
			// −1, 0) to (0.7, 1, 0).
			Vector3 pt00 = Vector3.Transform( new Vector3( -size.X, -size.Y, 0.0f ), Transform );
			Vector3 pt10 = Vector3.Transform( new Vector3(  size.X, -size.Y, 0.0f ), Transform );
			Vector3 pt01 = Vector3.Transform( new Vector3( -size.X,  size.Y, 0.0f ), Transform );
			Vector3 pt11 = Vector3.Transform( new Vector3(  size.X,  size.Y, 0.0f ), Transform );

			float minX = Math.Min( Math.Min( Math.Min( pt00.X, pt10.X ), pt01.X ), pt11.X );
			float maxX = Math.Max( Math.Max( Math.Max( pt00.X, pt10.X ), pt01.X ), pt11.X );
			float minY = Math.Min( Math.Min( Math.Min( pt00.Y, pt10.Y ), pt01.Y ), pt11.Y );
			float maxY = Math.Max( Math.Max( Math.Max( pt00.Y, pt10.Y ), pt01.Y ), pt11.Y );

			BoundingBox bbox = new BoundingBox( new Vector3( minX, minY, 0.0f ), new Vector3( maxX, maxY, 0.0f ) );
			return bbox;
		}

		public void ApplyVisuals( FighterVisualProperties visuals )
		{
			for ( int i = 0; i < (int)EFighterBone.NumBones; ++i )
			{
				// Each of the six bones is given a default-valued BoneVisualDesc.
				ApplyTexturedMaterial( i, default( BoneVisualDesc ) );
			}
		}
	}
}
