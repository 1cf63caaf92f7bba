/*
 * Lets the editor move, undo and delete a GameSprite inside an Arena, and orders these wrappers by
 * sprite layer. TransformMatrix is the transactable editing state: RefreshTransform builds it from
 * the sprite's location, axis and size, and UpdateTransform writes it back. The matrix's Right and
 * Up axes carry the sprite's scale, and an Up that points opposite to the default flips the
 * sprite's height. When the sprite changes, it is removed from the arena and added again, as
 * Update, PostUndoRedo and SetContainingArena do.
 */
using System;
using Inversion2D;
using GameWork;
using GameWork.Graphics;
using Microsoft.Xna.Framework;
using GameWork.Types;

namespace Inversion2DEditor
{
    // Sort pieces of art by layer
    internal struct EditableSpriteSorter : TypeComparer<EditableSprite2DAnimating, EditableSprite2DAnimating>
    {
        #region TypeComparer implementation
        /// <summary>
        /// Ascending by layer, with equal layers comparing as 0. Explicit comparisons are used
        /// because subtracting two uints would wrap instead of going negative.
        /// </summary>
        public int Compare(EditableSprite2DAnimating a, EditableSprite2DAnimating b)
        {
            uint layerA = a.Sprite.Layer;
            uint layerB = b.Sprite.Layer;

            return layerA == layerB ? 0 : (layerA > layerB ? 1 : -1);
        }
        #endregion
    }
    internal struct EditableSpriteReverseSorter : TypeComparer<EditableSprite2DAnimating, EditableSprite2DAnimating>
    {
        #region TypeComparer implementation
        /// <summary>
        /// Same comparison mirrored, so higher layers come first.
        /// </summary>
        public int Compare(EditableSprite2DAnimating a, EditableSprite2DAnimating b)
        {
            uint layerA = a.Sprite.Layer;
            uint layerB = b.Sprite.Layer;

            return layerA == layerB ? 0 : (layerA < layerB ? 1 : -1);
        }
        #endregion
    }

	public class EditableSprite2DAnimating : EditableObject
	{
		// members

		[Transactable]
		public Matrix TransformMatrix;
		[Transactable]
		public Arena ContainingArena;

		[EditableAttribute(bCopyTransactable = true)]
		public GameSprite Sprite;
        [Transactable]
        public Guid BaseBlockGuid;

		/// <summary>
		/// The matrix is built from the sprite's current fields, and the editing Guid is taken from
		/// the sprite's own Guid.
		/// </summary>
		public EditableSprite2DAnimating(Arena arena, GameSprite sprite)
            : base(false)
		{
			Sprite = sprite;
			RefreshTransform();
			ContainingArena = arena;
            SetEditingGuid(sprite.SpriteGuid);
		}

        /// <summary>
        /// The sprite has to be removed through the old arena before the field is replaced.
        /// </summary>
        public void SetContainingArena(Arena arena)
        {
            ContainingArena.RemoveSprite(Sprite);
            ContainingArena = arena;
            ContainingArena.AddSprite(Sprite);
        }
		
		#region EditableEntity implementation

        public override void SetColor(Color color)
        {
            Sprite.Color = color;
        }
		public override void Highlight(Color color)
		{
			// not implemented
		}
		public override void Unhighlight()
		{
			// not implemented
		}
		
        public override bool IsPersistent()
        {
            return true;
        }
        public override bool IsSelectable()
        {
            return true;
        }
        public override void Refresh()
        {
            RefreshTransform();
        }

		/// <summary>
		/// The sprite is removed first and added back last, so the arena sees its new Guid,
		/// flipbook layout and placement. The Guid flows from the editor to the sprite here, the
		/// reverse of the constructor.
		/// </summary>
		public override void Update()
		{
			ContainingArena.RemoveSprite(Sprite);

            UpdateFlipbookParameters();
            Sprite.SpriteGuid = GetEditingGuid();
			UpdateTransform();
			ContainingArena.AddSprite(Sprite);
		}

        /// <summary>
        /// Tile counts below 1 are raised to 1, so 0×3 becomes 1×3, before the animation is
        /// re-initialised with those counts.
        /// </summary>
        private void UpdateFlipbookParameters()
        {
            Sprite.TilesX = Math.Max(Sprite.TilesX, 1);
            Sprite.TilesY = Math.Max(Sprite.TilesY, 1);
            Sprite.InitAnimation(Sprite.TilesX, Sprite.TilesY, 0, -1);
        }

