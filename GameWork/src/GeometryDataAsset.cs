/*
 * Defines a game asset that stores a collision mesh as a vertex array and a ushort index array, so
 * indices can address at most 65,536 vertices.
 */
using Microsoft.Xna.Framework;


namespace GameWork
{
    public class GeometryDataAsset : GameAsset
    {
        public Vector3[] CollisionMeshVertices;
        public ushort[] CollisionMeshIndices;

        /// <summary>
        /// Clear all references to other assets.  This is a no-op for GeometryDataAsset
        /// as there are no references to other game assets
        /// </summary>
        public override void ClearReferences()
        {
        }
    }
}
