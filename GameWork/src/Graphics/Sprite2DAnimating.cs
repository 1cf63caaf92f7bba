using System;

using GameWork.Serialization;

using Microsoft.Xna.Framework;

namespace GameWork.Graphics
{
    /// <summary>
    /// This is an animating sprite.  It is rendered with a size and position, it has edit attributes for position, size, color, etc.  It also has a built in animation system.
    /// It effectively plays like a sprite sheet animation.  
    /// The animation is played on a 0-1 value from start to finish.  
    /// This is used to build the texture coordinates that are passed to the sprite batcher.  
    /// 
    /// This object can be extended by deriving a class from it with game specific information.  Because it uses a function pointer model, derived data accessed during an update can
    /// still be communicated back to the class.  Add new virtual calls to this and call them on derived instances when the game logic requires it.
    /// </summary>
    public class Sprite2DAnimating
    {
		public const uint DefaultLayer = 16;

        [Editable, DiskSerializable]
        public Vector2 Location;

        [Editable, DiskSerializable]
        public Vector2 Size;

        [Editable, DiskSerializable]
        public Color Color;

        [Editable, DiskSerializable]
        public Vector2 XAxis;

        [Editable, DiskSerializable]
        public RenderCamera.ERenderPass RenderPasses;

        [Editable, DiskSerializable]
        public uint Layer;

        [Transactable, DiskSerializable]
        public Material Material;

        [Editable, DiskSerializable]
        public String TextureName;

        [Editable, DiskSerializable]
        public float AnimationRate;

        [Editable, DiskSerializable]
        public float AnimationProgress;

        [DiskSerializable, Transactable]
        public bool bLooping;

        [DiskSerializable, Transactable]
        public bool bActive;

        public bool bVisible = true;
        
        [DiskSerializable]
        public Vector2 TileSize = new Vector2(1);
        [DiskSerializable]
        public float FrameCount = 1;
        [DiskSerializable, Editable]
        public int TilesX = 1;
        [DiskSerializable, Editable]
        public int TilesY = 1;
        [DiskSerializable]
        public float StartFrame = 0;

        /// <summary>
        /// When the animation ends (if not looping), it will Hold the last frame forever.  This appends this duration (its a ratio, not a time in seconds) given to the end.
        /// </summary>
        [DiskSerializable, Editable]
        public float LastFrameHoldDuration;

        [DiskSerializable, Transactable]
        public Guid SpriteGuid;
        
        public delegate void SpriteFunc(Sprite2DAnimating self, float deltaTime, Scene scene);
        public delegate float AnimationValueFunc(Sprite2DAnimating sprite, Scene scene);

        /// <summary>
        /// All of these functions are assigned by the game to respond to various events.
        /// </summary>
        public SpriteFunc OnUpdate;

        public SpriteFunc OnFinished;

        /// <summary>
        /// If this value is set, it is expected to evaluate the progress of the animation and return it.
        /// </summary>
        public AnimationValueFunc AnimationComputationFunc;


        public long GetID()
		{
			return TypeHelpers.GetID(this);
		}

        /// <summary>
        /// Initializes the sprite instance.  Does not store an inherent reference to the device or the loader, as they can be obtained through the owning scene.
        /// </summary>
        public void Init(Vector2 location, Vector2 size, Vector2 xAxis, Color color, RenderCamera.ERenderPass renderPasses, uint layer, Material material, string texture, float animDuration, bool bLoop, int tilesX = 1, int tilesY = 1)
        {
            Location = location;
            Size = size;
            Color = color;

            XAxis = xAxis;

            // None is taken as unset and replaced by the color and post-process passes.
            RenderPasses = renderPasses == RenderCamera.ERenderPass.None ? RenderCamera.ERenderPass.Regular | RenderCamera.ERenderPass.PostProcess : renderPasses;
            Layer = layer;
            Material = material;

            TextureName = texture;
            // Progress goes from 0 to 1 over the animation, so the rate is the reciprocal of the
            // duration. Example: 2 seconds gives 0.5 per second. A duration of zero means a static
            // frame.
            AnimationRate = 0 == animDuration ? 0.0f : (1.0f / animDuration);
            AnimationProgress = 0.0f;
            bLooping = bLoop;
            bActive = true;
            bVisible = true;

            // Uses every tile of the sheet, starting at frame zero.
            InitAnimation( tilesX, tilesY, 0, -1 );

            OnUpdate = null;
            OnFinished = null;

            SpriteGuid = TypeHelpers.CreateGuid();
        }

