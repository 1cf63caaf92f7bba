/*
 * Disk-saved sprite settings for a fighter: a texture name, plus center, sprite size and collision
 * size as normalized values.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public struct FighterSpriteDef
    {
        [DiskSerializableAttribute]
        public string TextureName;

        [DiskSerializableAttribute]
        public Microsoft.Xna.Framework.Vector2 NormalizedSpriteCenter;
        
        [DiskSerializableAttribute]
        public float NormalizedSpriteSize;

        [DiskSerializableAttribute]
        public float NormalizedCollisionSize;
    }
}
