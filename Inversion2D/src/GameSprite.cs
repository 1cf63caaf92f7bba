/*
 * Extends the animating 2D sprite with combinable animation flags and a free-text tag, both saved
 * to disk and editable.
 */
using System;
using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Inversion2D
{  
    public class GameSprite : Sprite2DAnimating
    {
        [BitField]
        public enum AnimationFlags
        {
            None =  0,
            Clouds = 1 << 0,
            Water = 1 << 1
        };

        [DiskSerializable, Editable]
        public AnimationFlags AnimFlags = AnimationFlags.None;
        [DiskSerializable, Editable]
        public String Tag;
    }
}
