// Part of the XNA Framework stand-in (stubs/Xna, see README.md): a model is its bones, meshes and mesh
// parts (with their buffers and effects) as the .xnb holds them, plus its Tag.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Graphics
{
    public sealed class Model
    {
        internal Model(List<ModelBone> bones, List<ModelMesh> meshes)
        {
            Bones = new ModelBoneCollection(bones);
            Meshes = new ModelMeshCollection(meshes);
        }

        public ModelBoneCollection Bones { get; private set; }
        public ModelMeshCollection Meshes { get; private set; }
        public ModelBone Root { get; internal set; }
        public object Tag { get; set; }
    }

    public sealed class ModelBone
    {
        internal ModelBone(string name, int index, Matrix transform)
        {
            Name = name;
            Index = index;
            Transform = transform;
            Children = new List<ModelBone>();
        }

        public string Name { get; private set; }
        public int Index { get; private set; }
        public Matrix Transform { get; set; }
        public ModelBone Parent { get; internal set; }
        internal List<ModelBone> Children { get; private set; }
    }

    public sealed class ModelBoneCollection : ReadOnlyCollection<ModelBone>
    {
        internal ModelBoneCollection(IList<ModelBone> list) : base(list) { }
    }

    public sealed class ModelMesh
    {
        internal ModelMesh(string name, ModelBone parentBone, BoundingSphere boundingSphere, List<ModelMeshPart> parts, object tag)
        {
            Name = name;
            ParentBone = parentBone;
            BoundingSphere = boundingSphere;
            MeshParts = new ModelMeshPartCollection(parts);
            Tag = tag;
            // This list is never filled, so Effects stays empty until a part's Effect is assigned
            // and UpdateEffects runs. In XNA, Effects lists the parts' effects.
            List<Effect> effects = new List<Effect>();
            foreach (ModelMeshPart part in parts)
                part.Mesh = this;
            Effects = new ModelEffectCollection(effects);
        }

        public string Name { get; private set; }
        public ModelBone ParentBone { get; private set; }
        public BoundingSphere BoundingSphere { get; private set; }
        public ModelMeshPartCollection MeshParts { get; private set; }
        public ModelEffectCollection Effects { get; private set; }
        public object Tag { get; set; }

        /// <summary>Keeps Effects in step with the parts' effects (set when the shared effects are read).</summary>
        internal void UpdateEffects()
        {
            List<Effect> effects = new List<Effect>();
            foreach (ModelMeshPart part in MeshParts)
                if (part.Effect != null && !effects.Contains(part.Effect))
                    effects.Add(part.Effect);
            Effects = new ModelEffectCollection(effects);
        }
    }

    public sealed class ModelMeshPart
    {
        private Effect effect;

        internal ModelMeshPart() { }

        internal ModelMesh Mesh { get; set; }
        public int VertexOffset { get; internal set; }
        public int NumVertices { get; internal set; }
        public int StartIndex { get; internal set; }
        public int PrimitiveCount { get; internal set; }
        public VertexBuffer VertexBuffer { get; internal set; }
        public IndexBuffer IndexBuffer { get; internal set; }
        public object Tag { get; set; }

        public Effect Effect
        {
            get { return effect; }
            set
            {
                effect = value;
                if (Mesh != null)
                    Mesh.UpdateEffects();
            }
        }
    }

    public sealed class ModelMeshCollection : ReadOnlyCollection<ModelMesh>
    {
        internal ModelMeshCollection(IList<ModelMesh> list) : base(list) { }
    }

    public sealed class ModelMeshPartCollection : ReadOnlyCollection<ModelMeshPart>
    {
        internal ModelMeshPartCollection(IList<ModelMeshPart> list) : base(list) { }
    }

    public sealed class ModelEffectCollection : ReadOnlyCollection<Effect>
    {
        internal ModelEffectCollection(IList<Effect> list) : base(list) { }
    }
}
