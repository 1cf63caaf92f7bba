using System;

using GameWork;
using GameWork.Graphics;
using GameWork.Collision;

using Microsoft.Xna.Framework;

namespace Inversion2D
{
    class Nightmas01ArenaScript : ArenaScript
	{
        // The foliage that is part of this map
        DynamicArray<FoliageInstance> Trees = new DynamicArray<FoliageInstance>(25);
        // How much of a breeze is within this level
        float RustleBaseIntensity = 0.1f;
        /// <summary>
        /// Phase of the idle sway per world unit, so neighbouring trees sway out of step; sin² has
        /// period 20 here.
        /// </summary>
        float RustleBaseFrequency = MathHelper.PiOver2 / 10f;

        // Minimum and maximum amount of time between breezes
        float BreezeMinInterval = 10f;
        /// <summary>
        /// Both bounds are 10, so every gap between breezes is exactly 10 seconds.
        /// </summary>
        float BreezeMaxInterval = 10f;
        // The minimum time that a breeze blows for
        float BreezeMinDuration = 3f;
        float BreezeMaxDuration = 7f;
        // The minimum and maximum speed of a breeze
        float BreezeMinSpeed = 15f;
        float BreezeMaxSpeed = 40f;
        // A factor that represents the final intensity of breezes
        float BreezeIntensityFactor = 0.02f;
        // The time it will take for the next breeze to happen
        float TimeUntilBreeze;

        // The actual width of the current breeze
        float CurrentBreezeDuration;
        // The actual speed of the wind during the current breeze
        float CurrentBreezeSpeed;
        // The current world-space farthest extent of the current breeze (front)
        float CurrentBreezeFront;
        // The current world-space farthest extent of the current breeze (back)
        float CurrentBreezeBack;
        // The remaining time that the current breeze will be blowing
        float BreezeTimeRemaining;

        // If we're currently breezing
        bool bBreezing;

        // The maximum world extents of our breezes
        float BreezeStartPos = float.MinValue;
        /// <summary>
        /// Seeded to the opposite extremes so the first tree's X replaces both in InitTreeRustling.
        /// </summary>
        float BreezeEndPos = float.MaxValue;
        // IN WORLD UNITS, THE FADE-IN AND OUT IS DONE. I.E. HOW FAR TO CHARACTERS GO DURING THE FADES
        float BreezeRampDistance = 12f;

        #region Eye Blinking

        // A list of all our eyes in the scene that we can blink
        DynamicArray<GameSprite> Eyes = new DynamicArray<GameSprite>(6);
        // Constraints on the time we wait until blinking
        float BlinkMinInterval = .2f;
        float BlinkMaxInterval = 2f;
        // The time that it takes for each eye to blink
        float BlinkDuration = 0.2f;


        // The time until the next blinking
        float TimeUntilBlink;
        // Which eye we're currently blinking. -1 if we aren't blinking
        int BlinkingEye = -1;
        // The time remaining until the blink is over
        float BlinkTimeRemaining;
        // The original vertical scale of the blinking eye
        float BlinkOriginalSize;
        #endregion


        public override void Start(GameWorld world)
        {
            base.Start(world);

            InitTreeRustling(world);
            InitBlinking(world);

            // Select our initial breeze and blink times
            ChooseBreezeTime();
            ChooseBlinkTime();
        }

#region Tree Rustling

