/*
 * Describes how a draw is shaded: an effect name, an optional technique, typed arrays of named
 * parameters and color-transform flags, all of which SetParameters pushes onto an XNA Effect
 * before drawing. The Set and Remove methods keep each array as a plain array that grows or
 * shrinks by one entry, and the Get methods search it by name. Texture parameters hold either a
 * name, resolved through GraphicsResourceManager at draw time, or a direct Texture2D. After
 * loading, LoadDependencies asks ContentStreamer for the effect and textures, and PostLoad moves
 * the older string-only texture entries into TextureParametersNew.
 */
using System;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;
using GameWork.Serialization;
using GameWork.Streaming;

namespace GameWork.Graphics
{
    public class Material : IDiskSerializable
    {
        [DiskSerializable]
        [Transactable]
        public string Effect;

        [Transactable]
        [DiskSerializable]
        public string Technique;

        [DiskSerializable]
        public MaterialParameter<float>[] FloatParameters;

        [DiskSerializable]
        public MaterialParameter<Vector4>[] VectorParameters;

        [DiskSerializable]
        public MaterialParameter<Matrix>[] MatrixParameters;

        [DiskSerializable]
        public MaterialParameter<Matrix[]>[] MatrixArrayParameters;

        /// <summary>
        /// Older string-only form of the texture parameters; PostLoad moves its entries into
        /// TextureParametersNew and then sets it to null, and the texture Get, Set and Remove
        /// methods only use TextureParametersNew.
        /// </summary>
        [DiskSerializable]
        public MaterialParameter<string>[] TextureParameters;

        /// <summary>
        /// Each entry holds a texture name, a direct Texture2D, or both; wherever both are set, the
        /// direct reference is used first.
        /// </summary>
        [DiskSerializable]
        public MaterialParameter<TextureParameter>[] TextureParametersNew;

        [DiskSerializable]
        [Editable]
        public bool bTransparent = true;

        [Editable]
        [DiskSerializable]
        public bool bUseColorTransform;

        /// <summary>
        /// Used only when bUseColorTransform is set; otherwise SetParameters starts from the
        /// identity matrix.
        /// </summary>
        [Editable]
        [DiskSerializable]
        public Microsoft.Xna.Framework.Matrix ColorTransform = Microsoft.Xna.Framework.Matrix.Identity;

        /// <summary>
        /// When set, SetParameters multiplies the material's transform by the GlobalColorTransform
        /// in RenderSettings.
        /// </summary>
        [Editable]
        [DiskSerializable]
        public bool bUseGlobalColorTransform = true;

        

        public Material() { }
        public Material(string effect, string technique)
        {
            Effect = effect;
            Technique = technique;
        }


        public struct MaterialParameter<ParamValueType>
        {
            public string Name;
            public ParamValueType Value;
            /// <summary>
            /// Carried over by CopyFrom and PostLoad, but SetParameters does not read it; vector
            /// size comes from the effect parameter's column count instead.
            /// </summary>
            public int ComponentCount;
        }

        public struct TextureParameter
        {
            public string TexName;
            public Texture2D TexRef;
        }


        /// <summary>
        /// Returns null both when the array is null and when no entry has that name, so callers can
        /// tell "unset" apart from a stored 0.
        /// </summary>
        public float? GetFloatParameter(string paramName)
        {
            return GetValueParameter(FloatParameters, paramName);
        }

        public Vector4? GetVectorParameter(string paramName)
        {
            return GetValueParameter(VectorParameters, paramName);
        }

        public Matrix? GetMatrixParameter(string paramName)
        {
            return GetValueParameter(MatrixParameters, paramName);
        }

        public Matrix[] GetMatrixArrayParameter(string paramName)
        {
            return GetObjectParameter(MatrixArrayParameters, paramName);
        }

        /// <summary>
        /// Returns the Name of a stored Texture2D if there is one, otherwise the stored texture
        /// name, and null when the parameter is absent; the result is always a name, so callers
        /// look it up again.
        /// </summary>
        public string GetTextureParameter(string paramName)
        {
            TextureParameter? param = GetValueParameter(TextureParametersNew, paramName);
            if (param == null)
                return null;
            TextureParameter value = param.Value;
            if (value.TexRef != null)
                return value.TexRef.Name;
            return value.TexName;
        }
        

