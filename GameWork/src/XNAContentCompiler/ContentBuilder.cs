using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace XNAContentCompiler
{
    /// <summary>
    /// Builds content files into .xnb files by running the MonoGame content builder (the dotnet tool
    /// mgcb) as a child process. Models go through GameWork's SkinnedModelProcessor, loaded from
    /// GameWorkContentProcessors.dll beside this program.
    /// </summary>
    public class ContentBuilder
    {
        public struct BuildOptions
        {
            public bool bForceUncompressedTextures;
            public bool bMonoGame;
            public string Platform;
        }

        public BuildOptions Options;

        public List<string> itemsToCompile = new List<string>();

        string outputDirectory;

        /// <summary>
        /// With bMonoGame: bin/Content under the current directory, where each file keeps its path
        /// relative to the current directory. Otherwise a temporary folder of this process, where the
        /// files are written flat.
        /// </summary>
        public string OutputDirectory
        {
            get { return outputDirectory; }
        }

        public ContentBuilder( BuildOptions options )
        {
            Options = options;
            if ( options.bMonoGame )
                outputDirectory = Path.GetFullPath( "bin/Content" );
            else
                outputDirectory = Path.Combine( Path.GetTempPath(), "ContentBuilder", Process.GetCurrentProcess().Id.ToString(), "bin/Content" );
        }

        public void Clear()
        {
            itemsToCompile.Clear();
        }

        public void Add( string filename )
        {
            itemsToCompile.Add( filename );
        }

        static string GetProcessor( string filename )
        {
            switch ( Path.GetExtension( filename ).ToLowerInvariant() ) {
                case ".fbx": case ".x": case ".dae": case ".obj": case ".3ds": case ".blend":
                    return "SkinnedModelProcessor";
                case ".png": case ".tga": case ".jpg": case ".dds": case ".bmp":
                    return "TextureProcessor";
            }
            return "";
        }

        /// <summary>
        /// Runs mgcb on every added file. Returns false when mgcb could not be run or a file failed;
        /// buildError then holds mgcb's error lines.
        /// </summary>
        public bool Build( out string buildError )
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string workingDir = Directory.GetCurrentDirectory();
            string platform = string.IsNullOrEmpty( Options.Platform ) ? "DesktopGL" : Options.Platform;

            StringBuilder args = new StringBuilder( "mgcb /quiet" );
            args.Append( " \"/workingDir:" + workingDir + "\"" );
            args.Append( " \"/outputDir:" + outputDirectory + "\"" );
            args.Append( " \"/intermediateDir:" + Path.Combine( Path.GetDirectoryName( outputDirectory ), "obj" ) + "\"" );
            args.Append( " /platform:" + platform );
            args.Append( " \"/reference:" + Path.Combine( baseDir, "GameWorkContentProcessors.dll" ) + "\"" );
            foreach ( string item in itemsToCompile ) {
                string processor = GetProcessor( item );
                args.Append( " /processor:" + processor );
                if ( processor == "TextureProcessor" && Options.bForceUncompressedTextures )
                    args.Append( " /processorParam:TextureFormat=Color" );
                string build = Options.bMonoGame ? item : Path.GetFullPath( item ) + ";" + Path.GetFileName( item );
                args.Append( " \"/build:" + build + "\"" );
            }

            Process mgcb = new Process();
            mgcb.StartInfo.FileName = "dotnet";
            mgcb.StartInfo.Arguments = args.ToString();
            // dotnet finds the local tool mgcb through the tool manifest above this program's folder.
            mgcb.StartInfo.WorkingDirectory = baseDir;
            mgcb.StartInfo.UseShellExecute = false;
            mgcb.StartInfo.RedirectStandardOutput = true;
            mgcb.StartInfo.RedirectStandardError = true;
            mgcb.StartInfo.EnvironmentVariables["DOTNET_ROLL_FORWARD"] = "Major";

            StringBuilder errors = new StringBuilder();
            StringBuilder output = new StringBuilder();
            DataReceivedEventHandler onLine = delegate( object sender, DataReceivedEventArgs e ) {
                if ( e.Data == null )
                    return;
                lock ( output ) {
                    output.AppendLine( e.Data );
                    if ( e.Data.IndexOf( "error", StringComparison.OrdinalIgnoreCase ) >= 0 )
                        errors.AppendLine( e.Data );
                }
            };
            mgcb.OutputDataReceived += onLine;
            mgcb.ErrorDataReceived += onLine;

            try {
                mgcb.Start();
            } catch ( Exception e ) {
                buildError = "Could not run mgcb: " + e.Message;
                return false;
            }
            mgcb.BeginOutputReadLine();
            mgcb.BeginErrorReadLine();
            mgcb.WaitForExit();

            bool bSuccess = mgcb.ExitCode == 0;
            buildError = bSuccess ? errors.ToString() : ( errors.Length > 0 ? errors.ToString() : output.ToString() );
            return bSuccess;
        }
    }
}