        private void InitTreeRustling(GameWorld world)
        {
            DynamicArray<IEntity> sceneEntities = world.TheArena.Entities;
            for (int i = 0; i < sceneEntities.Count; i++)
            {
                FoliageInstance curFoliage = sceneEntities[i] as FoliageInstance;
                // Player-interactable foliage is left out, so only scenery trees get the breeze
                // and the idle sway.
                if (curFoliage != null && curFoliage.PlayerInteractable == false)
                {
                    FoliageInstance tree = (FoliageInstance)sceneEntities[i];
                    Trees.Add(tree);

                    float xPos = tree.GetTransform().Translation.X;
                    // Start takes the largest tree X and End the smallest, because breezes travel
                    // toward negative X.
                    BreezeStartPos = Math.Max(BreezeStartPos, xPos);
                    BreezeEndPos = Math.Min(BreezeEndPos, xPos);
                }
            }

            // Start is pushed out by one ramp length so the breeze fades in before reaching the
            // outermost tree. With no trees, MinValue plus 12 stays MinValue and MaxValue minus 12
            // stays MaxValue.
            BreezeStartPos += BreezeRampDistance;
            BreezeEndPos -= BreezeRampDistance;
        }

        public override void Update(GameWorld world, float deltaTime)
        {
            base.Update(world, deltaTime);

            RustleTrees(world, deltaTime);
            UpdateBlinking(world, deltaTime);
        }

        // Selects a time until we get our next breeze
        private void ChooseBreezeTime()
        {
            // The interval is drawn before the breeze begins, so speed and duration for the next
            // breeze are fixed here too.
            TimeUntilBreeze = (float)MiscMath.NonDeterministicRandDouble(BreezeMinInterval, BreezeMaxInterval);
            CurrentBreezeSpeed = (float)MiscMath.NonDeterministicRandDouble(BreezeMinSpeed, BreezeMaxSpeed);
            CurrentBreezeDuration = (float)MiscMath.NonDeterministicRandDouble(BreezeMinDuration, BreezeMaxDuration);
        }

        private void RustleTrees(GameWorld world, float deltaTime)
        {
            if (bBreezing)
            {
                BreezeTimeRemaining -= deltaTime;
                // We're done only when we need to stop blowing AND when our back has passed our front
                if (BreezeTimeRemaining <= 0f && CurrentBreezeBack <= CurrentBreezeFront)
                {
                    bBreezing = false;
                    ChooseBreezeTime();
                }
            }
            else
            {
                TimeUntilBreeze -= deltaTime;
                if (TimeUntilBreeze < 0f)
                {
                    bBreezing = true;
                    CurrentBreezeFront = BreezeStartPos;
                    // The back starts duration × speed ahead of the front. For example, 5 s at 20
                    // units/s gives a breeze 100 units wide.
                    CurrentBreezeBack = BreezeStartPos + (CurrentBreezeDuration * CurrentBreezeSpeed);
                    BreezeTimeRemaining = CurrentBreezeDuration;
                }
            }

            for (int i = 0; i < Trees.Count; i++)
            {
                FoliageInstance curTree = Trees[i];
                // Trees with no visual, or not yet loaded, are skipped this frame.
                if (curTree.Visual != null && curTree.IsLoaded())
                {
                    // How much to rustle this tree
                    float rustleIntensity;

                    // If we're rustling from a breeze
                    if (bBreezing)
                    {
                        float treeXWorld = curTree.GetTransform().Translation.X;

                        float localIntensity = 1f;
                        // First make sure that we're calculating how much we are within the bounds of the breeze
                        if (treeXWorld < CurrentBreezeFront)
                        {
                            // Trees past the front or behind the back fade out linearly over
                            // BreezeRampDistance. A tree 6 units past the front, with a ramp of
                            // 12, gets 0.5.
                            localIntensity = MiscMath.Clamp(1.0f - (CurrentBreezeFront - treeXWorld) / (BreezeRampDistance), 0f, 1f);
                        }
                        else if (treeXWorld > CurrentBreezeBack)
                        {
                            localIntensity = MiscMath.Clamp(1.0f - (treeXWorld - CurrentBreezeBack) / (BreezeRampDistance), 0f, 1f);
                        }

                        // Second, calculate how "active" this breeze is
                        float breezeActivity = MiscMath.Clamp((CurrentBreezeBack - CurrentBreezeFront) / (BreezeRampDistance), 0f, 1f);

                        rustleIntensity = CurrentBreezeSpeed * localIntensity * breezeActivity * BreezeIntensityFactor;
                    }
                    else
                    {
                        // Squaring the sine keeps the idle intensity in 0..1 before scaling; it
                        // does not change the sway direction.
                        rustleIntensity = (float)Math.Sin((curTree.GetTransform().Translation.X + world.CurrentTime) * RustleBaseFrequency);
                        rustleIntensity = rustleIntensity * rustleIntensity;
                        rustleIntensity = rustleIntensity * RustleBaseIntensity;
                    }

                    curTree.Rustle(new Vector2(-1f, 0), rustleIntensity);
                }
            }

            // Advance our breezes
            float offset = -CurrentBreezeSpeed * deltaTime;
            CurrentBreezeBack += offset;
            if (BreezeTimeRemaining > 0f)
            {
                CurrentBreezeFront += offset;
            }
        }

#endregion

#region Eye Blinking

