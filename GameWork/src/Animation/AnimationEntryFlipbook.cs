/*
 * Animation entry whose file is loaded as a texture instead of a model. Validity comes from
 * whether that texture can be fetched, not from a skeletal clip. After loading, a speed-only setup
 * is turned into an ending time.
 */
using System;
using GameWork.Serialization;
using GameWork.Streaming;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Animation
{
	/// <summary>
	/// Animation entry just operates on a grid of image which gets selectively displayed as a flipbook animation.
	/// </summary>
	public class AnimationEntryFlipbook : AnimationEntry, IDiskSerializable
	{
		#region Data

		[DiskSerializable]
		public int FramesX;
		[DiskSerializable]
		public int FramesY;
		[DiskSerializable]
		public int StartFrame;
		[DiskSerializable]
		public int FrameCount = -1;

		[DiskSerializable]
		public Vector2 RelativeSize;

		[DiskSerializable]
		public Vector2 RelativeOffset;

		[DiskSerializable]
		public bool SnapOffset = false;

		[DiskSerializable]
		public float Facing = 1.0f;

		#endregion

		#region Functions

		public override void LoadAnim()
		{
			if (String.IsNullOrWhiteSpace(this.Filename))
			{
				return;
			}
			// Requests the file as a texture, where the base class loads it as a model.
			ContentStreamer.LoadContent(Filename, EContentType.Texture);
		}

		public override bool InitAnim()
		{
			return (String.IsNullOrWhiteSpace(this.Filename)) ? (true) : (true);
		}

		public override bool IsValid()
		{
			Logger.Assert(Anim == null, "AnimationEntryFlipbook should not have skeletal animation");
			// Validity depends only on the streamer returning a texture for Filename.
			return (ContentStreamer.GetContent<Texture>(Filename, EContentType.Texture) != null);
		}

		#region IDiskSerializable Members

		public void PreSave()
		{
		}

		public void PostSave()
		{
		}

		public void LoadDependencies()
		{
		}

		public void PostLoad()
		{
			// Runs only if EndingTime was never set and Speed is nonzero, which also avoids
			// dividing by zero. For example, Speed 2 becomes EndingTime 0.5 and Speed 1.
			if (float.MaxValue == EndingTime && 0.0f != Speed)
			{
				EndingTime = 1.0f / Speed;
				Speed = 1.0f;
			}
		}

		public void Serialize(GameWork.Serialization.DiskSerializer serializer)
		{

		}

		#endregion
		#endregion
	}
}
