/*
 * Sets up the visuals for grenade-throwing fighters and for a variant with split arms. Apply first
 * runs the base setup. It then points the fighter's first grenade projectile at the sprite set's
 * grenade and explosion textures, queues those for streaming, and scales the sprite. The variant
 * then grows the skeleton to eight bones and splits two arm bones into upper and lower parts, each
 * lower part with its own material.
 */
using System;
using GameWork;
using GameWork.Serialization;
using GameWork.Graphics;
using GameWork.Streaming;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class GrenadierVisualProperties : FighterVisualProperties
    {
        public GrenadierSpriteSet GrenadierSprites
        {
            get
            {
                // Throws if SpriteSet is not a GrenadierSpriteSet.
                return (GrenadierSpriteSet)SpriteSet;
            }
        }
        
        public GrenadierVisualProperties(Type animatorType) : base(animatorType)
        {
        }
        
        public GrenadierVisualProperties() : base(typeof(GrenadierFighterAnimator))
        {
        }

        public override FighterAnimator CreateAnimator(Fighter fighter)
        {
            return new GrenadierFighterAnimator(this, fighter);
        }

        public override void Apply(Fighter fighter)
        {
            base.Apply(fighter);

            // Uses the first grenade slot, so the fighter's inventory must hold at least one
            // grenade.
            ProjectileTemplate proj = fighter.Inventory.Grenades.Data[0].ProjWeapTemplate.Projectile;
            if (GrenadierSprites.GrenadeTexture != null && GrenadierSprites.GrenadeTexture.Length > 0)
            {
                proj.Texture = GrenadierSprites.GrenadeTexture;
                ContentStreamer.LoadContent(GrenadierSprites.GrenadeTexture, EContentType.Texture, 0);
            }

            if (GrenadierSprites.ExplosionTexture != null && GrenadierSprites.ExplosionTexture.Length > 0)
            {
                proj.ExplosionSprite.Texture = GrenadierSprites.ExplosionTexture;
                ContentStreamer.LoadContent(GrenadierSprites.ExplosionTexture, EContentType.Texture, 0);
            }
            
            // Zero counts as unset; a scale of 1.5, for example, makes the grenade sprite half
            // again as large.
            if (0.0f != GrenadierSprites.GrenadeSpriteScale)
            {
                proj.SpriteSize *= GrenadierSprites.GrenadeSpriteScale;
            }
        }
    }
    
    public class PumpketonVisualProperties : GrenadierVisualProperties
    {
        [DiskSerializable]
        public float HeadRespawnTime;
        
        public PumpketonVisualProperties() : base(typeof(PumpketonAnimator))
        {
        }
        
        public override FighterAnimator CreateAnimator(Fighter fighter)
        {
            return new PumpketonAnimator(this, fighter);
        }

        protected void SplitBone(Graphics.FighterSkeleton skeleton, int to, int from, BoneVisualDesc boneVisual)
        {
            // The new bone hangs from the old one with no angle. Its length is taken before the
            // parent is shortened, so a parent of length 4 gives a new bone of 3 and is itself cut
            // to 3.
            skeleton.Bones[to].ParentIndex = from;
            skeleton.Bones[to].Angle = 0.0f;
            skeleton.Bones[to].Length = skeleton.Bones[from].Length * 0.75f;
            skeleton.ApplyTexturedMaterial(to, boneVisual);
            skeleton.Bones[from].Length *= 0.75f;
        }

        public override void Apply(Fighter fighter)
        {
            base.Apply(fighter);
            
            PumpketonSpriteSet pumpSprites = (PumpketonSpriteSet)SpriteSet;
            
            // Add the extra arm bones: lower left, then lower right.
            Array.Resize(ref fighter.Skeleton.Bones, 0 + 4 + 2 + 2);

            int newBone = 0 + 4 + 2 + 0;
            int parentBone = 3;
            SplitBone(fighter.Skeleton, newBone, parentBone, pumpSprites.LowerLeftArm);

            newBone = 0 + 4 + 2 + 1;
            parentBone = 4;
            SplitBone(fighter.Skeleton, newBone, parentBone, pumpSprites.LowerRightArm);
        }
    }
}
