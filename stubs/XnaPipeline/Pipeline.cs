// Stand-in for the XNA Game Studio content pipeline (stubs/XnaPipeline): the logger and context
// base classes, and an effect "processor" whose compiled code is the effect's source text. The XNA
// stand-in's Effect draws nothing, so that code is only carried along, never run.
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content.Pipeline
{
    public enum TargetPlatform { Windows, Xbox360, WindowsPhone }

    public class ContentIdentity
    {
        public string SourceFilename { get; set; }
    }

    public abstract class ContentBuildLogger
    {
        public abstract void LogMessage(string message, params object[] messageArgs);
        public abstract void LogImportantMessage(string message, params object[] messageArgs);
        public abstract void LogWarning(string helpLink, ContentIdentity contentIdentity, string message, params object[] messageArgs);
    }

    public class OpaqueDataDictionary : Dictionary<string, object>
    {
    }

    public sealed class ExternalReference<T>
    {
        public string Filename { get; set; }
    }

    public abstract class ContentImporterContext
    {
        public abstract string IntermediateDirectory { get; }
        public abstract string OutputDirectory { get; }
        public abstract ContentBuildLogger Logger { get; }
        public abstract void AddDependency(string filename);
    }

    public abstract class ContentProcessorContext
    {
        public abstract TargetPlatform TargetPlatform { get; }
        public abstract GraphicsProfile TargetProfile { get; }
        public abstract string BuildConfiguration { get; }
        public abstract string IntermediateDirectory { get; }
        public abstract string OutputDirectory { get; }
        public abstract string OutputFilename { get; }
        public abstract OpaqueDataDictionary Parameters { get; }
        public abstract ContentBuildLogger Logger { get; }
        public abstract void AddDependency(string filename);
        public abstract void AddOutputFile(string filename);
        public abstract TOutput Convert<TInput, TOutput>(TInput input, string processorName, OpaqueDataDictionary processorParameters);
        public abstract TOutput BuildAndLoadAsset<TInput, TOutput>(ExternalReference<TInput> sourceAsset, string processorName, OpaqueDataDictionary processorParameters, string importerName);
        public abstract ExternalReference<TOutput> BuildAsset<TInput, TOutput>(ExternalReference<TInput> sourceAsset, string processorName, OpaqueDataDictionary processorParameters, string importerName, string assetName);
    }
}

namespace Microsoft.Xna.Framework.Content.Pipeline.Graphics
{
    public class EffectContent
    {
        public ContentIdentity Identity { get; set; }
        public string EffectCode { get; set; }
    }
}

namespace Microsoft.Xna.Framework.Content.Pipeline.Processors
{
    using Microsoft.Xna.Framework.Content.Pipeline.Graphics;

    public class CompiledEffectContent
    {
        private readonly byte[] effectCode;

        public CompiledEffectContent(byte[] effectCode)
        {
            this.effectCode = effectCode;
        }

        public byte[] GetEffectCode()
        {
            return effectCode;
        }
    }

    public class EffectProcessor
    {
        /// <summary>The stand-in's compiled form of an effect is its source text (UTF-8).</summary>
        public virtual CompiledEffectContent Process(EffectContent input, ContentProcessorContext context)
        {
            if (null == input.EffectCode)
                throw new ArgumentNullException("input.EffectCode");
            // No syntax is checked here, so any text, even invalid HLSL, succeeds, whereas XNA's
            // EffectProcessor fails the build on compile errors.
            return new CompiledEffectContent(Encoding.UTF8.GetBytes(input.EffectCode));
        }
    }
}

