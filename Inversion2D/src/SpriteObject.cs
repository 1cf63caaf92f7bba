using System;
using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class SpriteObject : ScriptableObject
    {
        [DiskSerializable]
        public Guid SpriteGuid;
        public GameSprite Sprite;
        public Vector2 Size = new Vector2(1.0f); //Store the original Size in the SpriteObject so ApplyTransform to the SpriteObject does not repeatedly decay the size

        public SpriteObject()
            : base()
        {
        }

        protected override void OnActivated(GameWorld world)
        {
            base.OnActivated(world);

            // An empty Guid with a sprite already set means the sprite belongs to this object
            // directly and is not looked up in the arena.
            if (Guid.Empty == SpriteGuid && null != Sprite)
            {
                //Handle the case where the SpriteObject is a member of another ScriptableObject and isn't present in the Arena's list directly
                //This can happen with things like PhysicalText, which has all the sprites serialized directly. In this case, the IDs for the SpriteObject never make it
                //to the ScriptableObjects in the Arena
                ActivateSprite();

                return;
            }


            Sprite = world.TheArena.GetSprite(SpriteGuid);
            // Saves the arena sprite's size as the base that SetTransform reapplies.
            Size = Sprite.Size;
            ActivateSprite();
        }

        protected override void OnBeginDeactivation(GameWorld world)
        {
            base.OnBeginDeactivation(world);
            
            Sprite.bActive = false;
            Sprite.bVisible = false;
        }

        protected void ActivateSprite()
        {
            Matrix xform = GetTransform();

            Sprite.bActive = true;
            Sprite.bVisible = true;
            SetTransform(xform, Matrix.Invert(xform));
        }

        public override void SetTransform(Matrix xform, Matrix inverseXform)
        {
            base.SetTransform(xform, inverseXform);
            Sprite.Location = new Vector2(xform.Translation.X, xform.Translation.Y);
            Sprite.XAxis = new Vector2(xform.Right.X, xform.Right.Y);
            // A negative Z in Right × Up means the transform is mirrored, so the sprite's height
            // is flipped to match.
            float upSign =(float)(Math.Sign(Vector3.Cross(xform.Right, xform.Up).Z));
            // Starts from the saved size each time, so repeated transforms do not compound the
            // sign or scale.
            Sprite.Size = Size;
            Sprite.Size.Y *= upSign;
        }
    }
}
