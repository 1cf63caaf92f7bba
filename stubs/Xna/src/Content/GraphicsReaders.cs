// Part of the XNA Framework stand-in (stubs/Xna, see README.md): the type readers for textures,
// effects, buffers, models, fonts and sounds, in the layout XNA 4.0 / mgcb write them.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Microsoft.Xna.Framework.Content
{
    internal class Texture2DReader : ContentTypeReader<Texture2D>
    {
        protected internal override Texture2D Read(ContentReader input, Texture2D existing)
        {
            SurfaceFormat format = (SurfaceFormat)input.ReadInt32();
            int width = input.ReadInt32();
            int height = input.ReadInt32();
            int levels = input.ReadInt32();
            Texture2D texture = new Texture2D(input.GraphicsDevice, width, height, levels > 1, format);
            for (int level = 0; level < levels; level++)
            {
                byte[] data = input.ReadBytes(input.ReadInt32());
                // Every mip level's bytes are read to keep the stream in step, but only level 0 is
                // stored. XNA uploads each level's data to the texture.
                if (level == 0)
                    texture.SetBytes(data);
            }
            return texture;
        }
    }

    internal class TextureReader : ContentTypeReader<Texture>
    {
        protected internal override Texture Read(ContentReader input, Texture existing)
        {
            return existing;
        }
    }

    internal class EffectReader : ContentTypeReader<Effect>
    {
        protected internal override Effect Read(ContentReader input, Effect existing)
        {
            byte[] code = input.ReadBytes(input.ReadInt32());
            return new Effect(input.GraphicsDevice, code);
        }
    }

    internal class BasicEffectReader : ContentTypeReader<BasicEffect>
    {
        protected internal override BasicEffect Read(ContentReader input, BasicEffect existing)
        {
            BasicEffect effect = new BasicEffect(input.GraphicsDevice);
            Texture texture = input.ReadExternalReference<Texture>();
            effect.Texture = texture as Texture2D;
            effect.TextureEnabled = texture != null;
            effect.DiffuseColor = input.ReadVector3();
            // The emissive colour is read and thrown away in this stub, so the effect keeps its
            // default EmissiveColor. XNA sets BasicEffect.EmissiveColor from this value.
            input.ReadVector3(); // emissive colour
            effect.SpecularColor = input.ReadVector3();
            effect.SpecularPower = input.ReadSingle();
            effect.Alpha = input.ReadSingle();
            effect.VertexColorEnabled = input.ReadBoolean();
            return effect;
        }
    }

    internal class SkinnedEffectReader : ContentTypeReader<SkinnedEffect>
    {
        protected internal override SkinnedEffect Read(ContentReader input, SkinnedEffect existing)
        {
            SkinnedEffect effect = new SkinnedEffect(input.GraphicsDevice);
            effect.Texture = input.ReadExternalReference<Texture>() as Texture2D;
            effect.WeightsPerVertex = input.ReadInt32();
            effect.DiffuseColor = input.ReadVector3();
            effect.EmissiveColor = input.ReadVector3();
            effect.SpecularColor = input.ReadVector3();
            effect.SpecularPower = input.ReadSingle();
            effect.Alpha = input.ReadSingle();
            return effect;
        }
    }

    internal class VertexDeclarationReader : ContentTypeReader<VertexDeclaration>
    {
        protected internal override VertexDeclaration Read(ContentReader input, VertexDeclaration existing)
        {
            int stride = input.ReadInt32();
            VertexElement[] elements = new VertexElement[input.ReadInt32()];
            for (int i = 0; i < elements.Length; i++)
            {
                int offset = input.ReadInt32();
                VertexElementFormat format = (VertexElementFormat)input.ReadInt32();
                VertexElementUsage usage = (VertexElementUsage)input.ReadInt32();
                elements[i] = new VertexElement(offset, format, usage, input.ReadInt32());
            }
            return new VertexDeclaration(stride, elements);
        }
    }

    internal class VertexBufferReader : ContentTypeReader<VertexBuffer>
    {
        protected internal override VertexBuffer Read(ContentReader input, VertexBuffer existing)
        {
            VertexDeclaration declaration = input.ReadRawObject<VertexDeclaration>();
            int count = input.ReadInt32();
            VertexBuffer buffer = new VertexBuffer(input.GraphicsDevice, declaration, count, BufferUsage.None);
            buffer.SetBytes(input.ReadBytes(count * declaration.VertexStride));
            return buffer;
        }
    }

    internal class IndexBufferReader : ContentTypeReader<IndexBuffer>
    {
        protected internal override IndexBuffer Read(ContentReader input, IndexBuffer existing)
        {
            bool sixteenBits = input.ReadBoolean();
            int size = input.ReadInt32();
            IndexBuffer buffer = new IndexBuffer(input.GraphicsDevice, sixteenBits ? IndexElementSize.SixteenBits : IndexElementSize.ThirtyTwoBits, size / (sixteenBits ? 2 : 4), BufferUsage.None);
            buffer.SetBytes(input.ReadBytes(size));
            return buffer;
        }
    }

    internal class ModelReader : ContentTypeReader<Model>
    {
        protected internal override Model Read(ContentReader input, Model existing)
        {
            int boneCount = input.ReadInt32();
            List<ModelBone> bones = new List<ModelBone>(boneCount);
            for (int i = 0; i < boneCount; i++)
            {
                string name = input.ReadObject<string>();
                bones.Add(new ModelBone(name, i, input.ReadMatrix()));
            }
            foreach (ModelBone bone in bones)
            {
                bone.Parent = ReadBone(input, bones);
                int children = input.ReadInt32();
                for (int i = 0; i < children; i++)
                    bone.Children.Add(ReadBone(input, bones));
            }
            int meshCount = input.ReadInt32();
            List<ModelMesh> meshes = new List<ModelMesh>(meshCount);
            for (int i = 0; i < meshCount; i++)
            {
                string name = input.ReadObject<string>();
                ModelBone parent = ReadBone(input, bones);
                Vector3 center = input.ReadVector3();
                BoundingSphere sphere = new BoundingSphere(center, input.ReadSingle());
                object meshTag = input.ReadObject<object>();
                int partCount = input.ReadInt32();
                List<ModelMeshPart> parts = new List<ModelMeshPart>(partCount);
                for (int j = 0; j < partCount; j++)
                {
                    ModelMeshPart part = new ModelMeshPart();
                    part.VertexOffset = input.ReadInt32();
                    part.NumVertices = input.ReadInt32();
                    part.StartIndex = input.ReadInt32();
                    part.PrimitiveCount = input.ReadInt32();
                    part.Tag = input.ReadObject<object>();
                    input.ReadSharedResource<VertexBuffer>(vb => part.VertexBuffer = vb);
                    input.ReadSharedResource<IndexBuffer>(ib => part.IndexBuffer = ib);
                    input.ReadSharedResource<Effect>(effect => part.Effect = effect);
                    parts.Add(part);
                }
                meshes.Add(new ModelMesh(name, parent, sphere, parts, meshTag));
            }
            Model model = new Model(bones, meshes);
            model.Root = ReadBone(input, bones);
            model.Tag = input.ReadObject<object>();
            return model;
        }

        /// <summary>A bone reference: 0 for none, else index + 1, as a byte when there are at most 255 bones.</summary>
        private static ModelBone ReadBone(ContentReader input, List<ModelBone> bones)
        {
            int index = bones.Count <= 255 ? input.ReadByte() : input.ReadInt32();
            return index == 0 ? null : bones[index - 1];
        }
    }

    internal class SpriteFontReader : ContentTypeReader<SpriteFont>
    {
        protected internal override SpriteFont Read(ContentReader input, SpriteFont existing)
        {
            Texture2D texture = input.ReadObject<Texture2D>();
            List<Rectangle> glyphs = input.ReadObject<List<Rectangle>>();
            List<Rectangle> cropping = input.ReadObject<List<Rectangle>>();
            List<char> characters = input.ReadObject<List<char>>();
            int lineSpacing = input.ReadInt32();
            float spacing = input.ReadSingle();
            List<Vector3> kerning = input.ReadObject<List<Vector3>>();
            char? defaultCharacter = input.ReadBoolean() ? (char?)input.ReadChar() : null;
            return new SpriteFont(texture, glyphs, cropping, characters, lineSpacing, spacing, kerning, defaultCharacter);
        }
    }

    internal class SoundEffectReader : ContentTypeReader<SoundEffect>
    {
        protected internal override SoundEffect Read(ContentReader input, SoundEffect existing)
        {
            // The format and sample bytes are skipped, so the SoundEffect built below carries only
            // its duration and name and no audio data. XNA builds the effect from this data.
            input.ReadBytes(input.ReadInt32()); // WAVEFORMATEX
            input.ReadBytes(input.ReadInt32()); // sample data
            input.ReadInt32(); // loop start
            input.ReadInt32(); // loop length
            SoundEffect effect = new SoundEffect(TimeSpan.FromMilliseconds(input.ReadInt32()));
            effect.Name = input.AssetName;
            return effect;
        }
    }

    internal class SongReader : ContentTypeReader<Song>
    {
        protected internal override Song Read(ContentReader input, Song existing)
        {
            string file = input.ReadString();
            return new Song(file, TimeSpan.FromMilliseconds(input.ReadObject<int>()));
        }
    }
}
