/*
 * Loads input state machine archetypes from data files, caches one per name, and runs a machine
 * per receiver that turns button states into receiver events. On each ReceiveInput call, the
 * receiver's press events are generated first. Then the walk starts at the current state and
 * climbs through Parent states, testing each ButtonEventDescription. A triggered event goes to
 * HandleEvent, which searches the same chain for a link with a matching TriggerEvent, enqueues the
 * link's generated event and may change CurrentState; unmatched events are forwarded by name. A
 * per-event history keeps the last trigger time and a shrinking repeat delay, readable through
 * GetButtonEventHistory. Parent and Destination references exist only after PatchStates has
 * resolved them by name.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using GameWork;
using GameWork.Serialization;

namespace GameWork.Input
{
    /// <summary>
    /// One input state; ButtonEvents and Links not handled here are looked up in Parent, repeating
    /// up the chain.
    /// </summary>
    [Serializable]
    public class InputStateMachineState
    {
        /// <summary>
        /// Matched against ParentState, link DestinationState and GoToState names with ordinal,
        /// case-sensitive comparison.
        /// </summary>
        public String Name;
        /// <summary>
        /// Null makes this a root state; a name that matches no state also leaves Parent null.
        /// </summary>
        public String ParentState;
        /// <summary>
        /// Parent is resolved from ParentState by PatchStates after load, not read from file.
        /// </summary>
        [NonSerializable]
        public InputStateMachineState Parent;
        /// <summary>
        /// HandleEvent searches these in array order, and the first link whose TriggerEvent equals
        /// the event name is the only one used.
        /// </summary>
        public InputStateMachineTransition[] Links;
        /// <summary>
        /// Tested in array order by ReceiveInput on every call; null means the state contributes no
        /// events.
        /// </summary>
        public ButtonEventDescription[] ButtonEvents;
    }
    /// <summary>
    /// A named set of states; States[0] is the starting state for every machine built on it.
    /// </summary>
    [Serializable]
    public class InputStateMachineArchetype
    {
        public String Name;
        /// <summary>
        /// GetArchetype hands the same cached object to every machine, so the Parent and
        /// Destination values written by PatchStates are shared by all of them.
        /// </summary>
        public InputStateMachineState[] States;
    }

    /// <summary>
    /// Holds per-receiver runtime data, namely the current state and the trigger history, over a
    /// possibly shared archetype.
    /// </summary>
    public class InputStateMachine
    {
        public InputStateMachineArchetype Archetype;
        /// <summary>
        /// Changed by HandleEvent transitions, GoToState and SetArchetype.
        /// </summary>
        public InputStateMachineState CurrentState;
        public InputReceiver Receiver;

        /// <summary>
        /// Per-event trigger time and repeat delay, found by linear search on EventID.
        /// </summary>
        protected DynamicArray<ButtonEventHistory> EventHistory = new DynamicArray<ButtonEventHistory>(100);

        /// <summary>
        /// The receiver's short name selects the archetype, e.g. "Player" loads In/Player.ism the
        /// first time and reuses the cached copy afterwards.
        /// </summary>
        public InputStateMachine(InputReceiver receiver)
        {
            string archName = receiver.GetShortName();
            Init(receiver, GetArchetype(archName));
        }
        /// <summary>
        /// The archetype is used as given and is not patched here, so parent chains and link
        /// destinations work only if PatchStates has already run on it.
        /// </summary>
        public InputStateMachine(InputReceiver receiver, InputStateMachineArchetype archetype)
        {
            Init(receiver, archetype);
        }
        void Init(InputReceiver receiver, InputStateMachineArchetype archetype)
        {
            Receiver = receiver;
            Archetype = archetype;
            // An archetype with no states leaves CurrentState null, so ReceiveInput and
            // HandleEvent walk nothing.
            if (Archetype.States.Length > 0)
                CurrentState = Archetype.States[0];
        }

        /** Returns the cached archetype if available, otherwise loads one from disk. */
        protected static Hashtable ArchetypesHash = new Hashtable();
        protected static Mutex ArchetypesMutex = new Mutex();
        /// <summary>
        /// A missing key reads as null from Hashtable, which triggers a load; a cache hit returns
        /// the same object to every caller.
        /// </summary>
        public static InputStateMachineArchetype GetArchetype(string archetypeName)
        {
            // The mutex serializes loads so two threads asking for the same uncached name do not
            // both call Hashtable.Add, which would throw on the duplicate key.
            ArchetypesMutex.WaitOne();
            InputStateMachineArchetype archetype;
            try
            {
                archetype = (InputStateMachineArchetype)ArchetypesHash[archetypeName];
                if (archetype == null)
                {
                    archetype = LoadArchetype(archetypeName);
                }
            }
            finally
            {
                // Releasing in finally means a failed load (missing file, bad data) still frees
                // the mutex; the exception reaches the caller and nothing is cached.
                ArchetypesMutex.ReleaseMutex();
            }
            return archetype;
        }
        /** Actually loads from disk. */
        private static InputStateMachineArchetype LoadArchetype(string archetypeName)
        {
            string filepath = GetArchetypeFilepath(archetypeName);
            Stream file = FileHelpers.OpenDataFile(filepath, false);
            XmlSerializer deserializer = new XmlSerializer(file, true);
            InputStateMachineArchetype archetype = new InputStateMachineArchetype();
            // The serializer fills the fresh archetype and returns the populated object, which
            // replaces the local reference.
            archetype = (InputStateMachineArchetype)deserializer.Serialize(archetype, true);
            deserializer.PostLoad();
            deserializer.Close();
            file.Dispose();

            // A file without a Name takes the requested one, so "Player" loaded without a Name is
            // named "Player".
            if (archetype.Name == null)
            {
                archetype.Name = archetypeName;
            }

            // Patching before caching means no caller receives states with unresolved Parent or
            // Destination references.
            PatchStates(archetype);

            // Add throws if the name is already present; the mutex in GetArchetype prevents that.
            ArchetypesHash.Add(archetypeName, archetype);
            return archetype;
        }
        public static string GetArchetypeFilepath(string archetypeName)
        {
            // e.g. "Player" resolves to <game data>/In/Player.ism.
            string filepath = System.IO.Path.Combine(System.IO.Path.Combine(FileHelpers.GetGameDataPath(), "In"), archetypeName + ".ism");
            return filepath;
        }

        /// <summary>
        /// ReceiverInstanceIndex picks which button events apply. OnButtonsChanged fires before any
        /// event is tested, so the receiver sees the new buttons first.
        /// </summary>
        public void ReceiveInput(PlayerInputState ButtonsState, int ReceiverInstanceIndex)
        {
            bool bButtonsChanged;
            ButtonsState.GenerateReceiverButtonPressEvents(Receiver, out bButtonsChanged);
            if (bButtonsChanged)
            {
                Receiver.OnButtonsChanged(ButtonsState);
            }

            // The walk follows the chain of the state that was current on entry. A transition made
            // inside HandleEvent changes CurrentState, but this loop keeps climbing the old chain.
            InputStateMachineState next = CurrentState;
            bool bBreakOut = false;

            while (next != null)
            {
                if (next.ButtonEvents != null)
                {
                    foreach (ButtonEventDescription ev in next.ButtonEvents)
                    {
                        // An index below 1 matches every receiver instance; otherwise only the
                        // matching instance.
                        if (ev.ReceiverInstanceIndex == ReceiverInstanceIndex || ev.ReceiverInstanceIndex < 1)
                        {
                            Vector2 analogValue;
                            int instigatingButton;
                            // ShouldTrigger receives this machine together with the keyboard
                            // permission, and reports the analog value and the instigating button
                            // through out parameters.
                            ButtonEventDescription.ETriggerCheckResult evResult = ev.ShouldTrigger(this, ButtonsState, Receiver.bAllowKeyboardInput, out analogValue, out instigatingButton);
                            if (ButtonEventDescription.ETriggerCheckResult.Trigger == evResult)
                            {
                                // HandleEvent runs at once, so an event early in the list can
                                // change CurrentState before later events in the same pass are
                                // checked.
                                HandleEvent(new ButtonEventInstance(ev.Name, ButtonsState.Player, instigatingButton, analogValue, ev.bClearEventQ));
                                // set the LastTriggerTime and TriggerDelay
                                float gameTimeSeconds = ButtonsState.TheTime.TotalGameTime.Ticks / 10000000.0f;
                                SetLastButtonEventHistory(ev.EventID, gameTimeSeconds, ev.UseRepeatDelay);

                                // bStopProcessingEvents stops both the remaining events in this
                                // state and the climb to parent states.
                                if (ev.bStopProcessingEvents)
                                {
                                    bBreakOut = true;
                                    break;
                                }
                            }
                            else if (ev.UseRepeatDelay && !ev.RepeatDelayIsDiscontinuous && ButtonEventDescription.ETriggerCheckResult.DontTrigger == evResult)
                            {//clear the repeat delay & last time we handled this
                                // For a continuous repeat event, a DontTrigger result zeroes the
                                // delay, so the next trigger restarts the sequence at 0.3 s.
                                ClearRepeatDelay(ev.EventID);
                            }
                        }
                    }
                }
                // A root state's null Parent ends the walk.
                next = bBreakOut ? null : next.Parent;
            }
        }
        /// <summary>
        /// Uses a linear search on EventID. A first trigger appends an entry with a 0.3 s delay if
        /// it repeats and 0 otherwise; later triggers update the time and, for repeating events,
        /// shorten the delay.
        /// </summary>
        protected void SetLastButtonEventHistory(Guid eventID, float lastTriggerTime, bool useRepeatDelay)
        {
            for (int iHistory = 0; iHistory < EventHistory.Count; iHistory++)
            {
                if (EventHistory[iHistory].EventID == eventID)
                {
                    EventHistory.Data[iHistory].LastTriggerTime = lastTriggerTime;

                    if (useRepeatDelay)
                    {
                        // Held repeats speed up: 0.3 s, then 0.15, 0.1, and stay at the 0.1 floor.
                        float newTriggerDelay = EventHistory.Data[iHistory].TriggerDelay;
                        // A zero delay means the entry either never repeated or was reset by
                        // ClearRepeatDelay.
                        if (0.0f == newTriggerDelay)
                        {// default
                            newTriggerDelay = 0.3f;
                        }
                        else
                        {
                            newTriggerDelay = Math.Max(0.1f, newTriggerDelay / 2.0f);
                        }
                        EventHistory.Data[iHistory].TriggerDelay = newTriggerDelay;
                    }
                    return;
                }
            }
            float initTriggerDelay = useRepeatDelay ? 0.3f : 0.0f;
            EventHistory.Add(new ButtonEventHistory(eventID, lastTriggerTime, initTriggerDelay));
        }
        /// <summary>
        /// Unknown ids are ignored, and LastTriggerTime is kept; only the delay is reset.
        /// </summary>
        protected void ClearRepeatDelay(Guid eventID)
        {
            for (int iHistory = 0; iHistory < EventHistory.Count; iHistory++)
            {
                if (EventHistory[iHistory].EventID == eventID)
                {
                    EventHistory.Data[iHistory].TriggerDelay = 0.0f;
                    return;
                }
            }
        }
        /// <summary>
        /// One entry per EventID; times are game seconds as computed in ReceiveInput.
        /// </summary>
        public struct ButtonEventHistory
        {
            public Guid EventID;
            public float LastTriggerTime;
            public float TriggerDelay;
            public ButtonEventHistory(Guid eventID, float lastTriggerTime, float triggerDelay)
            {
                EventID = eventID;
                LastTriggerTime = lastTriggerTime;
                TriggerDelay = triggerDelay;
            }
        }
        /// <summary>
        /// Being a struct, the returned entry is a copy, so changing it leaves the history
        /// untouched.
        /// </summary>
        public ButtonEventHistory GetButtonEventHistory(Guid eventID)
        {
            for (int iHistory = 0; iHistory < EventHistory.Count; iHistory++)
            {
                if (EventHistory[iHistory].EventID == eventID)
                {
                    return EventHistory[iHistory];
                }
            }
            // Unknown events report zero time and zero delay, without being added to the history.
            return new ButtonEventHistory(eventID, 0, 0);
        }

        /// <summary>
        /// Climbs the parent chain from CurrentState, and at most one link acts on a given event.
        /// </summary>
        protected void HandleEvent(ButtonEventInstance Event)
        {
            InputStateMachineState next;
            InputStateMachineTransition link;
            bool bFound = false;

            next = CurrentState;
            while (next != null)
            {
                if (next.Links != null)
                {
                    foreach (InputStateMachineTransition link_iter in next.Links)
                    {
                        link = link_iter;
                        // The first state, searching up from the current one, with a matching link
                        // wins; its transition is taken even if the generated event has no name.
                        if (Event.Name == link.TriggerEvent)
                        {
                            // A link whose generated event has no name only changes state and
                            // enqueues nothing.
                            if (link.GeneratedEvent.Name != null && Receiver != null)
                            {
                                // The generated event carries the source event's button, analog
                                // value and player. Its queue-clearing flag comes from the link's
                                // description, not from the triggering event.
                                Receiver.EnqueueInputEvent(link.GeneratedEvent, Event.InstigatingButton, Event.AnalogValue, Event.Player);
                            }
                            if (link.Destination != null)
                            {
                                CurrentState = link.Destination;
                            }

                            bFound = true;
                            break;
                        }
                    }
                }
                next = bFound ? null : next.Parent;
            }

            // Events with no matching link go straight to the receiver under their own name.
            if (false == bFound)
            {
                // Only Name and bClearEventQ are copied from the event; every other field of the
                // description keeps its default.
                InputReceiverEventDescription evDescription = new InputReceiverEventDescription();
                evDescription.Name = Event.Name;
                evDescription.bClearEventQ = Event.bClearEventQ;
                Receiver.EnqueueInputEvent(evDescription, Event.InstigatingButton, Event.AnalogValue, Event.Player);
            }
        }
        public InputStateMachineState GetState(String stateName) { return GetState(Archetype, stateName); }
        /// <summary>
        /// Returns the first state whose Name matches exactly, or null for a null or unknown name.
        /// </summary>
        public static InputStateMachineState GetState(InputStateMachineArchetype archetype, string stateName)
        {
            if (stateName == null)
                return null;

            foreach (InputStateMachineState state in archetype.States)
            {
                if (stateName.Equals(state.Name))
                {
                    return state;
                }
            }
            return null;
        }
        /// <summary>
        /// An unknown name leaves CurrentState unchanged instead of clearing it.
        /// </summary>
        public void GoToState(string StateName)
        {
            InputStateMachineState state = GetState(StateName);
            if (state != null)
            {
                CurrentState = state;
            }
        }
        public String GetCurrentStateName()
        {
            if (null == CurrentState)
                return null;
            return CurrentState.Name;
        }
        /// <summary>
        /// Resolves names to references inside one archetype: Parent goes to the first state with a
        /// matching Name, each link Destination comes from GetState, and AnalogScale defaults are
        /// filled in. It must run before any machine walks the states.
        /// </summary>
        public static void PatchStates(InputStateMachineArchetype archetype)
        {
            foreach (InputStateMachineState state in archetype.States)
            {
                if (state.ParentState != null)
                {
                    foreach (InputStateMachineState parentState in archetype.States)
                    {
                        // If no state has this name, Parent keeps its prior value, which is null
                        // for a freshly loaded state.
                        if (parentState.Name == state.ParentState)
                        {
                            state.Parent = parentState;
                            break;
                        }
                    }
                }
                if (state.Links != null)
                {
                    for (int iLink = 0; iLink < state.Links.Length; iLink++)
                    {
                        // Links naming no state or a missing one get a null Destination, which
                        // HandleEvent treats as staying put.
                        state.Links[iLink].Destination = GetState(archetype, state.Links[iLink].DestinationState);
                    }
                }
                // patching over any default value 
                if (state.ButtonEvents != null)
                {
                    foreach (ButtonEventDescription bed in state.ButtonEvents)
                    {
                        // Every ButtonEventDescription reaching this point must have a non-null
                        // Buttons array.
                        for (int iButton = 0; iButton < bed.Buttons.Length; iButton++)
                        {
                            // A zero AnalogScale read from file counts as unset and becomes 1.
                            if (0.0f == bed.Buttons[iButton].AnalogScale)
                            {
                                bed.Buttons[iButton].AnalogScale = 1.0f;
                            }
                        }
                    }
                }
            }
        }
        /** Will stay in the same named state if it exists. */
        public void SetArchetype(InputStateMachineArchetype arch)
        {
            // The new archetype is taken as given and is not patched here.
            this.Archetype = arch;

            if (null == this.CurrentState)
                return;

            // The name is saved before CurrentState is cleared so it can be looked up in the new
            // archetype; e.g. a machine in "Menu" stays in "Menu" if the new archetype defines
            // that state.
            String currentName = CurrentState.Name;
            CurrentState = null;

            // With no States array, CurrentState stays null.
            if (null == this.Archetype.States)
                return;

            for (int stateIndex = 0; stateIndex < this.Archetype.States.Length; stateIndex++)
            {
                // A state with a null Name throws here.
                if (this.Archetype.States[stateIndex].Name.Equals(currentName))
                {
                    CurrentState = this.Archetype.States[stateIndex];
                    break;
                }
            }
            // When the old state name is absent in the new archetype, it falls back to the first
            // state.
            if (null == CurrentState && this.Archetype.States.Length > 0)
            {
                CurrentState = this.Archetype.States[0];
            }
        }
        /// <summary>
        /// Writes a one-state template, in which an example event loops back to the same state, to
        /// a file in the process's current directory as a starting point for data files.
        /// </summary>
        public static void GenerateExampleInputStateMachineXML()
        {
            InputStateMachineArchetype stateMachine = new InputStateMachineArchetype();
            stateMachine.Name = "TemplateStateMachineArchetype";
            stateMachine.States = new InputStateMachineState[1];
            stateMachine.States[0] = new InputStateMachineState();
            stateMachine.States[0].Name = "DefaultState";

            stateMachine.States[0].ButtonEvents = new ButtonEventDescription[2];
            stateMachine.States[0].ButtonEvents[0] = new ButtonEventDescription();
            stateMachine.States[0].ButtonEvents[0].Name = "ExampleButtonEvent";
            stateMachine.States[0].ButtonEvents[0].AnalogValueSource = EInputButton.LeftAnalogStick;
            stateMachine.States[0].ButtonEvents[0].bClearEventQ = false;
            // Index 1 limits this event to receiver instance 1; any value below 1 would match
            // every instance.
            stateMachine.States[0].ButtonEvents[0].ReceiverInstanceIndex = 1;
            stateMachine.States[0].ButtonEvents[0].Buttons = new InputButtonRequirement[2];
            stateMachine.States[0].ButtonEvents[0].Buttons[0] = new InputButtonRequirement();
            stateMachine.States[0].ButtonEvents[0].Buttons[0].RealButton = EInputButton.LeftAnalogStick;
            stateMachine.States[0].ButtonEvents[0].Buttons[0].PressType = EButtonPressType.Pressed;
            stateMachine.States[0].ButtonEvents[0].Buttons[0].MinDuration = 0;
            stateMachine.States[0].ButtonEvents[0].Buttons[0].MaxDuration = 0;
            stateMachine.States[0].ButtonEvents[0].Buttons[0].AnalogThreshold = .5f;
            stateMachine.States[0].ButtonEvents[0].Buttons[1] = new InputButtonRequirement();
            stateMachine.States[0].ButtonEvents[0].Buttons[1].RealButton = EInputButton.RightTrigger;
            stateMachine.States[0].ButtonEvents[0].Buttons[1].PressType = EButtonPressType.Depressed;
            stateMachine.States[0].ButtonEvents[0].Buttons[1].AnalogThreshold = 1.0f;
            stateMachine.States[0].ButtonEvents[0].Buttons[1].MinDuration = .1f;
            stateMachine.States[0].ButtonEvents[0].Buttons[1].MaxDuration = Single.MaxValue;

            stateMachine.States[0].Links = new InputStateMachineTransition[1];
            // Links is an array of InputStateMachineTransition; assigning fields on element 0
            // directly relies on it being a value type.
            stateMachine.States[0].Links[0].TriggerEvent = "ExampleButtonEvent";
            // The link points back to DefaultState, so firing the event enqueues
            // ExampleInputReceiverEvent and keeps the machine in place.
            stateMachine.States[0].Links[0].DestinationState = "DefaultState";
            stateMachine.States[0].Links[0].GeneratedEvent = new InputReceiverEventDescription();
            stateMachine.States[0].Links[0].GeneratedEvent.Name = "ExampleInputReceiverEvent";
            stateMachine.States[0].Links[0].GeneratedEvent.RequiredState = "DefaultState";
            stateMachine.States[0].Links[0].GeneratedEvent.bClearEventQ = false;

            String filepath = "ExampleInputStateMachineXML.xml";
            FileStream file = File.Open(filepath, FileMode.Create, FileAccess.Write);
            // The second argument is false here and true in LoadArchetype, where the same
            // Serialize call fills an object from the stream instead of writing it.
            XmlSerializer serializer = new XmlSerializer(file, false);
            serializer.Serialize(stateMachine, true);
            serializer.Close();
            file.Dispose();
        }
    }
}
