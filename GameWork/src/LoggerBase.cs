using System;
using System.Text;

namespace GameWork
{
    /// <summary>
    /// Base for loggers: Log may be called from any thread, and each message is handed to
    /// ProcessMessage under a lock, so subclasses write one message at a time.
    /// </summary>
    public abstract class LoggerBase : ILogger
    {
        private readonly object MessageLock = new object();

        public void Log(string msg)
        {
            Log(new StringBuilder(msg));
        }

        public void Log(StringBuilder msg)
        {
            lock (MessageLock)
            {
                ProcessMessage(msg);
            }
        }

        /// <summary>
        /// Called once a frame; pushes out whatever the subclass has buffered.
        /// </summary>
        public virtual void Update()
        {
            lock (MessageLock)
            {
                Flush();
            }
        }

        public abstract void Flush();
        public abstract void Close();

        protected abstract void ProcessMessage(StringBuilder msg);
    }
}
