/*
 * Keeps one process-wide UI manager that owns a list of UserInterface objects and relays thread
 * messages and screen-resolution changes to them. Construction registers the manager with
 * ThreadMessageManager as both sender and receiver. ProcessThreadMessages reads the queue stored
 * by SetReceivingQueue, so that queue must be set first. Incoming messages either add or remove a
 * LocalUser on every interface, or are offered to each active interface in turn.
 */
using System.Collections.Generic;

using GameWork;
using GameWork.Threading;
using GameWork.Threading.Messages;

using Microsoft.Xna.Framework;

namespace GameWork.UI
{
    /// <summary>
    /// The user interface manager handles the menus and user input early on.
    /// Its also an interface between system events are the game logic.
    /// </summary>
    public class UIManager : IThreadMessageSender, IThreadMessageReceiver
    {
        /// <summary>
        /// Holds the last value passed to SetScreenResolution, and is zero until then.
        /// </summary>
        protected Vector2 ScreenResolution;
        private static UIManager Singleton;

        /// <summary>
        /// Get the UI Manager.
        /// The UI Manager is a singleton, and this function initializes it upon first access
        /// </summary>
        /// <returns> The singleton UI manager instance</returns>
        public static UIManager GetManager()
        {
            // Created lazily without locking. The first call builds the instance, which also
            // registers it with the thread message manager.
            if (Singleton == null)
            {
                Singleton = new UIManager();
            }
            return Singleton;
        }

        /// <summary>
        /// Filled by callers. Every loop in this class walks it by index in list order.
        /// </summary>
        public DynamicArray<UserInterface> UserInterfaces = new DynamicArray<UserInterface>();

        //!< Queue this thread is listening to
        private ThreadMessageQueue ThreadedMessageQueue;
        /// <summary>
        /// Built once in the constructor and reused for every ProcessMessages call.
        /// </summary>
        private ThreadMessage.MsgProc ProcessMessageDelegate;

        /// <summary>
        /// Private constructor to keep this class a singleton
        /// </summary>
        private UIManager()
        {
            ProcessMessageDelegate = new ThreadMessage.MsgProc(ProcessMessage);
            //register ourself with thread manager
            var threadMgr = ThreadMessageManager.GetManager();
            // Registers under the fixed id that GetSenderID returns, the same value GetReceiverID
            // returns.
            threadMgr.RegisterSender(GetSenderID());
            threadMgr.RegisterReceiver(this);
        }

        public Vector2 GetScreenResolution()
        {
            return ScreenResolution;
        }

        public void SetScreenResolution(Vector2 resolution)
        {
            ScreenResolution = resolution;
            // Stores the new value first, then notifies every interface, active or not.
            for (int i = 0; i < UserInterfaces.Count; i++)
            {
                var UI = UserInterfaces[i];
                UI.OnScreenResolutionChanged(resolution);
            }
        }

        #region IThreadMessageReceiver interface

        public bool ProcessThreadMessages()
        {
            // Passes the queue and the cached delegate to ThreadMessage.ProcessMessages, which is
            // given ProcessMessage to handle messages. This throws if no queue has been set.
            return ThreadMessage.ProcessMessages(ThreadedMessageQueue.Q, ProcessMessageDelegate);
        }

        protected bool ProcessMessage(ThreadMessage msg)
        {
            // Messages of type 1 are cast to GenericMessage. Only the names AddUIUser and
            // RemoveUIUser, matched ignoring case, are handled here; they go to every interface,
            // active or not, with the payload cast to LocalUser. Any other message, including
            // other type 1 names, falls through to the active interfaces.
            if (1 == msg.MessageType)
            {
                GenericMessage genericMessage = (GenericMessage)msg;
                if (StringHelpers.AreStringsEqualIgnoreCase(genericMessage.MessageName, "AddUIUser"))
                {
                    LocalUser user = (LocalUser)genericMessage.Payload;
                    for (int i = 0; i < UserInterfaces.Count; i++)
                    {
                        var UI = UserInterfaces[i];
                        UI.AddUser(user);
                    }
                    return true;
                }
                else if (StringHelpers.AreStringsEqualIgnoreCase(genericMessage.MessageName, "RemoveUIUser"))
                {
                    LocalUser user = (LocalUser)genericMessage.Payload;
                    for (int i = 0; i < UserInterfaces.Count; i++)
                    {
                        var UI = UserInterfaces[i];
                        UI.RemoveUser(user);
                    }
                    // Runs only after every interface has removed the user.
                    user.VerifyIntegrity();
                    return true;
                }
            }

            // Every active interface sees the message even after another has handled it, and the
            // result is true if any of them returned true.
            bool bMessageProcessed = false;
            for (int i = 0; i < UserInterfaces.Count; i++)
            {
                var UI = UserInterfaces[i];
                if (UI.Active)
                {
                    bMessageProcessed |= UI.ReceiveMessage(msg);
                }
            }
            return bMessageProcessed;
        }

        #endregion IThreadMessageReceiver interface

        #region IThreadMessageSender interface

        public int GetSenderID()
        {
            return 3;
        }

        public string GetSenderName()
        {
            return "UIManager";
        }

        #endregion IThreadMessageSender interface

        #region IThreadMessageReceiver interface

        public int GetReceiverID()
        {
            return 3;
        }

        public string GetReceiverName()
        {
            return "UIManager";
        }

        public void SetReceivingQueue(ThreadMessageQueue Q)
        {
            ThreadedMessageQueue = Q;
        }

        #endregion IThreadMessageReceiver interface
    }
}
