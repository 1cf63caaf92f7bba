using System;
using GameWork.Serialization;

namespace GameWork
{
	/// <summary>
	/// Input settings: controller rumble and the language the player picked.
	/// </summary>
	public class InputConfig : ConfigSettings
	{
		[Editable]
		[DiskSerializable]
		public EYesNo EnableRumble = EYesNo.Yes;

		[Editable]
		[DiskSerializable]
		public ELanguageID Language = ELanguageID.English;

		public override void ClearReferences()
		{
		}
	}
}
