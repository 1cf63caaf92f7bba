/*
 * Flipbook animation stack whose update empties its active-node list before running the base layer
 * update.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using GameWork;

namespace GameWork.Animation
{
    public class AnimationStackFlipbook : AnimationStack
    {
        public DynamicArray<AnimFilterNodeFlipbook> ActiveNodeStack = new DynamicArray<AnimFilterNodeFlipbook>(20);

        public override void Update(object target, Dictionary<string, AnimationEntry> animations, float deltaTime)
        {
            // Emptied first so the layer update starts from no active nodes.
            ActiveNodeStack.Count = 0;
            UpdateLayers(target, animations, deltaTime);
        }
    }
}
