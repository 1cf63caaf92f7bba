/*
 * Runs either as a headless content build when given command-line arguments or as a Windows Forms
 * window when given none. In build mode, arguments starting with "-" become ContentBuilder options
 * and every other argument becomes an item to compile. After building, it writes a timestamped
 * report into GameRecords and, on success, moves compiled .xnb, .wma and .mp4 outputs into a
 * target folder, recursing through subfolders. ErrorLogger gathers the messages of build errors
 * raised by an MSBuild event source. ComboItemCollection finds name/value items through predicates
 * that read a shared field set just before each lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Microsoft.Build.Framework;

namespace XNAContentCompiler
{
    static class Program
    {
        /// <summary>
        /// Main spins on this field at startup while it is true; nothing in the code clears it, so
        /// only a debugger changing it ends the loop.
        /// </summary>
        static bool bWaitForDebugger = false;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            while (bWaitForDebugger) ;      // Wait for the debugger to attach to this process

            // Every report below is written under this folder, relative to the current directory,
            // so the FileStream constructors would fail if it did not exist.
            if (!Directory.Exists("GameRecords"))
                Directory.CreateDirectory("GameRecords");

            // Any argument selects build mode, which returns a process exit code: 0 on success, 1
            // on a failed build or any exception.
            if (args.Length > 0)
            {
                try
                {
                    if (!BuildContent(args, true))
                    {
                        return 1;
                    }
                }
                catch (Exception e)
                {
                    // Slashes and colons in the current time text are replaced with '-' because
                    // Windows file names cannot contain them; for example "10:05" becomes "10-05".
                    FileStream os = new FileStream("GameRecords/ContentBuilder Crash Report " + DateTime.Now.ToString().Replace('/', '-').Replace(':', '-') + ".txt", FileMode.Create, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(os);
                    sw.Write(e.ToString());
                    sw.Close();
                    os.Close();
                    return 1;
                }
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
            return 0;
        }

        /// <summary>
        /// The suffix checks are case-sensitive, so a name ending in ".PNG" returns false.
        /// </summary>
        private static bool IsImage(string filename)
        {
            return filename.EndsWith(".png") || filename.EndsWith(".tga") || filename.EndsWith(".jpg") || filename.EndsWith(".dds") || filename.EndsWith(".bmp");
        }

        /// <summary>
        /// Arguments are read twice: the first pass fills the options, which the ContentBuilder
        /// constructor needs, and the second pass adds the remaining arguments as items.
        /// </summary>
        private static bool BuildContent(string[] args, bool bForceUncompressedTextures)
        {
            ContentBuilder.BuildOptions buildOptions = new ContentBuilder.BuildOptions();
            buildOptions.bForceUncompressedTextures = bForceUncompressedTextures;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-"))
                {
                    // Only the matching is done in lower case; the platform value is cut from the
                    // original argument, so "-Platform=Windows" yields "Windows".
                    string fixedArg = arg.ToLower();
                    if (fixedArg.Equals("-monogame"))
                    {
                        buildOptions.bMonoGame = true;
                    }
                    else if (fixedArg.StartsWith("-platform="))
                    {
                        string platform = arg.Substring("-platform=".Length);
                        if (string.IsNullOrWhiteSpace(platform))
                        {
                            // Exceptions thrown here reach the catch in Main, which writes a crash
                            // report and returns 1.
                            throw new Exception("specified platform cannot be empty!");
                        }

                        buildOptions.Platform = platform;
                    }
                    else
                    {
                        throw new Exception("Unrecognized command-line argument: " + arg);
                    }
                }
            }

            ContentBuilder contentBuilder = new ContentBuilder(buildOptions);
            // The builder is cleared before items are added, so only this run's arguments are
            // compiled.
            contentBuilder.Clear();

            foreach (string arg in args)
            {
                if (!arg.StartsWith("-")) // skip the command-line options
                {
                    contentBuilder.Add(arg);
                }
            }

            string buildError;

            // Build returns true on success; the error text comes back through buildError and is
            // written to the report either way.
            bool hasError = !contentBuilder.Build(out buildError);

            FileStream os;

            if (hasError)
                os = new FileStream("GameRecords/ContentBuilder Error Report " + DateTime.Now.ToString().Replace('/', '-').Replace(':', '-') + ".txt", FileMode.Create, FileAccess.Write);
            else
                os = new FileStream("GameRecords/ContentBuilder Report " + DateTime.Now.ToString().Replace('/', '-').Replace(':', '-') + ".txt", FileMode.Create, FileAccess.Write);

            StreamWriter sw = new StreamWriter(os);
            sw.WriteLine("Error building content \"" + args[0] + "\"\n");
            sw.WriteLine(buildError);

            // On failure the report ends after the error text and nothing is moved.
            if (hasError)
            {
                sw.Close();
                os.Close();
                return false;
            }
            sw.WriteLine("\nBuilt the following content:");
            foreach (string str in contentBuilder.itemsToCompile)
            {
                sw.WriteLine("\t" + str);
            }

            sw.Close();
            os.Close();

            // Uses the directory of the first non-option argument; with {"-monogame",
            // "Data/Textures/a.png"} this gives "Data/Textures".
            string fileDirectory = Path.GetDirectoryName(args.FirstOrDefault(a => !a.StartsWith("-")) ?? args[0]);

            string sourceFolder, targetFolder;
            // MonoGame builds use fixed relative folders; otherwise every "Data" in the source
            // directory is replaced, so "Game/Data/Textures" becomes
            // "Game/CompiledContent/Textures".
            if (contentBuilder.Options.bMonoGame)
            {
                sourceFolder = "bin/Content/Data/";
                targetFolder = "CompiledContent";
            }
            else
            {
                sourceFolder = contentBuilder.OutputDirectory;
                targetFolder = fileDirectory.Replace("Data", "CompiledContent");
            }

            if (!Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
            }

            CopyCompiledFiles(targetFolder, sourceFolder);
            return true;
        }

        /// <summary>
        /// Both paths are made absolute against the current directory and compared as URIs;
        /// UnescapeDataString undoes URI escaping, so base "C:/out/" and path "C:/out/a b.xnb" give
        /// "a b.xnb". If path cannot form an absolute URI it is returned unchanged.
        /// </summary>
        public static string GetRelativePath(string basePath, string path)
        {
            string absolutePath = Path.IsPathRooted(path) ? path : Path.Combine(Environment.CurrentDirectory, path);
            string absoluteBasePath = Path.IsPathRooted(basePath) ? basePath : Path.Combine(Environment.CurrentDirectory, basePath);

            Uri pathUri;
            if (!Uri.TryCreate(absolutePath, UriKind.Absolute, out pathUri))
            {
                return path;
            }

            var relativeUri = new Uri(absoluteBasePath).MakeRelativeUri(pathUri);
            return Uri.UnescapeDataString(relativeUri.ToString());
        }

        /// <summary>
        /// Files are moved, not copied, so the source folder loses its outputs; subfolders are
        /// handled by recursion with the same rules.
        /// </summary>
        public static void CopyCompiledFiles(string targetPath, string sourcePath)
        {
            // A trailing separator makes MakeRelativeUri in GetRelativePath treat the base as a
            // folder rather than a file.
            if (!targetPath.EndsWith("/") && !targetPath.EndsWith("\\"))
                targetPath += "/";
            if (!sourcePath.EndsWith("/") && !sourcePath.EndsWith("\\"))
                sourcePath += "/";

            string[] compiledFiles = Directory.GetFiles(sourcePath, "*.xnb");
            string[] songFiles = Directory.GetFiles(sourcePath, "*.wma");
            string[] videoFiles = Directory.GetFiles(sourcePath, "*.mp4");

            // The three searches are joined into one array so a single loop handles every file
            // type.
            string[] filesToProcess = new string[compiledFiles.Length + songFiles.Length + videoFiles.Length];
            compiledFiles.CopyTo(filesToProcess, 0);
            songFiles.CopyTo(filesToProcess, compiledFiles.Length);
            videoFiles.CopyTo(filesToProcess, compiledFiles.Length + songFiles.Length);
            for (int index = 0; index < filesToProcess.Length; index++)
            {
                string file = filesToProcess[index];
                string relativePath = GetRelativePath(sourcePath, file);
                string path = Path.Combine(targetPath, relativePath);
                // An existing destination file is deleted first because File.Move fails when the
                // target already exists.
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(file, path);
            }

            // Both paths were given a trailing separator above, so endsWithSeparator is true here
            // and toSkip is 0.
            bool endsWithSeparator = sourcePath.EndsWith("/") || sourcePath.EndsWith("\\");
            int toSkip = endsWithSeparator ? 0 : 1;
            foreach (string directory in Directory.GetDirectories(sourcePath))
            {
                string relativePath = directory;
                // When the returned subfolder path starts with sourcePath, that prefix is cut off,
                // leaving a path relative to the source.
                if (relativePath.StartsWith(sourcePath))
                {
                    relativePath = relativePath.Substring(sourcePath.Length + toSkip);
                }

                string absolutePath = Path.IsPathRooted(relativePath)
                    ? relativePath
                    : Path.Combine(sourcePath, relativePath);

                // Only the last path component is kept, so each subfolder is mirrored under the
                // target with the same name before recursing.
                string directoryName = Path.GetFileName(relativePath);

                string newDir = Path.Combine(targetPath, directoryName);

                if (!Directory.Exists(newDir))
                {
                    Directory.CreateDirectory(newDir);
                }

                CopyCompiledFiles(newDir, absolutePath);
            }
        }

        /// <summary>
        /// Splits filters on '|', so "*.xnb|*.wma" runs two searches and concatenates the results;
        /// overlapping patterns can list a file twice.
        /// </summary>
        static string[] GetFiles(string sourceFolder, string filters, System.IO.SearchOption searchOption)
        {
            return filters.Split('|').SelectMany(filter => System.IO.Directory.GetFiles(sourceFolder, filter, searchOption)).ToArray();
        }
    }

    /// <summary>
    /// Records the message text of each build error raised after Initialize; the list grows for the
    /// logger's lifetime and is never cleared.
    /// </summary>
    class ErrorLogger : ILogger
    {
        List<string> errors = new List<string>();
        public List<string> Errors { get { return errors; } }

        LoggerVerbosity verbosity = LoggerVerbosity.Normal;
        string parameters;

        public void Initialize(IEventSource eventSource)
        {
            if (eventSource != null)
            {
                // With a null event source nothing is subscribed and Errors stays empty.
                eventSource.ErrorRaised += new BuildErrorEventHandler(ErrorRaised);
            }
        }

        public void Shutdown() { }

        void ErrorRaised(object sender, BuildErrorEventArgs e)
        {
            // Only the message is kept; file and line details from the event are dropped.
            errors.Add(e.Message);
        }

        /// <summary>
        /// The parameters and verbosity are only stored and returned; they do not change what gets
        /// recorded.
        /// </summary>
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

    public class ComboItem
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public string Other { get; set; }

        public ComboItem(string Name, string Value)
        {
            this.Name = Name;
            this.Value = Value;
        }

        public ComboItem(string Name, string Value, string Other)
        {
            this.Name = Name;
            this.Value = Value;
            this.Other = Other;
        }
    }

    /// <summary>
    /// Each lookup stores its search text in parameter before calling Find, and the predicates
    /// compare against that field, so the field must be set before Find runs.
    /// </summary>
    public class ComboItemCollection : List<ComboItem>
    {
        string parameter;

        bool PredicateName(ComboItem other)
        {
            return other.Name == parameter;
        }

        bool PredicateValue(ComboItem other)
        {
            return other.Value == parameter;
        }

        public bool ContainsName(string Name)
        {
            // Find returns the first item whose Name equals the text by ordinal, case-sensitive
            // string equality, or null when none matches.
            return FindByName(Name) != null;
        }

        public ComboItem FindByName(string Name)
        {
            parameter = Name;
            return Find(PredicateName);
        }

        /// <summary>
        /// Matches Value the same way as FindByName matches Name, returning only whether a match
        /// exists.
        /// </summary>
        public bool ContainsValue(string Value)
        {
            parameter = Value;
            return Find(PredicateValue) != null;
        }
    }
}
