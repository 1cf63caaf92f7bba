/*
 * Wraps an Inversion2D.NavPoint for selection, transforms, undo/redo and deletion, and draws it as
 * a sprite in the arena's scene. TransformMatrix and ContainingArena are the Transactable
 * editor-side state. Refresh copies the guid and transform from the nav point into the editor, and
 * Update copies them back. Recreate and PostUndoRedo create or replace the nav point in
 * ContainingArena.NavPoints, and OnDelete removes and destroys it. UpdateSprite dereferences
 * Sprite, so CreateSprite must run before any transform change reaches it.
 */
using System;
using GameWork;

namespace Inversion2DEditor
{
    public class EditableNavPoint : EditableObject
    {
        /// <summary>
        /// Texture CreateSprite uses for the editor sprite.
        /// </summary>
        public const string SpriteTextureName = "Editor/NavPoint";

        /// <summary>
        /// The nav-point.
        /// </summary>
        public Inversion2D.NavPoint SpawnPoint;

        /// <summary>
        /// The transform of the nav-point.
        /// </summary>
        [Transactable]
        private Microsoft.Xna.Framework.Matrix TransformMatrix;

        /// <summary>
        /// The containing arena.
        /// </summary>
        [Transactable]
        private Inversion2D.Arena ContainingArena;

        /// <summary>
        /// The editor sprite used for drawing this editor object.
        /// </summary>
        private GameWork.Graphics.Sprite2DAnimating Sprite;

