/*
 * Design-time wrapper that lets the editor select, move, undo and delete a runtime Pickup inside
 * an Arena. The fields marked Transactable (transform, sprite template, arena, item) hold the
 * editor's copy of the pickup's state. Update pushes that state onto the Pickup and Refresh pulls
 * item, sprite template and guid back from it. Every transform method ends in UpdateTransform, so
 * the Pickup's placement follows TransformMatrix at once. On undo or redo, Recreate builds a fresh
 * Pickup from the stored fields and adds it to the arena, and OnDelete removes it again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;
using GameWork.Graphics;

using Inversion2D;
using GameWork.Collision;

namespace Inversion2DEditor
{
    /// <summary>
    /// Designtime version of a pickup.
    /// </summary>
    class EditablePickup : EditableObject
    {
        // Transactable members //////////////////////////////////////////////
        [Transactable]
        public Matrix TransformMatrix;
        [Transactable]
        public SimpleSpriteAnimationTemplate SpriteTemplate;
        [Transactable]
        public Arena ContainingArena;
        [Transactable]
        public InventoryItemTemplate Item;
        // Runtime only activity members /////////////////////////////////////
        public Pickup Pickup;

        #region Constructor/Destructor

        /// <summary>
        /// Constructs an editable pickup for an existing pickup.
        /// </summary>
        public EditablePickup(Arena arena, Pickup pickup)
            : base(false)
        {
            // Seeds the editor fields from the existing pickup and adopts its guid as the editing
            // guid, so both share one identity.
            TransformMatrix = pickup.TransformMatrix;
            SpriteTemplate = pickup.SpriteTemplate;
            Pickup = pickup;
            SetEditingGuid(pickup.PickupGuid);

            this.ContainingArena = arena;
        }

        #endregion

        #region EditableObject interface

        public override void SetColor(Color color)
        {
            Pickup.Sprite.Color = color;
        }
        public override void Highlight(Color color) { }
        public override void Unhighlight() { }
        /// <summary>
        /// Equality is by editing guid alone; the argument's type is not checked, so any
        /// EditableObject with the same guid compares equal.
        /// </summary>
        public override bool Equals(EditableObject obj)
        {
            return obj.GetEditingGuid() == GetEditingGuid();
        }
        public override bool IsPersistent() { return true; }
        public override bool IsSelectable() { return true; }
        /// <summary>
        /// Pushes editor state onto the runtime pickup in order: the transform, then the editing
        /// guid, then a fresh asset reference for the item, or null when no item is set.
        /// </summary>
        public override void Update()
        {
            base.Update();
            UpdateTransform();
            Pickup.PickupGuid = GetEditingGuid();

            // Update the item reference, which can change during
            // editing.
            if (null != Item)
                Pickup.Item = new AssetReference<InventoryItemTemplate>(Item);
            else
                Pickup.Item = null;
        }
        /// <summary>
        /// Guid reconciliation runs first; TransformMatrix is not read back here, so it keeps
        /// whatever the editor last set.
        /// </summary>
        public override void Refresh()
        {
            RefreshGUID();

            Item = Pickup.Item;
            SpriteTemplate = Pickup.SpriteTemplate;
        }

        /// <summary>
        /// Refreshes the guid information for this representation.
        /// </summary>
        void RefreshGUID()
        {
            // The pickup's own guid wins when it has one; otherwise the editing guid is used, and
            // a new guid is made only if both are empty, so the pickup never leaves here with
            // Guid.Empty.
            if (Pickup.PickupGuid != Guid.Empty)
            {
                if (GetEditingGuid() != Pickup.PickupGuid)
                    SetEditingGuid(Pickup.PickupGuid);
            }
            else
            {
                Guid guid = GetEditingGuid();
                if (guid == Guid.Empty)
                {
                    // Create a guid for this entity.
                    guid = System.Guid.NewGuid();
                }

                Pickup.PickupGuid = guid;
                SetEditingGuid(guid);
            }
        }

        public void UpdateTransform()
        {
            Pickup.SetTransform(TransformMatrix);
        }

        #endregion

        public override bool Translate(Vector3 translation)
        {
            // Only the translation row changes, so rotation and scale stay intact; for example a
            // translation of (3,1,0) plus (5,2,0) gives (8,3,0).
            TransformMatrix.Translation += translation;
            UpdateTransform();

            return true;
        }

        public override bool Transform(Matrix transform)
        {
            // Order matters: with XNA row-vector matrices the existing transform is applied first
            // and the new one after, so a pure rotation here turns the pickup about the world
            // origin, not about its own position.
            TransformMatrix = Matrix.Multiply(TransformMatrix, transform);
            UpdateTransform();

            return true;
        }

        public override bool SetTransform(Matrix transform)
        {
            TransformMatrix = transform;
            UpdateTransform();
            return true;
        }

        public override Matrix GetTransform()
        {
            return TransformMatrix;
        }

        #region TransactableObject interface

        /// <summary>
        /// No args constructor needed to create this object for transaction 
        /// purposes.
        /// </summary>
        public EditablePickup()
            : base(false)
        {
        }

        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        { Update(); }

        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);

            // Builds a new runtime Pickup from the current transform, sprite template and item
            // plus the given guid, then adds it to the containing arena.
            Pickup = new Pickup(ref TransformMatrix, ref SpriteTemplate, ref guid, Item);
            ContainingArena.AddPickup(Pickup, null);
        }

        public override void OnDelete()
        {
            base.OnDelete();
            ContainingArena.DeletePickup(Pickup);
        }

        #endregion
    }
}
