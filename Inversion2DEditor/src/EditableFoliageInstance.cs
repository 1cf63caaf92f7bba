/*
 * Wraps a FoliageInstance so the editor can select, move, undo and delete it inside an Arena, and
 * keeps a separate animating sprite in the arena's scene as its visible preview. Each transform
 * change goes to the foliage through the arena and is then mirrored onto the sprite by
 * UpdateSprite, which turns the matrix's translation and right and up axes into sprite location,
 * direction and size. The sprite template and its material are built per texture name, and
 * materials are shared across all instances through a static table keyed by that name. Undo relies
 * on the Transaction copy machinery: the parameterless constructor serves reflection-made copies,
 * and Recreate, PreUndoRedo and PostUndoRedo register the foliage with the arena and its tree
 * again around a restore.
 */
using System;
using Inversion2D;
using GameWork;
using GameWork.Types;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Streaming;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2DEditor
{
	public class EditableFoliageInstance : EditableEntity
	{
		// members
		[EditableAttribute(bCopyTransactable=true)]
		public FoliageInstance Foliage;
		[Transactable]
		private Arena ContainingArena;
        private Sprite2DAnimating Sprite;
        private SimpleSpriteAnimationTemplate SpriteTemplate;

        /// <summary>
        /// Shared by every instance, holding one Material per texture name so that foliage using
        /// the same texture reuses the same material object.
        /// </summary>
        private static HashTableForReferences<Material> SpriteMaterials = new HashTableForReferences<Material>(100);

		/// <summary>
		/// A foliage whose Guid is empty is treated as new: that flag goes to the base, and the
		/// foliage takes its Guid from GetEditingGuid. The Guid is then set back so both sides
		/// agree. The template must exist before CreateSprite, and SetTransform(GetTransform())
		/// pushes the foliage's current matrix through the arena and onto the new sprite.
		/// </summary>
		public EditableFoliageInstance(Arena arena, FoliageInstance foliage)
			: base(Guid.Empty == foliage.Guid)
		{
			Foliage = foliage;
			ContainingArena = arena;

			if (Guid.Empty == foliage.Guid) foliage.Guid = GetEditingGuid();
            SetEditingGuid(foliage.Guid);

            InitSpriteTemplate();
            CreateSprite();
            SetTransform(GetTransform());
		}

		/// <summary>
		/// Used by Transaction, which makes copies through Activator.CreateInstance and then fills
		/// in the transactable fields; no foliage, arena or sprite is set up here.
		/// </summary>
		public EditableFoliageInstance()
			: base(false)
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
        /// The old arena must still be set on entry, because every removal goes through it. The
        /// sprite is stopped in the old scene, and the foliage is taken out of the old arena's
        /// entities and tree. It is then added to the new arena and its tree, and a new sprite is
        /// spawned in the new scene from the existing template.
        /// </summary>
        public void SetContainingArena(Arena arena)
        {
            ContainingArena.GetScene().StopAnimatingSprite(Sprite);
            Sprite = null;
            ContainingArena.RemoveEntity(Foliage.GetGuid());
            Foliage.RemoveFromTree(ContainingArena);
            ContainingArena = arena;
            ContainingArena.AddEntity(Foliage);
            Foliage.ConditionalAddToTree(ContainingArena);
            CreateSprite();
        }

		#region EditableEntity implementation
		public override void SetColor(Color color)
		{
            throw new NotImplementedException();
		}
		public override void Highlight(Color color)
		{
			// not implemented
		}
		public override void Unhighlight()
		{
			// not implemented
		}
		/// <summary>
		/// Post-multiplied, so the given transform applies after the current one under XNA's
		/// row-vector convention. For example, a translation of (5,0,0) moves the world position 5
		/// units along X whatever the rotation.
		/// </summary>
		public override bool Transform(Matrix transform)
		{
            Foliage.SetTransform(ContainingArena, Foliage.GetTransform() * transform);
            UpdateSprite();
            return true;
		}
		public override Matrix GetTransform( )
		{
			return Foliage.GetTransform();
		}
		public override bool SetTransform(Matrix transform)
		{
            Foliage.SetTransform(ContainingArena, transform);
            UpdateSprite();
            return true;
		}

		/// <summary>
		/// Goes through Transform so that the translation is in world space and the sprite follows.
		/// </summary>
		public override bool Translate(Vector3 translation)
		{
			return Transform(Matrix.CreateTranslation(translation));
		}
		/// <summary>
		/// 2D overload; Z is fixed at 0.
		/// </summary>
		public override bool Translate(Vector2 translation)
		{
			return Translate(new Vector3(translation.X, translation.Y, 0.0f));
		}

		public override BoundingBox GetBoundingBox()
		{
			return Foliage.GetBoundingBox();
		}

		/// <summary>
		/// Syncs editor state from the foliage: the layer is clamped and the editing Guid is taken
		/// from the foliage, the reverse of Update's Guid direction.
		/// </summary>
		public override void Refresh()
		{
            ClampLayer();
            SetEditingGuid(Foliage.Guid);
        }
		
		/// <summary>
		/// Pushes editor state into the foliage by writing the editing Guid onto Foliage.Guid, then
		/// redraws the sprite from the current transform.
		/// </summary>
		public override void Update()
		{
			base.Update();
            ClampLayer();
			Foliage.Guid = GetEditingGuid();
            UpdateSprite();
		}
        /// <summary>
        /// Sprite and SpriteTemplate are not transactable, so after a restore they are rebuilt
        /// here. The foliage gets the Guid, is initialised against the arena and added back to it,
        /// and its visual, if there is one, is pointed at the arena's scene.
        /// </summary>
        public override void Recreate(Inversion2DEditor.EditableObject template, System.Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);
            Foliage.Guid = guid;
            Foliage.Init(ContainingArena);
            ContainingArena.AddEntity(Foliage);
            InitSpriteTemplate();
            CreateSprite();
            if( null != Foliage.Visual )
                Foliage.Visual.SetScene(ContainingArena.GetScene());
        }
        /// <summary>
        /// Runs before the restore, so the removal from the tree uses the foliage's current state;
        /// PostUndoRedo adds it back afterwards.
        /// </summary>
        public override void PreUndoRedo(object editor, ETransactionType transacitonType)
        {
            Foliage.RemoveFromTree(ContainingArena);
        }
        /// <summary>
        /// After the restore the foliage is registered with the arena and its tree again, and
        /// Update syncs the Guid, layer and sprite to the restored values.
        /// </summary>
        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            ContainingArena.ReplaceEntity(Foliage);
            Foliage.ConditionalAddToTree(ContainingArena);
            Update();
        }
		/// <summary>
		/// Removes the foliage from the entity list and from the foliage tree by its current
		/// bounds, then destroys the foliage and the sprite. Destroy does the last two steps
		/// without touching the arena.
		/// </summary>
		public override void OnDelete()
		{
			base.OnDelete();
			ContainingArena.RemoveEntity(Foliage.Guid);
            ContainingArena.FoliageTree.RemoveObject(Foliage, Foliage.GetBoundingBox());
            Foliage.Destroy(null);
            DestroySprite();
		}
		public override void Destroy()
		{
			base.Destroy();
            Foliage.Destroy(null);
            DestroySprite();
		}
		public override IEntity GetEntity()
		{
			return Foliage;
		}
		#endregion
		
        /// <summary>
        /// Layer is a uint, so only the upper bound has an effect: 300 becomes 255 and 7 stays 7.
        /// The sprite's layer is kept equal to the foliage's.
        /// </summary>
        private void ClampLayer()
        {
            Foliage.Layer = MiscMath.Clamp<uint>(Foliage.Layer, 0, 255);
            Sprite.Layer = Foliage.Layer;
        }

        /// <summary>
        /// If the foliage has no texture, a fixed default name is assigned. That texture is then
        /// requested from the streamer, and its shared material is looked up or created. The
        /// template draws the texture in white at unit size; the real size and placement come from
        /// UpdateSprite.
        /// </summary>
        private void InitSpriteTemplate()
        {
            // initialize texture name
            string textureName = Foliage.GetTextureName();
            if (null == textureName)
            {
                Foliage.SetTextureName("SkullKingdom/sk_geo_strokes_sml_01");
                textureName = Foliage.GetTextureName();
            }
            ContentStreamer.LoadContent(textureName, EContentType.Texture, 0);

            // material
            Material material = SpriteMaterials.Find(textureName);
            // The first instance with this texture creates the material, and later instances reuse
            // it from the static table.
            if (null == material)
            {
                material = new Material();
                material.Effect = "SpriteBatcher.fx";
                material.Technique = "TransparentTechnique";
                SpriteMaterials.Set(textureName, material);
            }
            // initialize sprite
            SpriteTemplate = new SimpleSpriteAnimationTemplate();
            SpriteTemplate.Material = material;
            SpriteTemplate.Color = Color.White;
            SpriteTemplate.Size = new Vector2(1.0f, 1.0f);
            SpriteTemplate.Texture = textureName;
        }

        /// <summary>
        /// The sprite is spawned with zero location and size, and UpdateSprite sets both straight
        /// away from the foliage transform.
        /// </summary>
        private void CreateSprite()
        {
            // initialize / create sprite
            Sprite = ContainingArena.GetScene().SpawnAnimatingSprite(new Vector2(), new Vector2(), 253u, ref SpriteTemplate);
            UpdateSprite();
        }

        /// <summary>
        /// Does nothing when no sprite exists.
        /// </summary>
        private void DestroySprite()
        {
            if( null != Sprite )
                ContainingArena.GetScene().StopAnimatingSprite(Sprite);
        }

        /// <summary>
        /// Translation gives the location, the normalized Right axis gives the direction, and Size
        /// is twice the lengths of Right and Up. For example, Right (3,0,0) and Up (0,1,0) give
        /// XAxis (1,0) and Size (6,2).
        /// </summary>
        private void UpdateSprite()
        {
            Matrix transform = GetTransform();

            // update sprite location
            Sprite.Location = new Vector2(transform.Translation.X, transform.Translation.Y);
            Sprite.XAxis = Vector2.Normalize(new Vector2(transform.Right.X, transform.Right.Y));
            Sprite.Size = 2.0f * new Vector2(transform.Right.Length(), transform.Up.Length());
        }
	}
}
