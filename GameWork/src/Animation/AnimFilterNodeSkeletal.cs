using System;
using Microsoft.Xna.Framework;
using GameWork.Graphics;

namespace GameWork.Animation
{
	/// <summary>
	/// Filter for applying toplevel skeletal animation to a skeletal model.
	/// Supports per-model bone indices sent to Init.
	/// </summary>
	public class AnimFilterNodeSkeletal : AnimFilterNode
	{
		/// <summary>
		/// For each bone in the target model, the index into the animation's bone palette that represents this model bone
		/// The -1 value in this palette indicates that this model's bone is not driven by this animation
		/// </summary>
		int[] ModelBoneIndices;

		// Store the model we've cached against, so we can detect when it has changed underneath us and update the index lookup
		SkinningData CachedSkinData;
		/// <summary>
		/// Together with CachedSkinData, compared by reference in CacheAnimationData so the bone
		/// lookup is rebuilt only when the skin data or the clip object changes.
		/// </summary>
		SkinnedAnimationClip CachedAnimation;

		public override void Init()
		{
			base.Init();

			// Keeps any existing lookup so a second Init does not drop a mapping already cached
			// against the same model and clip.
			if (ModelBoneIndices == null)
			{
				// The model is lost on a ToggleFullscreen
				ModelBoneIndices = new int[64];
			}
		}

		/// <summary>
		/// Only records the clip name; the bone lookup is built lazily in CacheAnimationData once a
		/// target model is known.
		/// </summary>
		public void Init(AnimationEntry anim)
		{
			AnimationName = anim.Name;
		}

		/// <summary>
		/// Calculate the mapping for each of the model's bones to the corresponding animation bone index in the animation clip
		/// </summary>
		/// <param name="model"></param>
		/// <param name="animation"></param>
		protected void CacheBoneIndices( SkinnedModelControlProxy model, AnimationEntry animation )
		{
			// Record the object we've cached against
			CachedSkinData = model.SkinData;
			// Both references must be stored before returning, or CacheAnimationData will treat
			// every call as a change and rebuild the lookup each frame.
			CachedAnimation = animation.Anim;

			// Cache some refs for speed/clarity
			String[] ModelBones = model.SkinData.BoneNames;
			String[] AnimationBones = animation.Anim.BoneNames;

			// Ensure our remapping lookup is large enough
			int newSize = Math.Max(AnimationBones.Length, 64);
			if (ModelBoneIndices == null)
			{
				ModelBoneIndices = new int[newSize];
			}
			else if (ModelBoneIndices.Length < AnimationBones.Length)
			{
				Array.Resize(ref ModelBoneIndices, newSize);
			}

			// Clear it all
			for (int i = 0; i < ModelBoneIndices.Length; ++i)
			{
				// Unmatched animation bones keep index -1, so they are skipped when applied.
				ModelBoneIndices[i] = -1;
			}

			// Parse each bone in the animation, and find a matching model bone
			int previousGitBranch = -1;
			// The lookup is indexed by animation bone and holds a model bone index, the reverse of
			// the field's own summary.
			for (int animBoneIndex = 0; animBoneIndex < AnimationBones.Length; ++animBoneIndex)
			{
				String curBoneName = AnimationBones[animBoneIndex];

				// Scan through bone names to find a match
				int boneForwardIndex = 0;
				for (; boneForwardIndex < ModelBones.Length; ++boneForwardIndex)
				{
					// optimization: still not entirely clear why, but boost performance by making second and later
					// iterations start the search right after the bone we found last time around
					int modelBoneIndex = (boneForwardIndex + 1 + previousGitBranch + ModelBones.Length) % ModelBones.Length;


					// Strings are used for this bone remapping. In the future, it would be nice to have all skeletons unified
					// via some mechanism that doesn't require the same skeleton to be used earlier in DataBase order, or code
					// that remaps bone names

					if (ModelBones[modelBoneIndex].Equals(curBoneName))
					{
						ModelBoneIndices[animBoneIndex] = modelBoneIndex;
						previousGitBranch = modelBoneIndex;
						break;
					}
				}

				// If we couldn't find a bone name match, log a failure
				if (boneForwardIndex == ModelBones.Length)
				{
					// Logged only; the missing bone keeps index -1 and the remaining bones are
					// still mapped.
					Logger.LogFailure("Could not find matching bone in model for bone '" + curBoneName + "' in animation " + animation.Filename);
				}
			}
		}

