/*
 * Base class whose virtual ReceiveExplosion returns false and ignores the explosion unless a
 * subclass overrides it.
 */
using Microsoft.Xna.Framework;
using Steamworks;

namespace Inversion2D
{
    public class ScriptableProjectileData
    {
        public virtual bool ReceiveExplosion( GameWorld world, ScriptableObject source, float force, float radius )
        {
            return false;
        }
    }
}
