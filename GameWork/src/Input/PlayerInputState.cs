/*
 * Turns the raw gamepad, keyboard and mouse readings of one player into per-button binary states
 * and per-input analog states, kept in two arrays indexed by button value. Update runs once per
 * frame: it stores the time, reads each source (a spoofer may replace the pad state) and feeds
 * every reading through UpdateBinaryInput or UpdateAnalogInput, which shift the current value into
 * last frame before storing the new one. Derived inputs such as the split stick halves,
 * Left/Right/Up/Down and Direction are computed from values already stored earlier in the same
 * call, so the update order matters. The getters and GenerateReceiverButtonPressEvents read the
 * result after Update.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using GameWork.Performance;
	
namespace GameWork.Input
{
    /// <summary>
	/// Maintains the input state for one player. Receives converted input events from things that receive input and
	/// generates a state for each of several buttons and input 'types'.
	/// </summary>
	public class PlayerInputState
	{
		/// <summary>
		/// One slot per binary button from FirstBinaryInput through the keyboard range. Key k sits
		/// at FirstKeyboardInput + k - FirstBinaryInput, and the +1 makes Keys.OemClear the last
		/// slot.
		/// </summary>
		BinaryInputState[] BinaryInputs = new BinaryInputState[(int)InputStaticData.FirstKeyboardInput + (int)Keys.OemClear - (int)InputStaticData.FirstBinaryInput + 1];
		/// <summary>
		/// UpdateAnalogInput and InitButtons index these slots as the button value minus one.
		/// </summary>
		AnalogInputState[] AnalogInputs = new AnalogInputState[(int)InputStaticData.LastAnalogInput];
		
		public double LastUpdateTime;
        /// <summary>
        /// The scroll wheel total at the last frame when mouse input was processed. Update turns
        /// the difference into wheel-up and wheel-down amounts.
        /// </summary>
        private int LastMouseScrollWheelValue;
		/// <summary>
		/// Game time of the latest frame in which a controller button (or, for the field below, a
		/// keyboard key) was down. Both are set in UpdateBinaryInput.
		/// </summary>
		public TimeSpan LastControllerInputTime;
		public TimeSpan LastKeyboardInputTime;

        public bool bAllowKeyboardAndMouseInput = true;

		public PlayerInputState( PlayerIndex player )
		{
			this.PlayerIndex = player;
            // Only one player gets keyboard and mouse: player four by default, or player one when
            // the -keyboardPlayerOne command-line argument is present.
            PlayerIndex KeyboardPlayerIndex = PlayerIndex.Four; // actual keyboard/mouse control
            if( EngineGlobalSettings.HasCommandLineArg("-keyboardPlayerOne") )
            {
                KeyboardPlayerIndex = PlayerIndex.One;
            }

            // Reads the PlayerIndex field, so the assignment at the top of the constructor must
            // come first.
            bAllowKeyboardAndMouseInput = (PlayerIndex == KeyboardPlayerIndex);

			InitButtons();
        }
		/// <summary>
		/// Chains to the main constructor, so the buttons are initialised before DeadZoneType is
		/// stored.
		/// </summary>
		public PlayerInputState( PlayerIndex player, GamePadDeadZone deadZoneType) : this( player )
        {
            this.DeadZoneType = deadZoneType;
        }

		/// <summary>
		/// Resets every slot to its defaults, then raises the trigger deadzones from 0.05 to 0.2,
		/// so a trigger stays in equilibrium in UpdateAnalogInput until it is pulled to 0.2.
		/// </summary>
		private void InitButtons()
		{
			for (int i = 0; i < BinaryInputs.Length; i++)
			{
				BinaryInputs[i].Init();
			}

			for (int i = 0; i < AnalogInputs.Length; i++)
			{
				AnalogInputs[i].Init();
			}

			// MAKE SUPER SPECIAL CASES
			float TriggerDeadzone = 0.2f;

			AnalogInputs[(int)EInputButton.LeftTrigger-1].DeadzoneThreshold = TriggerDeadzone;
			AnalogInputs[(int)EInputButton.RightTrigger-1].DeadzoneThreshold = TriggerDeadzone;
		}

		/// <summary>
		/// Every value at or above FirstKeyboardInput is a key. ConvertToKey subtracts that base,
		/// so FirstKeyboardInput + 5 gives (Keys)5, and lower values give Keys.None.
		/// </summary>
		public static bool IsKeyboardKey(int button) { return button >= (int)InputStaticData.FirstKeyboardInput; }
        public static Keys ConvertToKey(int button)
        {
            if( IsKeyboardKey(button) )
            {
                return (Keys)(button - (int)InputStaticData.FirstKeyboardInput);
            }

            return Keys.None;
        }
		public static bool IsMouseInput(int button) { return button >= (int)InputStaticData.FirstMouseInput && button <= (int)InputStaticData.LastMouseInput; }
		public static bool IsMouseInput(EInputButton button) { return IsMouseInput((int)button); }
		/// <summary>
		/// Controller inputs form two ranges: the analog values up to RightAnalogStick and the
		/// binary values up to DPad_Down. UpdateBinaryInput uses this test to decide which activity
		/// time to stamp.
		/// </summary>
		public static bool IsControllerInput(int button) { return (button >= (int)InputStaticData.FirstAnalogInput && button <= (int)EInputButton.RightAnalogStick)
                                                || (button >= (int)InputStaticData.FirstBinaryInput && button <= (int)EInputButton.DPad_Down); }
		public static bool IsControllerInput(EInputButton button) { return IsControllerInput((int)button); }

		public bool IsConnected { get; private set; }
		public bool HasController { get; private set; }
		private PlayerIndex PlayerIndex;
		public PlayerIndex Player { get { return PlayerIndex; } }
        public GamePadDeadZone DeadZoneType;
		public GameTime TheTime;

		public Vector2 GetValue(int button)
		{
			// && binds tighter than ||, so this is the binary range or any keyboard value. Such
			// buttons return (1, 0) when down and (0, 0) when up, and analog inputs return their
			// stored position.
			if (button >= (int)InputStaticData.FirstBinaryInput && button <= (int)InputStaticData.LastBinaryInput
				|| button >= (int)InputStaticData.FirstKeyboardInput)
			{
				float val = BinaryInputs[button - (int)InputStaticData.FirstBinaryInput].bDepressed ? 1.0f : 0.0f;
				return new Vector2(val, 0.0f);
			}

			else if (button >= (int)InputStaticData.FirstAnalogInput && button <= (int)InputStaticData.LastAnalogInput)
			{
				return AnalogInputs[button - (int)InputStaticData.FirstAnalogInput].Position;
			}
			else
			{
				return new Vector2(0.0f, 0.0f);
			}
		}
        /// <summary>
        /// For an analog input, builds a BinaryInputState on the fly that compares this frame's and
        /// last frame's positions against analogThreshold. A stored binary slot is returned as a
        /// struct copy, so edits to it do not reach this object. Any other value yields an
        /// all-false state.
        /// </summary>
        public BinaryInputState GetBinaryInput(int button, float analogThreshold)
        {
            if( button >= (int)InputStaticData.FirstAnalogInput)
            {
                if( button <= (int)InputStaticData.LastAnalogInput)
                {
                    return new BinaryInputState(AnalogInputs[button - (int)InputStaticData.FirstAnalogInput], analogThreshold);
                }
                else if( button < (int)InputStaticData.FirstKeyboardInput + (int)Keys.OemClear )
                {
                    return BinaryInputs[button - (int)InputStaticData.FirstBinaryInput];
                }
            }

            return new BinaryInputState();
        }
        /// <summary>
        /// Returns a copy. Values outside the analog range get a default state, whose thresholds
        /// are zero.
        /// </summary>
        public AnalogInputState GetAnalogInput(EInputButton button)
        {
            if( (int)button >= (int)InputStaticData.FirstAnalogInput
                && (int)button <= (int)InputStaticData.LastAnalogInput)
            {
                return AnalogInputs[(int)button - (int)InputStaticData.FirstAnalogInput];
            }

            return new AnalogInputState();
        }
		/// <summary>
		/// Moves the current flag into last frame before storing the new one, so the edges compare
		/// consecutive calls. A second call for the same button in one frame would compare against
		/// the first call instead.
		/// </summary>
		private void UpdateBinaryInput(bool bDepressed, int button)
		{
			int actualArrayIndex = button - (int)InputStaticData.FirstBinaryInput;
			BinaryInputs[actualArrayIndex].bDepressedLastFrame = BinaryInputs[actualArrayIndex].bDepressed;
			BinaryInputs[actualArrayIndex].bDepressed = bDepressed;
			BinaryInputs[actualArrayIndex].bPressedThisFrame = BinaryInputs[actualArrayIndex].bDepressed && !BinaryInputs[actualArrayIndex].bDepressedLastFrame;
			BinaryInputs[actualArrayIndex].bReleasedThisFrame = !BinaryInputs[actualArrayIndex].bDepressed && BinaryInputs[actualArrayIndex].bDepressedLastFrame;
			BinaryInputs[actualArrayIndex].bTappedThisFrame = false;

			// TimeSpan ticks are 100 ns, so dividing by 10,000,000 gives seconds. TheTime must
			// already have been set by Update.
			float currentTime = (float)((TheTime.TotalGameTime.Ticks) / (10000000.0f));
			
			if (BinaryInputs[actualArrayIndex].bPressedThisFrame)
			{
				BinaryInputs[actualArrayIndex].LastPressTime = currentTime;
			}
			else if (BinaryInputs[actualArrayIndex].bReleasedThisFrame)
			{
				BinaryInputs[actualArrayIndex].LastReleaseTime = currentTime;

				// self time to see how long it was down
				float elapsedTime = currentTime - BinaryInputs[actualArrayIndex].LastPressTime;
				// Example: pressed at 10.0 s and released at 10.2 s gives 0.2 ≤ 0.25, so the
				// release is also a tap. A release at 10.4 s is not.
				if (elapsedTime <= BinaryInputs[actualArrayIndex].TapMaxDuration)
				{
					BinaryInputs[actualArrayIndex].bTappedThisFrame = true;
					BinaryInputs[actualArrayIndex].LastTapTime = currentTime;
				}
			}


			// check for new time of activity
			if(BinaryInputs[actualArrayIndex].bDepressed)
			{
				// Activity time advances only while the button is held, not on release.
				if( IsControllerInput(button) )
				{
					LastControllerInputTime = TheTime.TotalGameTime;
				}
                else if( IsKeyboardKey(button) )
                {
                    LastKeyboardInputTime = TheTime.TotalGameTime;
                }
			}
		}
		private void UpdateBinaryInput(bool bDepressed, EInputButton button)
		{
			UpdateBinaryInput( bDepressed, (int)button );
		}

        /// <summary>
        /// Two-axis inputs compare lengths. The float overload below stores its value in X and
        /// compares along X.
        /// </summary>
        void UpdateAnalogInput( Vector2 AnalogValues, EInputButton button)
        {
            UpdateAnalogInput(AnalogValues, button, false);
        }
		void UpdateAnalogInput( float AnalogValue, EInputButton button )
		{
            UpdateAnalogInput(new Vector2(AnalogValue, 0.0f), button, true);
		}

        /// <summary>
        /// Example for a single value with threshold 0.05: 0.2 → 0.5 sets changed and increased.
        /// For a vector, a stick swept from (1,0) to (0,1) is changed (delta length about 1.41) but
        /// neither increased nor decreased, since its length stays 1.
        /// </summary>
        void UpdateAnalogInput( Vector2 AnalogValues, EInputButton button, bool bSingleValue )
        {
            // Matches the minus-one layout set up in InitButtons.
            int actualArrayIndex = ((int)button) - 1;

            // check for equilibrium and deadzone
            AnalogInputs[actualArrayIndex].bEquilibriumLastFrame = AnalogInputs[actualArrayIndex].bEquilibrium;
            // Strict <, so a length exactly at the deadzone counts as depressed.
            AnalogInputs[actualArrayIndex].bEquilibrium = AnalogValues.Length() < AnalogInputs[actualArrayIndex].DeadzoneThreshold;

            // store last value and frames
            AnalogInputs[actualArrayIndex].PositionLastFrame = AnalogInputs[actualArrayIndex].Position;

            // Position still holds last frame's value here, because it is overwritten only at the
            // end.
            Vector2 previousValue = AnalogInputs[actualArrayIndex].Position;
            Vector2 Delta = AnalogValues - previousValue;
            float DeltaLen = Delta.Length();
            float ChangeThreshold = AnalogInputs[actualArrayIndex].ChangeThreshold;


            // check for change
            AnalogInputs[actualArrayIndex].bChangedThisFrame = DeltaLen >= ChangeThreshold;
            // compare length? Do total changes really matter? Does it need to be above threshold to count as increase or decrease? Probably needs to be changed
            // directions are important though. How do we check which direction is an increase / decrease, because just checking length doesn't get you anywhere.
            if( bSingleValue )
            {
                AnalogInputs[actualArrayIndex].bIncreasedThisFrame = AnalogValues.X - previousValue.X >= ChangeThreshold;
                AnalogInputs[actualArrayIndex].bDecreasedThisFrame = previousValue.X - AnalogValues.X >= ChangeThreshold;
            }
            else
            {
                float lenDelta = AnalogValues.Length() - previousValue.Length();
                AnalogInputs[actualArrayIndex].bIncreasedThisFrame = lenDelta >= ChangeThreshold;
                AnalogInputs[actualArrayIndex].bDecreasedThisFrame = lenDelta <= -ChangeThreshold;
            }


            AnalogInputs[actualArrayIndex].Position = AnalogValues;
        }

		/// <summary>
		/// Must run once per frame, before any state is read or events are generated. Binary inputs
		/// are updated before analog ones because the Left/Right/Up/Down and Direction inputs read
		/// the D-pad flags and the stick halves stored earlier in this call.
		/// </summary>
		public void Update(GameTime CurrentGameTime, KeyboardStateContainer keyStateContainer, bool bProcessKeyboardInput, IInputSpoofer spoofer, Vector2 mouseOffset, bool bProcessMouseInput)
		{
			TheTime = CurrentGameTime;

            // Get the source input data from 
			GamePadState currState = GamePad.GetState(this.Player);
			// A keyboard-and-mouse player counts as connected even without a pad, while
			// HasController reflects the pad only. Both are set before spoofing, so they come from
			// the real pad.
			IsConnected = currState.IsConnected || bAllowKeyboardAndMouseInput;
			HasController = currState.IsConnected;

            // allow spoofing in order to record player inputs or test sequence them out
            if( spoofer != null )
            {
                currState = spoofer.GetGamePadState(currState, PlayerIndex, CurrentGameTime );
            }

            // get keystate from the container. The input wrapper will be set up to NOT process when focus is lost
            // but we check for this here anyways if
            KeyboardState KeyState = new KeyboardState();
            // When keyboard processing is off, the blank KeyboardState reports every key up, so
            // held keys produce a release rather than freezing down.
            if (bAllowKeyboardAndMouseInput)
            {
                if (bProcessKeyboardInput)
                    KeyState = keyStateContainer.KeyState;
                // Walks every numeric value from 1 to OemClear, including values with no named
                // key, and each value maps to the slot FirstKeyboardInput + value.
                for (Keys i = Keys.None + 1; i <= Keys.OemClear; i++ )
                {
                    UpdateBinaryInput(KeyState.IsKeyDown(i), (int)InputStaticData.FirstKeyboardInput + (int)i);
                }
            }


            // -----------------------------------
            // UPDATE BINARY INPUTS
            // -----------------------------------
			UpdateBinaryInput( currState.Buttons.A == ButtonState.Pressed, EInputButton.A_Button );
			UpdateBinaryInput( currState.Buttons.B == ButtonState.Pressed, EInputButton.B_Button);
			UpdateBinaryInput( currState.Buttons.X == ButtonState.Pressed, EInputButton.X_Button );
			UpdateBinaryInput( currState.Buttons.Y == ButtonState.Pressed, EInputButton.Y_Button );
			UpdateBinaryInput( currState.Buttons.LeftShoulder == ButtonState.Pressed, EInputButton.LeftShoulder );
			UpdateBinaryInput( currState.Buttons.RightShoulder == ButtonState.Pressed, EInputButton.RightShoulder );
			UpdateBinaryInput( currState.Buttons.LeftStick == ButtonState.Pressed, EInputButton.LeftStickClick );
			UpdateBinaryInput( currState.Buttons.RightStick == ButtonState.Pressed, EInputButton.RightStickClick);
			UpdateBinaryInput( currState.Buttons.Start == ButtonState.Pressed, EInputButton.Start );
			UpdateBinaryInput( currState.Buttons.Back == ButtonState.Pressed, EInputButton.Back );

			UpdateBinaryInput( currState.DPad.Left == ButtonState.Pressed, EInputButton.DPad_Left );
			UpdateBinaryInput( currState.DPad.Right == ButtonState.Pressed, EInputButton.DPad_Right );
			UpdateBinaryInput( currState.DPad.Up == ButtonState.Pressed, EInputButton.DPad_Up );
			UpdateBinaryInput( currState.DPad.Down == ButtonState.Pressed, EInputButton.DPad_Down );

            // mouse. if the mouse button is up, new state will be blank
            MouseState mouseState = new MouseState(); // set default mouse state to blank because the input can be dashed / tossed out from the window
            // As with keys, a blank MouseState feeds every mouse button as up when mouse
            // processing is off.
            if (bAllowKeyboardAndMouseInput)
            {
                if (bProcessMouseInput)
                    mouseState = Mouse.GetState();
                UpdateBinaryInput(mouseState.LeftButton == ButtonState.Pressed, EInputButton.MouseLeft);
                UpdateBinaryInput(mouseState.RightButton == ButtonState.Pressed, EInputButton.MouseRight);
                UpdateBinaryInput(mouseState.MiddleButton == ButtonState.Pressed, EInputButton.MouseMiddle);
                UpdateBinaryInput(mouseState.XButton1 == ButtonState.Pressed, EInputButton.MouseXButton1);
                UpdateBinaryInput(mouseState.XButton2 == ButtonState.Pressed, EInputButton.MouseXButton2);
            }


			// -----------------------------------
			// END UPDATE BINARY INPUTS
			// -----------------------------------

			// -----------------------------------
			// UPDATE ANALOG INPUTS
			// -----------------------------------
			

            UpdateAnalogInput( currState.Triggers.Left, EInputButton.LeftTrigger );
			UpdateAnalogInput( currState.Triggers.Right, EInputButton.RightTrigger );
			UpdateAnalogInput( currState.ThumbSticks.Left, EInputButton.LeftAnalogStick );
			UpdateAnalogInput( currState.ThumbSticks.Right, EInputButton.RightAnalogStick );

			// Update individual analog inputs
			UpdateAnalogInput(MiscMath.Clamp(currState.ThumbSticks.Left.X, 0.0f, 1.0f), EInputButton.LeftAnalog_Right );
			UpdateAnalogInput(MiscMath.Clamp(-currState.ThumbSticks.Left.X, 0.0f, 1.0f), EInputButton.LeftAnalog_Left );

			UpdateAnalogInput(MiscMath.Clamp(currState.ThumbSticks.Left.Y, 0.0f, 1.0f), EInputButton.LeftAnalog_Up );
			UpdateAnalogInput(MiscMath.Clamp(-currState.ThumbSticks.Left.Y, 0.0f, 1.0f), EInputButton.LeftAnalog_Down );

			UpdateAnalogInput(MiscMath.Clamp(currState.ThumbSticks.Right.X, 0.0f, 1.0f), EInputButton.RightAnalog_Right );
			UpdateAnalogInput(MiscMath.Clamp(-currState.ThumbSticks.Right.X, 0.0f, 1.0f), EInputButton.RightAnalog_Left );

			UpdateAnalogInput(MiscMath.Clamp(currState.ThumbSticks.Right.Y, 0.0f, 1.0f), EInputButton.RightAnalog_Up );
			UpdateAnalogInput(MiscMath.Clamp(-currState.ThumbSticks.Right.Y, 0.0f, 1.0f), EInputButton.RightAnalog_Down );

			// Update the direction because it can be controlled with dpad & left analog
			float dpadOnlyX = 0;  // reset here just to clear use below
			float dpadOnlyY = 0;  // reset here just to clear use below

			// Each direction takes the larger of the D-pad (1 or 0) and the matching stick half.
			// The stick half is read from Position.X because single values are stored in X, and
			// both sources must already be updated above.
			UpdateAnalogInput( Math.Max(BinaryInputs[(int)EInputButton.DPad_Left - (int)InputStaticData.FirstBinaryInput].bDepressed ? 1.0f : 0.0f, AnalogInputs[(int)EInputButton.LeftAnalog_Left-1].Position.X), EInputButton.Left );
			UpdateAnalogInput( Math.Max(BinaryInputs[(int)EInputButton.DPad_Right - (int)InputStaticData.FirstBinaryInput].bDepressed ? 1.0f : 0.0f, AnalogInputs[(int)EInputButton.LeftAnalog_Right-1].Position.X), EInputButton.Right );
			UpdateAnalogInput( Math.Max(BinaryInputs[(int)EInputButton.DPad_Up - (int)InputStaticData.FirstBinaryInput].bDepressed ? 1.0f : 0.0f, AnalogInputs[(int)EInputButton.LeftAnalog_Up-1].Position.X), EInputButton.Up );
			UpdateAnalogInput( Math.Max(BinaryInputs[(int)EInputButton.DPad_Down - (int)InputStaticData.FirstBinaryInput].bDepressed ? 1.0f : 0.0f, AnalogInputs[(int)EInputButton.LeftAnalog_Down-1].Position.X), EInputButton.Down );
			
			// Update the direction
			dpadOnlyX -= (BinaryInputs[(int)EInputButton.DPad_Left - (int)InputStaticData.FirstBinaryInput].bDepressed ? 1.0f : 0.0f);
			dpadOnlyX += (BinaryInputs[(int)EInputButton.DPad_Right - (int)InputStaticData.FirstBinaryInput].bDepressed ? 1.0f : 0.0f);
			dpadOnlyY += (BinaryInputs[(int)EInputButton.DPad_Up - (int)InputStaticData.FirstBinaryInput].bDepressed ? 1.0f : 0.0f);
			dpadOnlyY -= (BinaryInputs[(int)EInputButton.DPad_Down - (int)InputStaticData.FirstBinaryInput].bDepressed ? 1.0f : 0.0f);

            // The D-pad and the left stick are added and then clamped per axis. D-pad right with
            // stick X 0.5 gives 1.5, which is clamped to 1.
            Vector2 DirectionalInput = new Vector2(dpadOnlyX, dpadOnlyY) + AnalogInputs[(int)EInputButton.LeftAnalogStick-1].Position;
            DirectionalInput.X = MiscMath.Clamp(DirectionalInput.X, -1.0f, 1.0f);
            DirectionalInput.Y = MiscMath.Clamp(DirectionalInput.Y, -1.0f, 1.0f);
            UpdateAnalogInput( DirectionalInput , EInputButton.Direction );


            // reevaluate this on  new classes because you need to know the window position to set the cursor ex: cause the window may move
            // treat mouse position as analog input
            if (bAllowKeyboardAndMouseInput)
            {
                Vector2 newMousePosition = new Vector2(mouseState.X, mouseState.Y);
                newMousePosition += mouseOffset;
                // When mouse processing is off, the position is fed as (0, 0), and the wheel
                // amounts below are fed as 0.
                UpdateAnalogInput(bProcessMouseInput ? newMousePosition : new Vector2(), EInputButton.MousePosition);
                // Wheel motion since the last processed frame becomes two single values. A delta
                // of +120 gives MouseWheelUp 120 and MouseWheelDown 0.
                int wheelDelta = mouseState.ScrollWheelValue - LastMouseScrollWheelValue;
                UpdateAnalogInput(bProcessMouseInput ? Math.Max(wheelDelta, 0) : 0, EInputButton.MouseWheelUp);
                UpdateAnalogInput(bProcessMouseInput ? Math.Max(-wheelDelta, 0) : 0, EInputButton.MouseWheelDown);
                // The stored wheel value only advances when mouse input is processed, so skipped
                // frames do not reset it.
                if (bProcessMouseInput)
                    LastMouseScrollWheelValue = mouseState.ScrollWheelValue;
            }

			// -----------------------------------
			// END ANALOG INPUTS
			// -----------------------------------

            // execution time
            PerformanceTimer timer = new PerformanceTimer();
            timer.Stop();
            LastUpdateTime = timer.Duration;
		}
	
		/// <summary>
		/// Reads the edge flags left by Update. Each press edge calls OnButtonPressed with the
		/// button value (slot index plus FirstBinaryInput). Press and release edges both set
		/// bBinaryChange, but a release makes no receiver call.
		/// </summary>
		public void GenerateReceiverButtonPressEvents(InputReceiver receiver, out bool bBinaryChange)
		{
			bBinaryChange = false;
			// go through each button and trigger an event when the button is pressed
			for (int i = 0; i < BinaryInputs.Length; i++)
			{
				// Generate an event if the button was pressed
				if (BinaryInputs[i].bPressedThisFrame)
				{
					int buttonEnumValue = i + (int)InputStaticData.FirstBinaryInput;
					receiver.OnButtonPressed(buttonEnumValue);
					bBinaryChange = true;
				}
				else if (BinaryInputs[i].bReleasedThisFrame)
				{
					bBinaryChange = true;
				}
			}
		}
	}
}
