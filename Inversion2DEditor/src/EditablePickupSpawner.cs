/*
 * Editor wrapper around a PickupSpawner entity in an Arena, shown in the scene by an animating
 * sprite that is not saved with the level. The spawner's Transform is the only placement data:
 * every transform call rewrites it and then moves the sprite to match. Refresh copies only the
 * spawner's guid, and Update writes the editing guid back onto it. Undo and redo re-add or replace
 * the spawner entity in the arena, and Recreate also rebuilds the sprite. Deletion and destruction
 * both stop the sprite, and deletion also removes the entity by guid.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;
using GameWork.Graphics;
using Inversion2D;

namespace Inversion2DEditor
{
    /// <summary>
    /// Design time for spawning pickups.
    /// (Placing spawn points in the level for spawning pickups).
    /// </summary>
    public class EditablePickupSpawner : EditableEntity
    {
        [Editable(bCopyTransactable = true)]
        public PickupSpawner Spawner;

        /// <summary>
        /// The arena containing this set of spawn points.
        /// </summary>
        [Transactable]
        Arena ContainingArena;

        /// <summary>
        /// Sprite for the pickup.
        /// We do not want this saved.
        /// </summary>
        Sprite2DAnimating Sprite;

        #region Constructor/Destructor

        /// <summary>
        /// Constructs an editable pickup spawner for an existing spawner.
        /// </summary>
        public EditablePickupSpawner(Arena arena, PickupSpawner spawner)
            : base(false)
        {
            Spawner = spawner;
            ContainingArena = arena;

            SetEditingGuid(spawner.Guid);

            CreateSprite();
        }

        #endregion

        #region EditableObject interface

        public override bool IsPersistent() { return true; }
        public override bool IsSelectable() { return true; }
        public override void SetColor(Color color)
        {
            // Tinting is unsupported and throws; Highlight and Unhighlight below do nothing, so
            // selection never recolours the sprite.
            throw new System.NotSupportedException();
        }
        public override void Highlight(Color color) { }
        public override void Unhighlight() { }
        public override bool Transform(Matrix transform)
        {
            // Composes the new transform after the existing one in row-vector order, then moves
            // the sprite onto the result.
            Spawner.Transform = Spawner.Transform * transform;
            UpdateSprite();
            return true;
        }
        public override Matrix GetTransform()
        {
            return Spawner.Transform;
        }
        public override bool SetTransform(Matrix transform)
        {
            Spawner.Transform = transform;
            UpdateSprite();
            return true;
        }
        public override bool Translate(Vector3 translation)
        {
            // Translation is sent through Transform as a pure translation matrix; the Vector2
            // overload sets Z to 0 and takes the same path.
            return Transform(Matrix.CreateTranslation(translation));
        }
        public override bool Translate(Vector2 translation)
        {
            return Translate(new Vector3(translation.X, translation.Y, 0.0f));
        }
        public override void Refresh()
        {
            // Placement is read straight from Spawner.Transform, so only the guid needs copying
            // back into the editor.
            SetEditingGuid(Spawner.Guid);
        }
        public override void Update()
        {
            base.Update();
            UpdateSprite();
            Spawner.Guid = GetEditingGuid();
        }

        #endregion

        #region TransactableObject interface

        /// <summary>
        /// No args constructor needed to create this object for transaction 
        /// purposes.
        /// </summary>
        public EditablePickupSpawner()
            : base(false)
        {
        }

        /// <summary>
        /// Re-adds the spawner to the arena and builds a new sprite for it, since the no-args
        /// transaction instance starts with no sprite.
        /// </summary>
        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);
            ContainingArena.AddEntity(Spawner);
            CreateSprite();
        }
        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            // Hands the restored Spawner to the arena through ReplaceEntity, then Update moves the
            // sprite and writes the editing guid back onto it.
            ContainingArena.ReplaceEntity(Spawner);
            Update();
        }

        #endregion

        #region Event handlers

        public override void OnDelete()
        {
            base.OnDelete();
            // Remove the spawn point from the arena.
            DestroySprite();
            // The entity is removed by the spawner's guid, so that guid must still be set when
            // OnDelete runs.
            ContainingArena.RemoveEntity(Spawner.Guid);
        }

        public override void Destroy()
        {
            base.Destroy();
            DestroySprite();
        }

        #endregion

        #region Private helpers

        void CreateSprite()
        {
            // The sprite uses the sprite template of the pickup named in the spawner's settings
            // asset and starts at zero location and axis; UpdateSprite then moves it onto the
            // spawner.
            Sprite = ContainingArena.GetScene().SpawnAnimatingSprite(Vector2.Zero, Vector2.Zero, 253u, ref Spawner.Settings.Asset.PickupTemplate.Asset.SpriteTemplate);
            UpdateSprite();
        }
        void DestroySprite()
        {
            // The null check covers instances whose sprite was never created, such as the no-args
            // transaction instance before Recreate.
            if (null != Sprite)
                ContainingArena.GetScene().StopAnimatingSprite(Sprite);
        }
        void UpdateSprite()
        {
            // Only X and Y are used because the sprite is 2D; its heading comes from the
            // transform's right axis, so a 90-degree Z rotation gives XAxis (0,1).
            Sprite.Location = new Vector2(Spawner.Transform.Translation.X, Spawner.Transform.Translation.Y);
            Sprite.XAxis = new Vector2(Spawner.Transform.Right.X, Spawner.Transform.Right.Y);
        }

        #endregion

        public override IEntity GetEntity()
        {
            return Spawner;
        }
    }
}
