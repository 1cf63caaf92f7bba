/*
 * Reads a Quaternion from compiled content as four consecutive floats in X, Y, Z, W order, and
 * ignores any existing instance that is passed in.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace GameWork.Graphics
{
    /// <inheritdoc/>
    public class QuaternionReader : ContentTypeReader<Quaternion>
    {
        /// <inheritdoc/>
        protected override Quaternion Read(ContentReader input, Quaternion existingInstance)
        {
            return new Quaternion
            {
                X = input.ReadSingle(),
                Y = input.ReadSingle(),
                Z = input.ReadSingle(),
                W = input.ReadSingle(),
            };
        }
    }
}
