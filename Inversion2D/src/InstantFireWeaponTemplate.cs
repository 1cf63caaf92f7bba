/*
 * Holds the data for a shooting weapon that hits instantly: trace shape and size, damage, and
 * separate squib sprites for hitting the world or an entity.
 */
using GameWork;
using Microsoft.Xna.Framework;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Streaming;

namespace Inversion2D
{
    public class InstantFireWeaponTemplate : ShootingWeaponTemplate
    {
        public EInstantFireTraceShape TraceShape;
        public Vector2 TraceSize;
        public DamageDescriptor Damage;

        public SimpleSpriteAnimationTemplate HitWorldSquib;
        public SimpleSpriteAnimationTemplate HitEntitySquib;

        public InstantFireWeaponTemplate( string name ) : base( name )
        {
            // The damage descriptor takes the template's name.
            Damage.Name = name;
        }
    }
}
