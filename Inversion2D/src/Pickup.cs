/*
 * Represents a collectible in the arena. It owns a transform, a square collision mesh, an optional
 * animated sprite and an optional inventory item, and it passes touches to its template or to
 * PickupTemplate.DefaultTouch. An Init overload sets the transform, item and collision mesh.
 * Activation creates the sprite and writes a spawn event to the replay system, and each update
 * while fully active writes a keep-alive event. Deactivation clears the sprite and, when it
 * finishes, returns the object to the world's pickup pool. StaticInit builds DefaultCollisionMesh,
 * so it must run before a template without its own mesh is used.
 */
using GameWork;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Streaming;
using GameWork.Types;
using Microsoft.Xna.Framework;
using System;

namespace Inversion2D {
	public class Pickup : ScriptableObject, IDiskSerializable {
		public const float			DefaultCollisionSize = 2f;

		[DiskSerializable]
		public Matrix				TransformMatrix;
		[DiskSerializable]
		public Guid					PickupGuid;
		[DiskSerializable]
		public SimpleSpriteAnimationTemplate SpriteTemplate;
		[DiskSerializable]
		public AssetReference<InventoryItemTemplate> Item;

		[NonDuplicatable]
		public Sprite2DAnimating	Sprite;

		[DiskSerializable]
		public uint					SpriteLayer = 16;

		[ExternalReference]
		public PickupTemplate		Template;
		[NonDuplicatable]
		public double				ActivationTime;

		[DiskSerializable]
		public object				AdditionalData;


		public bool					bDynamicEnvironmentPickup;// A pickup spawned dynamically in the environment. Prevents AI from picking up.
		public bool					bAllowLevelAIToPickUp;	// Used as a tool for level designers to help AI pickup during boss fights or other lore-specific events.

		protected static CollisionMesh DefaultCollisionMesh;

		public Pickup() : base(-1) {}
		public Pickup(ref Matrix xform, PickupTemplate template) : base(-1) {
			this.Init(ref xform, template);
		}
		public Pickup(Vector2 location, float angle, ref SimpleSpriteAnimationTemplate spriteTemplate, ref Guid guid, InventoryItemTemplate item) : base(-1) {
			Matrix xform = Matrix.CreateRotationZ(angle);
			xform.Translation += new Vector3(location, 0);

			this.Init(ref xform, ref spriteTemplate, ref guid, item);
		}
		public Pickup(ref Matrix xform, ref SimpleSpriteAnimationTemplate spriteTemplate, ref Guid guid, InventoryItemTemplate item) : base(-1) {
			this.Init(ref xform, ref spriteTemplate, ref guid, item);
		}

		public virtual void Init(ref Matrix xform, PickupTemplate template) {
			// A fresh guid is made on every call, so a pooled pickup gets a new identity each time
			// it is reinitialized.
			Guid guid = TypeHelpers.CreateGuid();

			this.Template = template;

			CollisionMesh allocator = (template.CollisionMesh != null) ? template.CollisionMesh : DefaultCollisionMesh;
			this.CollisionMesh = allocator.LinkInstance(this.CollisionMesh);

			this.Init(ref xform, ref template.SpriteTemplate, ref guid, (template.Item != null) ? template.Item.Asset : null);

			// This runs after the inner Init, which sets the flag to true, so the template's value
			// wins.
			this.bAllowLevelAIToPickUp = template.bAllowLevelAIToPickUp;
		}
		private void Init(ref Matrix xform, ref SimpleSpriteAnimationTemplate spriteTemplate, ref Guid guid, InventoryItemTemplate item) {
			this.TransformMatrix = xform;
			this.Transform = xform;
			this.SpriteTemplate = spriteTemplate;
			this.PickupGuid = guid;

			this.bAllowLevelAIToPickUp = true;

			if (item != null) {
				// An existing reference is reused with only its asset replaced, and a null item
				// clears it, so reinitializing never keeps an earlier item.
				if (this.Item == null) {
					this.Item = new AssetReference<InventoryItemTemplate>(item);
				} else {
					this.Item.Asset = item;
				}
			} else if (this.Item != null) {
				this.Item.Asset = null;
			}

			if (this.CollisionMesh == null) {
				this.CreateCollisionMesh();
			}
			Matrix orthoTransform = xform;
			// Normalizing the axes strips scale from the collision transform. Example: a Right
			// axis of (2, 0, 0) becomes (1, 0, 0).
			orthoTransform.Right = Vector3.Normalize(orthoTransform.Right);
			orthoTransform.Up = Vector3.Normalize(orthoTransform.Up);
			this.CollisionMesh.SetTransform(ref orthoTransform);
		}

		protected override void DoUpdate(GameWorld world, float deltaTime) {
			if (this.IsFullyActive()) {
				world.TheReplaySystem.WritePickupEvent(this, ReplaySystem.EPickupEventType.KeepAlive);
			}

			base.DoUpdate(world, deltaTime);
		}