        /// <summary>
        /// Right is the sprite direction scaled by width; Up is that direction turned 90°
        /// counter-clockwise and scaled by height. For example, XAxis (0,1) with Size (4,2) gives
        /// Right (0,4,0) and Up (-2,0,0).
        /// </summary>
        public void RefreshTransform()
        {
            TransformMatrix = Matrix.Identity;
            TransformMatrix.Right = new Vector3(Sprite.XAxis, 0.0f) * Sprite.Size.X;
            TransformMatrix.Up = new Vector3(-Sprite.XAxis.Y, Sprite.XAxis.X, 0.0f) * Sprite.Size.Y;
            TransformMatrix.Translation = new Vector3(Sprite.Location.X, Sprite.Location.Y, 0.0f);
        }

        /// <summary>
        /// Inverse of RefreshTransform. Axis lengths are never negative, so the height's sign is
        /// recovered by comparing Up with the perpendicular of the new XAxis and negating Size.Y
        /// when they point apart. For example, Right (2,0,0) and Up (0,-3,0) give XAxis (1,0) and
        /// Size (2,-3).
        /// </summary>
        public void UpdateTransform()
        {
            Sprite.Location = new Vector2(TransformMatrix.Translation.X, TransformMatrix.Translation.Y);
            Sprite.XAxis = Vector2.Normalize(new Vector2(TransformMatrix.Right.X, TransformMatrix.Right.Y));
            Sprite.Size = new Vector2(TransformMatrix.Right.Length(), TransformMatrix.Up.Length());

			Vector3 defaultUp = new Vector3(-Sprite.XAxis.Y, Sprite.XAxis.X, 0.0f);
			if( Vector3.Dot(defaultUp, TransformMatrix.Up) < 0.0f )
				Sprite.Size.Y *= -1.0f;
        }

        public override bool Translate(Vector3 translation)
		{
            TransformMatrix.Translation += translation;
			UpdateTransform();
			return true;
		}
		/// <summary>
		/// Post-multiplied, so the given transform applies after the current one.
		/// </summary>
		public override bool Transform(Matrix transform)
		{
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

		/// <summary>
		/// Builds a matrix from the sprite's own fields rather than TransformMatrix and maps the
		/// four corners of a unit square centred on the origin through it. The min and max of those
		/// corners give an axis-aligned box around a rotated sprite. For example, location (10,0),
		/// XAxis (1,0) and Size (2,2) give (9,-1) to (11,1), with Z at 0.
		/// </summary>
		public override BoundingBox GetBoundingBox()
		{
            Vector2 xAxis = Sprite.XAxis;
            Vector2 yAxis = new Vector2(-xAxis.Y, xAxis.X);
            Matrix transform = Matrix.Identity;
            transform.Translation = new Vector3(Sprite.Location, 0.0f);
            transform.Right = new Vector3(xAxis, 0.0f) * Sprite.Size.X;
            transform.Up = new Vector3(yAxis, 0.0f) * Sprite.Size.Y;

            Vector2 A = Vector2.Transform(new Vector2(0.5f, 0.5f), transform);
            Vector2 B = Vector2.Transform(new Vector2(-0.5f, -0.5f), transform);
            Vector2 C = Vector2.Transform(new Vector2(-0.5f, 0.5f), transform);
            Vector2 D = Vector2.Transform(new Vector2(0.5f, -0.5f), transform);

            Vector2 min = Vector2.Min(Vector2.Min(Vector2.Min(A, B), C), D);
            Vector2 max = Vector2.Max(Vector2.Max(Vector2.Max(A, B), C), D);

            return new BoundingBox(new Vector3(min, 0.0f), new Vector3(max, 0.0f));
		}
		#endregion

        #region EditableObject Load/Create/Destroy
        // Generic constructor
        public EditableSprite2DAnimating()
            : base(false)
        {
        }
        /// <summary>
        /// The sprite is re-added so the arena takes in the restored values, then Update applies
        /// the flipbook, Guid and transform.
        /// </summary>
        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            ContainingArena.RemoveSprite(Sprite);
            ContainingArena.AddSprite(Sprite);
            Update();
        }
        /// <summary>
        /// The restored copy takes the given Guid and is added back to its arena before Update
        /// syncs it.
        /// </summary>
        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);
            Sprite.SpriteGuid = guid;
            ContainingArena.AddSprite(Sprite);
            Update();
        }
        /// <summary>
        /// Only takes the sprite out of the arena; nothing else is released.
        /// </summary>
        public override void OnDelete()
        {
            base.OnDelete();
            ContainingArena.RemoveSprite(Sprite);
        }
        #endregion
	}
}
