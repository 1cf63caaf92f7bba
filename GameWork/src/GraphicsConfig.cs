/*
 * Holds disk-serialized display settings, lowers the default resolution for some detected
 * adapters, and turns the title-safe percentage into screen fractions.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Serialization;

namespace GameWork
{
	public class GraphicsConfig : ConfigSettings
	{
		[DiskSerializable]
		public int ScreenWidth;
		[DiskSerializable]
		public int ScreenHeight;
		[DiskSerializable]
		public bool FullScreen = true;
		[DiskSerializable]
		public bool bShowHUD = true;
		[Editable( FriendlyName="Title Safe Zone", Min=0.0, Max=10.0 )]
		[DiskSerializable]
		public float TitleSafeZonePercentage = 2.0f;
		[Editable( Min=0.5, Max=3.0 )]
		[DiskSerializable]
		public float Gamma = 1.0f;

		public GraphicsConfig()
		{
			// Detect a few settings that we may want to change automatically...
			string adapterDescription = GraphicsAdapter.DefaultAdapter.Description;
			// The resolution is preset to 1280x720 only when the adapter description or device
			// name contains one of these substrings and the desktop is wider than 1280; otherwise
			// both sizes stay 0.
			if( adapterDescription.Contains( "ntel" ) || adapterDescription.Contains( "HD Graphics" ) || GraphicsAdapter.DefaultAdapter.DeviceName.Contains( "4000" ) )
			{
				if( GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width > 1280 )
				{
					ScreenWidth = 1280;
					ScreenHeight = 720;
				}
			}
		}

		/// <summary>
		/// Converts the percentage to a fraction: the default 2.0 gives 0.02 per edge.
		/// </summary>
		public float GetSafeZoneBorder()
		{
			return TitleSafeZonePercentage / 100.0f;
		}

		/// <summary>
		/// The border is taken from both opposite edges, so 1 - 2 * 0.02 = 0.96 of the screen stays
		/// visible.
		/// </summary>
		public float GetSafeZoneVisibleArea()
		{
			return 1.0f - ( 2.0f * GetSafeZoneBorder() );
		}

		public override void ClearReferences()
		{
		}
	}
}
