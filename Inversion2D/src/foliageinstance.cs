/*
 * Places one piece of skinned foliage in an arena and makes it sway when rustled. Init loads the
 * model, builds or reconfigures the visual, takes half the model's bounding sphere as its local
 * bounds and reapplies the transform. Each transform change removes the piece from the arena's
 * FoliageTree, recomputes its flat world box and reinserts it when PlayerInteractable. Rustle adds
 * frequency and amplitude, and EntityUpdate turns them into a decaying rotation of the model's
 * last bone until the amplitude drops below a threshold. Persisted fields are marked with
 * attributes, and the load hook only requests the model and texture content.
 */
using System;
using GameWork;
using GameWork.Serialization;
using GameWork.Streaming;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Types;

namespace Inversion2D
{
    public class FoliageInstance : IEntity, IDiskSerializable
    {
        // Movement response
        private double RustleDecayFactor = 1.0;
        [Editable, DiskSerializable]
        public float MaxAngle = MathHelper.PiOver2 / 3;
        [Editable, DiskSerializable]
        public float MaxFrequency = 4.0f;

        // Model rendering information
        public const string DefaultTextureName = "SkullKingdom/sk_geo_strokes_sml_01";
        [Editable, DiskSerializable]
        public uint Layer = 16;
        [Transactable, DiskSerializable]
        private Matrix Transform;
        [Transactable]
        public SkinnedModelControlProxy Visual;

        // Bookkeeping for updating rustling
        private bool bRustling;
        /// <summary>
        /// Phase fed to Math.Sin; it is reset to zero when rustling stops.
        /// </summary>
        private double CurrentRustleCoordinate;
        private float CurrentAngle;
        private float CurrentFrequency;
        private float CurrentAmplitude;

        [Transactable, ExternalReference]
        private Model ModelAsset;

        // Bounding information
        private BoundingBox WorldBounds;
        /// <summary>
        /// The local sphere is half the model's reported sphere (see Init). Until Init runs, it is
        /// the default zero-radius sphere at the origin.
        /// </summary>
        private BoundingSphere LocalBoundingSphere;
        private BoundingSphere WorldBoundingSphere;

        // Loading of assets
        [Editable, DiskSerializable]
        private string ModelName;
        [DiskSerializable][Editable]
        private string TextureName;
        [DiskSerializable,Transactable]
        public Guid Guid;

        // Interaction with quadtree
        private bool bInQuadTree;
        /// <summary>
        /// Makes the UI more helpful, but can cause a great deal of slowdown.
        /// </summary>
        [Editable, DiskSerializable]
        public bool PlayerInteractable = true;

        /// <summary>
        /// Runs before any model is loaded, so outside the editor the first tree entry uses
        /// zero-radius bounds; Init recomputes them.
        /// </summary>
        public FoliageInstance(Arena containingArena, string modelName, string textureName, Matrix transform)
        {
            ModelName = modelName;
            TextureName = textureName;
            SetTransform(containingArena, transform);
        }

        public FoliageInstance()
        {}

        /// <summary>
        /// Returns false, changing nothing, while the model content is not available. EntityUpdate
        /// retries it every frame while Visual is null outside the editor.
        /// </summary>
        public bool Init(Arena arena)
        {
            if (null == ModelAsset)
            {
                ModelAsset = ContentStreamer.GetContent<Model>(ModelName, EContentType.Model, false);
                if (null == ModelAsset)
                {
                    return false;
                }
            }

            if (null == Visual)
            {
                CreateVisual(arena);
            }
            else
            {
                InitVisual();
            }

            if (null != Visual)
            {
                LocalBoundingSphere = Visual.LocalBoundingSphere;
                // Halving the radius shrinks the interaction area to half the model's bounds.
                LocalBoundingSphere.Radius *= 0.5f;
            }
            // Reapplying the stored transform refreshes the visual, the world bounds from the new
            // sphere, and the tree entry.
            SetTransform(arena, Transform);

            return true;
        }

        public string GetModelName()
        {
            return ModelName;
        }

        public string GetTextureName()
        {
            return TextureName;
        }

        public void SetTextureName(string name)
        {
            TextureName = name;
        }

        public Matrix GetTransform()
        {
            return Transform;
        }

        public void SetTransform(Arena arena, Matrix transform)
        {
            // Removal must come first, because it finds the entry through GetBoundingBox, which
            // still reflects the old transform.
            RemoveFromTree(arena);

            Transform = transform;

            if (null != Visual)
            {
                Visual.Transform = Transform;
            }

            WorldBoundingSphere = LocalBoundingSphere.Transform(Transform);
            // Construct a flat world bounding box around the world bounding sphere.
            WorldBounds = BoundingBox.CreateFromSphere(WorldBoundingSphere);
            // Z is flattened to zero, so the box lies flat in the XY plane.
            WorldBounds.Min.Z = WorldBounds.Max.Z = 0.0f;

            ConditionalAddToTree(arena);
        }