        // Initializes our blinking data
        private void InitBlinking(GameWorld world)
        {
            DynamicArray<Sprite2DAnimating> leEntities = world.TheArena.Sprites;
            // Reset so that calling Start again does not add the eyes twice.
            Eyes.Count = 0;
            for (int i = 0; i < leEntities.Count; i++)
            {
                // The cast assumes every arena sprite is a GameSprite; any other type throws.
                GameSprite curSprite = (GameSprite)leEntities[i];
                if (curSprite.Tag.Equals("eyes"))
                {
                    Eyes.Add(curSprite);
                }
            }
        }

        // Update for our blinking eyes
        private void UpdateBlinking(GameWorld world, float deltaTime)
        {
            // The timer keeps running during a blink too, but it is reset by ChooseBlinkTime once
            // the blink ends.
            TimeUntilBlink -= deltaTime;

            // If we're not actively blinking an eye
            if (BlinkingEye < 0)
            {
                if (TimeUntilBlink <= 0f)
                {
                    // This assumes at least one sprite is tagged "eyes"; with none, indexing Eyes
                    // here would fail.
                    BlinkingEye = MiscMath.NonDeterministicRand(Eyes.Count);

                    // Setup the blink 
                    BlinkOriginalSize = Eyes[BlinkingEye].Size.Y;
                    BlinkTimeRemaining = BlinkDuration;
                }
                else
                {
                    return;
                }
            }

            

            // Handle animating our eye blinking based on how long we've been live
            float UpTime = BlinkTimeRemaining / BlinkDuration;
            // UpTime falls from 1 to 0 over the blink. DownTime rises from 0 to 1.
            float DownTime = (1.0f - UpTime);

            float YScale;
            // Blink the eye up
            if (BlinkTimeRemaining > 0.5f * BlinkDuration)
            {
                // In the first half, 2·UpTime−1 falls from 1 to 0, closing the eye. In the second
                // half, 2·DownTime−1 rises from 0 to 1, reopening it.
                YScale = 2.0f * UpTime - 1.0f;
            }
            // Blink the eye down
            else
            {
                YScale = 2.0f * DownTime - 1.0f;
            }
            YScale = MiscMath.Clamp(YScale, 0f, 1f);
            // Vertically scale the sprite
            Eyes[BlinkingEye].Size.Y = BlinkOriginalSize * YScale;

            // If we're done blinking, choose our next blink time
            if (BlinkTimeRemaining <= 0)
            {
                // The eye is left at its last scaled size. Once BlinkTimeRemaining reaches zero or
                // below, that size is the full original height.
                ChooseBlinkTime();
            }
            else
            {
                BlinkTimeRemaining -= deltaTime;
            }
        }

        // Select the next time that we'll blink
        private void ChooseBlinkTime()
        {
            // Also clears BlinkingEye, which is what ends the blink.
            TimeUntilBlink = (float)MiscMath.NonDeterministicRandDouble(BlinkMinInterval, BlinkMaxInterval);
            BlinkingEye = -1;
        }

#endregion
	}
}
