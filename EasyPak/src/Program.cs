/*
 * Builds pak files from command-line settings, either once or once per line of a comma-separated
 * config file. Main opens a log, and ProcessCommandLineOptions fills a PakWriterSettings by
 * reflection from name=value arguments and captures any config filename. Without a config file, a
 * single PakWriter runs on those settings. Otherwise ParseConfigFile returns one PakSpec per
 * output name, and each spec overrides the name, pattern and optionally the content folder on a
 * clone of the base settings. The static bWaitForDebugger is set during argument parsing and read
 * by Main afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace EasyPak
{
    class Program
    {
        /// <summary>
        /// Set only by the -waitfordebugger argument; Main then spins in an empty loop while it is
        /// true, so a debugger has to set it to false for the run to go on.
        /// </summary>
        private static bool bWaitForDebugger = false;

        static int Main(string[] args)
        {
            PakWriterSettings pakSettings = new PakWriterSettings();

            // from command line args
            string configFilename = "";

            // One log in the working directory serves the argument parser and every PakWriter run.
            FileStream logFile = File.OpenWrite("easypak.log");
            Logger log = new Logger(logFile);

            log.LogMessage("EasyPakker started");

            // Returns 0 on success or -1 at the first bad argument; pakSettings and configFilename
            // are filled in place.
            int iResult = ProcessCommandLineOptions(args, log, pakSettings, ref configFilename);

            // On failure every raw argument is echoed to the log so the offending one can be
            // located.
            if (int.Equals(0, iResult) == false)
            {
                log.LogMessage("Error processing command line options.");
                foreach (string s in args)
                {
                    log.LogMessage(s);
                }

                log.LogMessage("Exiting.");

                log.Dispose();
                logFile.Close();
                logFile.Dispose();

                return iResult;
            }

            // to ensure we can attach a debugger (if we're in debug configuration)
            while (bWaitForDebugger) {}

            // if we're just given a pak filename instead of a config file, just use that
            if (string.IsNullOrEmpty(configFilename))
            {
                // Single-pak mode: ProcessCommandLineOptions has already required PakName and
                // IncludeFilePattern when no config file is given.
                PakWriter writer = new PakWriter();
                writer.Settings = pakSettings;
                writer.Execute(log);

                log.Dispose();
                logFile.Close();
                logFile.Dispose();

                return 0;
            }

            // else, we are using the config file!
            Dictionary<string, PakSpec> collectionSpecs = ParseConfigFile(configFilename);

            // Null means the config file could not be read or had a malformed line; the details
            // went to the console, not to the log.
            if (null == collectionSpecs)
            {
                log.Dispose();
                logFile.Dispose();

                return -1;
            }

            foreach (var collection in collectionSpecs)
            {
                string filename = collection.Value.Filename;
                string regex = collection.Value.Pattern;

                PakWriter writer = new PakWriter();
                writer.Settings = pakSettings.Clone();
                // PakName and IncludeFilePattern from the config line replace the command-line
                // values, while ContentDir is replaced only when the line had a non-blank third
                // value.
                writer.Settings.PakName = filename;
                writer.Settings.IncludeFilePattern = regex;
                if (!string.IsNullOrWhiteSpace(collection.Value.ContentDir))
                    writer.Settings.ContentDir = collection.Value.ContentDir;
                writer.Execute(log);
            }

            log.Dispose();
            logFile.Close();
            logFile.Dispose();

            return 0;
        }

        /// <summary>
        /// Each argument is -waitfordebugger in any case or name=value, e.g. "PakName=data.pak"
        /// sets that property and "config=paks.csv" sets configFilename; the config key is matched
        /// case-insensitively.
        /// </summary>
        static private int ProcessCommandLineOptions(string[] args, Logger log, PakWriterSettings pakSettings, ref string configFilename)
        {
            string[] splitterCharacter = { "=" };

            foreach (string s in args)
            {
                if (s.ToLower().Equals("-waitfordebugger"))
                {
                    bWaitForDebugger = true;
                    continue;
                }

                // StringSplitOptions.None keeps empty parts, so "a=b=c" gives three parts and is
                // rejected, while "PakName=" gives two and sets an empty value.
                string[] splitArg = s.Split(splitterCharacter, StringSplitOptions.None);
                if (2 != splitArg.Length)
                {
                    log.LogMessage("Invalid parameter: " + s);
                    return -1;
                }

                if (splitArg[0].ToLower().Equals("config"))  // we found a config flag
                {
                    // A second config= argument is an error rather than overriding the first.
                    if (false == string.IsNullOrEmpty(configFilename))
                    {
                        log.LogMessage("Config file specified more than once");
                        return -1;
                    }

                    configFilename = splitArg[1];
                    continue;
                }

                string settingName = splitArg[0];
                string settingValue = splitArg[1];
                
                // GetProperty with only a name matches public properties by exact case, so
                // "pakname=x" is reported as an invalid property name.
                PropertyInfo settingsProperty = typeof(PakWriterSettings).GetProperty(settingName);

                if (null == settingsProperty)
                {
                    log.LogMessage("Invalid property name: " + settingName);
                    return -1;
                }

                // The value is passed as raw text with no conversion, so only string properties
                // can take it.
                if (typeof(string) != settingsProperty.PropertyType)
                {
                    log.LogMessage("Cannot set non-string property " + settingName);
                    return -1;
                }

                settingsProperty.SetValue(pakSettings, settingValue, null);
            }

            if (string.IsNullOrWhiteSpace(pakSettings.PakName) && string.IsNullOrWhiteSpace(configFilename))
            {
                log.LogMessage("Must specify PakName or config filename");
                return -1;
            }

            // Null or whitespace-only folders become "", which the path checks below treat as not
            // rooted.
            if (string.IsNullOrWhiteSpace(pakSettings.ContentDir)) pakSettings.ContentDir = "";
            if (string.IsNullOrWhiteSpace(pakSettings.OutDir)) pakSettings.OutDir = "";

            if (string.IsNullOrWhiteSpace(pakSettings.IncludeFilePattern) && string.IsNullOrWhiteSpace(configFilename))
            {
                log.LogMessage("Must specify IncludeFilePattern or config filename");
                return -1;
            }

            // normalize to relative paths if they're absolute
            if (Path.IsPathRooted(pakSettings.ContentDir) && Path.IsPathRooted(pakSettings.OutDir))
            {
                // PakWriter opens OutDir against the working directory, so it is made relative to that.
                Uri contentDir = new Uri(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar);
                // Runs only when both ContentDir and OutDir are absolute; OutDir alone is
                // rewritten, and ContentDir stays absolute.
                Uri outDir = new Uri(pakSettings.OutDir + Path.DirectorySeparatorChar);            // "/v/MakingGames/Software/Pakker/ReferenceContent/Dir2"
                // MakeRelativeUri yields the out folder relative to the working folder, e.g.
                // working "C:\Game\Content\" and out "C:\Game\Content\Dir2\" give "Dir2/". Both
                // bases end in a separator; without it the last folder would be treated as a file
                // name and dropped from the result.
                Uri diff = contentDir.MakeRelativeUri(outDir);                  // "Dir2/"

                // The result uses '/' separators; escaped characters from the URI text are turned
                // back into the plain folder name characters.
                pakSettings.OutDir = Uri.UnescapeDataString(diff.ToString());    // changed path separators
                // A trailing slash, as in "Dir2/", is removed to give "Dir2"; when OutDir equals
                // the working folder the relative text is empty, and the length check keeps the
                // index in range.
                if (pakSettings.OutDir.Length > 0 && pakSettings.OutDir[pakSettings.OutDir.Length - 1] == '/')
                    pakSettings.OutDir = pakSettings.OutDir.Substring(0, pakSettings.OutDir.Length - 1);     // strip last /
            }

            return 0;
        }

        /// <summary>
        /// Each line is filename,pattern[,contentdir], and entries are keyed by filename, so a
        /// later duplicate replaces an earlier one. Returns null on any read error or malformed
        /// line.
        /// </summary>
        static private Dictionary<string, PakSpec> ParseConfigFile(string configFilename)
        {
            Dictionary<string, PakSpec> configs = new Dictionary<string, PakSpec>();

            try
            {
                using (var configFile = new System.IO.StreamReader(configFilename))
                {
                    string[] splitChar = { "," };
                    string description;

                    while (false == configFile.EndOfStream)
                    {
                        description = configFile.ReadLine();
                        // RemoveEmptyEntries drops empty fields, so "a,,b" counts as two values; a
                        // comma inside a pattern splits it and changes the count.
                        string[] split = description.Split(splitChar, StringSplitOptions.RemoveEmptyEntries);

                        // A line that is empty or holds only commas ends reading, and any lines
                        // after it are ignored.
                        if (0 == split.Length)
                            break;          // blank lines sometimes get to the end of the file

                        if (split.Length != 2 && split.Length != 3)
                        {
                            Console.WriteLine("Bad line in config file. Incorrect number of comma-separated values. The line must contain 2 values.");
                            Console.WriteLine("The first is the output filename. The second is the regular expression for file searching.");
                            Console.WriteLine("\t" + description);
                            return null;
                        }

                        // The default leaves ContentDir null for two-value lines, which Main
                        // treats as no override.
                        PakSpec newPakSpec = default(PakSpec);
                        newPakSpec.Filename = split[0];
                        newPakSpec.Pattern = split[1];

                        if (split.Length > 2) newPakSpec.ContentDir = split[2];

                        configs[split[0]] = newPakSpec;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error reading config file " + configFilename);
                Console.WriteLine(e.ToString());
                return null;
            }

            return configs;
        }


        /// <summary>
        /// Holds the values of one config line.
        /// </summary>
        private struct PakSpec
        {
            public string Filename;
            public string Pattern;
            public string ContentDir;
        }
    }
}
