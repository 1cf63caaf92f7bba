/*
 * Decides each frame whether a named input event fires: every requirement in Buttons must be met
 * at once, each checked against its gamepad or analog input and, failing that, against its mapped
 * keyboard key. ShouldTrigger turns the game time into seconds and applies each requirement's
 * press type and duration window. It reads the state machine's trigger history, keyed by EventID,
 * to hold back repeats. A firing yields the instigating input index and an analog vector, which
 * AnalogValueSource can replace. ButtonEventInstance is an immutable record of a fired event for a
 * given player.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

#endregion

namespace GameWork
{
namespace Input
{
    [Serializable]
    public class ButtonEventDescription
    {
        public enum ETriggerCheckResult
        {
            Trigger,
            DontTrigger,
            Delay,
        };
        /// <summary>
        /// Set once in the constructor and used as the key into the state machine's per-event
        /// trigger history, so each description instance has its own repeat timing.
        /// </summary>
        [GameWork.Serialization.NonSerializable]
        public readonly Guid                EventID;

        /// <summary>
        /// All entries are combined with AND. An empty array never triggers, and a null array
        /// throws at the length check.
        /// </summary>
        public InputButtonRequirement[]     Buttons;
        /// <summary>
        /// When not NullButton and different from the instigating input, the reported vector is
        /// read from this input instead, so an event can be fired by one button but carry another
        /// input's position.
        /// </summary>
        public EInputButton                 AnalogValueSource;
        public string                       Name;
        public bool                         bStopProcessingEvents;
        public bool                         bClearEventQ;
        public int                          ReceiverInstanceIndex;
        /// <summary>
        /// When true, a trigger that comes sooner than the history's TriggerDelay after its
        /// LastTriggerTime returns Delay instead of Trigger.
        /// </summary>
        public bool                         UseRepeatDelay;
        public bool                         RepeatDelayIsDiscontinuous;

        public ButtonEventDescription()
        {
            EventID = TypeHelpers.CreateGuid();
        }
        /// <summary>
        /// Both outputs are zeroed on entry and again on DontTrigger. On Delay they keep the values
        /// left by the requirement loop, so instigator can be non-zero even though the event did
        /// not fire.
        /// </summary>
        public ETriggerCheckResult ShouldTrigger( InputStateMachine stateMachine, PlayerInputState inputState, bool bAllowKeyboardInput, out Vector2 vectorAnalogValue, out int instigator )
        {
            instigator = 0;
            vectorAnalogValue = new Vector2();

            if( Buttons.Length < 1 )
            {
                return ETriggerCheckResult.DontTrigger;
            }

            // Game time ticks are 100 ns units, so 10,000,000 ticks make one second, e.g.
            // 25,000,000 ticks gives 2.5 s. Every duration check in this class uses this seconds
            // value.
            float CurrentTime = inputState.TheTime.TotalGameTime.Ticks * 1.0f / 10000000.0f;           // convert ticks to seconds
            
            // The loop does not stop at the first failed requirement, so later requirements still
            // overwrite vectorAnalogValue and instigator. The reported values come from the last
            // requirement evaluated or the last one satisfied.
            bool bInputTriggered = true;
            foreach( InputButtonRequirement Requirement in Buttons )
            {
                bool bRequirementMet = false;
                BinaryInputState buttonState;
                float FloatAnalogValue;

                // Grab the button/analog value
                if( Requirement.RealButton >= InputStaticData.FirstAnalogInput && Requirement.RealButton <= InputStaticData.LastAnalogInput )
                {
                    // Analog inputs become a binary state through the requirement's threshold, and
                    // their scalar value is the stick vector's length, e.g. a position of (0.6,
                    // 0.8) gives 1.0.
                    AnalogInputState thisAnalogState = inputState.GetAnalogInput( Requirement.RealButton );

                    buttonState = new BinaryInputState( thisAnalogState, Requirement.AnalogThreshold );
                    vectorAnalogValue = thisAnalogState.Position;

                    FloatAnalogValue = vectorAnalogValue.Length();
                }
                else
                {
                    // Digital inputs report 1 or 0, and new Vector2(float) copies that value into
                    // both components, so a pressed button gives (1, 1) before scaling.
                    buttonState = inputState.GetBinaryInput( (int)Requirement.RealButton, Requirement.AnalogThreshold );

                    FloatAnalogValue = buttonState.bDepressed ? 1.0f : 0.0f;
                    vectorAnalogValue = new Vector2( FloatAnalogValue );
                }

                // Always scale the values - some systems may rely on analog sticks over the 0-1 range
                FloatAnalogValue *= Requirement.AnalogScale;
                // The threshold test in IsButtonRequirementSatisfied sees the scaled value. With a
                // scale of 2, a raw length of 0.3 becomes 0.6 and passes a 0.5 threshold.
                vectorAnalogValue *= Requirement.AnalogScale;

                // When keyboard input is disallowed, mouse inputs never meet a requirement, and
                // the keyboard fallback below is skipped as well.
                if( !bAllowKeyboardInput && PlayerInputState.IsMouseInput( Requirement.RealButton ) )
                {
                    // Skip mouse input
                    bRequirementMet = false;
                }
                else if( IsButtonRequirementSatisfied( ref buttonState, Requirement, FloatAnalogValue, CurrentTime ) )
                {
                    instigator = (int)Requirement.RealButton;
                    bRequirementMet = true;
                }
                else if( bAllowKeyboardInput && Requirement.RealKey != Keys.None )
                {
                    // Check keyboard
                    BinaryInputState keyboardState = inputState.GetBinaryInput( (int)InputStaticData.FirstKeyboardInput + (int)Requirement.RealKey, Requirement.AnalogThreshold );
                    // The key's state is combined into buttonState before the requirement is
                    // checked again, so the press type is judged on the button and key together.
                    buttonState.MergeWith( ref keyboardState );

                    if( keyboardState.bDepressed )
                    {
                        // A held key reports the full scale on X only, e.g. a scale of 2 gives (2,
                        // 0), unlike a held gamepad button, which fills both components.
                        FloatAnalogValue = Requirement.AnalogScale;
                        vectorAnalogValue = new Vector2( FloatAnalogValue, 0.0f );
                    }

                    if( IsButtonRequirementSatisfied( ref buttonState, Requirement, FloatAnalogValue, CurrentTime ) )
                    {
                        // Keyboard instigators are encoded as FirstKeyboardInput plus the key
                        // code, the same index used to read the key's state above.
                        instigator = (int)InputStaticData.FirstKeyboardInput + (int)Requirement.RealKey;
                        bRequirementMet = true;
                    }
                }

                bInputTriggered = bInputTriggered && bRequirementMet;
            }

            if( bInputTriggered )
            {
                if( UseRepeatDelay )
                {
                    InputStateMachine.ButtonEventHistory EventHistory = stateMachine.GetButtonEventHistory( EventID );
                    // Seconds since the last trigger, e.g. last at 10.0 and now 10.2 with a
                    // TriggerDelay of 0.25 gives 0.2 < 0.25, so Delay. The history is only read
                    // here, never updated.
                    float   NewDelay = CurrentTime - EventHistory.LastTriggerTime;
                    if( NewDelay < EventHistory.TriggerDelay )
                    {
                        return ETriggerCheckResult.Delay;
                    }
                }

                if( EInputButton.NullButton != AnalogValueSource && instigator != (int)AnalogValueSource )
                {
                    vectorAnalogValue = inputState.GetValue( (int)AnalogValueSource );
                }
                return ETriggerCheckResult.Trigger;
            }
            else
            {
                instigator = 0;
                vectorAnalogValue = new Vector2();
                return ETriggerCheckResult.DontTrigger;
            }
        }
        /// <summary>
        /// Maps the requirement's press type to a test on the binary state. The analog threshold
        /// matters only for Depressed and Pressed, Polling always passes, and an unlisted press
        /// type fails.
        /// </summary>
        private bool IsButtonRequirementSatisfied( ref BinaryInputState buttonState, InputButtonRequirement req, float analogValue, float currentTime )
        {
            bool ret = false;
            switch( req.PressType )
            {
                case EButtonPressType.Depressed:        ret = buttonState.bDepressed && analogValue >= req.AnalogThreshold && AreDurationRequirementsMet( buttonState.LastPressTime, currentTime, req.MinDuration, req.MaxDuration ); break;
                case EButtonPressType.NotDepressed:     ret = !buttonState.bDepressed && AreDurationRequirementsMet( buttonState.LastReleaseTime, currentTime, req.MinDuration, req.MaxDuration ); break;
                case EButtonPressType.Pressed:          ret = buttonState.bPressedThisFrame && analogValue >= req.AnalogThreshold; break;
                case EButtonPressType.Released:         ret = buttonState.bReleasedThisFrame; break;
                case EButtonPressType.Tapped:           ret = buttonState.bTappedThisFrame; break;
                case EButtonPressType.PressedRecently:  ret = AreDurationRequirementsMet( buttonState.LastPressTime, currentTime, req.MinDuration, req.MaxDuration ); break;
                case EButtonPressType.ReleasedRecently: ret = AreDurationRequirementsMet( buttonState.LastReleaseTime, currentTime, req.MinDuration, req.MaxDuration ); break;
                case EButtonPressType.TappedRecently:   ret = AreDurationRequirementsMet( buttonState.LastTapTime, currentTime, req.MinDuration, req.MaxDuration ); break;
                case EButtonPressType.Polling:          ret = true; break;      // force all things on
                default: ret = false; break;
            }
            return ret;
        }

        bool IsValidDurationRequirement( float duration )
        {
            // Zero, negative and float.MaxValue all mean "no limit" for the duration checks.
            return duration > 0.0f && duration < float.MaxValue;
        }
        /// <summary>
        /// Elapsed time since the event is compared with the window. Example: event at 5.0, now
        /// 5.3, min 0.1, max 0.25 gives 0.3 &gt; 0.25, so false. A max that is not greater than min
        /// is ignored entirely.
        /// </summary>
        private bool AreDurationRequirementsMet( float eventTime, float currentTime, float minDuration, float maxDuration )
        {
            float durationFromEvent = currentTime - eventTime;

            if( IsValidDurationRequirement( minDuration ) && durationFromEvent < minDuration )
            {
                return false;
            }

            if( IsValidDurationRequirement( maxDuration ) && maxDuration > minDuration && durationFromEvent > maxDuration )
            {
                return false;
            }

            return true;
        }

    };

    /// <summary>
    /// Copied by value to receivers. The three constructors differ only in how AnalogValue is
    /// built.
    /// </summary>
    public struct ButtonEventInstance
    {
        public readonly string              Name;
        public readonly PlayerIndex         Player;
        public readonly int                 InstigatingButton;
        public readonly Vector2             AnalogValue;
        public readonly bool                bClearEventQ;

        /// <summary>
        /// A single value becomes (value, 0).
        /// </summary>
        public ButtonEventInstance( string name, PlayerIndex player, int instigator, float value, bool clearEventQ )
        {
            this.Name = name;
            this.Player = player;
            this.InstigatingButton = instigator;
            this.AnalogValue = new Vector2();
            AnalogValue.X = value;
            AnalogValue.Y = 0.0f;
            this.bClearEventQ = clearEventQ;
        }
        public ButtonEventInstance( string name, PlayerIndex player, int instigator, float value1, float value2, bool clearEventQ )
        {
            this.Name = name;
            this.Player = player;
            this.InstigatingButton = instigator;
            this.AnalogValue = new Vector2();
            AnalogValue.X = value1;
            AnalogValue.Y = value2;
            this.bClearEventQ = clearEventQ;
        }
        public ButtonEventInstance( string name, PlayerIndex player, int instigator, Vector2 value, bool clearEventQ )
        {
            this.Name = name;
            this.Player = player;
            this.InstigatingButton = instigator;
            this.AnalogValue = new Vector2();
            AnalogValue = value;
            this.bClearEventQ = clearEventQ;
        }
    }

}
}
