/*
 * Places an animated sprite and two collision volume zones, an inner and an outer one, at one
 * transform, with subclasses supplying the materials, mesh templates and sprite setup. EntityBegin
 * calls SetScene, which creates the volumes and per-instance materials on first use, then enables
 * the entity if bAutoEnable is set. EnableFunctionality restarts the sprites and arms
 * OpeningTimer. UpdateTimers, called from EntityUpdate, counts that timer down and then adds both
 * volumes to the world so their actions can fire. DisableFunctionality removes the volumes and
 * stops the sprites.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Serialization;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Audio;
using GameWork.Types;
using Inversion2D.GameLaunching;


namespace Inversion2D
{
    /// <summary>
    /// SpriteVolumes are subspaces of the arena that have a distinct sprite, for special attacks
    /// or powerups.
    /// </summary>
    public abstract class SpriteVolume : ScriptableObject, IEntity, IDiskSerializable
    {
        /// <summary>
        /// Set by EnableFunctionality and cleared by DisableFunctionality.
        /// </summary>
        private bool bFunctionalityEnabled;
        /// <summary>
        /// True only after EnableActions has added the volumes to the world.
        /// </summary>
        private bool bActionsEnabled;
        /// <summary>
        /// Seconds since the last enable, accumulated only while functionality is enabled.
        /// </summary>
        private float EnabledTime;

        protected Material SpriteMaterial;
        protected Material DistortionSpriteMaterial;

        public Sprite2DAnimating MainSprite { get; protected set; }
        public Sprite2DAnimating DistortionSprite { get; protected set; }

        [DiskSerializableAttribute]
        public MeshVolumeZone InnerVolume;

        [DiskSerializableAttribute]
        public MeshVolumeZone OuterVolume;

        protected AssetReference<SoundLibrary> Sounds;

        [EditableAttribute]
        [DiskSerializableAttribute]
        public Vector2 SpriteSize = new Vector2(3.0f);

        /// <summary>
        /// Render layer used by both sprites.
        /// </summary>
        public uint SpriteLayer = 16u;

        /// <summary>
        /// Must stay above zero because UpdateTimers only counts down, and so only enables actions,
        /// while OpeningTimer is positive. The default enables actions on the first timer update.
        /// Both sprite spawns also receive this value doubled.
        /// </summary>
        public float OpeningDelay = 0.0001f;
        protected float OpeningTimer;

        /// <summary>
        /// Shared by all instances. EnableFunctionality overwrites the default action's Layer with
        /// the current arena's fighter layer.
        /// </summary>
        protected static SetFighterLayerAction SetFrontLayerAction;
        protected static SetFighterLayerAction SetDefaultLayerAction;

        [EditableAttribute]
        [DiskSerializableAttribute]
        public bool bAutoEnable;

        [DiskSerializable]
        [Editable]
        /// The game mode specified here must be the only game mode that supports the entity being spawned.  I.e. 
        /// if we want the entity to be spawned in deathmatch only but not in any other game mode, then specify 
        /// EGameTypeMask.Deathmatch.  If we want it to be supported by both deathmatch and hub, then specify
        /// EGameTypeMask.Deathmatch | EGameTypeMask.Hub.
        public EGameTypeMask SupportedGameTypes = EGameTypeMask.All;  




        /// <summary>
        /// Drops the Z part of the translation.
        /// </summary>
        public Vector2 Location
        {
            get
            {
                return new Vector2(Transform.Translation.X, Transform.Translation.Y);
            }
        }

        public Vector2 Right
        {
            get
            {
                return new Vector2(Transform.Right.X, Transform.Right.Y);
            }
        }

        protected abstract Material GetTemplateMaterial();
        protected abstract Material GetDistortionTemplateMaterial();
        protected abstract CollisionMesh GetInnerVolumeTemplate();
        protected abstract CollisionMesh GetOuterVolumeTemplate();

        protected abstract void SetupMainSprite();
        protected abstract void SetupDistortionSprite();
        protected abstract void StopDistortionSprite();
        protected abstract void StopMainSprite();

        /// <summary>
        /// Gets a new Guid; the parameterless constructor sets neither Transform nor Guid.
        /// </summary>
        public SpriteVolume(Matrix xform)
            : base(-1)
        {
            Transform = xform;
            Guid = TypeHelpers.CreateGuid();
        }

        protected SpriteVolume()
            : base(-1)
        {
        }

        public float GetEnabledTime()
        {
            return EnabledTime;
        }
        
        /// <summary>
        /// A volume is removed from the world only when the arena's VolumeZones still holds it, and
        /// it is destroyed either way. A null world skips removal.
        /// </summary>
        public override void Destroy(GameWorld world)
        {
            base.Destroy(world);

            StopSprite();

            if (InnerVolume != null)
            {
                if ((world != null) && (-1 != ArrayHelpers.FindUniqueReference(world.TheArena.VolumeZones, InnerVolume)))
                {
                   InnerVolume.RemoveFromWorld(world);
                }

                InnerVolume.Destroy(world);
            }

            if (OuterVolume != null)
            {
                if ((world != null) && (-1 != ArrayHelpers.FindUniqueReference(world.TheArena.VolumeZones, OuterVolume)))
                {
                    OuterVolume.RemoveFromWorld(world);
                }

                OuterVolume.Destroy(world);
            }
        }

        public override void SetScene(Scene scene)
        {
            // Setting the same scene does nothing, so sprites are not restarted.
            if (scene == Scene)
            {
                return;
            }

            base.SetScene(scene);

            // We're removing ourselves from the world completely
            if (Scene == null)
            {
                // A null scene only stops the sprites; volumes and materials are kept for a later
                // scene.
                StopSprite();
                return;
            }

            // Sprite volume volumes need special initialization.  Because collision meshes cannot be delay-loaded,
            // we need to create our InnerVolume and OuterVolume at this point.
            // Note - only create volumes if they don't exist - volumes will not exist when we first
            // spawn the Sprite Volume, but will exist when we respawn it.
            if (InnerVolume == null)
            {
                // Both volumes are created together, so checking InnerVolume covers both.
                CreateVolumes();
            }

            // No materials are made in the editor, and StartSprite spawns nothing there.
            if (!EngineGlobalSettings.bEditor)
            {
                if (SpriteMaterial == null)
                {
                    SpriteMaterial = new Material();
                    // Each instance gets its own copy of the template material, made once.
                    SpriteMaterial.CopyFrom(GetTemplateMaterial());
                }

                if (DistortionSpriteMaterial == null)
                {
                    DistortionSpriteMaterial = new Material();
                    DistortionSpriteMaterial.CopyFrom(GetDistortionTemplateMaterial());
                }
            }

            // An existing sprite is respawned in the new scene; otherwise sprites wait for
            // EnableFunctionality.
            if (MainSprite != null)
            {
                StopSprite();
                StartSprite();
            }
        }

        protected void CreateVolumes()
        {
            // Each volume gets its own mesh instance from its template, placed at this transform
            // and tagged with this entity's owning client.
            CollisionMesh MeshInst = GetInnerVolumeTemplate().LinkInstance(null);
            MeshInst.SetTransform(ref Transform);
            InnerVolume = new MeshVolumeZone(MeshInst, (short)GetOwningClient());
            InnerVolume.AttachTo(this);
            SetInnerVolumeActions();

            MeshInst = GetOuterVolumeTemplate().LinkInstance(null);
            MeshInst.SetTransform(ref Transform);
            OuterVolume = new MeshVolumeZone(MeshInst, (short)GetOwningClient());
            OuterVolume.AttachTo(this);
            SetOuterVolumeActions();
        }

        protected virtual void SetInnerVolumeActions()
        {
        }

        protected virtual void SetOuterVolumeActions()
        {
            // Front-layer action first, then default-layer; these are the shared static instances.
            OuterVolume.Actions = new ScriptableAction[] { SetFrontLayerAction, SetDefaultLayerAction };
        }

        protected override void OnSetTransform()
        {
            base.OnSetTransform();
            // Keeps both volumes at the entity's transform, so both must already exist.
            SetVolumeTransforms(Transform);
        }

        protected void SetVolumeTransforms(Matrix xform)
        {
            InnerVolume.SetTransform(xform);
            OuterVolume.SetTransform(xform);
        }
        
        public bool IsFunctionalityEnabled()
        {
            return bFunctionalityEnabled;
        }

        public void EnableFunctionality(GameWorld world)
        {
            bFunctionalityEnabled = true;

            // Written into the shared static action, so every sprite volume's outer zone uses the
            // latest arena's fighter layer.
            SetDefaultLayerAction.Layer = (int)world.TheArena.Properties.FighterLayer;

            // Arms the delay that UpdateTimers counts down before calling EnableActions.
            OpeningTimer = OpeningDelay;
            StopSprite();
            StartSprite();
            // OnEnabled resets EnabledTime; an override that skips the base keeps the old value.
            OnEnabled();
        }

        protected virtual void OnEnabled()
        {
            EnabledTime = 0.0f;
        }

        protected void EnableActions(GameWorld world)
        {
            bActionsEnabled = true;
            // The zones' actions can fire only once they are in the world.
            OuterVolume.AddToWorld(world);
            InnerVolume.AddToWorld(world);
        }

        public bool AreActionsEnabled()
        {
            return bActionsEnabled;
        }

        public void DisableFunctionality(GameWorld world, bool bSuccess)
        {
            bFunctionalityEnabled = false;
            bActionsEnabled = false;
            
            // Only OuterVolume is looked up because EnableActions adds both volumes together, so
            // both are removed together.
            if (-1 != ArrayHelpers.FindUniqueReference(world.TheArena.VolumeZones, OuterVolume))
            {
                OuterVolume.RemoveFromWorld(world);
                InnerVolume.RemoveFromWorld(world);
            }
            // Cancels a pending enable so UpdateTimers does not add the volumes back.
            OpeningTimer = 0.0f;
            StopSprite();
            OnDisabled(bSuccess);
        }

        public void UpdateTimers(GameWorld world, float deltaTime)
        {
            if (bFunctionalityEnabled)
            {
                EnabledTime += deltaTime;
            }

            if (OpeningTimer > 0.0f) // only bother if we're actually going to enable actions
            {
                OpeningTimer -= deltaTime;
                // For example, OpeningTimer 0.0001 with deltaTime 0.016 drops below zero on the
                // first update, which enables the actions.
                if (OpeningTimer <= 0.0f)
                {
                    EnableActions(world);
                }
            }
        }

        protected virtual void OnDisabled(bool bSuccess)
        {
        }

        protected virtual void StartSprite()
        {
            if (EngineGlobalSettings.bEditor)
            {
                return;
            }

            // The main sprite is spawned first, then the distortion sprite.
            SpawnMainSprite();
            SpawnDistortionSprite();
        }
        
        protected virtual void SpawnMainSprite()
        {
            // Clears the previous sprite before replacing it.
            if (MainSprite != null)
            {
                MainSprite.Clear();
            }

            MainSprite = Scene.SpawnAnimatingSprite(Location,
                                                    SpriteSize,
                                                    Right,
                                                    RenderCamera.ERenderPass.Regular,
                                                    SpriteLayer,
                                                    SpriteMaterial,
                                                    null,
                                                    Color.White,
                                                    OpeningDelay * 2,
                                                    false);

            SetupMainSprite();
        }
        
        protected void SpawnDistortionSprite()
        {
            // Skipped when no distortion material exists, as in the editor.
            if (DistortionSpriteMaterial == null)
            {
                return;
            }
            
            if (DistortionSprite != null)
            {
                DistortionSprite.Clear();
            }

            // Fixed size of 7 units, drawn in the post-process pass rather than the regular one.
            DistortionSprite = Scene.SpawnAnimatingSprite(Location,
                                                          new Vector2(7.0f),
                                                          Right,
                                                          RenderCamera.ERenderPass.PostProcess,
                                                          SpriteLayer,
                                                          DistortionSpriteMaterial,
                                                          null,
                                                          Color.White,
                                                          OpeningDelay * 2,
                                                          false,
                                                          2,
                                                          3);

            SetupDistortionSprite();
        }

        protected virtual void StopSprite()
        {
            // Subclass stop hooks run only for sprites that exist.
            if (MainSprite != null)
            {
                StopMainSprite();
            }

            if (DistortionSprite != null)
            {
                StopDistortionSprite();
            }
        }

        /**
         * IEntity interface
         */

        public override void GetTransform(out Matrix xform)
        {
            xform = Transform;
        }

        public override void GetInvTransform(out Matrix invXform)
        {
            // The inverse is computed on every call.
            invXform = Matrix.Invert(Transform);
        }

        public BoundingBox GetBoundingBox()
        {
            // Box around the outer volume's world bounding sphere, so the outer volume must exist.
            return BoundingBox.CreateFromSphere(OuterVolume.Mesh.WorldSpaceBoundingSphere);
        }

        public bool IsAllowed( GameWorld world )
        {
            uint supportedGameTypeUint = (uint)SupportedGameTypes;
            // Game mode n maps to bit 1 << n. For example, mode value 3 gives mask 8, and the
            // entity is allowed only if that bit is set in SupportedGameTypes.
            uint gameModeUint = (1u << (int)world.TheGameType.GameMode);
            bool bAllowed = (0 != (supportedGameTypeUint & gameModeUint));
            return bAllowed;
        }

        /**
         * IEntity interface
         */

        public virtual void EntityBegin(GameWorld world)
        {
            // Sprite volume volumes need special initialization.  Because collision meshes cannot be delay-loaded,
            // we need to create our InnerVolume and OuterVolume at this point.
            SetScene(world.Scene);

            // Attaches only volumes not attached to anything, so an existing attachment is left
            // alone.
            if (!InnerVolume.IsAttachedToAny())
            {
                InnerVolume.AttachTo(this);
            }
            if (!OuterVolume.IsAttachedToAny())
            {
                OuterVolume.AttachTo(this);
            }

            if (bAutoEnable)
            {
                EnableFunctionality(world);
            }
        }

        public virtual void EntityUpdate(GameWorld world, float deltaTime)
        {
            // Timers advance even while inactive, so the opening delay and EnabledTime keep
            // running regardless of IsActive.
            UpdateTimers(world, deltaTime);

            if (IsActive())
            {
                Update(world, deltaTime);
            }
        }

        
        public virtual void EntityEnd(GameWorld world)
        {
        }
        
        public void PreSave()
        {
        }

        public void PostSave()
        {
        }

        public virtual void LoadDependencies()
        {
            // Either template material may be null.
            Material mat = GetTemplateMaterial();
            if (mat != null)
            {
                mat.LoadDependencies();
            }

            mat = GetDistortionTemplateMaterial();
            if (mat != null)
            {
                mat.LoadDependencies();
            }
        }

        public virtual void PostLoad()
        {
            SetTransform(Transform);

            FixupActions(InnerVolume);
            FixupActions(OuterVolume);
        }

        private void FixupActions(MeshVolumeZone zone)
        {
            if ((zone == null) || (zone.Actions == null))
            {
                return;
            }

            for (int s = 0; s < zone.Actions.Length; s++)
            {
                SetFighterLayerAction fighterLayerAction = zone.Actions[s] as SetFighterLayerAction;
                // A stored Layer of 0 becomes -1, which SetFighterLayerAction resolves to the
                // arena's fighter layer when it fires.
                if (fighterLayerAction != null && fighterLayerAction.Layer == 0)
                {
                    fighterLayerAction.Layer = -1;
                }
            }
        }

        public virtual void Serialize(DiskSerializer serializer)
        {
        }
    }
}
