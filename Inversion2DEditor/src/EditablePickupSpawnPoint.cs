/*
 * Edits a pickup spawn point in an arena and keeps a local transform matrix mirrored into the
 * spawn point and into an animated marker sprite in the arena's scene. The constructor makes sure
 * the spawn point has a guid, pulls guid and matrix in through Refresh, and then spawns the
 * sprite. Transform and SetTransform write the matrix to both the field and the model and move the
 * sprite. For undo, the matrix and the arena are transactable: Recreate builds a new model object
 * from the restored matrix and adds it to the arena, PostUndoRedo puts the current object back in
 * the arena's list, and OnDelete removes and destroys it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using GameWork;
using Inversion2D;

namespace Inversion2DEditor
{
    public class EditablePickupSpawnPoint : EditableObject
    {
        #region constants
        public const string SpriteTextureName = "Pickups/PickupSpawnPoint";
        #endregion

        #region public members
        public PickupSpawnPoint SpawnPoint;
        #endregion

        #region transactable members
        [Transactable]
        private Matrix TransformMatrix;
        [Transactable]
        private Arena ContainingArena;
        #endregion

        #region private members
        private GameWork.Graphics.Sprite2DAnimating Sprite = null;
        #endregion

        #region construction
        public EditablePickupSpawnPoint(Arena arena, PickupSpawnPoint spawnPoint)
            : base(false)
        {
            SpawnPoint = spawnPoint;
            ContainingArena = arena;

            // Assign a new guid if neccesary
            Guid g = SpawnPoint.GetGuid();
            // An empty guid is replaced and written back to the spawn point, so Refresh sets a
            // usable editing guid.
            if (Guid.Empty == g)
            {
                g = Guid.NewGuid();
                SpawnPoint.SetGuid(g);
            }

            // Refresh must come first: CreateSprite ends in UpdateSprite, which reads
            // TransformMatrix. While Sprite is still null, Refresh skips the sprite.
            Refresh();
            CreateSprite();
        }

        public EditablePickupSpawnPoint()
            : base(false)
        {
        }
        #endregion

        #region EditableObject implementation
        public override bool IsPersistent()
        {
            return true;
        }
        public override bool IsSelectable()
        {
            return true;
        }
        public override void SetColor(Color color)
        {
            throw new NotImplementedException();
        }
        public override void Highlight(Color color)
        {
            Sprite.Color = color;
        }
        public override void Unhighlight()
        {
            Sprite.Color = Color.White;
        }
        public override bool Transform(Matrix transform)
        {
            // The new transform is applied after the current one. For example, translating by
            // (2,0,0) moves the point 2 units along world X whatever its rotation.
            TransformMatrix = TransformMatrix * transform;
            SpawnPoint.Transform = TransformMatrix;
            UpdateSprite();
            return true;
        }
        public override Matrix GetTransform()
        {
            return TransformMatrix;
        }
        public override bool SetTransform(Matrix transform)
        {
            TransformMatrix = transform;
            SpawnPoint.Transform = transform;
            UpdateSprite();
            return true;
        }
        public override bool Translate(Vector3 translation)
        {
            return Transform(Matrix.CreateTranslation(translation));
        }
        public override bool Translate(Vector2 translation)
        {
            // The arena is 2D, so the depth component is fixed at 0.
            return Translate(new Vector3(translation.X, translation.Y, 0));
        }
        public override void Refresh()
        {
            SetEditingGuid(SpawnPoint.GetGuid());
            TransformMatrix = SpawnPoint.Transform;

            if (null != Sprite)
                UpdateSprite();
        }
        public override void Update()
        {
            base.Update();

            // Update is the reverse of Refresh: editing guid and matrix go into the model, then
            // the sprite follows.
            SpawnPoint.SetGuid(GetEditingGuid());
            SpawnPoint.Transform = TransformMatrix;

            UpdateSprite();
        }
        #endregion

        #region IUndoRedoable implementation
        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);

            Logger.Assert(null == SpawnPoint, "PickupSpawnPoint should be null after base.Recreate()", false);
            // The new model object takes only the restored matrix here. It is added to the arena's
            // pickup spawn point list in the arena's scene before the marker sprite is spawned.
            SpawnPoint = new PickupSpawnPoint();
            SpawnPoint.Transform = TransformMatrix;
            
            ScriptableObject.AddScriptableObject(ContainingArena.PickupSpawnPoints, SpawnPoint, ContainingArena.GetScene());
            CreateSprite();
        }

        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            // If there is no model object, a blank one is created and Update gives it the editing
            // guid and matrix before it is put into the arena's list. The second Update then syncs
            // it again.
            if (null == SpawnPoint)
            {
                SpawnPoint = new PickupSpawnPoint();
                Update();
            }
            ScriptableObject.ReplaceScriptableObject(ContainingArena.PickupSpawnPoints, SpawnPoint);
            Update();
        }

        public override void OnDelete()
        {
            base.OnDelete();

            // Order matters: the sprite is stopped, the model is removed from the arena's list by
            // its guid, the model is destroyed, and the field is cleared. Destroy, by contrast,
            // stops only the sprite.
            DestroySprite();

            ScriptableObject.RemoveScriptableObject(ContainingArena.PickupSpawnPoints, SpawnPoint.GetGuid());
            SpawnPoint.Destroy(null);
            SpawnPoint = null;
        }
        public override void Destroy()
        {
            base.Destroy();
            DestroySprite();
        }
        #endregion

        #region Implementation
        void CreateSprite()
        {
            // The sprite starts at the origin with size 1.5 by 1.5 and x-axis (1,0). UpdateSprite
            // then moves it to the matrix's position.
            Sprite = ContainingArena.GetScene().SpawnAnimatingSprite(
                default(Vector2), 
                new Vector2(1.5f), 
                new Vector2(1,0), 
                GameWork.Graphics.RenderCamera.ERenderPass.Regular,
                253, 
                null, 
                SpriteTextureName,
                Color.White, 0, true, 1, 1
                );
            UpdateSprite();
        }
        void DestroySprite()
        {
            if(null != Sprite)
                ContainingArena.GetScene().StopAnimatingSprite(Sprite);
        }
        #region Sprite transform/
        private void UpdateSprite()
        {
            // Only X and Y are used. The sprite's x-axis follows the matrix's Right vector, so
            // rotation and X scale carry over to the marker.
            Sprite.Location = new Vector2(TransformMatrix.Translation.X, TransformMatrix.Translation.Y);
            Sprite.XAxis = new Vector2(TransformMatrix.Right.X, TransformMatrix.Right.Y);
        }
        #endregion

        public override BoundingBox GetBoundingBox()
        {            
            // The corners of a Sprite.Size rectangle centred on the origin are transformed by the
            // matrix, then min and max are taken. For example, with size (1.5,1.5) and a pure
            // translation to (10,4,0), the box runs from (9.25,3.25,0) to (10.75,4.75,0).
            Vector3 v0 = new Vector3(-0.5f * Sprite.Size, 0);
            Vector3 v1 = new Vector3(new Vector2(0.5f, -0.5f) * Sprite.Size, 0);
            Vector3 v2 = new Vector3(0.5f * Sprite.Size, 0);
            Vector3 v3 = new Vector3(new Vector2(-0.5f, 0.5f) * Sprite.Size, 0);
            var t = GetTransform();

            v0 = Vector3.Transform(v0, t);
            v1 = Vector3.Transform(v1, t);
            v2 = Vector3.Transform(v2, t);
            v3 = Vector3.Transform(v3, t);

            Vector3 v_min = Vector3.Min(Vector3.Min(Vector3.Min(v0, v1), v2), v3);
            Vector3 v_max = Vector3.Max(Vector3.Max(Vector3.Max(v0, v1), v2), v3);

            return new BoundingBox(v_min, v_max);
        }
        #endregion
    }
}