        /// <summary>
        /// Constructor wrapping an existing nav-point.
        /// </summary>
        public EditableNavPoint(Inversion2D.Arena arena, Inversion2D.NavPoint spawnPoint)
            : base(false)
        {
            SpawnPoint = spawnPoint;
            ContainingArena = arena;
            Guid id = SpawnPoint.GetGuid();
            // A nav point without a guid gets a new one written back to it, so Refresh copies a
            // non-empty id into the editing guid.
            if (Guid.Empty == id)
            {
                id = Guid.NewGuid();
                SpawnPoint.SetGuid(id);
            }
            // Refresh runs while Sprite is still null and skips the sprite update; CreateSprite
            // then positions the sprite from the matrix Refresh loaded.
            Refresh();
            CreateSprite();
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public EditableNavPoint() : base(false) { }

        /// <summary>
        /// All asset changes must be undo/redo-able.
        /// </summary>
        public override bool IsPersistent() { return true; }

        public override bool IsSelectable() { return true; }

        /// <summary>
        /// Colour cannot be set directly; Highlight and Unhighlight tint the sprite instead.
        /// </summary>
        public override void SetColor(Microsoft.Xna.Framework.Color color) { throw new NotSupportedException(); }

        public override void Highlight(Microsoft.Xna.Framework.Color color)
        {
            Sprite.Color = color;
        }

        /// <summary>
        /// White is also the colour CreateSprite gives the sprite, so this returns it to its
        /// spawned look.
        /// </summary>
        public override void Unhighlight()
        {
            Sprite.Color = Microsoft.Xna.Framework.Color.White;
        }

        public override bool Transform(Microsoft.Xna.Framework.Matrix transform)
        {
            // XNA uses row vectors, so the new transform is applied after the existing one: a
            // translation by (2,0,0) moves the point 2 along world X whatever its rotation.
            TransformMatrix *= transform;
            SpawnPoint.Transform = TransformMatrix;
            UpdateSprite();
            return true;
        }

        public override Microsoft.Xna.Framework.Matrix GetTransform()
        {
            return TransformMatrix;
        }

        public override bool SetTransform(Microsoft.Xna.Framework.Matrix transform)
        {
            TransformMatrix = transform;
            SpawnPoint.Transform = transform;
            UpdateSprite();
            return true;
        }

        public override bool Translate(Microsoft.Xna.Framework.Vector3 translation)
        {
            return Transform(Microsoft.Xna.Framework.Matrix.CreateTranslation(translation));
        }

        public override bool Translate(Microsoft.Xna.Framework.Vector2 translation)
        {
            // A 2D move becomes a 3D translation with zero Z.
            return Translate(new Microsoft.Xna.Framework.Vector3(translation.X, translation.Y,0));
        }

        /// <summary>
        /// Pulls state from the nav point into the editor; the sprite is only updated once it
        /// exists.
        /// </summary>
        public override void Refresh()
        {
            SetEditingGuid(SpawnPoint.GetGuid());
            this.TransformMatrix = SpawnPoint.Transform;

            if (null != Sprite)
                UpdateSprite();
        }

        /// <summary>
        /// Pushes the editor's guid and matrix into the nav point, the reverse of Refresh.
        /// </summary>
        public override void Update()
        {
            base.Update();
            SpawnPoint.SetGuid(GetEditingGuid());
            SpawnPoint.Transform = TransformMatrix;

            UpdateSprite();
        }

        /// <summary>
        /// base.Recreate is expected to leave SpawnPoint null; a fresh nav point then takes the
        /// current matrix and is registered in the arena's NavPoints with the scene.
        /// </summary>
        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);
            Logger.Assert(null == SpawnPoint, "NavPoint should be null after base.Recreate()", false);
            this.SpawnPoint = new Inversion2D.NavPoint();
            SpawnPoint.Transform = TransformMatrix;
            Inversion2D.ScriptableObject.AddScriptableObject(ContainingArena.NavPoints, SpawnPoint, ContainingArena.GetScene());
            CreateSprite();
        }

        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            // After an undo or redo that left no nav point, a new one is created, and Update gives
            // it this object's guid and transform before it is put into NavPoints.
            if (null == SpawnPoint)
            {
                SpawnPoint = new Inversion2D.NavPoint();
                Update();
            }
            Inversion2D.ScriptableObject.ReplaceScriptableObject(ContainingArena.NavPoints, SpawnPoint);
            Update();
        }

        /// <summary>
        /// The sprite is stopped, the nav point is removed from NavPoints by guid and destroyed,
        /// and the field is cleared; PostUndoRedo creates a new nav point when it finds null.
        /// </summary>
        public override void OnDelete()
        {
            base.OnDelete();
            DestroySprite();
            Inversion2D.ScriptableObject.RemoveScriptableObject(ContainingArena.NavPoints, SpawnPoint.GetGuid());
            SpawnPoint.Destroy(null);
            SpawnPoint = null;
        }

        /// <summary>
        /// Only the sprite is released here; the nav point stays in the arena.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            DestroySprite();
        }

        private void CreateSprite()
        {
            // The sprite is 1.5 by 1.5, and GetBoundingBox derives its box from this size.
            const float SpriteSize = 1.5f;
            Sprite = ContainingArena.GetScene().SpawnAnimatingSprite(default(Microsoft.Xna.Framework.Vector2), new Microsoft.Xna.Framework.Vector2(SpriteSize), new Microsoft.Xna.Framework.Vector2(1, 0), GameWork.Graphics.RenderCamera.ERenderPass.Regular, 253, null, SpriteTextureName, Microsoft.Xna.Framework.Color.White, 0, true, 1, 1);
            UpdateSprite();
        }

        private void DestroySprite()
        {
            // Guarded because Sprite is null when neither constructor with arguments nor Recreate
            // has run; the field is not cleared afterwards.
            if (null != Sprite)
                ContainingArena.GetScene().StopAnimatingSprite(Sprite);
        }

        /// <summary>
        /// Uses only the X and Y parts of the matrix. With a 90 degree Z rotation, Right is (0,1),
        /// so the sprite's x axis points up.
        /// </summary>
        private void UpdateSprite()
        {
            Sprite.Location = new Microsoft.Xna.Framework.Vector2(TransformMatrix.Translation.X, TransformMatrix.Translation.Y);
            Sprite.XAxis = new Microsoft.Xna.Framework.Vector2(TransformMatrix.Right.X, TransformMatrix.Right.Y);
        }

        /// <summary>
        /// Transforms the four corners of the sprite rectangle centred on the origin and takes
        /// their component-wise min and max. Translated to (10,4) with size 1.5, this gives
        /// (9.25,3.25,0) to (10.75,4.75,0). A 45 degree rotation widens the half-extent to about
        /// 1.06, because the box stays axis-aligned.
        /// </summary>
        public override Microsoft.Xna.Framework.BoundingBox GetBoundingBox()
        {
            Microsoft.Xna.Framework.Vector3[] points = new Microsoft.Xna.Framework.Vector3[4];
            points[0] = new Microsoft.Xna.Framework.Vector3(-0.5f * Sprite.Size, 0);
            points[1] = new Microsoft.Xna.Framework.Vector3(new Microsoft.Xna.Framework.Vector2(0.5f, -0.5f) * Sprite.Size, 0);
            points[2] = new Microsoft.Xna.Framework.Vector3(0.5f * Sprite.Size, 0);
            points[3] = new Microsoft.Xna.Framework.Vector3(new Microsoft.Xna.Framework.Vector2(-0.5f, 0.5f) * Sprite.Size, 0);

            Microsoft.Xna.Framework.Matrix transform = this.GetTransform();
            for (int i = 0; i < points.Length; ++i)
            {
                points[i] = Microsoft.Xna.Framework.Vector3.Transform(points[i], transform);
            }

            Microsoft.Xna.Framework.Vector3 minPoint = Microsoft.Xna.Framework.Vector3.Min(
                                                            Microsoft.Xna.Framework.Vector3.Min(
                                                                Microsoft.Xna.Framework.Vector3.Min(points[0],
                                                                    points[1]), points[2]), points[3]);
            Microsoft.Xna.Framework.Vector3 maxPoint = Microsoft.Xna.Framework.Vector3.Max(
                                                            Microsoft.Xna.Framework.Vector3.Max(
                                                                Microsoft.Xna.Framework.Vector3.Max(points[0],
                                                                    points[1]), points[2]), points[3]);
            return new Microsoft.Xna.Framework.BoundingBox(minPoint, maxPoint);
        }
    }
}
