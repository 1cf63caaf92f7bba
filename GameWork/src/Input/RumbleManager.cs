using System;
using Microsoft.Xna.Framework.Input;

namespace GameWork.Input
{
    /// <summary>
    /// Sums the timed vibrations queued per controller, fading each one linearly, and sends the
    /// result to XNA each frame. Four controllers are assumed.
    /// </summary>
    static public class RumbleManager
    {
        struct VibrationInfo
        {
            public float Magnitude;
            public float Duration;
            public float TimeRemaining;

            public VibrationInfo(float mag, float dur)
            {
                Magnitude = mag;
                Duration = dur;
                TimeRemaining = dur;
            }
        }

        /// <summary>
        /// Cache the previous setting so that we can use it to turn off vibrations if it existed.
        /// </summary>
        static bool bRumbleWasEnabled = false;

        /// <summary>
        /// One list of active vibrations per controller index, zero to three.
        /// </summary>
        static DynamicArray<DynamicArray<VibrationInfo>> PlayerVibrations;
        static DynamicArray<bool> PlayerActive;

        /// <summary>
        /// Must run before any other call, since every other method indexes these arrays directly.
        /// </summary>
        static public void Init()
        {
            PlayerVibrations = new DynamicArray<DynamicArray<VibrationInfo>>(4);
            PlayerVibrations.Count = 4;
            PlayerActive = new DynamicArray<bool>(PlayerVibrations.Count);
            PlayerActive.Count = PlayerVibrations.Count;

            for (int i = 0; i < PlayerVibrations.Count; ++i)
            {
                PlayerVibrations[i] = new DynamicArray<VibrationInfo>(10);
            }
        }

		/// <summary>
		/// The controller index must be in the range zero to three. Nothing limits the number of
		/// entries queued.
		/// </summary>
		static public void AddRumble(int controllerIndex, float magnitude, float duration)
        {
			PlayerVibrations[controllerIndex].Add(new VibrationInfo(magnitude, duration));
        }

		static public bool IsEnabled(int playerIndex) { return PlayerActive[playerIndex]; }
		static public void SetEnabled(int playerIndex, bool bEnabled) { PlayerActive[playerIndex] = bEnabled; }

        /// <summary>
        /// Resets all rumble to zero if the user disabled it.  If it was enabled and is disabled, then it rumbles everything an
        /// extra frame so that the system can go back to zero.  We just tell XNA that rumble is zero and it will not rumble the controller.
        /// </summary>
        static public void Update(float deltaTime)
        {
			if (EngineGlobalSettings.bEditor)
			{
				return;
			}

            bool bEnableRumble = EYesNo.Yes == EngineGlobalSettings.InputSettings.EnableRumble;

			// One extra pass is allowed after rumble is turned off so that zero gets sent to every
			// controller. Otherwise a controller could keep its last nonzero vibration.
			bool bJustDisabled = bRumbleWasEnabled && (false == bEnableRumble);
            bRumbleWasEnabled = bEnableRumble;

			if (false == bEnableRumble && false == bJustDisabled)
			{
				return;
			}

			for (int i = 0; i < PlayerVibrations.Count; ++i)
			{
				var vibrs = PlayerVibrations[i];
				if (vibrs.Count == 0)
				{
					// Turn it off
					GamePad.SetVibration((Microsoft.Xna.Framework.PlayerIndex)i, 0.0f, 0.0f);
					continue;
				}

				float cumulativeScale = 0.0f;
                for (int j = 0; j < vibrs.Count; ++j)
				{
					// Fades from full magnitude down to zero over the duration. The tiny floor
					// avoids dividing by zero for zero-length entries. Example: magnitude 0.8 with
					// 0.25 of 0.5 seconds left contributes 0.4.
					float perc = MiscMath.Clamp<float>( vibrs[j].TimeRemaining / Math.Max(vibrs[j].Duration, 0.00001f), 0.0f, 1.0f );
					float combinedMag = vibrs[j].Magnitude * perc;
					cumulativeScale += combinedMag;

					vibrs.Data[j].TimeRemaining = Math.Max( vibrs[j].TimeRemaining - deltaTime, 0.0f );
					if (0.0f == vibrs[j].TimeRemaining)
					{
						// The index is stepped back after removing an entry so the element shifted
						// into slot j is not skipped.
						vibrs.Remove(j);
						--j;
					}
				}

				// Overlapping vibrations can add up past 1, for example 0.6 + 0.7, so the sum is
				// capped at XNA's 0–1 range.
				cumulativeScale = MiscMath.Clamp<float>(cumulativeScale, 0.0f, 1.0f);

                // Forces zero on the single pass after rumble was disabled, and when the last
                // entry has just expired.
                if (vibrs.Count == 0 || false == bEnableRumble)
                {
                    cumulativeScale = 0.0f;
                }

				if (PlayerActive[i])
				{
					GamePad.SetVibration((Microsoft.Xna.Framework.PlayerIndex)i, cumulativeScale, cumulativeScale);
				}
				else
				{
					GamePad.SetVibration((Microsoft.Xna.Framework.PlayerIndex)i, 0.0f, 0.0f);
				}
			}
        }
    }
} // GameWork.Input
