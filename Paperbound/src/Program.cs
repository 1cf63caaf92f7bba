using System;
using GameWork;
using GameWork.Collision;

using BugSplat;  

namespace Inversion2D
{
#if WINDOWS || XBOX
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Initializes the bug reporter with the Database and App Name it will upload to
            string database = "YOUR_BUGSPLAT_DATABASE";
            string appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            string appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            CrashReporter.Init(database, appName, appVersion);
            // Setup all three of our event triggers
            AppDomain.CurrentDomain.UnhandledException += CrashReporter.AppDomainUnhandledExceptionHandler;
            System.Windows.Forms.Application.ThreadException += CrashReporter.ApplicationThreadException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += CrashReporter.TaskSchedulerUnobservedTaskExceptionHandler;

			// Tell game work to parse the command-args
			GameWork.EngineGlobalSettings.Init(args);

            using (InversionGame game = new InversionGame(args))
            {
	            GameWork.Threading.ThreadHelpers.SetThreadID((int)GameWork.Threading.EThreadID.Simulation);
                game.Run();
            }

        }
    }
#endif
}
