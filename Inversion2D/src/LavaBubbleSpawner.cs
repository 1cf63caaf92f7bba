/*
 * Spawns lava bubble sprites at random points along the upward-facing edges of each lava block in
 * the arena, with one countdown timer per block. Init clears the timers and builds the shared
 * bubble material the first time. Update keeps the timer array the same length as
 * world.TheArena.LavaBlocks and counts each timer down. When a timer runs out, it picks a random
 * point on that block's upward edges, then a random template, size and offset, and hands the
 * bubble to the scene as an animating sprite.
 */
using System;
using GameWork;
using GameWork.Serialization;
using GameWork.Streaming;
using GameWork.Graphics;
using GameWork.Types;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Collision;

namespace Inversion2D
{
    /* Keeps track of lava bubble spawners in a level and spawns bubbles for each one regularly. */
    public class LavaBubbleSpawner
    {
        /**************************
         * Types
         */

        #region types

        public struct BubbleSpriteDef
        {
            /// <summary>
            /// Texture is a content name, Columns and Rows give the flipbook frame grid, and
            /// Duration is handed to the scene as the sprite's duration.
            /// </summary>
            public string Texture;
            public int Columns;
            public int Rows;
            public float Duration;

            public BubbleSpriteDef(string tex, int columns, int rows, float duration)
            {
                Texture = tex;
                Columns = columns;
                Rows = rows;
                Duration = duration;
            }
        }

        public struct BubbleSpawnerState
        {
            /// <summary>
            /// Seconds left before the matching lava block spawns its next bubble; entry i belongs
            /// to LavaBlocks[i].
            /// </summary>
            public float TimeUntilBubbleSpawn;
        }
        

        #endregion // types

        /**************************
         * Member Variables
         */

        #region member variables

        public float MinSpawnDelay = 0.5f;
        public float MaxSpawnDelay = 2.0f;

        public float MinBubbleSize = 3.0f;
        public float MaxBubbleSize = 6.0f;

        /// <summary>
        /// One template is picked at random per bubble, and SpawnBubble takes a modulo by this
        /// array's length, so the array must not be empty.
        /// </summary>
        public BubbleSpriteDef[] BubbleSpriteTemplates = new BubbleSpriteDef[]
            { new BubbleSpriteDef("FX/lava_sprite01", 3,3, 1.0f)
            , new BubbleSpriteDef("FX/lava_short1", 3,3, 1.0f)
            , new BubbleSpriteDef("FX/lava_short2", 2,3, 1.0f)
            };

        private Material BubbleMaterial;

        /// <summary>
        /// Indexed in step with world.TheArena.LavaBlocks; its Count is resized to match that list
        /// on every Init and Update.
        /// </summary>
        public DynamicArray<BubbleSpawnerState> BubbleSpawnerStates = new DynamicArray<BubbleSpawnerState>(10);

        #endregion // member variables

        #region methods

        public void Init(GameWorld world)
        {
            // Clearing the count first makes AllocateSpawnerStates treat every block as new, so
            // every timer gets a fresh random delay.
            BubbleSpawnerStates.Count = 0;

            AllocateSpawnerStates(world.TheArena.LavaBlocks);

            // The material is built only on the first Init and is then reused by later Inits and
            // by every bubble.
            if (null == BubbleMaterial)
            {
                BubbleMaterial = new Material();
                BubbleMaterial.Effect = "SpriteBatcher.fx";
                BubbleMaterial.Technique = "TransparentFlipbookTechnique";
            }
        }

        /// <summary>
        /// Grows or shrinks the state array to the spawner count. Only entries past the previous
        /// count get a new delay, so running timers survive, and a shrink simply drops the trailing
        /// states.
        /// </summary>
        private void AllocateSpawnerStates(DynamicArray<Arena.CollisionBlock> spawners)
        {
            // Remember how many states existed before resizing.
            int oldCount = BubbleSpawnerStates.Count;

            // Resize the array to the number of bubble spawners.
            BubbleSpawnerStates.Count = spawners.Count;

            // Give each newly added spawner a spawn delay.
            for (int i=oldCount; i<BubbleSpawnerStates.Count; ++i)
            {
                BubbleSpawnerStates.Data[i].TimeUntilBubbleSpawn = ChooseSpawnDelay();
            }
        }

        private float ChooseSpawnDelay()
        {
            // Blends MinSpawnDelay and MaxSpawnDelay by a random factor; with the defaults and a
            // factor of 0.5 the delay is 1.25 seconds.
            return MiscMath.Lerp(MinSpawnDelay, MaxSpawnDelay, (float)MiscMath.NonDeterministicRandDouble());
        }

        public void Update(GameWorld world, float deltaTime)
        {
            DynamicArray<Arena.CollisionBlock> spawners = world.TheArena.LavaBlocks;
            // Resyncing every frame picks up blocks added to or removed from the arena without
            // another Init.
            AllocateSpawnerStates(spawners);

            for (int i=0; i<BubbleSpawnerStates.Count; ++i)
            {
                // Time past zero is discarded when the timer restarts, so each spawner spawns at
                // most one bubble per Update. For example, 0.1 s left and a 0.3 s frame spawns
                // once and restarts with a fresh delay.
                float newVal = BubbleSpawnerStates.Data[i].TimeUntilBubbleSpawn - deltaTime;
                if (newVal > 0.0f)
                {
                    BubbleSpawnerStates.Data[i].TimeUntilBubbleSpawn = newVal;
                    continue;
                }
                else
                {
                    SpawnBubbleInBlock(world, spawners[i]);

                    BubbleSpawnerStates.Data[i].TimeUntilBubbleSpawn = ChooseSpawnDelay();
                }
            }
        }
        #endregion // methods

