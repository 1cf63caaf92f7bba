/*
 * Draws a 2D bone hierarchy either as lines between joint positions or as one textured quad per
 * bone, each mode switched by its own flag. Each frame Render clears a per-bone transform cache.
 * Both drawing paths then read object-space transforms from that cache, which fills lazily by
 * walking parent links. Line and sprite geometry live in reusable CPU arrays that only grow, and
 * they are drawn with user-indexed primitives using a shared static vertex declaration.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// A class for skeletal animation of 2D Sprite Graphics
    /// </summary>
    public class Skeleton2D : ThreadedRenderObject
    {
        public BoneDesc[] Bones;
        public Color SkeletonColor;

        /// <summary>
        /// Per-bone cache of object-space transforms, parallel to Bones; Render resizes it or
        /// clears its flags before any drawing reads it.
        /// </summary>
        private BoneTransform[] BoneTransforms = null;

        /// <summary>
        /// The layout is position (12 bytes), texture coordinate at offset 12 and colour at offset
        /// 20, giving a 24-byte stride.
        /// </summary>
        public struct SkeletonVert : IVertexType
        {
            private static VertexDeclaration VDecl = null;
            public Vector3 Position;
            public Vector2 TexCoord;
            public Color Color;

            public static bool Initialize(GraphicsDevice device)
            {
                // The declaration is created once and shared by every SkeletonVert, so later calls
                // only report that it exists.
                if (null == VDecl)
                {
                    VertexElement[] elements = new VertexElement[]
                    {
                        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                        new VertexElement(sizeof(float) * 3, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                        new VertexElement(sizeof(float) * 5, VertexElementFormat.Color, VertexElementUsage.Color, 0)
                    };
                    VDecl = new VertexDeclaration(elements);

                    Logger.Assert(0 == VDecl.VertexStride % 8, "SkeletonVert declaration is not a multiple of 8-bytes", false);
                }

                return null != VDecl;
            }

            public VertexDeclaration VertexDeclaration { get { return VDecl; } }
        }

        /// <summary>
        /// NumVerts and NumIndices give the used counts; the arrays may be longer from earlier
        /// frames.
        /// </summary>
        protected struct SkeletonGeometry
        {
            public SkeletonVert[] Verts;
            public short[] Indices;
            public int NumVerts;
            public int NumIndices;
        }
        protected SkeletonGeometry LineGeometry = new SkeletonGeometry();
        protected SkeletonGeometry SpriteGeometry = new SkeletonGeometry();

        public bool bDrawLines;
        public bool bDrawSprites;

        protected static VertexDeclaration VDecl = null;

        public Skeleton2D(RenderControlProxy proxy) :
            base(proxy)
        {
        }

        public override bool Initialize(GraphicsDevice device)
        {
            return SkeletonVert.Initialize(device);
        }

        public override void SetEffectParameters(Effect effect, RenderSettings settings)
        {
            SetEffectParameters(effect, settings, false);

            if (typeof(BasicEffect) == effect.GetType())
            {
                BasicEffect fx = (BasicEffect)effect;
                fx.AmbientLightColor = SkeletonColor.ToVector3();
                fx.DiffuseColor = fx.AmbientLightColor;
                fx.SpecularColor = Color.Black.ToVector3();
            }
        }

        public override void Render(RenderSettings settings)
        {
            // A new array starts with every flag at 0; otherwise the flags are reset so this
            // frame's bone angles and lengths are recomputed.
            if (BoneTransforms == null || BoneTransforms.Length != Bones.Length)
            {
                BoneTransforms = new BoneTransform[Bones.Length];
            }
            else
            {
                for (int i = 0; i < BoneTransforms.Length; ++i)
                {
                    BoneTransforms[i].bTransformSet = 0;
                }
            }

            if(bDrawLines)
            {
                DrawLines(settings);
            }

            if(bDrawSprites)
            {
                DrawSprites(settings, ref SpriteGeometry);
            }
        }

        protected void DrawLines(RenderSettings settings)
        {
            FillLineVertexBuffer(ref LineGeometry);
            RenderMesh(settings, Microsoft.Xna.Framework.Graphics.PrimitiveType.LineList, ref LineGeometry);
        }

        protected static void RenderMesh(RenderSettings settings, PrimitiveType primType, ref SkeletonGeometry mesh)
        {
            int primCount = 0;
            switch (primType)
            {
                case PrimitiveType.LineList:
                    // Two indices make one line and three make one triangle; any other primitive
                    // type leaves the count at 0.
                    primCount = mesh.NumIndices / 2;
                    break;
                case PrimitiveType.TriangleList:
                    primCount = mesh.NumIndices / 3;
                    break;
            }

            RenderMesh(settings, primType, ref mesh, 0, primCount);
        }

        protected static void RenderMesh(RenderSettings settings, PrimitiveType primType, ref SkeletonGeometry mesh, int firstIndex, int primCount)
        {
            settings.Device.DrawUserIndexedPrimitives<SkeletonVert>(primType, mesh.Verts, 0, mesh.NumVerts, mesh.Indices, firstIndex, primCount);
        }

        private void AllocateMesh(ref SkeletonGeometry mesh)
        {
            //The number of vertices or indices may differ from frame to frame so we must check to see if we have to re-allocate the vert or index buffer here
            if (null == mesh.Verts || mesh.Verts.Length < mesh.NumVerts)
            {
                // Arrays are replaced only when too small, never shrunk, so a smaller later mesh
                // reuses the larger buffer.
                mesh.Verts = new SkeletonVert[mesh.NumVerts];
            }

            if (null == mesh.Indices || mesh.Indices.Length < mesh.NumIndices)
            {
                mesh.Indices = new short[mesh.NumIndices];
            }
        }

        protected void FillLineVertexBuffer(ref SkeletonGeometry lineMesh)
        {
            //Draw the skeleton
            lineMesh.NumVerts = (Bones.Length + 1);
            // Vertex 0 is the origin and vertex i+1 is the end of bone i. For example, three bones
            // give 4 vertices and 6 indices, so 3 lines.
            lineMesh.NumIndices = Bones.Length * 2;

            // allocate before using
            AllocateMesh(ref lineMesh);

            int vertIdx = 0;
            int index = 0;

            //encode the head
            lineMesh.Verts[vertIdx++].Position = new Vector3(0.0f, 0.0f, 0.0f);

            //Encode the bones
            for (int i = 0; i < Bones.Length; ++i)
            {
                BoneDesc currBone = Bones[i];

                //Determine point for joint
                Matrix jointTransform = GetObjectSpaceBoneTransform(i);

                //Fill in a vertex at the end of this bone
                lineMesh.Verts[vertIdx].Position = jointTransform.Translation;
                lineMesh.Verts[vertIdx].TexCoord = Vector2.Zero;
                // Hidden bones keep their line but get a fully transparent colour.
                lineMesh.Verts[vertIdx++].Color = (currBone.bHidden) ? new Color(0, 0, 0, 0) : Color.White;

                // Root bones (ParentIndex -1) start at the origin vertex; other bones start at
                // their parent's end vertex, which sits at ParentIndex+1.
                lineMesh.Indices[index++] = (-1 == currBone.ParentIndex) ? (short)0 : (short)(currBone.ParentIndex + 1);
                lineMesh.Indices[index++] = (short)(i + 1);
            }
        }

        protected void DrawSprites(RenderSettings settings, ref SkeletonGeometry spriteMesh)
        {
            // one quad, reused for each bone
            spriteMesh.NumVerts = 4;
            spriteMesh.NumIndices = 6;
            AllocateMesh(ref spriteMesh);

            // The single quad is rewritten and drawn inside each iteration, so each bone is
            // rendered before the next overwrites it.
            for (int BoneIdx = 0; BoneIdx < Bones.Length; ++BoneIdx)
            {
                BoneDesc currBone = Bones[BoneIdx];
                if(null != currBone.SpriteMaterial && !currBone.bHidden)
                {
                    Vector3 startBase = new Vector3();
                    Vector3 end;

                    // Roots start from the origin; other bones start from their parent's end
                    // point.
                    if (-1 != currBone.ParentIndex)
                    {
                        Matrix parentTransform = GetObjectSpaceBoneTransform(currBone.ParentIndex);
                        startBase = parentTransform.Translation;
                    }

                    Matrix transform = GetObjectSpaceBoneTransform(BoneIdx);
                    end = transform.Translation;

                    // up runs along the bone, and right is up rotated a quarter turn in the XY
                    // plane. For a bone along +X, up=(1,0,0) and right=(0,-1,0).
                    Vector3 up = Vector3.Normalize( end - startBase);
                    Vector3 right = new Vector3(up.Y, -up.X, 0.0f);

                    int vertIdx = 0;
                    int indexIdx = 0;

                    // Sprite bounds are fractions of bone length: X measures along the bone and Y
                    // across it.
                    Vector2 spriteStart = currBone.SpriteDesc.SpriteTopLeft * currBone.Length;
                    Vector2 spriteEnd = currBone.SpriteDesc.SpriteBottomRight * currBone.Length;

                    // The corners go around the quad with texture coordinates (0,0), (0,1), (1,1)
                    // and (1,0).
                    spriteMesh.Verts[vertIdx].Position = startBase + (right * spriteStart.Y) + (up * spriteStart.X);
                    spriteMesh.Verts[vertIdx].TexCoord = new Vector2(0.0f, 0.0f);
                    spriteMesh.Verts[vertIdx++].Color = Color.White;

                    spriteMesh.Verts[vertIdx].Position = startBase + (right * spriteEnd.Y) + (up * spriteStart.X);
                    spriteMesh.Verts[vertIdx].TexCoord = new Vector2(0.0f, 1.0f);
                    spriteMesh.Verts[vertIdx++].Color = Color.White;

                    spriteMesh.Verts[vertIdx].Position = startBase + (right * spriteEnd.Y) + (up * spriteEnd.X);
                    spriteMesh.Verts[vertIdx].TexCoord = new Vector2(1.0f, 1.0f);
                    spriteMesh.Verts[vertIdx++].Color = Color.White;

                    spriteMesh.Verts[vertIdx].Position = startBase + (right * spriteStart.Y) + (up * spriteEnd.X);
                    spriteMesh.Verts[vertIdx].TexCoord = new Vector2(1.0f, 0.0f);
                    spriteMesh.Verts[vertIdx++].Color = Color.White;

                    // vertIdx is 4 here, so these indices are 0-1-2 and 0-2-3, two triangles
                    // covering the quad.
                    spriteMesh.Indices[indexIdx++] = (short)(vertIdx - 4);
                    spriteMesh.Indices[indexIdx++] = (short)(vertIdx - 3);
                    spriteMesh.Indices[indexIdx++] = (short)(vertIdx - 2);
                    spriteMesh.Indices[indexIdx++] = (short)(vertIdx - 4);
                    spriteMesh.Indices[indexIdx++] = (short)(vertIdx - 2);
                    spriteMesh.Indices[indexIdx++] = (short)(vertIdx - 1);

                    // The material sets its own parameters first; SetEffectParameters then writes
                    // the object's Transform, camera matrices and gamma on top.
                    Effect fx = GraphicsResourceManager<Effect>.Get(currBone.SpriteMaterial.Effect);
                    currBone.SpriteMaterial.SetParameters(fx, settings, (int)RenderFlags.Layer);
                    GraphicsHelpers.SetEffectParameters(fx, Transform, settings, false);
                    // Each pass is applied and then the quad is drawn, so multi-pass effects draw
                    // the bone once per pass.
                    for (int pass = 0; pass < fx.CurrentTechnique.Passes.Count; ++pass)
                    {
                        fx.CurrentTechnique.Passes[pass].Apply();
                        RenderMesh(settings, PrimitiveType.TriangleList, ref SpriteGeometry);
                    }
                }
            }
        }

        private Matrix ComputeLocalBoneTransform(int index)
        {
            BoneDesc currBone = Bones[index];

            //Move bone's end to the origin
            Matrix toOrigin = Matrix.CreateTranslation(currBone.Length, 0.0f, 0.0f);
            // A bone of Length 10 and Angle 0 has its end at (10,0,0).
            Matrix currAngle = Matrix.CreateRotationZ(currBone.Angle);

            // With row vectors the length offset is applied before the rotation, so Angle turns
            // the bone about its own start.
            return toOrigin * currAngle;
        }

        public struct BoneTransform
        {
            public Matrix Transform;
            public int bTransformSet;
        }

        /// <summary>
        /// The result is memoized per bone until Render clears the flag, so shared parents are
        /// computed once per frame. Parent chains must end at a bone with ParentIndex -1 for the
        /// recursion to stop.
        /// </summary>
        private Matrix GetObjectSpaceBoneTransform(int index)
        {
            if (0 == BoneTransforms[index].bTransformSet)
            {
                if (-1 == Bones[index].ParentIndex)
                {
                    BoneTransforms[index].Transform = ComputeLocalBoneTransform(index);
                }
                else
                {
                    // Local first, then the parent's object-space transform. A child of Length 5
                    // and Angle of a quarter turn under a root of Length 10 and Angle 0 ends at
                    // (10,5,0).
                    BoneTransforms[index].Transform = ComputeLocalBoneTransform(index) * GetObjectSpaceBoneTransform(Bones[index].ParentIndex);
                }

                BoneTransforms[index].bTransformSet = 1;
            }

            return BoneTransforms[index].Transform;
        }
    }
}