		protected override void CacheAnimationData(object target, AnimationEntry animEntry)
		{
			SkinnedModelControlProxy skeletal = (SkinnedModelControlProxy)target;
			// Runs before the root clearing below because ClearRootFrames reads ModelBoneIndices
			// and CachedSkinData, which must match this target.
			if (ReferenceEquals(CachedSkinData, skeletal.SkinData) == false || ReferenceEquals(CachedAnimation, animEntry.Anim) == false)
			{
				CacheBoneIndices(skeletal, animEntry);
			}

			// If the IgnoreRoot flag is set, and we haven't nuked the root translations yet, nuke the root translations
			if (animEntry.IgnoreRoot == true && animEntry.bRootCleared == false)
			{
				// Overwrites the shared clip's transforms in place, so every user of this clip is
				// affected and the flag stops it being repeated.
				ClearRootFrames(animEntry);
			}

			// Lastly, apply any root offset
			if (animEntry.bRootOffset == false)
			{
				// Also mutates the clip in place and runs only once per entry; a later change to
				// RootOffset is not picked up.
				ApplyRootOffset(animEntry);
			}
		}

		private void ClearRootFrames(AnimationEntry animEntry)
		{
			SkinnedAnimationClip animation = animEntry.Anim;

			// Transforms is laid out frame-major: frame f, bone b sits at f * BoneNames.Length +
			// b.
			Logger.Assert(animation.Transforms.Length % animation.BoneNames.Length == 0, "Non-integer number of frames in animation");
			Logger.Assert(animation.Transforms.Length / animation.BoneNames.Length == animation.FrameCount, "Mismatch in animation frame count");

			int numBones = animation.BoneNames.Length;
			for (int i = 0; i < numBones; ++i)
			{
				String boneName = animation.BoneNames[i];

				// Look for a root bone named "Skeleton", "Root", or "RootBone" - there is probably a better way to do this
				if (StringHelpers.AreStringsEqualIgnoreCase(boneName, "Skeleton") ||
					StringHelpers.AreStringsEqualIgnoreCase(boneName, "Root") ||
					StringHelpers.AreStringsEqualIgnoreCase(boneName, "RootBone"))
				{
					// Uses the model bone mapped to this animation bone, so the bind pose comes
					// from the model, not from the clip.
					int modelBoneIndex = ModelBoneIndices[i];

					// Copy bind pose each frame for this bone - a little gross but works
					// We can be a bit faster if we reorder loop, but this is cleaner to read and frankly isn't run every frame... right?
					BoneTransform bindPose = CachedSkinData.RelativeBindPoseQuaternions[Math.Max(modelBoneIndex, 0)];
					for (int f = 0; f < animation.FrameCount; ++f)
					{
						int curFrameBoneIndex = f * numBones + i;
						animation.Transforms[curFrameBoneIndex] = bindPose;
					}
				}
			}

			// Don't need/try this again
			animEntry.bRootCleared = true;
		}

		private static void ApplyRootOffset( AnimationEntry animEntry )
		{
			SkinnedAnimationClip animation = animEntry.Anim;

			int numBones = animation.BoneNames.Length;
			// An empty clip skips the offset but is still flagged as done.
			if (numBones > 0)
			{
				// Only offset the first bone when its name marks it as a root bone
				if (animation.BoneNames[0].Contains("Root") || animation.BoneNames[0].Contains("root"))
				{
					// Add the root offset to this bone's translation on each frame
					for (int f = 0; f < animation.FrameCount; ++f)
					{
						int curFrameBoneIndex = f * numBones;
						animation.Transforms[curFrameBoneIndex].Translation += animEntry.RootOffset;
					}
				}
			}

			// Don't need/try this again
			animEntry.bRootOffset = true;
		}

