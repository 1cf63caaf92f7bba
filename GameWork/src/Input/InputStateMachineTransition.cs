using System.Xml.Serialization;

namespace GameWork.Input
{
    [System.Serializable]
    public struct InputStateMachineTransition
    {
        public string TriggerEvent;                     // The event to trigger
        public string DestinationState;                 // Where we call this state
        public InputReceiverEventDescription GeneratedEvent;        // Transition can generate its own event (and will be added to the input queue)
        /// <summary>
        /// Resolved from DestinationState after creation, so it is null until resolution runs.
        /// </summary>
        public InputStateMachineState Destination;       // Resolved state after creation
    }
}