        #region QuadTree stuff
        public void ConditionalAddToTree(Arena arena)
        {
            // Skipped when PlayerInteractable is false or arena is null; bInQuadTree records the
            // insertion so RemoveFromTree only removes what was added.
            if (PlayerInteractable && null != arena)
            {
                arena.FoliageTree.AddObject(this, GetBoundingBox());
                bInQuadTree = true;
            }
        }
        public void RemoveFromTree(Arena arena)
        {
            if (bInQuadTree)
            {
                arena.FoliageTree.RemoveObject(this, GetBoundingBox());
                bInQuadTree = false;
            }
        }
        #endregion // QuadTree stuff
        #region Rustling implementation
        /// <summary>
        /// Makes this piece of foliage respond to the rustleVector vector, relative to
        /// its local space. A z value is simply ignored.
        /// </summary>
        public void Rustle(Vector3 rustleVector, float rustleAmount)
        {
            Rustle(new Vector2(rustleVector.X, rustleVector.Y), rustleAmount);
        }
        /// <summary>
        /// Makes this piece of foliage respond to the rustleVector vector, relative to
        /// its local space. rustleAmount scales how much this piece will rustle.
        /// </summary>
        public void Rustle(Vector2 rustleVector, float rustleAmount)
        {
            if (rustleAmount > 0.0f)
            {
                // The inverse of the world transform takes the push into model space;
                // TransformNormal ignores its translation.
                Matrix worldToModel = Matrix.Invert(GetTransform());

                // Determine how we're going to rustle
                Vector2 rustleRelToModel = Vector2.TransformNormal(rustleVector, worldToModel);
                // The sign is +1 for a push toward model -X and -1 toward +X. With no X part, the
                // fractional part of CurrentFrequency + rustleAmount decides it: 0.3 gives -1, 0.7
                // gives +1, and exactly 0.5 gives 0 and adds nothing.
                float sign = Math.Sign(-rustleRelToModel.X);
                if (0.0f == sign)
                {
                    float anOffset = CurrentFrequency + rustleAmount;
                    sign = Math.Sign(anOffset - Math.Floor(anOffset) - 0.5);
                }

                // Cost-effectively increment the core motion function
                CurrentFrequency += rustleAmount * sign;
                // The magnitude is capped at MaxFrequency with its sign kept; at the default, 5
                // becomes 4 and -5 becomes -4.
                CurrentFrequency = Math.Sign(CurrentFrequency) * Math.Min(Math.Abs(CurrentFrequency), MaxFrequency);

                // Increase the angular amount based on how much 
                CurrentAmplitude = MiscMath.Lerp(CurrentAmplitude, MaxAngle, 0.1f * MiscMath.Clamp(rustleAmount, 0.0f, 1.0f));

                bRustling = true;
            }
        }

        private void UpdateRustle(float deltaTime)
        {
            // Only the last bone moves , increment the core motion function
            CurrentRustleCoordinate += deltaTime * CurrentFrequency * Math.PI;
            CurrentAngle = (float)Math.Sin(CurrentRustleCoordinate) * CurrentAmplitude;
            Matrix[] relBoneTransforms = Visual.RelativeBoneTransforms;

            // This assumes one bone, and the root is stationary
            int last = relBoneTransforms.Length - 1;
            // Only the last bone gets the sway, rotated about Z on top of its bind pose; the other
            // entries are not touched here.
            relBoneTransforms[last] = Matrix.CreateRotationZ(CurrentAngle) * Visual.SkinData.RelativeBindPose[last];

            // Time for bookkeeping: decay the current rustle motion and determine if we're done rustling
            float DecayFactor = (float)MiscMath.Clamp(1.0 - RustleDecayFactor * deltaTime, 0.0, 1.0);
            CurrentFrequency *= DecayFactor;
            CurrentAmplitude *= DecayFactor;
            float minAmplitude = 0.087222226f;
            // Below the threshold the motion stops: frequency and phase reset and EntityUpdate
            // stops calling this. The small leftover amplitude is kept and grows again on the next
            // Rustle.
            if (CurrentAmplitude < minAmplitude)
            {
                CurrentFrequency = 0.0f;
                CurrentRustleCoordinate = 0.0;
                bRustling = false;
            }
        }
        #endregion

        public bool IsLoaded()
        {
            return (null != Visual.Model);
        }

        #region IEntity Members

        public Guid GetGuid()
        {
            return Guid;
        }

