/*
 * Value type holding an arena collision block together with its mesh collision result and an edge
 * index; the constructor only copies the three arguments into the fields.
 */
using GameWork.Collision;

using GameWork;

using Microsoft.Xna.Framework;

namespace Inversion2D
{

public struct ArenaCollisionResult
{
        public ArenaCollisionResult( Arena.CollisionBlock block, MeshCollisionResult result, int edgeIndex )
        {
                Block           = block;
                MeshResult      = result;
                EdgeIndex       = edgeIndex;
        }

        public Arena.CollisionBlock Block;

        public MeshCollisionResult MeshResult;

        public int EdgeIndex;
}

}// ns Inversion2D
