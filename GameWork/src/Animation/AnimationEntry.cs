using System;
using Microsoft.Xna.Framework;
using GameWork.Serialization;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Graphics;
using GameWork.Streaming;
using System.Collections.Generic;
using System.Linq;

namespace GameWork.Animation
{
	public class AnimationEntry
	{
		public enum EAnimApplyMode
		{
			Relative = 0,
		}

        #region Data

		[DiskSerializable] public string Name;
		[DiskSerializable] public string Filename;
		[DiskSerializable]
		public bool IsLooped = false;
		[DiskSerializable]
		public bool IgnoreRoot = false;
		public bool bRootCleared = false;
		public bool bRootOffset = false;

		[DiskSerializable]
		public float StartingTime = 0;
		[DiskSerializable]
		public float EndingTime = float.MaxValue;
		[DiskSerializable]
		public float Speed = 1.0f;
		[DiskSerializable]
		public float HoldTime = 0;
		[DiskSerializable]
		public float BlendInTime = 1.0f / 60.0f;
		[DiskSerializable]
		public float BlendOutTime = 1.0f / 60.0f;

		[DiskSerializable]
		public string WeaponJoint = "Weapon";

		[DiskSerializable]
		public Vector2 WeaponAttachmentOffset = new Vector2(0, 0); // only used by weapons

		[DiskSerializable]
		public Vector3 RootOffset = new Vector3(0, 0, 0);

		[DiskSerializable]
		public EAnimApplyMode ApplyMode = EAnimApplyMode.Relative; // mostly used by weapons

		/// <summary>
		/// The animation's skeletal clip data
		/// </summary>
		public SkinnedAnimationClip Anim;
		public Model AnimContainer;

		#endregion

        #region Functions

		/// <summary>
		/// Gets the animation's starting time - or what counts as playing the first frame. Usually 0,
		/// but it can be used to e.g. get the second frame of the animation.
		/// </summary>
		public float GetStartTime()
		{
			return StartingTime;
		}

		/// <summary>
		/// Gets the animation's ending time - or what counts as playing the last frame. Usually
		/// equal to the duration, but often shorter.
		/// </summary>
		public float GetEndTime()
		{
			// EndingTime defaults to float.MaxValue, so without a loaded clip the end is
			// unbounded; with one it is clamped to the clip duration.
			return (Anim == null) ? EndingTime : Math.Min(Anim.Duration, EndingTime);
		}

		public virtual void LoadAnim()
		{
			// An entry with no file is allowed and loads nothing; InitAnim treats it as success,
			// but IsValid stays false because Anim is never set.
			if (String.IsNullOrWhiteSpace(this.Filename))
			{
				return;
			}
			ContentStreamer.LoadContent(Filename, EContentType.Model);
		}

		public virtual bool InitAnim()
		{
			if (String.IsNullOrWhiteSpace(Filename))
			{
				return true;
			}
			else
			{
				return FindSkeletalAnimation();
			}
		}

		public virtual bool IsValid()
		{
			return (Anim != null);
		}

		#endregion

        #region Implementation

		private bool FindSkeletalAnimation()
		{
			// The model must already have been requested through LoadAnim; the cast assumes the
			// content pipeline stored SkinningData in the tag.
			AnimContainer = ContentStreamer.GetContent<Model>(Filename, EContentType.Model);
			// The animation information is stored in the model's tag
			SkinningData data = (SkinningData)AnimContainer.Tag;

			// Only the first clip in the dictionary is used and the loop returns at once; a model
			// with no clips yields false.
			foreach (KeyValuePair<string, SkinnedAnimationClip> clip in data.AnimationClips)
			{
				this.Anim = clip.Value;
				return true;
			}

			return false;
		}
        
		#endregion
	}
}
