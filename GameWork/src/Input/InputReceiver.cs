using System;
using System.Collections.Generic;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GameWork.Input
{
    /// <summary>
    /// Base of everything that consumes a local user's input. Each frame the user's input state
    /// runs through this receiver's InputStateMachine, which queues named events;
    /// ProcessInputEventQueue hands them to HandleEvent.
    /// </summary>
    public abstract class InputReceiver
    {
        /// <summary>
        /// 1-based index among the receivers of the same class on one LocalUser; -1 when detached.
        /// </summary>
        public int ClassInstanceIndex = -1;
        public bool bAllowKeyboardInput = true;

        /// <summary>
        /// Loaded from Data/In/&lt;GetShortName()&gt;.ism on first use, so receivers that never take
        /// player input (AI controllers) need no file.
        /// </summary>
        public InputStateMachine StateMachine
        {
            get
            {
                if (null == LoadedStateMachine)
                {
                    Interlocked.CompareExchange(ref LoadedStateMachine, new InputStateMachine(this), null);
                }
                return LoadedStateMachine;
            }
        }
        private InputStateMachine LoadedStateMachine;

        private bool bEnabled = true;
        private Queue<InputReceiverEvent> EventQueue = new Queue<InputReceiverEvent>();

        public InputReceiver()
        {
        }

        public InputReceiver(InputStateMachineArchetype archetype)
        {
            LoadedStateMachine = new InputStateMachine(this, archetype);
        }

        /// <summary>
        /// Name of the input state machine file; the class name by default.
        /// </summary>
        public virtual string GetShortName()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Whether a LocalUser enables this receiver when its gamer becomes active.
        /// </summary>
        public virtual bool ShouldAutoActivate()
        {
            return true;
        }

        public void Enable()
        {
            if (!bEnabled)
            {
                bEnabled = true;
                OnEnabledChanged();
            }
        }

        public void Disable()
        {
            if (bEnabled)
            {
                bEnabled = false;
                OnEnabledChanged();
            }
        }

        public bool IsEnabled()
        {
            return bEnabled;
        }

        public void SetEnabled(bool bEnable)
        {
            if (bEnable)
            {
                Enable();
            }
            else
            {
                Disable();
            }
        }

        public virtual void OnEnabledChanged()
        {
        }

        public virtual void GoToState(string stateName)
        {
            StateMachine.GoToState(stateName);
        }

        public bool IsInState(string stateName)
        {
            return stateName == StateMachine.GetCurrentStateName();
        }

        /// <summary>
        /// Swaps in other input bindings, staying in the state of the same name where there is one.
        /// </summary>
        public void ChangeInputStateMachineArchetype(InputStateMachineArchetype archetype)
        {
            StateMachine.SetArchetype(archetype);
        }

        /// <summary>
        /// Whether a button event of the current state or of its parents needs this button (or
        /// keyboard key slot).
        /// </summary>
        public bool CurrentStateUsesButton(int button)
        {
            for (InputStateMachineState state = StateMachine.CurrentState; state != null; state = state.Parent)
            {
                if (state.ButtonEvents == null)
                {
                    continue;
                }
                foreach (ButtonEventDescription ev in state.ButtonEvents)
                {
                    foreach (InputButtonRequirement requirement in ev.Buttons)
                    {
                        if ((int)requirement.RealButton == button ||
                            (requirement.RealKey != Keys.None && (int)InputStaticData.FirstKeyboardInput + (int)requirement.RealKey == button))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public virtual void ReceivePlayerInput(PlayerInputState inputState)
        {
            StateMachine.ReceiveInput(inputState, ClassInstanceIndex);
        }

        public virtual void OnButtonsChanged(PlayerInputState inputState)
        {
        }

        public virtual void OnButtonPressed(int button)
        {
        }

        /// <summary>
        /// Queues an event from the state machine; it is handled by the next ProcessInputEventQueue.
        /// </summary>
        public void EnqueueInputEvent(InputReceiverEventDescription description, int instigatingButton, Vector2 analogValue, PlayerIndex player)
        {
            InputReceiverEvent e = new InputReceiverEvent();
            e.Name = description.Name;
            e.Player = player;
            e.RequiredState = StateMachine.GetState(description.RequiredState);
            e.OriginatingState = StateMachine.CurrentState;
            e.bClearEventQ = description.bClearEventQ;
            e.InstigatingButton = instigatingButton;
            e.Parameters = analogValue;

            lock (EventQueue)
            {
                EventQueue.Enqueue(e);
            }
        }

        /// <summary>
        /// Hands the queued events to HandleEvent in order. An event whose RequiredState is not the
        /// current state is dropped; an event with bClearEventQ drops the rest of the queue.
        /// </summary>
        public virtual void ProcessInputEventQueue()
        {
            while (true)
            {
                InputReceiverEvent e;
                lock (EventQueue)
                {
                    if (EventQueue.Count == 0)
                    {
                        return;
                    }
                    e = EventQueue.Dequeue();
                }

                if (null != e.RequiredState && e.RequiredState != StateMachine.CurrentState)
                {
                    continue;
                }

                HandleEvent(e);

                if (e.bClearEventQ)
                {
                    lock (EventQueue)
                    {
                        EventQueue.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the event was used.
        /// </summary>
        public virtual bool HandleEvent(InputReceiverEvent e)
        {
            return false;
        }
    }
}
