using System;
using GameWork;
using GameWork.Collision;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    // tutorial arena
    public class Beginnings01ArenaScript : Arena02ArenaScript
    {
        /// <summary>
        /// Whole bend lasts 1 second. Each vertex moves over a 0.2-second window within it.
        /// </summary>
        private float BlockBendDuration = 1.0f;
        private float VertMoveDuration = 0.2f;

        private Arena.CollisionBlock BendyBlock;
        private Vector3[] OriginalBendyBlockVerts;
        private Vector3[] CurrentBendyBlockVerts;
        private Vector3 BendyBlockPivotPoint;
        private float BlockBendProgress;

        public override void Start(GameWorld world)
        {
            // Levels without a block named BendyBlock skip the bend setup, and the bend fields
            // stay null.
            BendyBlock = world.TheArena.FindBlockByName("BendyBlock");
            if (BendyBlock != null)
            {
                InitBendyBlock();
            }
        }

        #region Bendy Block

        private void InitBendyBlock()
        {
            // start off in the unprogressed state
            BlockBendProgress = 0.0f;
            // The original verts must be cached before AnimateBendyBlock, which reads them and the
            // pivot.
            CacheBendyBlockVerts();

            // positions the block at the beginning
            AnimateBendyBlock();
        }

        private void CacheBendyBlockVerts()
        {
            OriginalBendyBlockVerts = CacheBlockVerts(BendyBlock);

            CurrentBendyBlockVerts = new Vector3[OriginalBendyBlockVerts.Length];
            Array.Copy(OriginalBendyBlockVerts, CurrentBendyBlockVerts, OriginalBendyBlockVerts.Length);

            Matrix BlockToWorld = BendyBlock.CollisionMesh.TransformMatrix;

            // Pivot is the vertex furthest right in world space, kept in block space. Ties keep
            // the earlier vertex.
            BendyBlockPivotPoint = OriginalBendyBlockVerts[0];
            float RightmostValue = Vector3.Transform(BendyBlockPivotPoint, BlockToWorld).X;
            for (int i = 1; i < OriginalBendyBlockVerts.Length; i++)
            {
                // first, find the rightmost point of the original vertices - that's where we start
                Vector3 WorldVert = Vector3.Transform(OriginalBendyBlockVerts[i], BlockToWorld);
                if (WorldVert.X > RightmostValue)
                {
                    RightmostValue = WorldVert.X;
                    BendyBlockPivotPoint = OriginalBendyBlockVerts[i];
                }
            }
        }

        public override void Update(GameWorld world, float deltaTime)
        {
            base.Update(world, deltaTime);

            // Progress 0 means not started and 1 means finished, so updates run only mid-bend.
            if (BlockBendProgress > 0.0f && BlockBendProgress < 1.0f)
            {
                UpdateBlockBend(deltaTime);
            }
        }

        public void BeginBlockBend(object instigator)
        {
            // Starts the bend only once. Any progress above 0 lets Update advance it, and later
            // calls do nothing.
            if (0.0f == BlockBendProgress)
            {
                BlockBendProgress = 0.001f;
            }
        }

        private void UpdateBlockBend(float deltaTime)
        {
            // Advances in step with time, e.g. with a duration of 1 s a 0.016 s frame adds 0.016.
            // The result is clamped so it ends at exactly 1.
            BlockBendProgress += deltaTime / BlockBendDuration;
            BlockBendProgress = MiscMath.Clamp(BlockBendProgress, 0.0f, 1.0f);
            AnimateBendyBlock();
        }

        private void AnimateBendyBlock()
        {
            CollisionMesh Col = BendyBlock.CollisionMesh;

            Vector3 TraceDir = BendyBlock.GetTransform().Right;
            // Start angle of every vertex around the pivot, mirrored from the block's right axis.
            // Lerping from it to each vertex's own angle unfolds the block.
            double NewAngle = Math.PI - Math.Atan2(TraceDir.Y, TraceDir.X);

            Matrix WorldToBlock;
            BendyBlock.GetInvTransform(out WorldToBlock);
            Vector3 WorldDown = Vector3.TransformNormal(new Vector3(0.0f, -1.0f, 0.0f), WorldToBlock);

            for (int i = 0; i < OriginalBendyBlockVerts.Length; i++)
            {
                // First get how far the vertex is from the hinge
                Vector3 PointToHinge = OriginalBendyBlockVerts[i] - BendyBlockPivotPoint;
                float PointHingeDist = PointToHinge.Length();

                // Then get the angle from horizontal that the original point is from the hinge...
                double OriginalAngle = Math.Atan2(PointToHinge.Y, PointToHinge.X);
                // Maps atan2 output into 0..2pi so the lerp from NewAngle does not take the wrong
                // way round.
                if (OriginalAngle < 0) OriginalAngle += (2.0 * Math.PI);

                // some verts should move before others, based on how far from the pivot point they are.
                //  and also the verts should not begin or end their movement at the same time.
                float VertDistSustain = MiscMath.Clamp(1.0f - (PointHingeDist / 30.0f), 0.0f, BlockBendDuration - VertMoveDuration);
                // Maps the vertex's 0.2 window to 0..1, e.g. delay 0.5 with progress 0.6 gives
                // 0.5.
                float OwnBendProgress = MiscMath.Clamp((BlockBendProgress - VertDistSustain) / VertMoveDuration, 0.0f, 1.0f);

                // ...and use the lerped angle to place it there.
                double NewPosAngle = MiscMath.Lerp(NewAngle, OriginalAngle, OwnBendProgress);
                Vector3 OriginalPosition = new Vector3((float)Math.Cos(NewPosAngle), (float)Math.Sin(NewPosAngle), 0.0f);
                OriginalPosition = OriginalPosition * PointHingeDist + BendyBlockPivotPoint;

                // Some verts push inward or outward from the center, but not all of them.
                //  right edge points always push down (relative - move towards the trace dir "down")
                //  left edge points always move in the surface direction as they flex
                //  the bottom edge points do both
                CollisionMesh.EdgePlaneMapping MapEntry = BendyBlock.CollisionMesh.EdgeMap[i];
                Vector3 CurPointNormalRel = Col.CollisionVolumes[MapEntry.VolumeIndex].Planes[MapEntry.PlaneIndex].plane.Normal;
                Vector3 CurPointNormal = Vector3.TransformNormal(CurPointNormalRel, Col.TransformMatrix);
                // The first three vertices and those whose edge normal faces +X in world space get
                // the downward offset.
                bool bPushVertically = i < 3 || CurPointNormal.X > 0.0f;
                
                if (bPushVertically)
                {
                    // Move this point down because the block is being held by its "right" corner.
                    OriginalPosition = OriginalPosition + (5.0f * (1.0f - OwnBendProgress)) * (WorldDown);
                }

                // The originals are left untouched so every frame recomputes from the rest shape.
                CurrentBendyBlockVerts[i] = OriginalPosition;
            }

            // Now update the visual model's verts using the new collision positions.
            UpdateBlockVisualVertices(BendyBlock, CurrentBendyBlockVerts);
        }

        #endregion
    }
}
