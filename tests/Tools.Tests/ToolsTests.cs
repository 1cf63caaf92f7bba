/*
 * Runs the content tools as separate processes against a fresh copy of the test content and checks
 * their exit codes, the .xnb files they write and the report files they leave in GameRecords. One
 * test starts the compiler with no arguments and uses xdotool to look for its window. The last
 * test builds content and then loads it back through ContentStreamer. Each test gets its own
 * folder under Runs, so tests never read each other's output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using GameWork.Graphics;
using GameWork.Streaming;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Tools.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// A minimal service that lets loaders get the graphics device from the
        /// GameServiceContainer set up in the last test.
        /// </summary>
        class DeviceService : IGraphicsDeviceService
        {
            public GraphicsDevice GraphicsDevice { get; set; }
        }

        static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        // A game folder with the test content under Data/.
        static string MakeGameFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every call gets a new folder
            // name.
            string dir = Path.Combine( BinDir, "Runs", Guid.NewGuid().ToString( "N" ) );
            string data = Path.Combine( BinDir, "Data" );
            foreach ( string file in Directory.GetFiles( data, "*", SearchOption.AllDirectories ) ) {
                // Removing the Data folder and its separator leaves the relative path:
                // BinDir/Data/Tex/blank.png becomes Tex/blank.png, which is copied to
                // dir/Data/Tex/blank.png.
                string target = Path.Combine( dir, "Data", file.Substring( data.Length + 1 ) );
                Directory.CreateDirectory( Path.GetDirectoryName( target ) );
                File.Copy( file, target );
            }
            return dir;
        }

        static Process Start( string file, string args, string workingDir )
        {
            ProcessStartInfo info = new ProcessStartInfo( file, args );
            info.WorkingDirectory = workingDir;
            // The environment variables set below only reach the child process when the shell is
            // not used to start it.
            info.UseShellExecute = false;
            // Major lets the dotnet host run a tool built for an older major runtime on a newer
            // one when the older runtime is not installed.
            info.EnvironmentVariables["DOTNET_ROLL_FORWARD"] = "Major";
            return Process.Start( info );
        }

        static int Run( string file, string args, string workingDir )
        {
            Process process = Start( file, args, workingDir );
            // A two-minute limit makes a hung tool fail the test with the command in the message
            // instead of blocking the run.
            Assert.True( process.WaitForExit( 120000 ), file + " " + args + " did not exit" );
            return process.ExitCode;
        }

        static int RunCompiler( string args, string workingDir )
        {
            // The compiler runs under mono, and its path is quoted so that spaces in the bin
            // folder do not split the argument.
            return Run( "mono", "\"" + Path.Combine( BinDir, "XNAContentCompiler.exe" ) + "\" " + args, workingDir );
        }

        [Fact]
        public void Mgcb_WithProcessors_BuildsSkinnedModel()
        {
            string game = MakeGameFolder();
            string output = Path.Combine( game, "out" );
            // dotnet finds the local tool mgcb from the tool manifest above the test's folder.
            int exitCode = Run( "dotnet", "mgcb /workingDir:" + game + " /outputDir:" + output + " /intermediateDir:" + Path.Combine( game, "obj" )
                + " /platform:DesktopGL /reference:" + Path.Combine( BinDir, "GameWorkContentProcessors.dll" )
                + " /processor:SkinnedModelProcessor /build:Data/Models/onebone.x", BinDir );

            Assert.Equal( 0, exitCode );
            // The bytes are read as ASCII so the type names stored in the .xnb can be searched as
            // text; the file should start with XNB followed by the platform letter d.
            string xnb = Encoding.ASCII.GetString( File.ReadAllBytes( Path.Combine( output, "Data/Models/onebone.xnb" ) ) );
            Assert.StartsWith( "XNBd", xnb );
            Assert.Contains( "GameWork.Graphics.SkinningData", xnb );
            Assert.Contains( "GameWork.Graphics.BoneTransformReader", xnb );
        }

        [Fact]
        public void Compiler_MonoGame_BuildsIntoCompiledContentAndWritesReport()
        {
            string game = MakeGameFolder();

            // The inputs are relative Data paths, and the outputs go to CompiledContent without
            // the Data part, so Data/Tex/blank.png becomes CompiledContent/Tex/blank.xnb.
            Assert.Equal( 0, RunCompiler( "-monogame Data/Tex/blank.png Data/Models/onebone.x", game ) );

            Assert.True( File.Exists( Path.Combine( game, "CompiledContent/Tex/blank.xnb" ) ) );
            Assert.True( File.Exists( Path.Combine( game, "CompiledContent/Models/onebone.xnb" ) ) );
            // Assert.Single requires exactly one report in the fresh folder, and the report must
            // name the model input.
            string[] reports = Directory.GetFiles( Path.Combine( game, "GameRecords" ), "ContentBuilder Report *.txt" );
            Assert.Single( reports );
            Assert.Contains( "Data/Models/onebone.x", File.ReadAllText( reports[0] ) );
        }

        [Fact]
        public void Compiler_FullPathAsTheGameCallsIt_BuildsBesideDataInCompiledContent()
        {
            string game = MakeGameFolder();

            // Passes one quoted absolute input path and no options, which is the form the game
            // uses to call the compiler.
            Assert.Equal( 0, RunCompiler( "\"" + Path.Combine( game, "Data/Tex/blank.png" ) + "\"", game ) );

            Assert.True( File.Exists( Path.Combine( game, "CompiledContent/Tex/blank.xnb" ) ) );
        }

        [Fact]
        public void Compiler_OptionBeforeFullPath_BuildsBesideDataInCompiledContent()
        {
            string game = MakeGameFolder();

            Assert.Equal( 0, RunCompiler( "-platform=DesktopGL \"" + Path.Combine( game, "Data/Tex/blank.png" ) + "\"", game ) );

            Assert.True( File.Exists( Path.Combine( game, "CompiledContent/Tex/blank.xnb" ) ) );
        }

        [Fact]
        public void Compiler_MissingInput_WritesErrorReportAndFails()
        {
            string game = MakeGameFolder();

            // A missing input must give exit code 1 and a single error report that names the
            // missing file.
            Assert.Equal( 1, RunCompiler( "-monogame Data/Tex/missing.png", game ) );

            string[] reports = Directory.GetFiles( Path.Combine( game, "GameRecords" ), "ContentBuilder Error Report *.txt" );
            Assert.Single( reports );
            Assert.Contains( "missing.png", File.ReadAllText( reports[0] ) );
        }

        [Fact]
        public void Compiler_NoArguments_OpensForm1()
        {
            // With no arguments the compiler should stay running with a window open instead of
            // building anything and exiting.
            Process compiler = Start( "mono", "\"" + Path.Combine( BinDir, "XNAContentCompiler.exe" ) + "\"", MakeGameFolder() );
            try {
                string windows = "";
                // Asks xdotool for windows with the compiler's title every 500 ms, up to 60 times
                // (about 30 s), and stops as soon as the output is not empty.
                for ( int i = 0; i < 60 && windows.Length == 0; i++ ) {
                    Thread.Sleep( 500 );
                    ProcessStartInfo info = new ProcessStartInfo( "xdotool", "search --name \"XNA Content Compiler\"" );
                    info.UseShellExecute = false;
                    info.RedirectStandardOutput = true;
                    Process query = Process.Start( info );
                    windows = query.StandardOutput.ReadToEnd().Trim();
                    query.WaitForExit();
                }
                // Both conditions must hold: the process is still running and a window with that
                // title was found.
                Assert.False( compiler.HasExited );
                Assert.NotEqual( "", windows );
            } finally {
                // Kills the compiler if it is still running, so a GUI process never outlives the
                // test.
                if ( !compiler.HasExited )
                    compiler.Kill();
            }
        }
    
        [Fact]
        public void ContentStreamer_LoadsBuiltTextureAndSkinnedModel()
        {
            string game = MakeGameFolder();
            Assert.Equal( 0, RunCompiler( "-monogame Data/Tex/blank.png Data/Models/onebone.x", game ) );
            // A HiDef device with default presentation parameters, with no window or game loop.
            GraphicsDevice device = new GraphicsDevice( GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, new PresentationParameters() );
            GameServiceContainer services = new GameServiceContainer();
            services.AddService( typeof( IGraphicsDeviceService ), new DeviceService { GraphicsDevice = device } );

            // What GameLoop sets up before its ContentStreamer.
            GameWork.Performance.EventTimings.Init();
            GraphicsResourceManager<Texture2D>.Initialize( device, null );
            GameWork.Threading.ThreadHelpers.SetThreadID( (int)GameWork.Threading.EThreadID.Simulation );
            // Reads from the CompiledContent folder the compiler just filled; content is then
            // requested by its bare name, without folder or extension.
            ContentStreamer.Init( device, new CompiledContentLoaderCreator( services, Path.Combine( game, "CompiledContent" ) ), false );
            ContentStreamer.LoadContent( "blank", EContentType.Texture );
            ContentStreamer.LoadContent( "onebone", EContentType.Model );
            Texture2D texture = ContentStreamer.GetContent<Texture2D>( "blank", EContentType.Texture, true );
            Model model = ContentStreamer.GetContent<Model>( "onebone", EContentType.Model, true );

            // blank.png is expected to be 4 pixels wide.
            Assert.Equal( 4, texture.Width );
            SkinningData skinning = (SkinningData)model.Tag;
            Assert.Equal( new[] { "Bone0" }, skinning.BoneNames );
            // A single bone named Bone0, with -1 as its only parent index.
            Assert.Equal( new[] { -1 }, skinning.SkeletonHierarchy );
            SkinnedAnimationClip clip = skinning.AnimationClips["Take1"];
            Assert.Equal( 0.5f, clip.Duration, 3 );
            // 30 frames at 60 fps of the bone moving from (0,0,0) to (1,2,3) without rotation.
            Assert.Equal( 30, clip.Transforms.Length );
            Assert.Equal( 1f, clip.Transforms[29].Rotation.W, 4 );
            // The Y translation goes from 0 to 2 over 30 frames, so frame 29 is 2 × 29 / 30 ≈
            // 1.9333, and a rotation W of 1 is the identity quaternion.
            Assert.Equal( 2f * 29 / 30, clip.Transforms[29].Translation.Y, 4 );
        }
    }
}