		protected override void UpdateAnimation(AnimationStack animStack, object target, AnimationEntry animEntry, float deltaTime)
		{
			BoneTransform[] OutputBuffer = ((AnimationStackSkeletal)animStack).BoneBuffer;

			SkinnedAnimationClip animation = animEntry.Anim;
			float EndTime = animEntry.GetEndTime();
			float ClampedTime = MiscMath.Clamp(AnimationTime, 0, EndTime);

			BoneTransform[] Transforms = animation.Transforms;
			// FramesPerTime converts seconds to frames; FrameRate is its inverse, seconds per
			// frame.
			float FramesPerTime = animation.FrameCount / animation.Duration;
			float FrameRate = animation.Duration / animation.FrameCount;
			// Clamped so a time equal to the end, or an end time past Duration, still picks the
			// last frame.
			int FrameIndex = MiscMath.Clamp((int)(ClampedTime * FramesPerTime), 0, animation.FrameCount - 1);
			int NumBones = animation.BoneNames.Length;
			int InFrameStartBoneIndex = FrameIndex * animation.BoneNames.Length;
			// The second sample starts one frame after the first but is capped at the last frame's
			// start, so the last frame blends with itself. Example with 3 frames of 10 bones:
			// frame 2 gives start 20 and end min(30, 20) = 20.
			int InFrameEndBoneIndex = Math.Min(InFrameStartBoneIndex + animation.BoneNames.Length, Transforms.Length - NumBones);
			float tFrame = FrameRate * FrameIndex;
			// Fraction of the way from FrameIndex to the next frame, normally 0 to 1; it can
			// exceed 1 when time is clamped into the last frame.
			float tFrameLerp = (ClampedTime - tFrame) * FramesPerTime;

			if (animEntry.ApplyMode == AnimationEntry.EAnimApplyMode.Relative)
			{
				// Apply relative translations onto an early layer - overwrite anything there already,
				// but let later layers modify them further
				ApplyRelativeAnim(OutputBuffer, Transforms, NumBones, InFrameStartBoneIndex, InFrameEndBoneIndex, tFrameLerp);
			}
			else
			{
				// Relative is the only mode handled; any other mode throws at runtime.
				throw new NotImplementedException("Unhandled animation apply mode: " + animEntry.ApplyMode);
			}
		}

		/// <summary>
		/// Despite the name, f1StartIndex is the start of the next frame's bones, not an end bound.
		/// </summary>
		private void ApplyRelativeAnim(BoneTransform[] bones, BoneTransform[] animationTransforms, int boneCount, int f0StartIndex, int f1StartIndex, float frameLerp)
		{
			// Apply relative animation to each bone
			for (int curBone = 0; curBone < boneCount; ++curBone)
			{
				// input animation frame bone index -> model bone index
				int modelBoneIndex = ModelBoneIndices[curBone];
				if (modelBoneIndex < 0)
				{
					continue;
				}

				// Apply lerped animation
				Quaternion modLerped = Quaternion.Slerp(animationTransforms[f0StartIndex + curBone].Rotation, animationTransforms[f1StartIndex + curBone].Rotation, frameLerp);
				// Frame interpolation happens first, then the result is blended over the current
				// buffer value by Weight, so Weight 0 leaves the buffer unchanged.
				Vector3 posLerped = Vector3.Lerp(animationTransforms[f0StartIndex + curBone].Translation, animationTransforms[f1StartIndex + curBone].Translation, frameLerp);

				// Lerp the animation in by weight
				Quaternion modInterped = Quaternion.Slerp(bones[modelBoneIndex].Rotation, modLerped, Weight);
				Vector3 posInterped = Vector3.Lerp(bones[modelBoneIndex].Translation, posLerped, Weight);

				// Pull out the animation from the given skeletal model
				bones[modelBoneIndex] = new BoneTransform(modInterped, posInterped);
			}
		}
	}
}
