using GameWork.Collision;

using GameWork;
using GameWork.Core;
using GameWork.Math3D;
using GameWork.Console;

using Microsoft.Xna.Framework;

namespace ZensaZa
{

/// <summary>
/// Records which arena block was hit, the mesh-level result, and the index of the edge that was
/// touched.
/// </summary>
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

}// ns ZensaZa
