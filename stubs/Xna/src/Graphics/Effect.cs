// Part of the XNA Framework stand-in (stubs/Xna, see README.md): effects run no shader code; they keep
// their compiled code, the values set on their parameters and their techniques, by name. A parameter
// or technique is made the first time its name is asked for.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    public class Effect : GraphicsResource
    {
        private readonly byte[] effectCode;

        /// <summary>
        /// The code is stored but never parsed, so null or invalid bytes are accepted, where XNA
        /// throws. Every effect gets the single Default technique with pass P0, not the techniques
        /// its code defines.
        /// </summary>
        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode)
        {
            GraphicsDevice = graphicsDevice;
            this.effectCode = effectCode;
            Parameters = new EffectParameterCollection();
            Techniques = new EffectTechniqueCollection();
            CurrentTechnique = Techniques[0];
        }

        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechniqueCollection Techniques { get; private set; }
        public EffectTechnique CurrentTechnique { get; set; }
    }

    public sealed class EffectParameter
    {
        private object value;
        private int columnCount = 4;

        internal EffectParameter(string name, string semantic)
        {
            Name = name;
            Semantic = semantic;
        }

        public string Name { get; private set; }
        public string Semantic { get; private set; }

        /// <summary>Columns of the last value set (4 until one is).</summary>
        public int ColumnCount { get { return columnCount; } }

        /// <summary>
        /// Any parameter takes any value. XNA throws InvalidCastException when a value does not
        /// match the parameter's type.
        /// </summary>
        private void Set(object newValue, int columns)
        {
            value = newValue;
            columnCount = columns;
        }

        public void SetValue(float value) { Set(value, 1); }
        public void SetValue(Vector2 value) { Set(value, 2); }
        public void SetValue(Vector3 value) { Set(value, 3); }
        public void SetValue(Vector4 value) { Set(value, 4); }
        public void SetValue(Matrix value) { Set(value, 4); }
        public void SetValue(Matrix[] value) { Set(value == null ? null : (Matrix[])value.Clone(), 4); }
        public void SetValue(Texture value) { Set(value, columnCount); }

        public Texture2D GetValueTexture2D() { return value as Texture2D; }
    }

    public sealed class EffectParameterCollection : IEnumerable<EffectParameter>
    {
        private readonly Dictionary<string, EffectParameter> parameters = new Dictionary<string, EffectParameter>();

        internal EffectParameterCollection() { }

        public int Count { get { return parameters.Count; } }

        public EffectParameter this[string name]
        {
            get
            {
                EffectParameter parameter;
                lock (parameters)
                {
                    // An unknown name makes and keeps a new parameter, where XNA returns null for
                    // a name the effect lacks.
                    if (!parameters.TryGetValue(name, out parameter))
                    {
                        parameter = new EffectParameter(name, null);
                        parameters.Add(name, parameter);
                    }
                }
                return parameter;
            }
        }

        /// <summary>The stand-in knows no semantics: null, as XNA answers for a semantic the effect lacks.</summary>
        public EffectParameter GetParameterBySemantic(string semantic)
        {
            lock (parameters)
            {
                foreach (EffectParameter parameter in parameters.Values)
                    if (parameter.Semantic != null && string.Equals(parameter.Semantic, semantic, StringComparison.OrdinalIgnoreCase))
                        return parameter;
            }
            return null;
        }

        public IEnumerator<EffectParameter> GetEnumerator() { return parameters.Values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class EffectTechnique
    {
        internal EffectTechnique(string name)
        {
            Name = name;
            Passes = new EffectPassCollection(new EffectPass("P0"));
        }

        public string Name { get; private set; }
        public EffectPassCollection Passes { get; private set; }
    }

    public sealed class EffectTechniqueCollection : IEnumerable<EffectTechnique>
    {
        private readonly List<EffectTechnique> techniques = new List<EffectTechnique>();

        internal EffectTechniqueCollection()
        {
            techniques.Add(new EffectTechnique("Default"));
        }

        public int Count { get { return techniques.Count; } }

        public EffectTechnique this[int index] { get { return techniques[index]; } }

        public EffectTechnique this[string name]
        {
            get
            {
                lock (techniques)
                {
                    EffectTechnique technique = techniques.Find(t => t.Name == name);
                    // An unknown technique name likewise adds a new technique instead of returning
                    // the null that XNA gives.
                    if (technique == null)
                    {
                        technique = new EffectTechnique(name);
                        techniques.Add(technique);
                    }
                    return technique;
                }
            }
        }

        public IEnumerator<EffectTechnique> GetEnumerator() { return techniques.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class EffectPass
    {
        internal EffectPass(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Empty: unlike XNA, this applies no states or shaders to the device.
        /// </summary>
        public void Apply() { }
    }

    public sealed class EffectPassCollection : IEnumerable<EffectPass>
    {
        private readonly List<EffectPass> passes;

        internal EffectPassCollection(params EffectPass[] passes)
        {
            this.passes = new List<EffectPass>(passes);
        }

        public int Count { get { return passes.Count; } }
        public EffectPass this[int index] { get { return passes[index]; } }

        public List<EffectPass>.Enumerator GetEnumerator() { return passes.GetEnumerator(); }
        IEnumerator<EffectPass> IEnumerable<EffectPass>.GetEnumerator() { return passes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return passes.GetEnumerator(); }
    }

    public sealed class DirectionalLight
    {
        internal DirectionalLight() { }

        public bool Enabled { get; set; }
    }

    public class BasicEffect : Effect
    {
        public BasicEffect(GraphicsDevice device)
            : base(device, null)
        {
            World = View = Projection = Matrix.Identity;
            DiffuseColor = new Vector3(1f, 1f, 1f);
            SpecularPower = 16f;
            Alpha = 1f;
            DirectionalLight0 = new DirectionalLight();
            DirectionalLight1 = new DirectionalLight();
            DirectionalLight2 = new DirectionalLight();
        }

        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Vector3 DiffuseColor { get; set; }
        public Vector3 AmbientLightColor { get; set; }
        public Vector3 SpecularColor { get; set; }
        public float SpecularPower { get; set; }
        public float Alpha { get; set; }
        public bool LightingEnabled { get; set; }
        public bool TextureEnabled { get; set; }
        public bool VertexColorEnabled { get; set; }
        public Texture2D Texture { get; set; }
        public DirectionalLight DirectionalLight0 { get; private set; }
        public DirectionalLight DirectionalLight1 { get; private set; }
        public DirectionalLight DirectionalLight2 { get; private set; }
    }

    public class SkinnedEffect : Effect
    {
        public const int MaxBones = 72;
        private readonly Matrix[] bones = new Matrix[MaxBones];

        public SkinnedEffect(GraphicsDevice device)
            : base(device, null)
        {
            World = View = Projection = Matrix.Identity;
            DiffuseColor = new Vector3(1f, 1f, 1f);
            SpecularPower = 16f;
            Alpha = 1f;
            WeightsPerVertex = 4;
            for (int i = 0; i < MaxBones; i++)
                bones[i] = Matrix.Identity;
        }

        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Vector3 DiffuseColor { get; set; }
        public Vector3 EmissiveColor { get; set; }
        public Vector3 SpecularColor { get; set; }
        public float SpecularPower { get; set; }
        public float Alpha { get; set; }
        public int WeightsPerVertex { get; set; }
        public Texture2D Texture { get; set; }

        public void SetBoneTransforms(Matrix[] boneTransforms)
        {
            Array.Copy(boneTransforms, bones, boneTransforms.Length);
        }
    }
}
