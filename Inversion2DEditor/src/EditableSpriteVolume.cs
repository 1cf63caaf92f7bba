/*
 * Abstract editor for a sprite volume in an arena. Edits go straight to the volume's transform,
 * and a flipbook sprite in the arena's scene mirrors its location and x-axis. Translate, Transform
 * and SetTransform change the volume and then call Refresh, which pushes scene and transform to it
 * and moves the existing sprite. Update also rebuilds the sprite from TextureName and restarts its
 * animation. The undo hooks call the abstract members so subclasses keep their container in step,
 * and every undo path except OnDelete ends in Update.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Graphics;
using System.Windows.Forms;
using Inversion2D;

namespace Inversion2DEditor
{
    public abstract class EditableSpriteVolume : EditableEntity
    {
        #region public members
        [Editable(bCopyTransactable = true)] // So that children can overwrite
        public SpriteVolume EditedObject;
        [Transactable] // So that children can overwrite
        public Arena Arena;
        #endregion

        #region protected members
        /// <summary>
        /// Null before CreateSprite and after DestroySprite. SetColor and GetBoundingBox use it
        /// without checking.
        /// </summary>
        GameWork.Graphics.Sprite2DAnimating Sprite = null;
        [Transactable]
        protected string TextureName;
        #endregion

        #region Construction
        public EditableSpriteVolume(Arena arena, SpriteVolume sv, string texName)
            : base(false)
        {
            Arena = arena;
            EditedObject = sv;
            TextureName = texName;

            SetEditingGuid( EditedObject.GetGuid() );

            CreateSprite();
        }

        public EditableSpriteVolume()
            : base(false)
        {
        }
        #endregion

        #region IEditableObject implementation
        public override Inversion2D.IEntity GetEntity()
        {
            return EditedObject;
        }

        public void SetContainingArena(Arena arena)
        {
            DestroySprite();
            CreateSprite();
        }

        public override void Destroy()
        {
            base.Destroy();

            DestroySprite();
        }

        void CreateSprite()
        {
            // The sprite size comes from the lengths of the Right and Up vectors. For example,
            // Right (2,0) and Up (0,3) give a 2 by 3 sprite at the volume's location, with its
            // x-axis along Right.
            Sprite = Arena.GetScene().SpawnAnimatingSprite(
                EditedObject.Location, 
                new Vector2(EditedObject.Right.Length(), EditedObject.Transform.Up.Length()),
                EditedObject.Right, 
                RenderCamera.ERenderPass.Regular, 
                254, 
                null, 
                TextureName, 
                Color.White, 0, false, 1, 1
                );
        }
        void DestroySprite()
        {
            // Clears the sprite and drops the reference, so a later null check sees it as gone.
            // Calling this twice does nothing the second time.
            if (null != Sprite)
                Sprite.Clear();
            Sprite = null;
        }

        public override void SetColor(Color color)
        {
            Sprite.Color = color;
        }

        public override void Highlight(Color color)
        {
            
        }
        public override void Unhighlight()
        {
            
        }

        public override bool IsPersistent()
        {
            return true;
        }
        public override bool IsSelectable()
        {
            return true;
        }

        /// <summary>
        /// Only repositions the existing sprite; unlike Update it does not rebuild it, so a missing
        /// sprite stays missing.
        /// </summary>
        public override void Refresh()
        {
            EditedObject.SetScene(Arena.GetScene());
            // The volume gets its own current transform back through SetTransform before the
            // sprite reads Location and Right from it.
            EditedObject.SetTransform(GetTransform());

            if (null != Sprite)
                SetSpriteTransform();
        }
        private void SetSpriteTransform()
        {
            Sprite.Location = EditedObject.Location;
            Sprite.XAxis = EditedObject.Right;
        }

        public override void Update()
        {
            EditedObject.SetScene(Arena.GetScene());
            EditedObject.SetTransform(GetTransform());

            // Update always rebuilds the sprite, so a changed TextureName takes effect. A blank or
            // whitespace name leaves no sprite.
            DestroySprite();
            if (null == Sprite && !string.IsNullOrWhiteSpace(TextureName))
                CreateSprite();

            if (null != Sprite)
            {
                // The sprite is tagged with the editing guid.
                Sprite.SpriteGuid = GetEditingGuid();

                UpdateFlipbookParameters();
                
                SetSpriteTransform();
            }
        }
        void UpdateFlipbookParameters()
        {
            // Tile counts are raised to at least 1 before the animation restarts. For example, 0
            // by 0 becomes 1 by 1.
            Sprite.TilesX = Math.Max(Sprite.TilesX, 1);
            Sprite.TilesY = Math.Max(Sprite.TilesY, 1);
            Sprite.InitAnimation(Sprite.TilesX, Sprite.TilesY, 0, -1);
        }

        public override bool Translate(Vector3 translation)
        {
            EditedObject.Transform.Translation += translation;
            Refresh();
            return true;
        }
        public override bool Transform(Matrix transform)
        {
            // Applies the new transform after the existing one, then Refresh syncs the volume and
            // the sprite.
            EditedObject.Transform = Matrix.Multiply(EditedObject.Transform, transform);
            Refresh();
            return true;
        }
        public override bool SetTransform(Matrix transform)
        {
            EditedObject.Transform = transform;
            Refresh();
            return true;
        }
        public override Matrix GetTransform()
        {
            return EditedObject.Transform;
        }

        public override BoundingBox GetBoundingBox()
        {
            // Rather than determine a 3D bounding box, we'll construct a 2D one

            var f = Sprite.XAxis;
            // u is f turned 90 degrees counter-clockwise. For example, location (5,5), XAxis (1,0)
            // and size (4,2) give corners (7,6) and (3,4), so the box is (3,4,0) to (7,6,0).
            var u = new Vector2(-f.Y, f.X);
            Matrix m = Matrix.Identity;
            m.Translation = new Vector3( Sprite.Location, 0 );
            m.Right = new Vector3(f, 0) * Sprite.Size.X;
            m.Up = new Vector3(u, 0) * Sprite.Size.Y;

            Vector2 v0 = Vector2.Transform(new Vector2( 0.5f,  0.5f), m);
            Vector2 v1 = Vector2.Transform(new Vector2(-0.5f, -0.5f), m);
            Vector2 v2 = Vector2.Transform(new Vector2(-0.5f,  0.5f), m);
            Vector2 v3 = Vector2.Transform(new Vector2( 0.5f, -0.5f), m);

            Vector2 v_min = Vector2.Min(Vector2.Min(Vector2.Min(v0, v1), v2), v3);
            Vector2 v_max = Vector2.Max(Vector2.Max(Vector2.Max(v0, v1), v2), v3);

            return new BoundingBox( new Vector3(v_min, 0), new Vector3(v_max,0) );
        }
        #endregion

        #region IUndoRedoable implementation
        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            var existing = GetExisting(GetEditingGuid());
            // OnUndoRedo runs only when a different instance exists under this guid. A missing
            // entity, or the same one, just gets Update.
            if (null != existing && existing != EditedObject)
            {   // This item was re-created, so let the children use the new one
                OnUndoRedo(existing);
            }
            
            Update();
        }
        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);

            OnRecreated();
            Update();
        }
        public override void OnDelete()
        {
            base.OnDelete();

            // The container removal and destruction happen only for a live volume. The sprite is
            // removed in either case.
            if (null != EditedObject)
            {
                OnDeleted();
                DestroyEditedObject();
                EditedObject = null;
            }

            DestroySprite();
        }
        /// <summary>
        /// Subclasses may override this. The default passes null to the volume's Destroy.
        /// </summary>
        protected virtual void DestroyEditedObject()
        {
            EditedObject.Destroy(null);
        }
        #endregion

        #region Abstract members
        /// <param name="guid">EditableEntity.GetEditingGuid</param>
        protected abstract SpriteVolume GetExisting(Guid guid);
        protected abstract void OnUndoRedo(SpriteVolume existing);
        protected abstract void OnRecreated();
        protected abstract void OnDeleted();
        #endregion
    }
}