		protected override void OnActivated(GameWorld world) {
			base.OnActivated(world);

			this.ActivationTime = world.CurrentTime;

			if (this.Template != null && this.Template.OnActivated != null) {
				this.Template.OnActivated(this, world);
			}

			// Recomputed on every activation, this replaces the serialized layer with the one just
			// above the fighters.
			this.SpriteLayer = world.TheArena.Properties.FighterLayer + 1;

			// A template without a texture gets no sprite. RefreshTransform and RemoveSprite both
			// handle a null Sprite.
			if (!string.IsNullOrWhiteSpace(this.SpriteTemplate.Texture)) {
				this.CreateSprite(world.Scene);
			}

			this.SetCollisualVisibility();

			world.TheReplaySystem.WritePickupEvent(this, ReplaySystem.EPickupEventType.SpawnPickup);
		}

		protected override void OnBeginDeactivation(GameWorld world) {
			// The sprite is cleared before the template callback and the base deactivation run.
			this.RemoveSprite();

			if (this.Template != null && this.Template.OnDeactivated != null) {
				this.Template.OnDeactivated(this, world);
			}

			base.OnBeginDeactivation(world);

			world.TheReplaySystem.WritePickupEvent(this, ReplaySystem.EPickupEventType.Deactivate);
		}
		protected override void OnFinishDeactivation(GameWorld world) {
			world.TheArena.RemovePickup(this, world);
			world.PickupPool.Add(this);

			// The object goes back to the pool for reuse, so this flag and the scene are reset
			// here.
			this.bDynamicEnvironmentPickup = false;

			this.SetScene(null);
		}

		public override void Destroy(GameWorld world) {
			this.RemoveSprite();
			base.Destroy(world);
		}

		public void CreateSprite(GameWork.Graphics.Scene scene) {
			if (this.Sprite != null) {
				return;
			}

			Vector2	pos = new Vector2(this.TransformMatrix.Translation.X, this.TransformMatrix.Translation.Y);
			Vector2 axis = new Vector2(this.TransformMatrix.Right.X, this.TransformMatrix.Right.Y);

			this.Sprite = scene.SpawnAnimatingSprite(pos, axis, this.SpriteLayer, ref this.SpriteTemplate);
		}
		private void RemoveSprite() {
			if (this.Sprite != null) {
				this.Sprite.Clear();
			}
			this.Sprite = null;
		}

		public void OnTouch(ScriptableObject other, GameWorld world) {
			if (this.Template != null) {
				this.Template.OnTouch(this, other, world);
			} else {
				PickupTemplate.DefaultTouch(this, other, world);
			}
		}

		public virtual void AddTo(Fighter owner, GameWorld world) {
			if (this.Item == null || this.Item.Asset == null) {
				owner.Inventory.GenericPickups.Add(this);
			} else if (this.Item.Asset.CanAddTo(owner)) {
				InventoryItem item = this.Item.Asset.CreateItem();
				item.AddTo(owner, world);
			}
		}

		private void CreateCollisionMesh() {
			this.CollisionMesh = AllocateCollisionMesh(new Vector2(DefaultCollisionSize));
			this.CollisionMesh.SetTransform(ref this.TransformMatrix);
		}

		public static CollisionMesh AllocateCollisionMesh(Vector2 size) {
			Vector3[] vertices = new Vector3[4];
			// The corners run counterclockwise from the top right and are centered on the origin.
			// Example: the default size of 2 gives corners at plus or minus 1 on each axis.
			vertices[0] = new Vector3(size.X, size.Y, 0) * 0.5f;
			vertices[1] = new Vector3(-size.X, size.Y, 0) * 0.5f;
			vertices[2] = new Vector3(-size.X, -size.Y, 0) * 0.5f;
			vertices[3] = new Vector3(size.X, -size.Y, 0) * 0.5f;

			return new CollisionMesh(Matrix.Identity, vertices, false);
		}

		/// <summary>
		/// Example: a pickup at (3, 0) translated by (1, 2, 0) ends at (4, 2).
		/// </summary>
		public void Translate(Vector3 translation) {
			// Moves the pickup by the translation, keeping its rotation and scale.
			this.SetTransform(this.TransformMatrix * Matrix.CreateTranslation(translation));
		}

		protected override void OnSetTransform() {
			base.OnSetTransform();
			// Copied before refreshing, because RefreshTransform reads only TransformMatrix.
			this.TransformMatrix = this.Transform;

			this.RefreshTransform();
		}

		public void RefreshTransform() {
			if (this.Sprite != null) {
				Vector3 pos = this.TransformMatrix.Translation;
				Vector3 dir = this.TransformMatrix.Right;

				this.Sprite.Location = new Vector2(pos.X, pos.Y);
				this.Sprite.XAxis = new Vector2(dir.X, dir.Y);
			}
			this.CollisionMesh.SetTransform(ref this.TransformMatrix);
		}

		#region IDiskSerializable Members
		public void PreSave() {}
		public void PostSave() {}

		public void LoadDependencies() {
			ContentStreamer.LoadContent(this.SpriteTemplate.Texture, EContentType.Texture, 0u);
		}
		public void PostLoad() {}

		public void Serialize(DiskSerializer serializer) {}
		#endregion

		public static void StaticInit() {
			DefaultCollisionMesh = AllocateCollisionMesh(new Vector2(DefaultCollisionSize));
		}
	}
}