        /// <summary>
        /// Linear search by name; the first match wins, and string.Equals compares ordinally, so
        /// names are case-sensitive. The struct constraint lets a missing entry come back as a null
        /// Nullable.
        /// </summary>
        protected ParameterType? GetValueParameter<ParameterType>(MaterialParameter<ParameterType>[] parameters, string paramName)
            where ParameterType : struct
        {
            if (parameters == null)
            {
                return null;
            }

            for (int paramIdx = 0; paramIdx < parameters.Length; ++paramIdx)
            {
                if (parameters[paramIdx].Name.Equals(paramName))
                {
                    return parameters[paramIdx].Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search for reference-type values such as Matrix[], where null itself marks a
        /// missing entry.
        /// </summary>
        protected ParameterType GetObjectParameter<ParameterType>(MaterialParameter<ParameterType>[] parameters, string paramName)
            where ParameterType : class
        {
            if (parameters == null)
            {
                return null;
            }

            for (int paramIdx = 0; paramIdx < parameters.Length; ++paramIdx)
            {
                if (parameters[paramIdx].Name.Equals(paramName))
                {
                    return parameters[paramIdx].Value;
                }
            }
            return null;
        }


        /// <summary>
        /// Replaces the value of the first entry with a matching name; otherwise appends a new
        /// entry at the end, e.g. setting "C" on ["A","B"] gives a length-3 array with "C" at index
        /// 2. A null array becomes a one-element array. The array is passed by ref because
        /// Array.Resize and the new allocation replace the caller's field. A new entry keeps
        /// ComponentCount at 0.
        /// </summary>
        protected static void SetParameter<ParameterType>(ref MaterialParameter<ParameterType>[] parameters,
                                             string paramName,
                                             ParameterType val)
        {
            if (parameters != null)
            {
                for (int paramIdx = 0; paramIdx < parameters.Length; ++paramIdx)
                {
                    if (paramName.Equals(parameters[paramIdx].Name))
                    {
                        parameters[paramIdx].Value = val;
                        return;
                    }
                }
                Array.Resize<MaterialParameter<ParameterType>>(ref parameters, parameters.Length + 1);
            }
            else
            {
                parameters = new MaterialParameter<ParameterType>[1];
            }

            parameters[parameters.Length - 1].Name = paramName;
            parameters[parameters.Length - 1].Value = val;
        }

        /// <summary>
        /// Removes only the first matching entry by shifting the later entries down one slot and
        /// trimming the last, e.g. ["A","B","C"] minus "B" gives ["A","C"]. A null array or an
        /// unknown name leaves the array unchanged; removing the only entry leaves an empty array,
        /// not null.
        /// </summary>
        protected static void RemoveParameter<ParameterType>(ref MaterialParameter<ParameterType>[] parameters, string paramName)
        {
            if (parameters == null)
                return;

            for (int paramIdx = 0; paramIdx < parameters.Length; ++paramIdx)
            {
                if (paramName.Equals(parameters[paramIdx].Name))
                {
                    for (int paramIdxToMove = paramIdx + 1; paramIdxToMove < parameters.Length; ++paramIdxToMove)
                    {
                        parameters[paramIdxToMove - 1] = parameters[paramIdxToMove];
                    }
                    Array.Resize<MaterialParameter<ParameterType>>(ref parameters, parameters.Length - 1);
                    return;
                }
            }
            
        }
        public void SetFloatParameter(string paramName, float val)
        {
            SetParameter(ref FloatParameters, paramName, val);
        }
        public void SetVectorParameter(string paramName, Vector4 val)
        {
            SetParameter(ref VectorParameters, paramName, val);
        }
        public void SetMatrixParameter(string paramName, Matrix val)
        {
            SetParameter(ref MatrixParameters, paramName, val);
        }
        public void SetMatrixArrayParameter(string paramName, Matrix[] val)
        {
            SetParameter(ref MatrixArrayParameters, paramName, val);
        }
        public void SetTextureParameter(string paramName, string texName)
        {
            // A name-only entry is looked up in GraphicsResourceManager every time SetParameters
            // runs, so the texture it refers to can change between draws.
            TextureParameter param = new TextureParameter() { TexName = texName };
            SetParameter(ref TextureParametersNew, paramName, param);
        }

        public void SetTextureParameter(string paramName, Texture2D tex)
        {
            TextureParameter param = new TextureParameter() { TexRef = tex };            
            SetParameter(ref TextureParametersNew, paramName, param);
        }

        /// <summary>
        /// Stores the render target's name rather than its texture; RenderTargetObject registers
        /// its RenderTarget2D in GraphicsResourceManager under that same name, so SetParameters
        /// finds it at draw time.
        /// </summary>
        public void SetTextureParameter(string paramName, RenderTargetControlProxy renderTarg)
        {
            TextureParameter param = new TextureParameter() { TexName = renderTarg.Parameters.Name };
            SetParameter(ref TextureParametersNew, paramName, param);
        }

        

        public void RemoveFloatParameter(string paramName)
        {
            RemoveParameter(ref FloatParameters, paramName);
        }
        public void RemoveVectorParameter(string paramName)
        {
            RemoveParameter(ref VectorParameters, paramName);
        }
        public void RemoveMatrixParameter(string paramName)
        {
            RemoveParameter(ref MatrixParameters, paramName);
        }
        public void RemoveMatrixArrayParameter(string paramName)
        {
            RemoveParameter(ref MatrixArrayParameters, paramName);
        }
        public void RemoveTextureParameter(string paramName)
        {
            RemoveParameter(ref TextureParametersNew, paramName);
        }





        /// <summary>
        /// Applies, in order: the technique, the float, vector, matrix and matrix-array parameters,
        /// the combined color transform, the textures, and finally the extra property mapping for a
        /// SkinnedEffect. An entry whose name the effect does not declare is skipped, so one
        /// material can serve effects with different parameter sets.
        /// </summary>
        public virtual void SetParameters(Microsoft.Xna.Framework.Graphics.Effect effect, RenderSettings settings, int layer)
        {


            if (Technique != null)
            {
                // The current technique changes only if the effect has a technique with this name;
                // otherwise the effect keeps its current one.
                EffectTechnique tech = effect.Techniques[Technique];
                if (tech != null)
                {
                    effect.CurrentTechnique = tech;
                }
            }

            if (FloatParameters != null)
            {
                for (int paramIdx = 0; paramIdx < FloatParameters.Length; ++paramIdx)
                {
                    EffectParameter param = effect.Parameters[FloatParameters[paramIdx].Name];
                    if (param != null)
                    {
                        param.SetValue(FloatParameters[paramIdx].Value);
                    }
                }
            }

            if (VectorParameters != null)
            {
                for (int paramIdx = 0; paramIdx < VectorParameters.Length; ++paramIdx)
                {
                    EffectParameter param = effect.Parameters[VectorParameters[paramIdx].Name];
                    if (param != null)
                    {
                        Vector4 val = VectorParameters[paramIdx].Value;
                        // Vectors are stored as Vector4 but written with as many components as the
                        // shader declares, e.g. a float3 parameter gets (X, Y, Z); any column
                        // count other than 2, 3 or 4 leaves the parameter unset.
                        switch (param.ColumnCount)
                        {
                            case 2:
                                {
                                    param.SetValue(new Vector2(val.X, val.Y));
                                }
                                break;
                            case 3:
                                {
                                    param.SetValue(new Vector3(val.X, val.Y, val.Z));
                                }
                                break;
                            case 4:
                                {
                                    param.SetValue(val);
                                }
                                break;
                        }
                        
                    }
                }
            }

            if (MatrixParameters != null)
            {
                for (int paramIdx = 0; paramIdx < MatrixParameters.Length; ++paramIdx)
                {
                    EffectParameter param = effect.Parameters[MatrixParameters[paramIdx].Name];
                    if (param != null)
                    {
                        param.SetValue(MatrixParameters[paramIdx].Value);
                    }
                }
            }

            if (MatrixArrayParameters != null)
            {
                for (int paramIdx = 0; paramIdx < MatrixArrayParameters.Length; ++paramIdx)
                {
                    EffectParameter param = effect.Parameters[MatrixArrayParameters[paramIdx].Name];
                    if (param != null)
                    {
                        param.SetValue(MatrixArrayParameters[paramIdx].Value);
                    }
                }
            }

            // special case for color transform
            EffectParameter colorTransParam = effect.Parameters["ColorTransform"];
            // Runs only if the effect declares a ColorTransform parameter, which is set from the
            // flags rather than from the parameter arrays.
            if (colorTransParam != null)
            {
                // Example: with bUseColorTransform off, bUseGlobalColorTransform on, global matrix
                // G and layer matrix L, the result is L * (Identity * G) = L * G; with both flags
                // off and no layer list, the identity is sent.
                Matrix finalColorTransform = (bUseColorTransform) ? ColorTransform : Matrix.Identity;
                if (bUseGlobalColorTransform)
                {
                    finalColorTransform = finalColorTransform * settings.GlobalColorTransform;
                }

                DynamicArray<Matrix> layerTransforms = settings.LayerColorTransforms;

                if (layerTransforms != null)
                {
                    // The layer transform is multiplied on the left of the material and global
                    // product; layer must be a valid index into this list whenever it is non-null.
                    finalColorTransform = layerTransforms[layer] * finalColorTransform;
                }
                
                colorTransParam.SetValue(finalColorTransform);

            }

            if (TextureParametersNew != null)
            {
                for (int paramIdx = 0; paramIdx < TextureParametersNew.Length; ++paramIdx)
                {
                    EffectParameter textureParam = effect.Parameters[TextureParametersNew[paramIdx].Name];
                    if (textureParam != null)
                    {
                        Texture2D texRef = TextureParametersNew[paramIdx].Value.TexRef;
                        if (texRef == null)
                        {
                            // A name-only entry, or one whose reference is null, is resolved by
                            // name through the resource manager.
                            texRef = GraphicsResourceManager<Texture2D>.Get(TextureParametersNew[paramIdx].Value.TexName);
                        }
                        // A missing texture is only reported outside the editor, and the parameter
                        // is still set to null, so a stale texture is not left bound.
                        if (texRef == null && !EngineGlobalSettings.bEditor)
                        {
                            Console.WriteLine("Material could not find texture " + TextureParametersNew[paramIdx].Value.TexName);
                        }
                        textureParam.SetValue(texRef);
                    }
                }
            }

            // Besides the named effect parameters, a SkinnedEffect also gets certain named
            // material values copied to its properties.
            SkinnedEffect skinnedEffect = effect as SkinnedEffect;
            if (skinnedEffect != null)
            {
                ApplyToSkinnedEffect(skinnedEffect);
            }

        }

        /// <summary>
        /// Only the X, Y and Z of the color vectors are used, and their W is dropped; each property
        /// is left unchanged when its parameter is absent.
        /// </summary>
        private void ApplyToSkinnedEffect(SkinnedEffect skinnedEffect)
        {
            Vector4? paramColor = GetVectorParameter("EmissiveColor");
            if (paramColor != null)
            {
                skinnedEffect.EmissiveColor = new Vector3(paramColor.Value.X,
                                                          paramColor.Value.Y,
                                                          paramColor.Value.Z);
            }

            paramColor = GetVectorParameter("DiffuseColor");
            if (paramColor != null)
            {
                skinnedEffect.DiffuseColor = new Vector3(paramColor.Value.X,
                                                          paramColor.Value.Y,
                                                          paramColor.Value.Z);
            }

            float? paramFloat = GetFloatParameter("Alpha");
            if (paramFloat != null)
            {
                skinnedEffect.Alpha = paramFloat.Value;
            }

            string paramTexture = GetTextureParameter("Texture");
            if (paramTexture != null)
            {
                // GetTextureParameter returns a name even for a directly stored Texture2D, so the
                // texture here is always looked up in the resource manager by that name.
                skinnedEffect.Texture = GraphicsResourceManager<Texture2D>.Get(paramTexture); 
            }
        }

        /// <summary>
        /// Turns empty Effect and Technique strings into null, so the null checks in SetParameters
        /// and LoadDependencies treat them as unset; both fields must be non-null when this is
        /// called.
        /// </summary>
        public void Fixup()
        {
            if (Effect.Length == 0) Effect = null;
            if (Technique.Length == 0) Technique = null;
        }


        #region Copying

        /// <summary>
        /// A null source makes the destination null; a destination array of the same length is
        /// reused and any other is replaced. Entries are copied field by field, so reference values
        /// such as a Texture2D are shared, not duplicated.
        /// </summary>
        private void CopyParameters<T>(MaterialParameter<T>[] src, ref MaterialParameter<T>[] dest)
        {
            if (src == null)
            {
                dest = null;
                return;
            }
            if (dest == null  || dest.Length != src.Length)
            {
                dest = new MaterialParameter<T>[src.Length];
            }
            for (int paramIdx = 0; paramIdx < src.Length; ++paramIdx)
            {
                dest[paramIdx].Name = src[paramIdx].Name;
                dest[paramIdx].Value = src[paramIdx].Value;
                dest[paramIdx].ComponentCount = src[paramIdx].ComponentCount;
            }
        }


        /// <summary>
        /// Whichever branch runs, Effect and Technique end up equal to other's values.
        /// </summary>
        public void CopyFrom(Material other)
        {
            if (Effect == null || (!Effect.Equals(other.Effect)))
            {
                Effect = other.Effect;
            }
            else if (other.Effect == null)
            {
                Effect = null;
            }

            if (Technique == null || !Technique.Equals(other.Technique))
            {
                Technique = other.Technique;
            }
            else if (other.Technique == null)
            {
                Technique = null;
            }

            // After these calls each copied array has the same length as other's array, or is null
            // when other's is null.
            CopyParameters(other.FloatParameters, ref FloatParameters);
            CopyParameters(other.VectorParameters, ref VectorParameters);
            CopyParameters(other.MatrixParameters, ref MatrixParameters);            

            CopyParameters(other.TextureParametersNew, ref TextureParametersNew);

            bTransparent = other.bTransparent;
            bUseColorTransform = other.bUseColorTransform;
            bUseGlobalColorTransform = other.bUseGlobalColorTransform;

            ColorTransform = other.ColorTransform;
        }



        #endregion

        #region Disk Serialization

        public void PreSave() { }
        public void PostSave() { }

        /// <summary>
        /// Reads both texture arrays, so the textures are requested whether or not PostLoad has
        /// already moved the old entries; null, empty and whitespace names are skipped.
        /// </summary>
        public void LoadDependencies()
        {
            if (Effect != null && Effect.Length > 0)
            {
                ContentStreamer.LoadContent(Effect, EContentType.Effect, 0u);
            }

            if (TextureParameters != null)
            {
                for (int paramIdx = 0; paramIdx < TextureParameters.Length; ++paramIdx)
                {
                    string effectName = TextureParameters[paramIdx].Value;
                    if (!string.IsNullOrWhiteSpace(effectName))
                    {
                        ContentStreamer.LoadContent(effectName, EContentType.Texture, 0u);
                    }
                }
            }

            if (TextureParametersNew != null)
            {
                for (int paramIdx = 0; paramIdx < TextureParametersNew.Length; ++paramIdx)
                {
                    string textureName = TextureParametersNew[paramIdx].Value.TexName;
                    if (!string.IsNullOrWhiteSpace(textureName))
                    {
                        ContentStreamer.LoadContent(textureName, EContentType.Texture, 0u);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the old string texture entries into TextureParametersNew after any entries already
        /// there, e.g. 2 new plus 3 old gives 5 entries with the old ones at indices 2 to 4.
        /// Setting the old array to null afterwards means a second call does nothing. Entries with
        /// the same name are not merged, and since lookups take the first match, the entries
        /// already in TextureParametersNew win.
        /// </summary>
        public void PostLoad()
        {
            #region Fix Up Old Texture Parameters

            if (TextureParameters != null)
            {
                int newParamsStartIdx = 0;
                if (TextureParametersNew == null)
                {
                    TextureParametersNew = new MaterialParameter<TextureParameter>[TextureParameters.Length];
                }
                else
                {
                    newParamsStartIdx = TextureParametersNew.Length;
                    Array.Resize(ref TextureParametersNew, TextureParametersNew.Length + TextureParameters.Length);
                }
                for (int paramIdx = 0; paramIdx < TextureParameters.Length; ++paramIdx)
                {
                    int newParamIdx = paramIdx + newParamsStartIdx;
                    TextureParameter param = new TextureParameter() { TexName = TextureParameters[paramIdx].Value };
                    TextureParametersNew[newParamIdx] = new MaterialParameter<TextureParameter>();
                    TextureParametersNew[newParamIdx].Name = TextureParameters[paramIdx].Name;
                    TextureParametersNew[newParamIdx].Value = param;
                    TextureParametersNew[newParamIdx].ComponentCount = TextureParameters[paramIdx].ComponentCount;
                }
                TextureParameters = null;
            }

            #endregion
        }

        public void Serialize(DiskSerializer serializer)
        {
        }

        #endregion
    }
}
