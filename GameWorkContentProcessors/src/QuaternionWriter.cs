/*
 * Serializes an XNA Quaternion into compiled content as four floats, and reports the runtime type
 * and reader by assembly-qualified name so the loader can rebuild it.
 */
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

using GameWork.Graphics;

namespace GameWork.ContentProcessors
{
    public class QuaternionWriter : ContentTypeWriter<Quaternion>
    {
        protected override void Write(ContentWriter output, Quaternion value)
        {
            // Component order is the wire format: the reading side must consume the floats as X,
            // Y, Z, then W.
            output.Write(value.X);
            output.Write(value.Y);
            output.Write(value.Z);
            output.Write(value.W);
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return typeof(Quaternion).AssemblyQualifiedName;
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return typeof(QuaternionReader).AssemblyQualifiedName;
        }
    }
}
