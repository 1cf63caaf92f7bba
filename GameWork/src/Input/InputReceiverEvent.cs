using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Xml.Serialization;

namespace GameWork.Input
{
    /// <summary>
    /// An input receiver event, rising due to inputs.
    /// </summary>
    public struct InputReceiverEvent
    {
        // Attributes
        public string Name;                 // Name of the event.
        /// <summary>
        /// The event is filtered by state. A null RequiredState means the event is valid in any
        /// state.
        /// </summary>
        public PlayerIndex Player;          // Player index of the event

        public InputStateMachineState RequiredState, OriginatingState; // This event is only valid in this state (any if null). Allows us to filter events depending on state.
        /// <summary>
        /// When set, related queued events are cleared after this one is processed.
        /// </summary>
        public bool bClearEventQ;           // Clears any associated events when we are done processing

        // Most systems will only require the button to be converted to a float
        // (such as a character system taking the amount of thrust)
        // However, other systems may require an int instead (such as menus wanting a discrete amount to 
        // change indices). Therefore 2 parameters will be read (floats).
        public int InstigatingButton;       // The button that caused this event
        /// <summary>
        /// Two floats are passed so that receivers can read either an analog amount or a discrete
        /// step.
        /// </summary>
        public Vector2 Parameters;          // Parameters passed through by this event
    }

    /// <summary>
    /// The serializable form refers to its state by name.
    /// </summary>
    [System.Serializable]
    public struct InputReceiverEventDescription
    {
        public string Name;                 // Name of the event.
        public string RequiredState;        // State we must be in to transition
        public bool bClearEventQ;           // Clears any associated events when this event is done processing
    }

}
