// Stand-in for the BugSplat crash reporter (not served): only the members Paperbound calls.
// Instead of uploading, a report is written to <Personal>/<app name>/GameRecords/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BugSplat
{
    public static class CrashReporter
    {
        public delegate void ExceptionHandledDelegate(Exception e);

        /// <summary>Raised for every reported exception, before the report is written.</summary>
        public static event ExceptionHandledDelegate exceptionHandled;

        /// <summary>Files to list with the report.</summary>
        public static List<string> AdditionalFiles = new List<string>();

        static string Database, AppName, AppVersion;

        public static void Init(string database, string appName, string appVersion)
        {
            Database = database;
            AppName = appName;
            AppVersion = appVersion;
        }

        public static void AppDomainUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Report(args.ExceptionObject as Exception ?? new Exception(Convert.ToString(args.ExceptionObject)));
        }

        public static void ApplicationThreadException(object sender, ThreadExceptionEventArgs args)
        {
            Report(args.Exception);
        }

        public static void TaskSchedulerUnobservedTaskExceptionHandler(object sender, UnobservedTaskExceptionEventArgs args)
        {
            Report(args.Exception);
        }

        static void Report(Exception e)
        {
            if (exceptionHandled != null)
                exceptionHandled(e);

            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppName ?? "BugSplat", "GameRecords");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "BugSplat Report " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff") + ".txt");
                using (StreamWriter writer = new StreamWriter(file))
                {
                    writer.WriteLine("Database: " + Database);
                    writer.WriteLine("Application: " + AppName + " " + AppVersion);
                    writer.WriteLine(e);
                    // Additional files are only named in the text report, whereas BugSplat
                    // attaches their contents to the uploaded crash report.
                    foreach (string additional in AdditionalFiles)
                        writer.WriteLine("Additional file: " + additional);
                }
                Console.WriteLine("Crash report written to " + file);
            }
            catch (Exception f)
            {
                Console.WriteLine("Could not write crash report: " + f);
            }
        }
    }
}