        /// <summary>
        /// Outside the editor, the cached box from SetTransform is returned. In the editor, a box
        /// is built from the corners (±1, ±1) pushed through Transform, so it works before a model
        /// is loaded; for example, scale 2 at (10, 0) gives X 8..12 and Y -2..2.
        /// </summary>
        public BoundingBox GetBoundingBox()
        {
            // Assumes WorldBounds will not be modified by anything other than SetTransform
            if (!EngineGlobalSettings.bEditor)
            {
                return WorldBounds;
            }

            // Hack to approximate WorldBounds when ModelAsset == null
            Vector2 bound0 = Vector2.Transform(new Vector2(1, 1), Transform);
            Vector2 bound1 = Vector2.Transform(new Vector2(-1, -1), Transform);
            Vector2 bound2 = Vector2.Transform(new Vector2(-1, 1), Transform);
            Vector2 bound3 = Vector2.Transform(new Vector2(1, -1), Transform);

            Vector2 min = Vector2.Min(Vector2.Min(Vector2.Min(bound0, bound1), bound2), bound3);
            Vector2 max = Vector2.Max(Vector2.Max(Vector2.Max(bound0, bound1), bound2), bound3);

            return new BoundingBox(new Vector3(min, 0.0f), new Vector3(max, 0.0f));
        }

        public bool IsAllowed(GameWorld world)
        {
            // This entity is only allowed to run outside the editor.
            return !EngineGlobalSettings.bEditor;
        }

        public void EntityBegin(GameWorld world)
        {
            Init(world.TheArena);
        }

        public void EntityUpdate(GameWorld world, float deltaTime)
        {
            // Rustle updates need a visual; with no visual outside the editor, Init is retried
            // each frame until the model arrives.
            if (bRustling && null != Visual)
            {
                UpdateRustle(deltaTime);
            }
            else if (null == Visual && !EngineGlobalSettings.bEditor)
            {
                // Try to initialize, even though this is bootleg
                Init(world.TheArena);
            }
        }

        public void EntityEnd(GameWorld world)
        { }
        #endregion

        #region Visual Methods
        private void CreateVisual(Arena arena)
        {
            Visual = new SkinnedModelControlProxy(arena.GetScene(), ModelAsset);
            InitVisual();
        }

        private void InitVisual()
        {
            Visual.RenderFlags.SupportedRenderPasses = GameWork.Graphics.RenderCamera.ERenderPass.Regular;
            Visual.RenderFlags.Layer = Layer;
            Visual.bFlattenTo2D = true;

            // The pose is reset before materials are applied, so a reused visual starts unswayed.
            Visual.SetToBindPose();
            SetMaterialParameters();
        }

        private void SetMaterialParameters()
        {
            // This local hides the field of the same name, and an empty name counts as none.
            string TextureName = (GetTextureName() != null && GetTextureName().Length > 0) ? GetTextureName() : null;

            for (int i = 0; i < Visual.Materials.Length; ++i)
            {
                // Without a texture, existing materials lose their texture parameters and empty
                // slots stay empty. With one, every slot gets a material, created if missing, that
                // uses the SkinnedModel effect and that texture.
                if (null == TextureName)
                {
                    if (null != Visual.Materials[i])
                    {
                        Visual.Materials[i].TextureParameters = null;
                        Visual.Materials[i].TextureParametersNew = null;
                    }
                }
                else
                {
                    if (null == Visual.Materials[i])
                    {
                        Visual.Materials[i] = new GameWork.Graphics.Material();
                    }
                    Visual.Materials[i].Effect = "SkinnedModel.fx";
                    Visual.Materials[i].Technique = "TransparentTechnique";
                    Visual.Materials[i].SetTextureParameter("SpriteTexture", TextureName);
                    Visual.Materials[i].SetVectorParameter("ObjectColor", new Vector4(1, 1, 1, 1));
                }
            }
        }

        public void DestroyVisual()
        {
            if (null != Visual)
            {
                Visual.Destroy();
            }
            // Cleared in both cases, so outside the editor EntityUpdate will rebuild the visual
            // through Init.
            Visual = null;
        }

        #endregion

        #region Editor methods
        public void Destroy(GameWorld world)
        {
            DestroyVisual();
        }

        #endregion

        #region Serialization
        public void PreSave()
        { }

        public void PostSave()
        { }

        public void LoadDependencies()
        {
            // The model is requested only outside the editor; the texture is requested whenever a
            // non-empty name is set.
            if (!EngineGlobalSettings.bEditor)
            {
                // Our special wind plant effect needs the model
                ContentStreamer.LoadContent(ModelName, EContentType.Model);
            }
            string texname = GetTextureName();
            if (texname != null && texname.Length != 0)
            {
                ContentStreamer.LoadContent(texname, EContentType.Texture);
            }
        }

        public void PostLoad()
        {}
        public void Serialize(DiskSerializer serializer)
        { }
        #endregion // Serialization
    }
}
