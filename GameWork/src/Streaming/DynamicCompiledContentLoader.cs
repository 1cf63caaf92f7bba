/*
 * Loads game content through the compiled-content base loader, optionally combined with another
 * loader, and in development mode rebuilds stale assets first. Each Load method calls
 * TryCompileContent, which asks ShouldCompileContent whether the source is more than 30 seconds
 * newer than its .xnb and, if so, runs the external content compiler and checks the result by
 * timestamp. The load then tries the inner loader first when it is primary, then the base loader
 * with a path relative to the content root, then the inner loader when it is only a fallback.
 * Prestream skips assets due for a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using XNAContentCompiler;

using GameWork;
using GameWork.Graphics;

namespace GameWork.Streaming
{
    /** A content loader that can wrap another IContentLoader.  It also can "Hotload" XNA content on demand, recompiling if the source file is newer than the compiled content file.
     *
     */
	public class DynamicCompiledContentLoader : CompiledContentLoader
	{
		/// <summary>
		/// Optional second loader; bInternalLoaderIsFallback decides whether it is tried before the
		/// base loader or only after the base loader returns nothing.
		/// </summary>
		IContentLoader InternalLoader = null;
		bool bInternalLoaderIsFallback = false;
		string RawContentPath;
		string CompiledContentPath;

		bool bShouldCompileContent = true;

		/// <summary>
		/// One-entry cache of the last path given to Prestream and its relative form, so repeated
		/// calls for the same path skip recomputing it.
		/// </summary>
		string CachedPrestreamFilepath = null;
		string CachedPrestreamRelativeFilepath = null;

		

		public DynamicCompiledContentLoader( PrestreamingContentManager manager ) : base(manager)
		{
			Init();
		}

		public DynamicCompiledContentLoader( IContentLoader internalLoader, bool bUseInternalLoaderAsFallback ) : base(null)
		{
			InternalLoader = internalLoader;
			bInternalLoaderIsFallback = bUseInternalLoaderAsFallback;
			Init();
		}

		public DynamicCompiledContentLoader( IContentLoader internalLoader, PrestreamingContentManager manager, bool bUseInternalLoaderAsFallback ) : base(manager)
		{
			InternalLoader = internalLoader;
			bInternalLoaderIsFallback = bUseInternalLoaderAsFallback;
			Init();
		}

		/// <summary>
		/// initialize member variables
		/// </summary>
		private void Init()
		{
			RawContentPath = FileHelpers.GetGameDataPath();
			CompiledContentPath = FileHelpers.GetCompiledContentPath();
		}

		/// <summary>
		/// Skips prestreaming of content that is due to be recompiled, otherwise prestreams it by its relative path
		/// </summary>
		public override EPrestreamResult Prestream( string filepath, EContentType type )
		{
			string RelativeFilename;
			if ( filepath == CachedPrestreamFilepath ) {
				RelativeFilename = CachedPrestreamRelativeFilepath;
			} else {
				RelativeFilename = GetRelativeFilename(filepath);
				CachedPrestreamFilepath = filepath;
				CachedPrestreamRelativeFilepath = RelativeFilename;
			}

			string fullSourcePath;
			string fullCompiledPath;
			// Stale content is not prestreamed, leaving it to a Load method, which rebuilds it
			// before loading.
			if ( ShouldCompileContent( type, RelativeFilename, out fullSourcePath, out fullCompiledPath ) ) {
				return EPrestreamResult.NoPrestream;
			}

			return base.Prestream( RelativeFilename, type );
		}

		/// <summary>
		/// GetRelativeFilename returns names unchanged when this is true, and the inner loader's
		/// setting wins when there is one.
		/// </summary>
		public override bool UsesRelativePathing() 
		{
			if ( InternalLoader != null ) {
				return InternalLoader.UsesRelativePathing();
			}
			return base.UsesRelativePathing();
		}

		public override Effect LoadEffect( GraphicsDevice device, string filename ) 
		{
			TryCompileContent( EContentType.Effect, filename );

			Effect resultEffect = null;
			// Exceptions from the primary inner loader are logged and treated as no result so the
			// base loader still gets a try; the final fallback call is not guarded.
			if ( null != InternalLoader && false == bInternalLoaderIsFallback ) {
				try {
					resultEffect = InternalLoader.LoadEffect( device, filename );
				} catch ( Exception e ) {
					Console.WriteLine( e );
				}
			}
			if ( null == resultEffect ) {
				try {
					resultEffect = base.LoadEffect( device, GetRelativeFilename(filename) );
				} catch ( Exception e ) {
					Console.WriteLine( e );
				}
			}
			if ( null == resultEffect && bInternalLoaderIsFallback ) {
				resultEffect = InternalLoader.LoadEffect( device, filename );
			}
			return resultEffect;
		}

		public override Texture2D LoadTexture( GraphicsDevice device, string filename )
		{
			TryCompileContent( EContentType.Texture, filename );

			Texture2D resultTexture = null;
			if ( null != InternalLoader && false == bInternalLoaderIsFallback ) {
				// Unlike LoadEffect, an exception from the primary inner loader is not caught
				// here.
				resultTexture = InternalLoader.LoadTexture( device, filename );
			}
			if ( null == resultTexture ) {

				string RelativeFilename = GetRelativeFilename( filename );

				try {
					resultTexture = base.LoadTexture( device, RelativeFilename );
				} catch ( Exception e ) {
					Console.WriteLine( e );
				}
			}
			if ( null == resultTexture && bInternalLoaderIsFallback ) {
				resultTexture = InternalLoader.LoadTexture( device, filename );
			}
			return resultTexture;
		}

		public override SoundEffect LoadSound( string filename ) 
		{
			TryCompileContent( EContentType.Sound, filename );

			SoundEffect resultSound = null;
			if ( null != InternalLoader && false == bInternalLoaderIsFallback ) {

				resultSound = InternalLoader.LoadSound( filename );
			}

			if ( null == resultSound ) {
				try {
					resultSound = base.LoadSound( GetRelativeFilename(filename) );
				} catch ( Exception e ) {
					Console.WriteLine( e );
				}
			}
			if ( null == resultSound && bInternalLoaderIsFallback ) {

				// Bare names get .wav for the fallback loader, the same extension
				// ShouldCompileContent assumes for sounds.
				if ( Path.GetExtension(filename).Length < 1 ) {
					filename += ".wav";
				}

				resultSound = InternalLoader.LoadSound( filename );
			}
			return resultSound;
		}

		public override Model LoadModel( string filename ) 
		{
			TryCompileContent( EContentType.Model, filename );

			Model resultModel = null;
			if ( null != InternalLoader && false == bInternalLoaderIsFallback ) {

				resultModel = InternalLoader.LoadModel( filename );
			}

			if ( null == resultModel ) {

				// The base call is not wrapped in a try, so its exceptions reach the caller
				// instead of moving on to the fallback; LoadSong and LoadFont behave the same way.
				resultModel = base.LoadModel( GetRelativeFilename(filename) );
			}
			if ( null == resultModel && bInternalLoaderIsFallback ) {

				resultModel = InternalLoader.LoadModel( filename );
			}
			return resultModel;
		}

		public override Song LoadSong( string filename ) 
		{
			TryCompileContent( EContentType.Song, filename );

			Song resultSong = null;
			if ( null != InternalLoader && false == bInternalLoaderIsFallback ) {

				resultSong = InternalLoader.LoadSong( filename );
			}

			if ( null == resultSong ) {

				resultSong = base.LoadSong( GetRelativeFilename(filename) );
			}
			if ( null == resultSong && bInternalLoaderIsFallback ) {

				resultSong = InternalLoader.LoadSong( filename );
			}
			return resultSong;
		}

		public override BitmapFont LoadFont( GraphicsDevice device, string filename )
		{
			TryCompileContent( EContentType.Font, filename );

			BitmapFont resultFont = null;
			if ( null != InternalLoader && false == bInternalLoaderIsFallback ) {

				resultFont = InternalLoader.LoadFont( device, filename );
			}

			if ( null == resultFont ) {
				resultFont = base.LoadFont( device, GetRelativeFilename(filename) );
			}
			if ( null == resultFont && bInternalLoaderIsFallback ) {

				resultFont = InternalLoader.LoadFont( device, filename );
			}
			return resultFont;
		}

		/// <summary>
		/// Example: with game data path C:\Game\Data, the input C:\Game\Data\Textures\hero.png
		/// loses the data path to give \Textures\hero.png, then the leading separator to give
		/// Textures\hero.png. Every occurrence of the data path is removed, not only a leading one.
		/// </summary>
		private string GetRelativeFilename( string filename )
		{
			if ( UsesRelativePathing() )
				return filename;

			// make sure the filepath begins at content base
			filename = filename.Replace( FileHelpers.GetGameDataPath(), "" );

			// correct the path
			if ( filename.StartsWith("\\") || filename.StartsWith("/") ) {
				filename = filename.Remove(0, 1);
			}

			return filename;
		}

        /** Determines if the content given should be compiled check to see if compiled content is older than source content. */
        private bool ShouldCompileContent(EContentType contentType, string filename, out string fullSourcePath, out string fullCompiledPath)
        {
            // Both paths stay null whenever an early check returns false, so callers must test the
            // result before using them.
            fullSourcePath = null;
            fullCompiledPath = null;

            if (bShouldCompileContent == false)
                return false;

            if (EngineGlobalSettings.IsDevMode() == false)
                return false;

			if ( false == TypeHelpers.IsXNAGameStudioInstalled() )
				return false;

            //C:\GameWork_v1_3\Content\Content\ + filename
            fullSourcePath = Path.Combine(RawContentPath, filename);

			// Defaults apply only to names without an extension; an Effect name without one gets
			// none.
			bool bExtensionProvided = false == String.IsNullOrEmpty( Path.GetExtension( fullSourcePath ) );
			if ( false == bExtensionProvided ) {

				// determine extension
				if ( EContentType.Song == contentType ) {
					fullSourcePath += ".mp3";
				} else if ( EContentType.Sound == contentType ) {
					fullSourcePath += ".wav";
				} else if ( EContentType.Model == contentType ) {
					fullSourcePath += ".fbx";
				} else if ( EContentType.Font == contentType ) {
					fullSourcePath += "_0.png";
				} else if ( EContentType.Texture == contentType ) {

					// Inside this branch the check always passes, so .png is added; if that file
					// is missing, the last three characters are swapped to try .tga instead.
					if ( Path.GetExtension( fullSourcePath ).Length < 1 ) {
						fullSourcePath += ".png";
					}
					if ( false == File.Exists( fullSourcePath ) ) {
						fullSourcePath = fullSourcePath.Remove( fullSourcePath.Length - 3 ) + "tga";
					}
				}
			}

            //C:\Program Files (x86)\GameWork\Compiled\Windows\Content\ + filename + .xnb
            fullCompiledPath = FileHelpers.RemoveExtension(fullSourcePath.Replace(RawContentPath, CompiledContentPath)) + ".xnb";

            // The compiled path mirrors the source under the compiled root with .xnb as extension,
            // so Models\ship becomes <raw root>\Models\ship.fbx and <compiled
            // root>\Models\ship.xnb. File.GetLastWriteTime returns a fixed early time for a
            // missing file, so a missing .xnb makes an existing source look newer, and a missing
            // source looks no newer than any .xnb.
            DateTime sourceTime = File.GetLastWriteTime(fullSourcePath);
            DateTime compiledTime = File.GetLastWriteTime(fullCompiledPath);

            // give the Compiled Content a little wiggle room
            if (compiledTime + new TimeSpan(0, 0, 30) > sourceTime) 
            {
                // Only a source more than 30 seconds newer triggers a build: with the .xnb written
                // at t, a source saved at t+20s is skipped and one saved at t+40s is rebuilt.
                return false;
            }

            return true;
        }

		/// <summary>
		/// An existing read-only .xnb blocks the build, logged unless -quiet was given. A build
		/// counts as done only when the compiler process succeeds and the .xnb ends up newer than
		/// the source; otherwise a failure message is printed unless -quiet was given.
		/// </summary>
		protected virtual void TryCompileContent( EContentType contentType, string filename )
		{
			string FullSourcePath;
			string FullCompiledPath;

			bool bShouldCompile = ShouldCompileContent( contentType, filename, out FullSourcePath, out FullCompiledPath );

			if ( false == bShouldCompile ) {
				return;
			}

			if ( File.Exists( FullCompiledPath ) ) {

				// compiled content is write-protected
				FileAttributes fileAttributes = File.GetAttributes( FullCompiledPath );
				if ( (fileAttributes & FileAttributes.ReadOnly) != 0 ) {

					if ( false == EngineGlobalSettings.HasCommandLineArg( "-quiet" ) ) {
						Logger.Log( "Could not compile " + FullSourcePath + " because the target file is read-only" );
					}
					return;
				}
			}

			if ( CompileContent_SeparateProcess( FullSourcePath ) ) {
				DateTime sourceTime = File.GetLastWriteTime( FullSourcePath );
				DateTime destTime = File.GetLastWriteTime( FullCompiledPath );	
				if ( destTime > sourceTime ) {
					return;
				}
			}

			if ( false == EngineGlobalSettings.HasCommandLineArg( "-quiet" ) ) {
				Console.WriteLine( "Could not compile content: " + filename );
			}
		}

		/// <summary>
		/// Runs XNAContentCompiler.exe from the game directory with the quoted source path as its
		/// only argument and waits up to 120000 ms. A timeout, a nonzero exit code or any exception
		/// while starting or waiting yields false.
		/// </summary>
		protected virtual bool CompileContent_SeparateProcess( string filename )
		{
			bool bCompileSuccessful = false;
			try {
				Process contentBuilder = new Process();

				string exePath = FileHelpers.GetGamePath();

				contentBuilder.StartInfo.FileName = Path.Combine( exePath, "XNAContentCompiler.exe" );
				contentBuilder.StartInfo.Arguments = "\"" + filename + "\"";
				contentBuilder.StartInfo.WorkingDirectory = exePath;
				contentBuilder.StartInfo.UseShellExecute = false;

				contentBuilder.Start();

				bCompileSuccessful = contentBuilder.WaitForExit( 120000 );

				if ( false == bCompileSuccessful ) {
					Console.WriteLine( "Content builder process for " + filename + " did not exit within " + 120 + " seconds" );
				}
				else {
					// process completed in reasonable time, see if it exited happily
					if ( 0 != contentBuilder.ExitCode ) {
						Console.WriteLine( "Builder process for " + filename + " did not exit correctly" );
						bCompileSuccessful = false;
					}
				}

			} catch ( Exception e ) {
				Console.WriteLine( e.ToString() );
			}
			return bCompileSuccessful;
		}

		/// <summary>
		/// Builds the file with ContentBuilder inside this process and, on success, copies every
		/// .xnb and .wma file from the builder's output directory into the folder that mirrors the
		/// source's folder under the compiled root, creating it if needed. Build errors are printed
		/// and give false.
		/// </summary>
		protected virtual bool CompileContent_InProcess( string filename )
		{
			XNAContentCompiler.ContentBuilder contentBuilder = new XNAContentCompiler.ContentBuilder( default(XNAContentCompiler.ContentBuilder.BuildOptions) );

			contentBuilder.Clear();
			contentBuilder.Add( filename );

			string buildError;
			bool bCompileSuccessful = contentBuilder.Build( out buildError );
			if ( false == bCompileSuccessful ) {
				Console.WriteLine( "Error building content \"" + filename + "\n\"" + buildError );
				return false;
			}

			// determine where newly-compiled assets are supposed to be stored
			string containingDirectory = Path.GetDirectoryName( filename );
			string writeDestination = containingDirectory.Replace( RawContentPath, CompiledContentPath );

			if ( false == Directory.Exists( writeDestination ) ) {
				Directory.CreateDirectory( writeDestination );
			}

			// move the files into the destination
			string outputDir = contentBuilder.OutputDirectory;

			// xnb & wma files in the ContentBuilder.OutputDirectory will be asset lib - just copy them over to match source structure
			string[] xnbFiles = Directory.GetFiles( outputDir, "*.xnb" );
			string[] wmaFiles = Directory.GetFiles( outputDir, "*.wma" );

			string[] files = new string[xnbFiles.Length + wmaFiles.Length];
			xnbFiles.CopyTo( files, 0 );
			wmaFiles.CopyTo( files, xnbFiles.Length );

			for ( int fileIndex = 0; fileIndex < files.Length; fileIndex++ ) {

				string file = files[fileIndex];

				string filenameNoExt = Path.GetFileNameWithoutExtension( file );
				string fullDestinationFilename = Path.Combine( writeDestination, filenameNoExt + Path.GetExtension( file ) );

				// Overwriting lets a rebuild replace the earlier output.
				File.Copy( file, fullDestinationFilename, true );
			}

			return true;
		}


	}//ContentLoader

}
