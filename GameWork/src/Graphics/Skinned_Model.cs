/*
 * Keeps a skinned model's pose on a control proxy and draws it from a separate render object.
 * SetModel sizes the bone arrays from the model's SkinningData and resets the pose.
 * UpdateAnimation lets the optional AnimationStack write local bone transforms, then UpdateBones
 * turns them into model-space and skin transforms. Propagate copies the mesh visibility, skin
 * transforms and materials into the SkinnedModel. The bBonesUpdated flag makes sure the bones are
 * current before each copy. Render then sorts the meshes by view depth and draws each visible mesh
 * part with an effect taken from its mesh's material or from the part itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Geometry;
using GameWork.Animation;
using GameWork.Types;
using GameWork.Threading;

namespace GameWork.Graphics
{
    public class SkinnedModelControlProxy : RenderControlProxy
    {
        /// <summary>
        /// Only SetModel assigns this, and it also rebuilds every array that depends on the model's
        /// meshes or bones.
        /// </summary>
        public Model Model { get; protected set; }
        public SkinningData SkinData { get; protected set; }
        /// <summary>
        /// Computed from the model in SetModel and handed to the render object on each visible
        /// Propagate.
        /// </summary>
        public BoundingSphere LocalBoundingSphere;
        public AnimationStack AnimStack;

        // overloaded render properties
        public Material [] Materials; // optional
        /// <summary>
        /// Holds one flag per mesh, and SetModel resets every flag to true; Render skips any mesh
        /// whose flag is false.
        /// </summary>
        public bool [] MeshVisibility;
        /// <summary>
        /// When set, UpdateSkinTransforms zeroes the Z translation of every skin transform.
        /// </summary>
        public bool bFlattenTo2D;

        /** local space transformation set by animations */
        public Matrix[] RelativeBoneTransforms;
        /** collapsed bone transforms in model space*/
        public Matrix[] CollapsedBoneTransforms;
        /** skin transforms in model space */
        public Matrix[] SkinTransforms;

        /// <summary>
        /// Cleared by SetToBindPose, SetTransform and each visible Propagate, and set by
        /// UpdateBones, so ConditionalUpdateBones and Propagate recompute the bones only when
        /// needed.
        /// </summary>
        bool bBonesUpdated;

        public SkinnedModelControlProxy ( Scene scene, Model model )
            : base ( scene )
        {
            // Called here so every bone and mesh array exists before any update or Propagate.
            SetModel ( model );
        }

        public void SetModel ( Model model )
        {
            Model = model;
            LocalBoundingSphere = MeshHelpers.ComputeLocalSpaceBoundingSphere ( Model );

            // A tag that is not null and not a SkinningData makes this cast throw; a null tag is
            // replaced by a new SkinningData.
            SkinData = (SkinningData)Model.Tag;
            if (SkinData == null)
                SkinData = new SkinningData (true);

            // The arrays are only reallocated when the bone count changes, so calling SetModel
            // again with an equal skeleton reuses them.
            int boneCount = SkinData.RelativeBindPose.Length;
            if (RelativeBoneTransforms == null || RelativeBoneTransforms.Length != boneCount)
                RelativeBoneTransforms = new Matrix [boneCount];

            if (CollapsedBoneTransforms == null || CollapsedBoneTransforms.Length != boneCount)
                CollapsedBoneTransforms = new Matrix [boneCount];

            // At least MaxBones, and grown to fit a skeleton with more bones.
            if (SkinTransforms == null || SkinTransforms.Length < boneCount)
                SkinTransforms = new Matrix [Math.Max (SkinnedModel.MaxBones, boneCount)];

            // Existing materials survive when the new model has the same mesh count.
            AllocateMaterials ();

            int meshCount = Model.Meshes.Count;
            // Unlike the bone arrays, this array is always replaced, so every mesh becomes visible
            // again.
            MeshVisibility = new bool [meshCount];
            for (int i = 0; i < meshCount; ++i)
                MeshVisibility [i] = true;

            // Gives the relative transforms a valid pose before the first animation update.
            SetToBindPose ();
        }

        protected void AllocateMaterials ()
        {
            int meshCount = Model.Meshes.Count;
            if (Materials == null || Materials.Length != meshCount)
            {
                Materials = new Material [meshCount];
            }
        }

        public override ThreadedRenderObject CreateRenderObject ()
        {
            // The render object takes Model and SkinData from this proxy; it gets everything else
            // through Propagate.
            return new SkinnedModel (this);
        }

        public void SetToBindPose ()
        {
            // Requires RelativeBoneTransforms to be at least as long as the bind pose, which
            // SetModel guarantees.
            SkinData.RelativeBindPose.CopyTo ( RelativeBoneTransforms, 0 );
            bBonesUpdated = false;
        }

        public void SetTransform ( Matrix xform)
        {
            Transform = xform;
            bBonesUpdated = false;
        }

        public Matrix GetWorldBoneTransform ( int boneIndex )
        {
            // XNA uses row vectors, so the bone's model-space transform is applied first and the
            // object transform after it.
            return CollapsedBoneTransforms [ boneIndex ] * Transform;
        }

        public void UpdateAnimation ( Dictionary<String, AnimationEntry> animations, float deltaTime )
        {
            // Without an AnimStack the relative transforms keep their last values, such as the
            // bind pose, but the bones are still recomputed.
            if (AnimStack != null)
                AnimStack.Update ( this, animations, deltaTime );

            UpdateBones ();
        }

        public void ConditionalUpdateBones ()
        {
            if (!bBonesUpdated)
                UpdateBones ();
        }

        public void UpdateBones ()
        {
            // Collapsing must come first because the skin transforms are built from
            // CollapsedBoneTransforms.
            CollapseTransforms ();
            UpdateSkinTransforms ();
            bBonesUpdated = true;
        }

        public void CollapseTransforms ()
        {
            // Bone 0 is treated as the root, so its relative transform already is its model-space
            // transform.
            CollapsedBoneTransforms [ 0 ] = RelativeBoneTransforms [ 0 ];

            int [] skeletonHierarchy = SkinData.SkeletonHierarchy;

            // Each parent must have a lower index than its child, because the parent's collapsed
            // value must already be computed; for example, bone 2 with parent 1 gives Collapsed[2]
            // = Relative[2] * Collapsed[1].
            for (int bone = 1; bone < CollapsedBoneTransforms.Length; bone++)
            {
                int parentBone = skeletonHierarchy [ bone ];

                // The local transform is applied before the parent's model-space transform,
                // following XNA's row-vector order.
                CollapsedBoneTransforms [ bone ] = RelativeBoneTransforms [ bone ] * CollapsedBoneTransforms [ parentBone ];
            }
        }

        public void UpdateSkinTransforms ()
        {
            Matrix [] inverseBindPose = SkinData.AbsoluteInverseBindPose;
            // Runs over the inverse bind pose length, which must not exceed SkinTransforms'
            // slots.
            for (int i = 0; i < inverseBindPose.Length; i++)
            {
                // The inverse bind pose moves a vertex from bind-pose model space into the bone's
                // space, and the collapsed transform moves it to the animated pose, so a model in
                // its bind pose gets identity matrices.
                SkinTransforms [ i ] = inverseBindPose [ i ] * CollapsedBoneTransforms [ i ];
            }

            if ( bFlattenTo2D )
            {
                for ( int i = 0; i < inverseBindPose.Length; i++ )
                {
                    // Array elements are variables, so setting Translation changes the stored
                    // matrix itself; only the Z translation is cleared, and rotation and scale are
                    // kept.
                    SkinTransforms [ i ].Translation = new Vector3 ( SkinTransforms [ i ].Translation.X, SkinTransforms [ i ].Translation.Y, 0 );
                }
            }
        }

        public override void Propagate(IThreadedControlObject o)
        {
            // When the proxy is hidden nothing else is copied, so the render object keeps whatever
            // it received last.
            base.Propagate ( o );

            if (bVisible == false)
                return;

            SkinnedModel sm = (SkinnedModel)o;
            sm.Model = Model;
            sm.LocalBoundingSphere = LocalBoundingSphere;
            // The render object's arrays are reused when their sizes match, so a steady frame does
            // not allocate.
            if (sm.MeshRenderingOrder == null || sm.MeshRenderingOrder.Length != sm.Model.Meshes.Count)
                sm.MeshRenderingOrder = new int [sm.Model.Meshes.Count];
            if ( sm.MeshVisibility == null || sm.MeshVisibility.Length != MeshVisibility.Length)
                sm.MeshVisibility = new bool [MeshVisibility.Length];
            Array.Copy (MeshVisibility, sm.MeshVisibility, MeshVisibility.Length);

            // The bones are brought up to date, then marked stale, so the next Propagate
            // recomputes them even if nothing called UpdateBones.
            if (!bBonesUpdated)
                UpdateBones ();
            bBonesUpdated = false;

            PropagateBones (sm);
            PropagateMaterials (sm);
        }

        private void PropagateBones ( SkinnedModel sm )
        {
            if (sm.SourceThreadBones == null || sm.SourceThreadBones.Length != SkinTransforms.Length)
                sm.SourceThreadBones = new Matrix [SkinTransforms.Length];
            // Copies the whole SkinTransforms array, including any padding slots beyond the
            // skeleton's bone count.
            Array.Copy (SkinTransforms, sm.SourceThreadBones, sm.SourceThreadBones.Length);
        }

        /// <summary>
        /// Copies each material into an instance owned by the render object, reusing instances that
        /// already exist. bAllOpaqueMaterials is true only when at least one slot exists and no
        /// non-null material is transparent. For example, [opaque, null, transparent] gives false,
        /// and an empty array gives false.
        /// </summary>
        private void PropagateMaterials ( SkinnedModel sm )
        {
            if (Materials == null)
            {
                sm.Materials = null;
            }
            else
            {
                if (sm.Materials == null || sm.Materials.Length != Materials.Length)
                    sm.Materials = new Material [Materials.Length];

                sm.bAllOpaqueMaterials = Materials.Length > 0;
                for (int i = 0; i < Materials.Length; ++i)
                {
                    if (Materials [ i ] == null)
                        sm.Materials [ i ] = null;
                    else
                    {
                        if (sm.Materials [ i ] == null)
                            sm.Materials [ i ] = new Material ();
                        sm.Materials [ i ].CopyFrom ( Materials [ i ] );

                        if (Materials [ i ].bTransparent)
                            sm.bAllOpaqueMaterials = false;
                    }
                }
            }
        }
    }

    public class SkinnedModel : ThreadedRenderObject
    {
        /// <summary>
        /// Lower limit for the SkinTransforms length that SetModel allocates.
        /// </summary>
        public const int MaxBones = 60;

        public Model                    Model;
        /// <summary>
        /// Receives a copy of the proxy's SkinTransforms in PropagateBones, and is used as the bone
        /// array for every mesh part.
        /// </summary>
        public Matrix[]                 SourceThreadBones;

        /// <summary>
        /// Rebuilt from scratch at the start of each Render.
        /// </summary>
        public int[]                    MeshRenderingOrder;
        public bool[]                   MeshVisibility;

        public Material[]               Materials;
        public bool                     bAllOpaqueMaterials;

        public SkinningData             SkinData;

        public SkinnedModel ( SkinnedModelControlProxy proxy )
            : base ( proxy )
        {
            Model = proxy.Model;
            SkinData = proxy.SkinData;
        }

        public override bool Initialize (GraphicsDevice device)
        {
            return true;
        }

        public override void Render(RenderSettings settings)
        {
            // The meshes are sorted before any drawing, so the depth order applies to all parts of
            // the frame.
            SortMeshRenderingOrder ( settings );

            Matrix[] finalBones = GetFinalTransformsFromSourceThreadBones ();

            for (int viewOrderIndex = 0; viewOrderIndex < MeshRenderingOrder.Length; ++viewOrderIndex)
            {
                int meshID = MeshRenderingOrder[viewOrderIndex];
                if (MeshVisibility [ meshID ] == false)
                    continue;

                ModelMesh m = Model.Meshes [meshID];

                for ( int pi = 0; pi < m.MeshParts.Count; ++pi )
                {
                    ModelMeshPart meshPart = m.MeshParts [pi];

                    // The mesh index doubles as the material index, so all parts of a mesh share
                    // one material.
                    Effect effect = UseEffect ( meshPart, meshID, finalBones, settings );

                    // The camera gets its chance to change the technique after the parameters are
                    // set and before the passes are listed.
                    settings.Camera.OverrideTechnique ( effect );

                    foreach ( EffectPass pass in effect.CurrentTechnique.Passes )
                    {
                        pass.Apply ();

                        settings.Device.Indices = meshPart.IndexBuffer;
                        settings.Device.SetVertexBuffer ( meshPart.VertexBuffer );

                        settings.Device.DrawIndexedPrimitives ( PrimitiveType.TriangleList, meshPart.VertexOffset, 0,
                                                                        meshPart.NumVertices, meshPart.StartIndex,
                                                                        meshPart.PrimitiveCount );
                    }
                }
            }
        }

        /// <summary>
        /// A material that names an effect loads it by name from GraphicsResourceManager and, if it
        /// names a technique, selects it. Otherwise the effect built into the mesh part is used.
        /// </summary>
        private Effect GetEffect ( ModelMeshPart part, int materialIndex )
        {
            Material mat = Materials != null ? Materials [ materialIndex ] : null;

            if ( mat != null && string.IsNullOrEmpty ( mat.Effect ) == false )
            {
                Effect effect = GraphicsResourceManager<Effect>.Get ( mat.Effect );
                if (string.IsNullOrEmpty(mat.Technique) == false)
                    effect.CurrentTechnique = effect.Techniques [ mat.Technique ];
                return effect;
            }
            else
            {
                return part.Effect;
            }
        }

        private Effect UseEffect ( ModelMeshPart part, int materialIndex, Matrix [] skinTransforms, RenderSettings settings )
        {
            Effect effect = GetEffect ( part, materialIndex );
            SetParameters ( effect, settings, materialIndex, skinTransforms );
            return effect;
        }

        /// <summary>
        /// Bubble-sorts the mesh indices by the view-space Z of each mesh's bounding-sphere center,
        /// which costs O(n²) transforms per frame. When all materials are opaque, larger Z comes
        /// first; otherwise smaller Z comes first. For example, Z values -10 and -2 give the order
        /// -2, -10 when all are opaque and -10, -2 when any material is transparent. Under XNA's
        /// usual views, which look down -Z, these orders mean nearest first and farthest first.
        /// </summary>
        private void SortMeshRenderingOrder (RenderSettings settings)
        {
            int i;
            for (i = 0; i < MeshRenderingOrder.Length; ++i)
                MeshRenderingOrder [ i ] = i;

            Matrix camTx = settings.GameViewMatrix;
            float sortDirection = bAllOpaqueMaterials ? -1 : 1;

            for (i = 0; i < MeshRenderingOrder.Length - 1; ++i)
            {
                for (int j = 0; j < MeshRenderingOrder.Length - 1 - i; ++j)
                {
                    Vector3 meshOrigA = Vector3.Transform (Model.Meshes [ MeshRenderingOrder [ j ] ].BoundingSphere.Center, camTx);
                    Vector3 meshOrigB = Vector3.Transform (Model.Meshes [ MeshRenderingOrder [ j + 1 ] ].BoundingSphere.Center, camTx);

                    if (meshOrigA.Z * sortDirection > meshOrigB.Z * sortDirection)
                    {
                        int tmp = MeshRenderingOrder [ j ];
                        MeshRenderingOrder [ j ] = MeshRenderingOrder [ j + 1 ];
                        MeshRenderingOrder [ j + 1 ] = tmp;
                    }
                }
            }
        }

        /// <summary>
        /// A SkinnedEffect gets the world, view and projection matrices and the bones directly. Any
        /// other effect gets the bones through its material's named parameter only when a material
        /// exists. Either way the material, if any, is applied last.
        /// </summary>
        protected void SetParameters ( Effect effect, RenderSettings settings, int materialIndex, Matrix[] skinTransforms )
        {
            Material mat = Materials!=null?Materials[materialIndex]:null;

            if ( effect is SkinnedEffect )
            {
                SkinnedEffect se = (SkinnedEffect)effect;
                se.World = Transform;
                se.View = settings.GameViewMatrix;
                se.Projection = settings.GameProjectionMatrix;

                if (skinTransforms != null)
                    se.SetBoneTransforms ( skinTransforms );
            }
            else if ( mat != null )
            {
                mat.SetMatrixArrayParameter ( "BoneTransforms", skinTransforms );
                SetEffectParameters ( effect, settings, true );
            }

            if (mat != null)
                ApplyMaterial ( effect, settings, mat );
        }

        /// <summary>
        /// The blend state follows the material alone: transparent materials use AlphaBlend and all
        /// others use Opaque.
        /// </summary>
        private void ApplyMaterial ( Effect effect, RenderSettings settings, Material material )
        {
            // state
            if (material.bTransparent)
                settings.Device.BlendState = BlendState.AlphaBlend;
            else
                settings.Device.BlendState = BlendState.Opaque;

            // parameters
            material.SetParameters ( effect, settings, (int)RenderFlags.Layer );
        }

        /// <summary>
        /// Returns the stored array itself, so callers see and share the copy made by
        /// PropagateBones.
        /// </summary>
        protected Matrix [] GetFinalTransformsFromSourceThreadBones ()
        {
            return SourceThreadBones;
        }

        public override bool UsesEffect ()
        {
            return false;
        }
    }
}
