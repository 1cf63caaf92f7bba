/*
 * A component that ties a GameSprite to its owning ScriptableObject. On activation it uses an
 * assigned sprite, or looks one up in the arena by SpriteGuid and falls back to a new blank
 * sprite. It then folds any XAxis length into Size and makes sure the sprite is in the scene's
 * animating sprites; finished deactivation removes it again. Each update copies the owner's
 * transform, offset by LocalTransform, into the sprite's location, axis and the sign of its
 * height.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Serialization;
using GameWork.Graphics;

namespace Inversion2D
{
    /// <summary>
    /// Allows a GameSprite to be attached to and controlled by a ScriptableObject
    /// </summary>
    public class SpriteComponent : ScriptableComponent
    {
        public SpriteComponent() : base() { }

        #region Overrides
        protected override void OnActivated(GameWorld world, ScriptableObject owner)
        {
            base.OnActivated(world, owner);

            if (null == Sprite)
                Sprite = FindSprite(world);

            if (null == Sprite)
            {
                Logger.LogFailure("Could not find GameSprite with Guid " + SpriteGuid);
                Sprite = new GameSprite();
            }

            Sprite.bActive = true;

            // Folds the axis length into Size: XAxis (2, 0) with Size (3, 3) becomes XAxis (1, 0)
            // with Size (6, 6); a zero-length axis zeroes Size and is left as it is.
            float length = Sprite.XAxis.Length();

            Sprite.Size *= length;

            if( 0 != length )
                Sprite.XAxis /= length;

            // The sprite is added only when it is not already in the pool, so reactivation does
            // not add it twice.
            if (!world.Scene.IsInAnimatingSpritePool(Sprite))
                world.Scene.AddAnimatingSprite(Sprite);
        }

        private GameSprite FindSprite(GameWorld world)
        {
            // Asserts on an empty guid but still performs the lookup.
            Logger.Assert(Guid.Empty != SpriteGuid, "SpriteComponent has invalid SpriteGuid");

            if (world == null || world.TheArena == null)
                return null;

            return world.TheArena.GetSprite(SpriteGuid);
        }

        protected override void OnFinishDeactivation(GameWorld world, ScriptableObject owner)
        {
            base.OnFinishDeactivation(world, owner);

            Logger.Assert(!(null == world), "SpriteComponent.OnFinishDeactivation - world is null");

            if (world != null && world.Scene != null)
                world.Scene.RemoveAnimatingSprite(Sprite);
        }

        public override void DoUpdate(GameWorld world, ScriptableObject owner, float deltaTime)
        {
            UpdateTransform(owner);
        }

        public void UpdateTransform(ScriptableObject owner)
        {
            if (Sprite == null)
            {
                Logger.Assert(EngineGlobalSettings.bEditor, "SpriteComponent.UpdateTransform: missing sprite!");
                return;
            }

            // The local offset is applied before the owner's transform, following XNA's row-vector
            // order.
            Matrix worldXform = LocalTransform * owner.Transform;
            Sprite.Location = new Vector2(worldXform.Translation.X, worldXform.Translation.Y);
            Sprite.XAxis = Vector2.Normalize(new Vector2(worldXform.Right.X, worldXform.Right.Y));

            // A mirrored transform makes Size.Y negative. For example, Right (-1, 0, 0) with Up
            // (0, 1, 0) gives a cross product Z of -1, while a degenerate cross product gives a
            // height of 0.
            float zSign = Math.Sign(Vector3.Cross(worldXform.Right, worldXform.Up).Z);
            Sprite.Size.Y = Math.Abs(Sprite.Size.Y) * zSign;
        }
        #endregion       

        /// <summary>
        /// The GameSprite to attach
        /// </summary>
        public GameSprite Sprite;

        /// <summary>
        /// The guid of the sprite that should be associated with this component
        /// </summary>
        [DiskSerializable]
        public Guid SpriteGuid;

        /// <summary>
        /// The sprite may not be placed exactly at the center of the ScriptableObject. LocalTransform
        /// is relative to owner's transform.
        /// </summary>
        [DiskSerializable]
        public Matrix LocalTransform = Matrix.Identity;
    }
}
