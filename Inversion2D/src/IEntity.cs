/*
 * Contract for objects held in a GameWorld: identity by Guid, a bounding box, a check on whether
 * the world allows the object, and begin, update, end and destroy hooks, each given the world.
 */
using System;
using Microsoft.Xna.Framework;

// NCrunch pragmas
#pragma warning disable 1591   // Disable "missing XML comment" warning

namespace Inversion2D
{
    public interface IEntity
    {
        Guid GetGuid();

        BoundingBox GetBoundingBox();

        bool IsAllowed( GameWorld world );

        void EntityBegin( GameWorld world );

        void EntityUpdate( GameWorld world, float deltaTime );

        void EntityEnd( GameWorld world );

        void Destroy( GameWorld world );
    }
}
