using System;
using System.Collections.Generic;
using System.Diagnostics;

#if WINDOWS
using System.Windows.Forms;
#endif // WINDOWS

namespace GameWork
{
    /// <summary>
    /// Global settings that are modified when a game engine instance is created.
    /// </summary>
    public static class EngineGlobalSettings
    {
        /// <summary>
        /// Gets or sets whether or not the engine is in editing mode.
        /// </summary>
        public static bool bEditor = false;

        /// <summary>
        /// Gets or sets whether unit testing is being done. If true, certain functionality like playing audio will be skipped.
        /// </summary>
        public static bool bUnitTesting = false;

        /// <summary>
        /// Gets or sets the current platform that the game is running on.
        /// </summary>
        public static EPlatform Platform;

        /// <summary>
        /// Gets or sets a string value of the current platform.
        /// </summary>
        public static string PlatformName;

        /// <summary>
        /// Global graphics config.
        /// </summary>
        public static GraphicsConfig GraphicsSettings;

        /// <summary>
        /// Global audio config.
        /// </summary>
        public static AudioConfig AudioSettings;

        /// <summary>
        /// Global input config.
        /// </summary>
        public static InputConfig InputSettings;

        /// <summary>
        /// The parsed command-line arguments as name and value pairs.
        /// </summary>
        public static DynamicArray<KeyValuePair<string, string>> CommandLineArgs;

        /// <summary>
        /// Optional, flag for enabling Performance Warning messages in debug.
        /// </summary>
        public static bool bPrintPerformanceWarnings = false;
        
        /// <summary>
        /// Initializes the global engine settings.
        /// </summary>
        public static void Init(string[] args)
        {
            Platform = EPlatform.WindowsPC;
            PlatformName = Platform.ToString();

            SetCommandLineArgs(args);
        }

        /// <summary>
        /// Parses a set of arguments that could have been entered on the command line or through a command console window.
        /// An argument can be followed by '=' and a value. This function will result in those argument and value pairs being
        /// stored in 'CommandLineArgs'. An argument starting with a '+' takes the following argument as its value, for example:
        /// 
        /// Arguments like "FullScreen=true +Map Level1 Windowed" will result in the following pairs put in to 'CommandLineArgs':
        /// FullScreen : true
        /// +Map : Level1
        /// Windowed : 
        /// </summary>
        /// <param name="args">The array of strings that represent the arguments that were entered on the command line or
        /// through a command console window.</param>
        public static void SetCommandLineArgs(string[] args)
        {
            char[] delimit = "=".ToCharArray();
            char[] trim = " \t\n\r\"".ToCharArray();

            CommandLineArgs = new DynamicArray<KeyValuePair<string, string>>(args.Length);
            string Directive = null;

            for (int i = 0; i < args.Length; ++i)
            {
                string[] tokens = args[i].Split(delimit, StringSplitOptions.RemoveEmptyEntries);

                if (tokens.Length > 2)
                {
                    throw new Exception("Command-line argument parsed into too many tokens: " + args[i]);
                }

                if (tokens.Length == 0)
                {
                    throw new Exception("Command-line argument did not yield any tokens: " + args[i]);
                }

                for (int j = 0; j < tokens.Length; ++j)
                {
                    tokens[j] = tokens[j].Trim(trim);
                }

                string key = tokens[0];
                string value = "";

                if (tokens.Length == 1 && i < args.Length - 1 && tokens[0].StartsWith("+"))
                {
                    Directive = tokens[0];
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(Directive))
                    {
                        key = Directive;
                        value = args[i];
                    }
                    else if (tokens.Length > 1)
                    {
                        value = tokens[1];
                    }

                    CommandLineArgs.Add(new KeyValuePair<string, string>(key, value));
                    Directive = null;
                }
            }

        }

        /// <summary>
        /// Gets whether or not the command-line argument exists.
        /// </summary>
        /// <param name="name">The name of the argument.</param>
        /// <returns>True if the argument exists, false otherwise.</returns>
        public static bool HasCommandLineArg(string name)
        {
            if (CommandLineArgs == null)
            {
                return false;
            }
            
            for (int i = 0; i < CommandLineArgs.Count; ++i)
            {
                if (string.Equals(CommandLineArgs[i].Key, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the value of the command-line argument, if any.
        /// </summary>
        /// <param name="name">The name of the argument.</param>
        /// <returns>The value as a string.</returns>
        public static string GetCommandLineArgValue(string name)
        {
            for (int i = 0; i < CommandLineArgs.Count; ++i)
            {
                KeyValuePair<string, string> cla = CommandLineArgs[i];
                if (string.Equals(cla.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return CommandLineArgs[i].Value;
                }
            }

            return "";
        }

        /// <summary>
        /// Gets whether dev mode is enabled
        /// </summary>
        public static bool IsDevMode()
        {
            if (!Debugger.IsAttached && !HasCommandLineArg("-dev"))
                return false;

            if (HasCommandLineArg("-nodev"))
                return false;

            return true;

        }
    }
}
