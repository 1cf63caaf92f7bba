/*
 * Dents the surfaces of blocks tagged "squishy" around nearby fighters, and feeds fighter
 * positions to materials that use the Squishy.fx effect. Init caches each tagged block's rest
 * vertices, pushed out along their normals by the block's extrusion, and keeps a separate working
 * copy. It also collects the guids of squishy sprites, resets the shader slots and pushes the
 * vertices to the visuals. On each Update, UpdateSquishyBlocks first resets the four shader slots
 * per material. For each fighter it then either writes that fighter's slot (Squishy.fx blocks) or
 * eases the working vertices toward an indented target on the CPU, and then uploads every block's
 * vertices. UpdateSquishySprites then writes fighter slots into the cached sprites' materials.
 */
namespace Inversion2D
{
    public class BlockImageSquishifier
    {
        /// <summary>
        /// A copy of this struct shares its arrays with the stored entry, so writing into
        /// CurrentVertices through a local copy changes the cached data.
        /// </summary>
        public struct BlockVertCache
        {
            public Arena.CollisionBlock Block;
            /// <summary>
            /// Rest pose in block-local space, already offset outward by VisualExtrusion; it is
            /// never modified after caching.
            /// </summary>
            public Microsoft.Xna.Framework.Vector3[] OriginalVertices;
            public Microsoft.Xna.Framework.Vector3[] Normals;
            /// <summary>
            /// Working pose that is deformed each frame and uploaded to the block's visual.
            /// </summary>
            public Microsoft.Xna.Framework.Vector3[] CurrentVertices;
        }
        /// <summary>
        /// Only CacheOriginalPositions adds entries, and nothing here removes them.
        /// </summary>
        public GameWork.DynamicArray<BlockVertCache> SquishyBlockCache = new GameWork.DynamicArray<BlockVertCache>(3);
        public GameWork.DynamicArray<System.Guid> SquishySpriteGuids = new GameWork.DynamicArray<System.Guid>();
        /// <summary>
        /// Scaled by deltaTime to form the per-frame lerp factor, for example 1/60 s × 20 ≈ 0.33 of
        /// the remaining distance each frame.
        /// </summary>
        public float IndentationSpeed = 20f;
        /// <summary>
        /// One origin and one direction slot per fighter index; fighters at index 4 or above get no
        /// shader slot.
        /// </summary>
        public string[] SquishOriginParams = new string[] { "SquishOrigin1", "SquishOrigin2", "SquishOrigin3", "SquishOrigin4" };
        public string[] SquishDirParams = new string[] { "SquishDir1", "SquishDir2", "SquishDir3", "SquishDir4" };


        /// <summary>
        /// The geometry must be cached first, because the clear and upload steps only visit cached
        /// blocks. A second call appends another cache entry per tagged block, while the sprite
        /// list is rebuilt from empty.
        /// </summary>
        public void Init(GameWorld world)
        {
            CacheBlockGeometry(world);
            CacheSprites(world);
            ClearSquishyShaderParameters();
            UpdateSquishBlockValues();
        }
        
