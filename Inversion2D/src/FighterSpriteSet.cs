/*
 * Groups the sprite definitions needed to draw a fighter: body parts, damaged head and torso, gibs
 * and a melee weapon. GrenadierSpriteSet adds grenade and explosion textures and a grenade scale,
 * and PumpketonSpriteSet adds lower-arm visuals on top of those.
 */
using GameWork;
using GameWork.Serialization;
using GameWork.Graphics;
using GameWork.Streaming;

namespace Inversion2D
{
    public class FighterSpriteSet
    {
        [DiskSerializable]
        public FighterSpriteDef Head;

        [DiskSerializable]
        public FighterSpriteDef Torso;

        [DiskSerializable]
        public FighterSpriteDef LeftArm;

        [DiskSerializable]
        public FighterSpriteDef RightArm;

        [DiskSerializable]
        public FighterSpriteDef LeftLeg;

        [DiskSerializable]
        public FighterSpriteDef RightLeg;

        [DiskSerializable]
        public FighterSpriteDef DamageHead;

        [DiskSerializable]
        public FighterSpriteDef DamageTorso;

        [DiskSerializable]
        public FighterSpriteDef Gib_Head;
        
        [DiskSerializable]
        public FighterSpriteDef Gib_Torso;

        [DiskSerializable]
        public FighterSpriteDef MeleeWeapon;
    }

    public class GrenadierSpriteSet : FighterSpriteSet
    {
        /// <summary>
        /// Null or empty keeps the grenade projectile's own texture when the visuals are applied.
        /// </summary>
        [DiskSerializable]
        public string GrenadeTexture;

        /// <summary>
        /// Multiplies the grenade projectile's sprite size when applied; zero leaves the size
        /// unchanged.
        /// </summary>
        [DiskSerializable]
        public float GrenadeSpriteScale;
        
        [DiskSerializable]
        public string ExplosionTexture;
    }
    
    public class PumpketonSpriteSet : GrenadierSpriteSet
    {
        /// <summary>
        /// Material for the extra lower-arm bones that PumpketonVisualProperties adds to the
        /// skeleton.
        /// </summary>
        [DiskSerializable]
        public BoneVisualDesc LowerLeftArm;
        
        [DiskSerializable]
        public BoneVisualDesc LowerRightArm;
    }
}
