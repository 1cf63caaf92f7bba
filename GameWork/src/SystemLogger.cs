/*
 * Logger that echoes each message to the console and appends it to a text file in the game records
 * directory. Failures to open, write or flush are printed to the console instead of thrown.
 */
using System;
using System.Text;

namespace GameWork
{
    public class SystemLogger : LoggerBase
    {
        private string LogDirectory;
        private System.IO.StreamWriter LogWriter;

        #region Constructors
        /// <summary>
        /// Creates the records directory if it is missing. File.CreateText overwrites an existing
        /// file of the same name.
        /// </summary>
        public SystemLogger( string logFilename )
        {
            try
            {
                LogDirectory = FileHelpers.GetGameRecordsPath();
                if( !System.IO.Directory.Exists( LogDirectory ) ) { System.IO.Directory.CreateDirectory( LogDirectory ); }

                string path = System.IO.Path.Combine( LogDirectory, logFilename );
                LogWriter = System.IO.File.CreateText( path );
            }
            catch( System.Exception e )
            {
                // LogWriter stays null after a failure here, so every later message is dropped
                // without even a console echo.
                Console.WriteLine( "Could not open log file '{0}' for writing: \n\r{1}", logFilename, e.ToString() );
            }
        }
        #endregion

        #region Overridden Public Methods
        /// <summary>
        /// Flushes before closing and nulls the writer, so messages after Close are ignored.
        /// </summary>
        public override void Close()
        {
            if( LogWriter != null )
            {
                LogWriter.Flush();
                LogWriter.Close();
                LogWriter = null;
            }
        }
        public override void Flush()
        {
            if( LogWriter != null )
            {
                try
                {
                    LogWriter.Flush();
                }
                catch( System.Exception e )
                {
                    Console.WriteLine( "Could not flush log file.\n\r" + e.ToString() );
                }
            }
        }
        #endregion

        #region Overriden Private Methods
        protected override void ProcessMessage( System.Text.StringBuilder msg )
        {
            // The console echo depends on the file being open.
            if( LogWriter == null ) { return; }
            try
            {
                Console.WriteLine( msg );
                LogWriter.WriteLine( msg );
            }
            catch( System.Exception e )
            {
                Console.WriteLine( "Could not write message to log file\n\r" + e.ToString() );
            }
        }
        #endregion
    }
}