        public void Update(GameWorld world, float deltaTime)
        {
            UpdateSquishyBlocks(world, deltaTime);
            UpdateSquishySprites(world, deltaTime);
        }
        /// <summary>
        /// Shader slots are reset before any fighter writes its own, so slots for fighters that are
        /// gone fall back to the neutral values.
        /// </summary>
        public void UpdateSquishyBlocks(GameWorld world, float deltaTime)
        {
            ClearSquishyShaderParameters();

            GameWork.DynamicArray<Fighter> fighters = world.CollisionWorld.Fighters;
            for (int fighterIndex = 0; fighterIndex != fighters.Count; ++fighterIndex)
            {
                Fighter fighter = fighters[fighterIndex];
                Microsoft.Xna.Framework.Vector3 fighterPos = new Microsoft.Xna.Framework.Vector3(fighter.Location, 0.0f);
                // Worked example: bounds X of 1.0 gives a radius of 2.5 and a squared range of 25,
                // so vertices up to 5.0 away (twice the radius) are processed.
                float fighterSquishRadius = ComputeSquishRadius(fighter);
                float squishRadiusSqrd = fighterSquishRadius * fighterSquishRadius;
                float squishRangeSqrd = squishRadiusSqrd * (2.0f*2.0f);
                float invSquishRadius = 1.0f / fighterSquishRadius;

                for (int cacheIdx = 0; cacheIdx != SquishyBlockCache.Count; ++cacheIdx)
                {
                    BlockVertCache cache = SquishyBlockCache[cacheIdx];
                    GameWork.Graphics.Material blockMat = cache.Block.Material.MainMaterial;

                    // The name check is case-sensitive here, unlike the sprite checks. Squishy.fx
                    // blocks are deformed by the shader from the fighter slots, so their CPU
                    // vertices are left unchanged.
                    if (null != blockMat && blockMat.Effect.Equals("Squishy.fx"))
                    {
                        SetFighterSquishParameters(world, fighterIndex, blockMat);
                    }
                    else
                    {
                        // CPU deformation only follows the block this fighter is running on.
                        if (cache.Block != fighter.CurrentRunningSurface)
                        {
                            // A block nobody stands on eases back to its rest pose, once per frame.
                            if (0 == fighterIndex && false == IsAnyFighterOnBlock(fighters, cache.Block))
                            {
                                for (int vertIdx = 0; vertIdx < cache.CurrentVertices.Length; ++vertIdx)
                                {
                                    cache.CurrentVertices[vertIdx] = Microsoft.Xna.Framework.Vector3.Lerp(cache.CurrentVertices[vertIdx], cache.OriginalVertices[vertIdx], deltaTime * IndentationSpeed);
                                }
                            }
                            // Skips the deformation for blocks this fighter is not standing on;
                            // the relaxation above only runs during the pass for fighter 0.
                            continue;
                        }

                        Microsoft.Xna.Framework.Matrix worldMatrix = cache.Block.GetTransform();
                        float squishiness = cache.Block.Squishiness;

                        Microsoft.Xna.Framework.Vector3[] originalVerts = cache.OriginalVertices;
                        Microsoft.Xna.Framework.Vector3[] currentVerts = cache.CurrentVertices;

                        for (int vertIdx = 0; vertIdx < originalVerts.Length; ++vertIdx)
                        {
                            Microsoft.Xna.Framework.Vector3 origPos = originalVerts[vertIdx];
                            // Distance is measured in world space, but the target below is built
                            // in local space from the local rest vertex and normal.
                            Microsoft.Xna.Framework.Vector3 origPosWorld = Microsoft.Xna.Framework.Vector3.Transform(origPos, worldMatrix);

                            Microsoft.Xna.Framework.Vector3 currentPos = currentVerts[vertIdx];
                            Microsoft.Xna.Framework.Vector3 normal = cache.Normals[vertIdx];

                            float distToFighterSqrd = (origPosWorld - fighterPos).LengthSquared();
                            // Vertices beyond twice the radius keep their current position, so
                            // they neither dent nor relax while the fighter stays on the block.
                            if (distToFighterSqrd > squishRangeSqrd)
                            {
                                continue;
                            }

                            float distToFighter = (float)System.Math.Sqrt(distToFighterSqrd);
                            // Worked example with a radius of 2.5: a vertex 1.25 away gives 0.5,
                            // and cos(0.5·π/2) ≈ 0.707 of Squishiness. At 2.5 or more the factor
                            // is clamped to 1, giving 0, so vertices between one and two radii
                            // ease back to rest.
                            float distFactor = System.Math.Min(distToFighter * invSquishRadius, 1.0f);
                            distFactor = (float)System.Math.Cos(distFactor * System.Math.PI * 0.5);

                            float indentAmount = distFactor * squishiness;

                            // Indents against the vertex normal, that is, into the block.
                            Microsoft.Xna.Framework.Vector3 targetPos = origPos - indentAmount * normal;

                            Microsoft.Xna.Framework.Vector3 lerpPos = Microsoft.Xna.Framework.Vector3.Lerp(currentPos, targetPos, deltaTime * IndentationSpeed);
                            currentVerts[vertIdx] = lerpPos;
                        }
                    }
                }
            }

            // Uploads every cached block each frame, including the ones that did not change.
            UpdateSquishBlockValues();
        }
        private void UpdateSquishBlockValues()
        {
            for (int cacheIdx = 0; cacheIdx != SquishyBlockCache.Count; ++cacheIdx)
            {
                BlockVertCache cache = SquishyBlockCache[cacheIdx];

                ArenaScript.UpdateBlockVisualVertices(cache.Block, cache.CurrentVertices);

                GameWork.Graphics.Material blockMat = cache.Block.Material.MainMaterial;
                if (null != blockMat && blockMat.Effect.Equals("Squishy.fx"))
                {
                    blockMat.SetFloatParameter("Squishiness", cache.Block.Squishiness);
                }
            }
        }
        /// <summary>
        /// Compares by reference.
        /// </summary>
        private static bool IsAnyFighterOnBlock(GameWork.DynamicArray<Fighter> fighters, Arena.CollisionBlock block)
        {
            for (int i = 0; i != fighters.Count; ++i)
            {
                if (fighters[i].CurrentRunningSurface == block)
                {
                    return true;
                }
            }
            return false;
        }
        private static float ComputeSquishRadius(Fighter fighter)
        {
            // 2.5 times the X extent of the fighter's largest skeleton bounds.
            float squishRadius = fighter.GetMaximalSkeletonBounds().X * 2.5f;
            return squishRadius;
        }
        /// <summary>
        /// A fighter's slot is chosen by its index in the fighter list, and out-of-range indices
        /// are ignored.
        /// </summary>
        private void SetFighterSquishParameters(GameWorld world, int fighterIndex, GameWork.Graphics.Material mat)
        {
            if (fighterIndex >= SquishOriginParams.Length)
            {
                return;
            }

            GameWork.DynamicArray<Fighter> fighters = world.CollisionWorld.Fighters;
            Fighter fighter = fighters[fighterIndex];

            Microsoft.Xna.Framework.Vector3 fighterPos = new Microsoft.Xna.Framework.Vector3(fighter.Location, 0.0f);
            float fighterSquishRadius = ComputeSquishRadius(fighter);
            float invSquishRadius = 1.0f / fighterSquishRadius;

            Microsoft.Xna.Framework.Vector3 fighterSpeedVec = new Microsoft.Xna.Framework.Vector3();
            // When airborne, the origin is offset against the velocity, for example a velocity of
            // (0,-20,0) moves the origin 2 units up.
            if (Fighter.EGroundInteractionState.Airbourne == fighter.GroundState)
            {
                fighterSpeedVec = fighter.Velocity * -0.1f;
            }

            mat.SetVectorParameter(SquishOriginParams[fighterIndex], new Microsoft.Xna.Framework.Vector4(fighterPos + fighterSpeedVec, 1.0f));
            mat.SetVectorParameter(SquishDirParams[fighterIndex], new Microsoft.Xna.Framework.Vector4(fighter.GravityDirection, 0.0f, 1.0f));
            // Only writes when the value is missing or at or below 0.01. Block materials already
            // receive 1/3.5 ≈ 0.286 when the value is missing, so the first qualifying write stays
            // in place for the later fighters.
            float? squishRadius = mat.GetFloatParameter("InvSquishRadius");
            if (null == squishRadius || squishRadius.Value <= 0.01f)
            {
                mat.SetFloatParameter("InvSquishRadius", invSquishRadius);
            }
        }
        /// <summary>
        /// Neutral slot values are an origin of (0,0,0,1) and a downward direction of (0,-1,0,1),
        /// written to all four slots. This runs only for block materials, not sprites.
        /// </summary>
        private void ClearSquishyShaderParameters()
        {
            for (int cacheIdx = 0; cacheIdx != SquishyBlockCache.Count; ++cacheIdx)
            {
                BlockVertCache cache = SquishyBlockCache[cacheIdx];
                GameWork.Graphics.Material mat = cache.Block.Material.MainMaterial;

                if (null != mat && mat.Effect.Equals("Squishy.fx"))
                {
                    mat.SetFloatParameter("Squishiness", cache.Block.Squishiness);

                    if (null == mat.GetFloatParameter("InvSquishRadius"))
                    {
                        float squishRadius = 3.5f;
                        float invSquishRadius = 1.0f / squishRadius;
                        mat.SetFloatParameter("InvSquishRadius", invSquishRadius);
                    }

                    for (int v = 0; v < 4; ++v)
                    {
                        mat.SetVectorParameter(SquishOriginParams[v], new Microsoft.Xna.Framework.Vector4(0.0f, 0.0f, 0.0f, 1.0f));
                        mat.SetVectorParameter(SquishDirParams[v], new Microsoft.Xna.Framework.Vector4(0.0f, -1.0f, 0.0f, 1.0f));
                    }
                }
            }
        }
        private void CacheBlockGeometry(GameWorld world)
        {
            GameWork.DynamicArray<Arena.CollisionBlock> squishyBlocks = world.TheArena.FindBlocksByTag("squishy");
            // A missing or empty tag result leaves the cache untouched.
            if (null == squishyBlocks || squishyBlocks.Count <= 0)
            {
                return;
            }

            for (int blockIdx = 0; blockIdx != squishyBlocks.Count; ++blockIdx)
            {
                Arena.CollisionBlock block = squishyBlocks[blockIdx];
                CacheOriginalPositions(block);
            }
        }
        /// <summary>
        /// Appends one entry without checking for an existing one, so caching the same block twice
        /// makes it deform twice as an independent entry.
        /// </summary>
        public void CacheOriginalPositions(Arena.CollisionBlock block)
        {
            Microsoft.Xna.Framework.Vector3[] originalVerts = ArenaScript.CacheBlockVerts(block);
            Microsoft.Xna.Framework.Vector3[] normals = ArenaScript.CacheBlockNormals(block);

            BlockVertCache cache = new BlockVertCache();
            cache.Block = block;
            cache.OriginalVertices = originalVerts;
            cache.Normals = normals;

            float extrusion = block.VisualExtrusion;
            for (int v = 0; v != cache.OriginalVertices.Length; ++v)
            {
                // Modifies the array returned by CacheBlockVerts in place.
                cache.OriginalVertices[v] += cache.Normals[v] * extrusion;
            }

            // Init current geometry
            cache.CurrentVertices = new Microsoft.Xna.Framework.Vector3[cache.OriginalVertices.Length];
            // A separate copy, so deforming the current pose never disturbs the rest pose.
            System.Array.Copy(cache.OriginalVertices, cache.CurrentVertices, cache.OriginalVertices.Length);

            SquishyBlockCache.Add(cache);
        }
        /// <summary>
        /// Sprites whose guid no longer resolves are skipped; every fighter writes its slot into
        /// each sprite's material.
        /// </summary>
        public void UpdateSquishySprites(GameWorld world, float deltaTime)
        {
            int numFighters = world.CollisionWorld.Fighters.Count;

            for (int i = 0; i < SquishySpriteGuids.Count; ++i)
            {
                GameSprite sprite = world.TheArena.GetSprite(SquishySpriteGuids[i]);
                if (null != sprite)
                {
                    GameWork.Logger.Assert(null != sprite.Material, "Squishy sprite has no material!", false);
                    GameWork.Logger.Assert(GameWork.StringHelpers.AreStringsEqualIgnoreCase(sprite.Material.Effect, "squishy.fx"), "Squishy sprite does not use Squishy.fx!", false);

                    for (int fighterIndex = 0; fighterIndex != numFighters; ++fighterIndex)
                    {
                        SetFighterSquishParameters(world, fighterIndex, sprite.Material);
                    }
                }
            }
        }
        public void CacheSprites(GameWorld world)
        {
            // Rebuilds the list from empty, so repeated calls do not duplicate guids.
            SquishySpriteGuids.Count = 0;

            GameWork.DynamicArray<GameWork.Graphics.Sprite2DAnimating> sprites = world.TheArena.Sprites;
            for (int i = 0; i < sprites.Count; ++i)
            {
                GameWork.Graphics.Sprite2DAnimating sprite = sprites[i];
                // The effect name is compared ignoring case, after null and blank names have been
                // excluded.
                if (null != sprite.Material
                    && false == string.IsNullOrWhiteSpace(sprite.Material.Effect)
                    && GameWork.StringHelpers.AreStringsEqualIgnoreCase(sprite.Material.Effect, "squishy.fx"))
                {
                    SquishySpriteGuids.Add(sprite.SpriteGuid);
                }
            }
        }
    }
}
