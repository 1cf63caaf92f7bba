using System.Linq;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

using GameWork.Graphics;

namespace GameWork.ContentProcessors
{
    /// <summary>
    /// BoneTransformWriter is a custom ContentTypeWriter that writes BoneTransform objects to
    /// a binary stream. 
    /// </summary>
    [ContentTypeWriter]
    public class BoneTransformWriter : ContentTypeWriter<BoneTransform>
    {
        /// <summary>
        /// The order is fixed: rotation first, then translation. BoneTransformReader has to read
        /// them back in that same order.
        /// </summary>
        protected override void Write(ContentWriter output, BoneTransform value)
        {
            // Quaternions and Vector3's are both custom value types which also have content
            // writers defined.  So they can be written to the stream using WriteObject, and
            // the appropriate content writer will be used.
            output.WriteObject(value.Rotation);
            // The translation is written raw, as BoneTransformReader reads it with ReadVector3.
            output.Write(value.Translation);
        }

        /// <summary>
        /// This has to name the same type the game asks the content manager for, or loading fails
        /// with a type mismatch.
        /// </summary>
        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            // We need to specify a type which can be passed to the runtime and read
            // back as an BoneTransform.
            return typeof(BoneTransform).AssemblyQualifiedName;
        }

        /// <summary>
        /// A reader that does not mirror Write exactly corrupts every object after it in the .xnb
        /// stream.
        /// </summary>
        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            // We also have to tell the runtime how to read the BoneTransform object
            // back from our binary stream
            return typeof(BoneTransformReader).AssemblyQualifiedName;
        }
    }
}