        private void SpawnBubbleInBlock(GameWorld world, Arena.CollisionBlock spawnBlock)
        {
            // Compute the sum of the upward-facing edge lengths of the block's collision mesh
            CollisionMesh collMesh = spawnBlock.CollisionMesh;
            float sumOfEdgeLengths = 0.0f;
            for (int j=0; j<collMesh.Points.Length; ++j)
            {
                Vector3 k0 = collMesh.Points[j];
                // The modulo wraps the last point back to the first, so the polygon's closing edge
                // is included.
                Vector3 k1 = collMesh.Points[(j + 1) % (collMesh.Points.Length)];
                Vector3 edge1 = k1 - k0;
                // nEdge is the edge turned a quarter turn clockwise, and its Y is positive when
                // the edge runs toward -X. For a counter-clockwise square (0,0),(1,0),(1,1),(0,1),
                // only the edge (1,1)->(0,1) qualifies, giving nEdge (0,1), the top face.
                Vector2 nEdge = new Vector2(edge1.Y, -edge1.X);
                if (nEdge.Y > 0.0f)
                {
                    float edgeLength = edge1.Length();
                    sumOfEdgeLengths += edgeLength;
                }
            }

            // Compute a random distance along those edges. The range is scaled slightly below the total
            // to avoid picking a point at the very end of the last edge.
            float randDist = (float)(0.999f * sumOfEdgeLengths * MiscMath.NonDeterministicRandDouble());

            // The second pass walks the same upward edges, with lastEdgeMark holding the summed
            // length of the edges already passed. For example, with upward lengths 2 and 3 and
            // randDist 2.5, the first edge fails (2 < 2.5), the mark becomes 2, the second passes,
            // and u = 0.5/3 ≈ 0.167.
            float lastEdgeMark = 0.0f;
            for (int j=0; j<collMesh.Points.Length; ++j)
            {
                Vector3 k0 = collMesh.Points[j];
                Vector3 k1 = collMesh.Points[(j + 1) % (collMesh.Points.Length)];
                Vector3 edge1 = k1 - k0;
                Vector2 nEdge = new Vector2(edge1.Y, -edge1.X);

                if (nEdge.Y > 0.0f)
                {
                    float edgeLength = edge1.Length();
                    if (edgeLength + lastEdgeMark >= randDist)
                    {
                        // This is the selected edge. Compute the distance along it for this bubble.
                        // The amount along this edge will be this U-value [0,1].
                        float u = (randDist - lastEdgeMark) / MathHelper.Max(edgeLength, 0.015625f);
                        Logger.Assert(u >= 0.0f && u <= 1.0f, "Error computing lava bubble point along edge");

                        Vector3 localPoint = Vector3.Lerp(k0, k1, u);

                        // Compute the surface normal
                        Vector3 worldPoint = Vector3.Transform(localPoint, collMesh.TransformMatrix);
                        Vector2 worldNormal = Vector2.TransformNormal(Vector2.Normalize(nEdge), collMesh.TransformMatrix);

                        SpawnBubble(world, new Vector2(worldPoint.X, worldPoint.Y), worldNormal, spawnBlock.RenderFlags.Layer);
                        return;
                    }
                    lastEdgeMark += edgeLength;
                }
            }

            // Reached when no edge faces upward: the sum is zero, no edge passes the test, and no
            // bubble appears.
            Logger.LogFailure("Error in lava bubble spawning logic. Bubble not spawned");
        }

        private void SpawnBubble(GameWorld world, Vector2 center, Vector2 up, uint layer)
        {
            // Spawn the animating bubble sprite and give it a random animation offset
            Scene scene = world.Scene;
            int i = MiscMath.NonDeterministicRand() % BubbleSpriteTemplates.Length;
            BubbleSpriteDef bubbleDef = BubbleSpriteTemplates[i];

            // Spawn a random sized lava bubble there for the sprite's duration.
            Texture2D tex = ContentStreamer.GetContent<Texture2D>(bubbleDef.Texture, EContentType.Texture);
            if (null == tex)
            {
                Logger.LogFailure("Lava sprite texture not loaded: " + bubbleDef.Texture);
                return;
            }
            // Aspect ratio of one flipbook frame, frame height over frame width. For example, a
            // 256x256 texture split into 2 columns and 3 rows gives 85.3/128 ≈ 0.667, so a bubble
            // 4 wide is about 2.67 tall.
            float texAr = (float)tex.Height / (float)bubbleDef.Rows / ((float)tex.Width / (float)bubbleDef.Columns);
            float sizeVec = MiscMath.Lerp(MinBubbleSize, MaxBubbleSize, (float)MiscMath.NonDeterministicRandDouble());
            Vector2 size = new Vector2(sizeVec, sizeVec * texAr);
            // Pushes the sprite's center out from the surface along the normal by 0.25 plus a
            // quarter of a random factor, times the sprite height, so the bubble sits over the
            // edge rather than centered on it.
            Vector2 offsetPos = center + (0.25f + 0.25f * (float)MiscMath.NonDeterministicRandDouble()) * size.Y * up;

            // The sprite's X axis is the normal turned clockwise, so up (0,1) gives (1,0) and the
            // bubble tilts with the surface.
            scene.SpawnAnimatingSprite(offsetPos, size, new Vector2(up.Y, -up.X)
                    , GameWork.Graphics.RenderCamera.ERenderPass.Regular, layer
                    , BubbleMaterial, bubbleDef.Texture, Color.White, bubbleDef.Duration
                    , false, bubbleDef.Columns, bubbleDef.Rows);
        }
    }
}
