using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Streaming;
using GameWork.Threading;


namespace GameWork.Graphics
{
    /// <summary>
    /// Skeleton2DControlProxy holds properties for the render thread to use in addition to the 
    /// properties held by RenderControlProxy.  This class is where primary animation logic will
    /// be implemented.  See Game_Thread and Render_Thread class descriptions for details on 
    /// proper partitioning of where this logic should occur.  (Animations will partially be
    /// processed on the game thread by the animation stacks and their filters, this includes
    /// generating transformations that will be used by the render thread to composite a full
    /// 2d skeleton.  Next will be the full 3d skeletal animation component which will also 
    /// process on the render thread.)
    /// </summary>
    public class Skeleton2DControlProxy : RenderControlProxy
    {
        /// <summary>
        /// holds the manually-driven or anim stack-driven bone movements.
        /// NOTE: These are only the 2d bones.
        /// 
        /// That said, this is what will be blended at the end of the animation section's update 
        /// to contain the final processed bone transforms.
        /// </summary>
        public BoneDesc[] Bones;
        public bool bDrawSprites;

        /// <summary>
        /// The color applied to lines and textures.  Set debug colors or desired tint.
        /// If textured and autosize is enabled, this should be set before textures are
        /// applied, otherwise the objectcolor may need to be restored.
        /// </summary>
        public Color SkeletonColor { get; private set; }
        /// <summary>
        /// Transform driven by the root motion of the skeleton.
        /// </summary>
        public Matrix RootMotion = Matrix.Identity;

        public bool bDrawLines = true;

        public Skeleton2DControlProxy(Scene scene)
            : base(scene)
        { }
        public override ThreadedRenderObject CreateRenderObject()
        {
            return new Skeleton2D(this);
        }
        public override void Propagate(IThreadedControlObject o)
        {
            base.Propagate(o);
            Skeleton2D skel = (Skeleton2D)o;
            // The bones are copied before Transform is set, and Transform combines RootMotion and
            // then the proxy Transform; base.Propagate already set Transform and is overwritten
            // here.
            PropagateBones(skel);
            skel.SkeletonColor = SkeletonColor;
            skel.Transform = Matrix.Multiply(RootMotion, Transform);
            skel.bDrawLines = bDrawLines;
            skel.bDrawSprites = bDrawSprites;
        }
        private void PropagateBones(Skeleton2D skel)
        {
            // The render-side array is reallocated only when the bone count changes; otherwise it
            // is reused.
            if (null == skel.Bones || skel.Bones.Length != Bones.Length)
            {
                skel.Bones = new BoneDesc[Bones.Length];
            }
            for (int i = 0; i < Bones.Length; i++)
            {
                // The struct copy shares the Material reference, so the lines below replace it
                // with the render side's own Material copy.
                Material renderMaterial = skel.Bones[i].SpriteMaterial;
                skel.Bones[i] = Bones[i];
                skel.Bones[i].SpriteMaterial = renderMaterial;
                if (null == Bones[i].SpriteMaterial)
                {
                    skel.Bones[i].SpriteMaterial = null;
                }
                else
                {
                    if (null == skel.Bones[i].SpriteMaterial)
                    {
                        skel.Bones[i].SpriteMaterial = new Material();
                    }
                    skel.Bones[i].SpriteMaterial.CopyFrom(Bones[i].SpriteMaterial);
                }
            }
        }
        public void ApplyTexturedMaterial(int boneIndex, BoneVisualDesc visuals)
        {
            // A null or empty texture name clears the bone's sprite and resets its visual
            // description.
            if (null == visuals.TextureName || visuals.TextureName.Length == 0)
            {
                Bones[boneIndex].SpriteMaterial = null;
                Bones[boneIndex].SpriteDesc = new BoneVisualDesc();
                return;
            }
            Bones[boneIndex].SpriteDesc = visuals;
            if (Bones[boneIndex].SpriteMaterial == null)
            {
                Bones[boneIndex].SpriteMaterial = new Material();
            }
            Bones[boneIndex].SpriteMaterial.Effect = "SpriteBatcher.fx";
            Bones[boneIndex].SpriteMaterial.Technique = "TransparentTechnique";

            // Anything in here with the object color variable will not autosize by default, and this is a 2d bone.
            Bones[boneIndex].SpriteMaterial.SetTextureParameter("SpriteTexture", visuals.TextureName);
            // ObjectColor is taken from the current SkeletonColor, so a later color change has to
            // go through SetSkeletonColor to update it.
            Bones[boneIndex].SpriteMaterial.SetVectorParameter("ObjectColor", SkeletonColor.ToVector4());
            // The texture is only requested for streaming here; it may not be loaded yet when the
            // next frame renders.
            ContentStreamer.LoadContent(visuals.TextureName, EContentType.Texture, 0);
            
            // Once any bone is textured, the skeleton draws sprites instead of lines.
            bDrawSprites = true;
            bDrawLines = false;
        }
        /// <summary>
        /// this will set the skeletoncolor and apply the object color to the textured spriteMaterials if
        /// textures are applied.
        /// </summary>
        /// <param name="color"></param>
        public void SetSkeletonColor(Color color)
        {
            SkeletonColor = color;
            Vector4 vColor = color.ToVector4();

            for (int i = 0; i < Bones.Length; i++)
            {
                if (Bones[i].SpriteMaterial != null)
                {
                    Bones[i].SpriteMaterial.SetVectorParameter("ObjectColor", vColor);
                }
            }
        }
    }
}
