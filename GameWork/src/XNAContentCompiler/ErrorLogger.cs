/*
 * Implements the MSBuild ILogger interface to gather the message text of each build error from an
 * event source into a list that callers read after the build. Only ErrorRaised is subscribed, so
 * warnings and other events are not recorded.
 */
using System.Collections.Generic;
using Microsoft.Build.Framework;

namespace XNAContentCompiler
{
    /// <summary>
    /// Process error output for build
    /// </summary>
    class ErrorLogger : ILogger
    {
        /// <summary>
        /// List of errors
        /// </summary>
        List<string> errors = new List<string>();

        string parameters;
        LoggerVerbosity verbosity = LoggerVerbosity.Normal;

        public void Initialize(IEventSource eventSource)
        {
            // With a null event source nothing is subscribed, so Errors stays empty.
            if (eventSource != null)
            {
                eventSource.ErrorRaised += new BuildErrorEventHandler(ErrorRaised);
            }
        }

        public void Shutdown()
        {
        }

        private void ErrorRaised(object sender, BuildErrorEventArgs e)
        {
            // Collects the error messages
            errors.Add(e.Message);
        }

        /// <summary>
        /// Returns the list the handler keeps adding to, so errors raised later show up in it and
        /// callers can change it.
        /// </summary>
        public List<string> Errors
        {
            get { return errors; }
        }

        string ILogger.Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }

        LoggerVerbosity ILogger.Verbosity
        {
            get { return verbosity; }
            set { verbosity = value; }
        }
    }
}