		/// <summary>
		/// Initializes this sprite from a template.
		/// </summary>
		public void Init(Vector2 location, Vector2 xAxis, uint layer, ref SimpleSpriteAnimationTemplate template )
		{
			Init(location, 
				template.Size,
				xAxis,
				template.Color,
				template.RenderPasses,
				layer,
				template.Material,
				template.Texture,
				template.AnimationDuration,
				template.bLooping,
				template.TilesX,
				template.TilesY);
		}

        /// <summary>
        /// Initializes the animation parameters to play an animation from a film strip.
        /// </summary>
        public void InitAnimation(int tilesX, int tilesY, int firstFrame = 0, int frameCount = -1)
        {
            this.TilesX = tilesX;
            this.TilesY = tilesY;
            this.StartFrame = firstFrame;
            // -1 means all tiles. Example: a 4 × 2 sheet has 8 frames.
            this.FrameCount = -1 != frameCount ? frameCount : (this.TilesX * this.TilesY);
            // Each tile's UV size is the reciprocal of the tile counts. Example: 4 × 2 tiles gives
            // 0.25 × 0.5.
            this.TileSize = new Vector2(1.0f / TilesX, 1.0f / TilesY);
        }

        public void Clear()
        {
            // Resets through Init so that every field returns to a known state, then marks the
            // sprite inactive and hidden.
            Init(default(Vector2), default(Vector2), default(Vector2), Color.White, RenderCamera.ERenderPass.None, 0, null, null, 0.0f, false);
            bActive = false;
            bVisible = false;
            LastFrameHoldDuration = 0.0f;

            AnimationComputationFunc = null;
        }

        public void Update(Scene scene, float deltaTime)
        {
            // Progress always advances, even when a computation function overrides the displayed
            // value, so looping and finishing still follow the rate.
            AnimationProgress += AnimationRate * deltaTime;

            float progress = AnimationProgress;
            if (null != AnimationComputationFunc)
            {
                progress = AnimationComputationFunc(this, scene);
            }

            if (null != OnUpdate)
            {
                OnUpdate(this, deltaTime, scene);
            }

			if (bVisible)
			{
				// The frame index is scaled over 0 to FrameCount - 1, and progress past 1 holds
				// the last frame. Example: 8 frames at progress 0.5 gives frame 3.5 plus
				// StartFrame. The texture-coordinate vector packs tile size, frame index and zero.
				Vector4 texCoords = new Vector4(this.TileSize.X, this.TileSize.Y, (this.FrameCount - 1.0f) * Math.Min(progress, 1.0f) + this.StartFrame, 0);
				scene.SpriteBatcher.DrawSprite(this.Material, TextureName, Layer, RenderPasses, Location, Size, XAxis, Color, texCoords);
			}

            // Drawing happens before wrapping, so the frame shown this tick uses the unwrapped
            // progress.
            if (bLooping)
            {
                // if its a looping animation, just modulate the progress.
                AnimationProgress %= 1.0f;
            }
            else
            {
                // Finishes only after the extra hold past 1. Example: a hold of 0.5 keeps the last
                // frame until progress goes past 1.5. Negative progress from a negative rate also
                // counts as finished.
                if (AnimationProgress < 0.0f || AnimationProgress > (1.0f + LastFrameHoldDuration))
                {
                    AnimationProgress = 0.0f;
                    bActive = false;
                    if (null != OnFinished)
                    {
                        OnFinished(this, deltaTime, scene);
                    }
                }
            }
        }
    }
}
