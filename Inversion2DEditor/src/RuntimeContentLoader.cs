/*
 * Loads effects at run time by compiling raw effect source through the XNA content pipeline in
 * memory. The nested contexts supply only what the EffectProcessor needs: a Windows HiDef target,
 * empty directories, an empty parameter set and a logger that writes to the console. LoadEffect
 * reads the source text, wraps it in EffectContent, compiles it and creates an Effect on the given
 * device. Models, songs and fonts are not handled here and return null.
 */
using System;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

using GameWork;
using GameWork.Graphics;
using GameWork.Streaming;

namespace Inversion2DEditor
{
    public class RuntimeContentLoader : SimpleRawContentLoader
    {
        /// <summary>
        /// Sends pipeline log output to the console; messageArgs are never applied, so messages are
        /// printed unformatted.
        /// </summary>
        class BuildLogger : ContentBuildLogger
        {
            public override void LogMessage(string message, params object[] messageArgs)
            {
                System.Console.WriteLine(message);
            }

            public override void LogImportantMessage(string message, params object[] messageArgs)
            {
                System.Console.WriteLine(message);
            }

            public override void LogWarning(string helpLink, ContentIdentity contentIdentity, string message, params object[] messageArgs)
            {
                // Warnings print the source file name, the message and the help link on separate
                // lines.
                System.Console.WriteLine("Warning: " + contentIdentity.SourceFilename + ". \n" + message + "\nhelpLink: " + helpLink);
            }

        }

        /// <summary>
        /// Minimal processor context: fixed Windows and HiDef target, empty configuration and
        /// paths, with dependencies and output files discarded. Nested builds and conversions throw
        /// NotSupportedException, so only processors that need none of them can run with it.
        /// </summary>
        class ProcessorContext : ContentProcessorContext
        {
            public override TargetPlatform TargetPlatform
            { get { return TargetPlatform.Windows; } }
            public override GraphicsProfile TargetProfile
            { get { return GraphicsProfile.HiDef; } }
            public override string BuildConfiguration
            { get { return string.Empty; } }
            public override string IntermediateDirectory
            { get { return string.Empty; } }
            public override string OutputDirectory
            { get { return string.Empty; } }
            public override string OutputFilename
            { get { return string.Empty; } }
            public override OpaqueDataDictionary Parameters
            { get { return parameters; } }
            public override ContentBuildLogger Logger { get { return logger; } }

            public override void AddDependency(string filename)
            {

            }
            public override void AddOutputFile(string filename)
            {

            }
            public override TOutput Convert<TInput, TOutput>(TInput input, string processorName, OpaqueDataDictionary processorParameters)
            {
                throw new NotSupportedException();
            }
            public override TOutput BuildAndLoadAsset<TInput, TOutput>(ExternalReference<TInput> sourceAsset, string processorName, OpaqueDataDictionary processorParameters, string importerName)
            {
                throw new NotSupportedException();
            }
            public override ExternalReference<TOutput> BuildAsset<TInput, TOutput>(ExternalReference<TInput> sourceAsset, string processorName, OpaqueDataDictionary processorParameters, string importerName, string assetName)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Each context owns its own empty parameter dictionary and console logger.
            /// </summary>
            OpaqueDataDictionary parameters = new OpaqueDataDictionary();
            ContentBuildLogger logger = new BuildLogger();
        }

        /// <summary>
        /// Importer counterpart with empty directories and a console logger; added dependencies are
        /// ignored.
        /// </summary>
        class ImporterContext : ContentImporterContext
        {
            public override string IntermediateDirectory
            { get { return string.Empty; } }
            public override string OutputDirectory
            { get { return string.Empty; } }
            public override ContentBuildLogger Logger { get { return logger; } }

            public override void AddDependency(string filename)
            {

            }

            ContentBuildLogger logger = new BuildLogger();
        }

        public override Effect LoadEffect(GraphicsDevice device, string sourceFilename)
        {
            // Handles are declared outside the try so finally can release whatever was opened; any
            // open or read failure is logged and leaves sourceText null, which makes the method
            // return null.
            Stream stream = null;
            StreamReader reader = null;
            string sourceText = null;
            try
            {
                stream = FileHelpers.OpenDataFile(sourceFilename,false);
                reader = new StreamReader(stream);
                sourceText = reader.ReadToEnd();
                reader.Close();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error loading effect '" + sourceFilename + "'.\n\t" + e.ToString());
            }
            finally
            {
                if (null != reader)
                    reader.Close();
                if (null != stream)
                    stream.Dispose();
            }

            if (null == sourceText)
                return null;

            EffectContent effectContent = new EffectContent();
            // The identity carries the source file name, so pipeline messages about this effect
            // can name the file.
            effectContent.Identity = new ContentIdentity()
            {
                SourceFilename = sourceFilename
            };
            effectContent.EffectCode = sourceText;

            // Effect is a compiled resource, create XNB from raw asset
            EffectProcessor processor = new EffectProcessor();
            ProcessorContext context = new ProcessorContext();

            // Compiles the effect source; unlike read failures, a compile error is not caught here
            // and reaches the caller.
            CompiledEffectContent compiledEffect = processor.Process(effectContent, context);
            // The compiled bytecode from GetEffectCode is used to create the Effect directly on
            // the given device.
            Effect daEffect = new Effect(device, compiledEffect.GetEffectCode());
            return daEffect;
        }
        /// <summary>
        /// This loader does not load these asset kinds and always returns null for them.
        /// </summary>
        public override Model LoadModel(string filename) { return null; }
        public override Song LoadSong(string filename) { return null; }
        public override BitmapFont LoadFont(GraphicsDevice device, string filename) { return null; }

        public RuntimeContentLoader() { }
    }
}
