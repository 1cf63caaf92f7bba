using System;
using GameWork.Serialization;

namespace GameWork
{
	/// <summary>
	/// Volume settings, each from 0 to 1. Sound effects play at AudioVolume * SoundFXVolume and
	/// music at AudioVolume * MusicVolume.
	/// </summary>
	public class AudioConfig : ConfigSettings
	{
		[DiskSerializable]
		public float AudioVolume = 1.0f;
		[DiskSerializable]
		public float MusicVolume = 1.0f;
		[DiskSerializable]
		public float SoundFXVolume = 1.0f;

		public override void ClearReferences()
		{
		}
	}
}
