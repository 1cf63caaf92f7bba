/*
 * Static front end that forwards messages to one ILogger set through SetLogger; while none is set,
 * every call does nothing except the optional throw in LogFailure. Close shuts the current logger
 * and clears it, so later messages are dropped until SetLogger runs again. LogDebug discards its
 * input.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;

namespace GameWork
{
    public static class Logger
    {
        static ILogger TheLogger = null;

        public static void SetLogger(ILogger logger)
        {
            TheLogger = logger;
        }
        public static void Close()
        {
            if (TheLogger == null) return;
            TheLogger.Close();
            TheLogger = null;
        }
        public static void Log(string msg)
        {
            if (TheLogger == null) return;
            TheLogger.Log(msg);
        }
        public static void Log(StringBuilder msg)
        {
            if (TheLogger == null) return;
            TheLogger.Log(msg);
        }
        public static void LogDebug(string msg)
        {
        }
        public static void LogDebug(StringBuilder msg)
        {
        }
        /// <summary>
        /// Logs the message if a logger exists, then throws when bThrow is set, so the exception is
        /// raised even with no logger.
        /// </summary>
        public static void LogFailure(string msg, bool bThrow = false)
        {
            if (TheLogger != null)
                TheLogger.Log(msg);

            if (bThrow)
                throw new Exception(msg);
        }

        public static void LogFailure(StringBuilder msg, bool bThrow = false)
        {
            if (TheLogger != null)
                TheLogger.Log(msg);


            if (bThrow)
                throw new Exception(msg.ToString());
        }
        public static void Assert(bool condition, string msg, bool bThrow = false)
        {
            if (!condition)
                LogFailure(msg, bThrow);
        }

        /// <summary>
        /// Unlike the string overload this one has no bThrow, so a failed condition only logs.
        /// </summary>
        public static void Assert(bool condition, StringBuilder msg)
        {
            if (!condition)
                LogFailure(msg);
        }

        /// <summary>
        /// Update and Flush are forwarded only when a logger is set.
        /// </summary>
        public static void Update()
        {
            if (TheLogger != null)
                TheLogger.Update();
        }

        public static void Flush()
        {
            if (TheLogger != null)
                TheLogger.Flush();
        }
    }
}
