/*
 * Builds a ribbon mesh that follows an owner object, drawn as one polygon strip in which each
 * control point contributes two vertices offset across its tangent. Each DoUpdate ages the points
 * and sets their vertex alpha in UpdateSegments, drops expired points from the front, then fills
 * the gap between the newest point and the owner's current position with points spaced by distance
 * and turning angle. Texture U comes from the cumulative length or angle, and the removed totals
 * keep it continuous as old points go. Points can be stored relative to a local-space object and
 * drawn through that object's transform. Deactivation waits until the points have all expired.
 */
using System;
using GameWork.Graphics;
using GameWork;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Material = GameWork.Graphics.Material;
using Logger = GameWork.Logger;
using MiscMath = GameWork.MiscMath;

namespace Inversion2D
{
    public class TrailComponent : ScriptableComponent
    {
        public TrailComponent(Scene scene, TrailTemplate template)
        {
            SetTemplate(scene, template);
            // Deactivation is deferred: DoUpdate calls FinishDeactivation itself once
            // ControlPoints is empty while deactivation is pending.
            bSpecialDeactivation = true;
        }

        /// <summary>
        /// Can run again on a live component: arrays and the visual are reused and only ever grown.
        /// Control points are capped at MaxSegments + 1, one more than segments, and strip vertices
        /// at twice that, two per point.
        /// </summary>
        public void SetTemplate(Scene scene, TrailTemplate template)
        {
            Template = template;
            InvSegmentLifespan = 1.0f / Template.SegmentLifespan;
            TextureTileFactor = 1.0f / Template.TextureTileDistance;

            int numPoints = Template.MaxSegments + 1;
            if(ControlPoints == null)
            {
                ControlPoints = new DynamicArray<TrailControlPoint>(numPoints);
            }
            else if(ControlPoints.Capacity < numPoints)
            {
                ControlPoints.Capacity = numPoints;
            }
            ControlPoints.Count = 0;

            if(Visual == null)
            {
                Visual = new PolygonListControlProxy(scene, @"Trail");
            }
            Visual.RenderMode = PolygonList.ERenderMode.PolygonStrip;
            if((Visual.Polygons == null))
            {
                Visual.Polygons = new DynamicArray<RenderPolygon>(1);
            }
            if(Visual.Polygons.Count == 0)
            {
                var newPolygon = new RenderPolygon(ControlPoints.Capacity * 2);
                Visual.Polygons.Add(newPolygon);
            }
            else if(Visual.Polygons[0].Capacity < ControlPoints.Capacity * 2)
            {
                Visual.Polygons[0].Capacity = ControlPoints.Capacity * 2;
            }
            Visual.Polygons[0].DefaultVertexColor = Template.DefaultColor;

            // With alpha fading on, new vertices start fully transparent until UpdateSegments
            // gives them their faded alpha.
            if(Template.bFadeAlpha)
            {
                Visual.Polygons[0].DefaultVertexColor.A = 0;
            }

            // A template material is assigned as-is, so the texture parameter is set on that same
            // instance; otherwise a component-owned material is created once and reused across
            // SetTemplate calls.
            if(Template.Material != null)
            {
                Visual.Material = Template.Material;

                if(!string.IsNullOrWhiteSpace(template.Texture))
                {
                    Visual.Material.SetTextureParameter(@"SpriteTexture", Template.Texture);
                }
            }
            else
            {
                if(VanillaMaterial == null)
                {
                    VanillaMaterial = new Material();
                }
                Visual.Material = VanillaMaterial;

                Visual.Material.Technique = @"TransparentWrapUVTechnique";
                Visual.Material.SetTextureParameter(@"SpriteTexture", Template.Texture);
            }

            Visual.RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.Regular;
        }

        public override void Destroy()
        {
            if(Visual != null)
            {
                Visual.Destroy();
            }
            Visual = null;

            base.Destroy();
        }

        /// <summary>
        /// Returns the component to an idle state after deactivation; the material cleared here is
        /// only reassigned by SetTemplate.
        /// </summary>
        public void Reset()
        {
            ClearGeometry();
            Visual.bVisible = false;
            Visual.RenderFlags.Layer = 16;
            Visual.Material = null;
            LocalSpaceObject = null;
        }

        /// <summary>
        /// Zeroes the running totals along with the geometry so the next trail's texture
        /// coordinates start again from zero.
        /// </summary>
        public void ClearGeometry()
        {
            TotalLength = 0.0f;
            TotalAngleSpan = 0.0f;
            RemovedLength = 0.0f;
            RemovedAngleSpan = 0.0f;
            ControlPoints.Count = 0;
            Visual.Polygons[0].ClearVertices();
        }

        /// <summary>
        /// Seeds one point at the owner with a full lifespan so the first DoUpdate has a start to
        /// extend from; a single point produces no vertices yet.
        /// </summary>
        protected override void OnActivated(GameWorld world, ScriptableObject owner)
        {
            base.OnActivated(world, owner);

            Visual.bVisible = true;

            ClearGeometry();

            AddPoint(GetParticlePosition(owner), GetParticleTangent(owner), Template.EdgeOffsets, Template.SegmentLifespan);
        }

        protected override void OnFinishDeactivation(GameWorld world, ScriptableObject owner)
        {
            base.OnFinishDeactivation(world, owner);
            Reset();
        }

        public override void DoUpdate(GameWorld world, ScriptableObject owner, float deltaTime)
        {
            VerifyCounts();

            // Points are stored in the local-space object's frame, so drawing through its current
            // transform carries the trail along with it.
            Visual.Transform = LocalSpaceObject != null ? LocalSpaceObject.Transform : Matrix.Identity;

            UpdateSegments(deltaTime);

            VerifyCounts();

            // While deactivation is pending no points are added; the existing ones keep aging
            // until the array empties.
            if(IsPendingDeactivation())
            {
                if(ControlPoints.Count == 0)
                {
                    FinishDeactivation(world, owner);
                }
                return;
            }

            if(owner == null)
                return;

            // Determine the points as we'd like the trail to be at the end of the frame
            Vector3 endPos = GetParticlePosition(owner);
            Vector3 endTangent = GetParticleTangent(owner);

            // The trail's current position
            Vector3 startPos = endPos;
            Vector3 startTangent = endTangent;
            if(ControlPoints.Count > 0)
            {
                // Continues from the newest point, which holds the owner's position and tangent as
                // of the previous frame.
                startPos = ControlPoints.Last().Position;
                startTangent = Vector3.Normalize(ControlPoints.Last().Tangent);
            }

            // Determine how many subdivisions we'd like to add 
            int numSubdivide = 0;

            // First by position
            Vector3 deltaPos = endPos - startPos;
            float distance = deltaPos.Length();

            // Then by angle
            float fullAngleChange = (float) Math.Acos(MiscMath.Clamp(Vector3.Dot(endTangent, startTangent), -1.0f, 1.0f));

            // Adding 0.99 before truncating rounds most values up: a distance of 2.5 with
            // MaxSegmentLength 1 gives 3.49, so 3 pieces, while exactly 1 gives 1.99, so 1. The
            // angle test works the same way and the larger count wins.
            if(distance > 0.00048828125f)
            {
                numSubdivide = (int) Math.Max(0.99f + distance / Template.MaxSegmentLength, numSubdivide);
            }
            if(fullAngleChange > 0.00048828125f)
            {
                numSubdivide = (int) Math.Max(0.99f + fullAngleChange / Template.MaxSegmentAngle, numSubdivide);
            }

            // Determine the angle direction we're going to use.
            float averageAngleDirection = 1.0f;
            // The sign of the cross product's Z picks the turn direction about Z; it is 0 when the
            // tangents are exactly opposite, which leaves the interpolated tangents unrotated.
            if(fullAngleChange > 0.00048828125f)
            {
                averageAngleDirection = Math.Sign(Vector3.Cross(startTangent, endTangent).Z);
            }

            float newAngleChange = fullAngleChange / numSubdivide;
            Matrix transform = Matrix.CreateRotationZ(newAngleChange * averageAngleDirection);

            Vector3 startTangentEx = startTangent;
            // We need an extra point to handle a lack of existing data
            if(ControlPoints.Count == 0)
            {
                numSubdivide = 1;
            }

            // Spreads lifetimes over the frame as if the points were emitted along it: with
            // deltaTime 0.1, two pieces and lifespan 1 they get 0.95 and 1.0, so the newest point
            // receives the full lifespan.
            float startT = Template.SegmentLifespan - deltaTime;
            float segmentStepT = deltaTime / numSubdivide;

            for(int kk = 0; kk < numSubdivide; kk++)
            {
                float frac = (kk + 1.0f) / numSubdivide;
                // Position is interpolated linearly while the tangent is rotated from startTangent
                // by the same fraction of the full angle.
                Vector3 point = Vector3.Lerp(startPos, endPos, frac);
                var transformation = Matrix.CreateRotationZ(fullAngleChange * frac * averageAngleDirection);
                startTangentEx = Vector3.TransformNormal(startTangent, transformation);
                TotalAngleSpan += Math.Abs(newAngleChange);

                startT += segmentStepT;

                AddPoint(point, startTangentEx, Template.EdgeOffsets, startT);
            }

            // Update alphas based on point life
            bool bEnoughPosition = ControlPoints.Count > 1;
            // After the per-point alpha pass, the oldest and newest vertex pairs are forced
            // transparent so the ribbon's ends taper; more than one point means at least four
            // vertices exist.
            if(bEnoughPosition)
            {
                var polygon = Visual.Polygons[0];
                // Zero out the first and last mesh
                polygon.Data[0].Color.A = 0;
                polygon.Data[1].Color.A = 0;
                polygon.Data[polygon.Count - 1].Color.A = 0;
                polygon.Data[polygon.Count - 2].Color.A = 0;
            }

            VerifyCounts();
        }

        /// <summary>
        /// Ages each point by deltaTime, writes its alpha into its vertex pair at 2k and 2k+1, then
        /// drops expired points. Since points are appended in age order, everything up to and
        /// including the last expired index is removed.
        /// </summary>
        void UpdateSegments(float deltaTime)
        {
            // A single point has no vertices, so alpha is written only with at least two.
            bool bEnoughPosition = ControlPoints.Count > 1;
            RenderPolygon polygon = Visual.Polygons[0];

            int visualEdgeAlpha = Template.DefaultColor.A;
            int lastExpiredSegment = -1;
            for(int kk = 0; kk < ControlPoints.Count; kk++)
            {
                float newRemainingLife = ControlPoints[kk].RemainingLife - deltaTime;
                Logger.Assert(MiscMath.IsFinite(newRemainingLife), @"Trail component point has non-finite remaining time");
                ControlPoints.Data[kk].RemainingLife = newRemainingLife;

                // Update colors
                if(bEnoughPosition)
                {
                    if(Template.bFadeAlpha)
                    {
                        // fracLife runs from 1 for a new point to 0 at expiry; the tent below
                        // peaks at 0.5, so 0.75 gives fade 0.5 and half of DefaultColor's alpha.
                        var fracLife = newRemainingLife * InvSegmentLifespan;
                        // Fade in for the first 50% of life, out for the last 50%
                        float fade = MiscMath.Clamp(1.0f - (2.0f * Math.Abs(0.5f - fracLife)), 0.0f, 1.0f);
                        byte alpha = (byte) (fade * visualEdgeAlpha);
                        polygon.Data[kk * 2].Color.A = alpha;
                        polygon.Data[kk * 2 + 1].Color.A = alpha;
                    }
                    else
                    {
                        polygon.Data[kk * 2].Color.A = (byte) visualEdgeAlpha;
                        polygon.Data[kk * 2 + 1].Color.A = (byte) visualEdgeAlpha;
                    }
                }

                // Find the last expired segment
                if(newRemainingLife <= 0f)
                {
                    lastExpiredSegment = kk;
                }
            }

            // Flagged every update since alphas may change even when nothing expires.
            polygon.bModified = true;
            // Remove any expired segments.
            if(lastExpiredSegment >= 0)
            {
                RemoveControlPoints(0, lastExpiredSegment);
            }
        }

        /// <summary>
        /// Converts the owner's world translation into the local-space object's frame, or keeps
        /// world space when there is none.
        /// </summary>
        public Vector3 GetParticlePosition(ScriptableObject owner)
        {
            Vector3 tempPos = owner.Transform.Translation;
            Matrix tempMatrix = LocalSpaceObject != null ? LocalSpaceObject.GetInvTransform() : Matrix.Identity;
            Vector3 position = Vector3.Transform(tempPos, tempMatrix);
            return position;
        }

        public Vector3 GetParticleTangent(ScriptableObject owner)
        {
            // Right cross Up has negative Z for a mirrored owner transform, and the sign then
            // flips the chosen tangent.
            float angleDirection = Math.Sign(Vector3.Cross(owner.Transform.Right, owner.Transform.Up).Z);
            Vector3 tangent;
            switch(Template.TangentMethod)
            {
                case TrailTemplate.ETangentMethod.Owner_XAxis:
                    tangent = owner.Transform.Right;
                    break;
                case TrailTemplate.ETangentMethod.Owner_YAxis:
                    tangent = owner.Transform.Up;
                    break;
                case TrailTemplate.ETangentMethod.Owner_Negative_XAxis:
                    tangent = -owner.Transform.Right;
                    break;
                case TrailTemplate.ETangentMethod.Owner_Negative_YAxis:
                    tangent = owner.Transform.Down;
                    break;
                case TrailTemplate.ETangentMethod.Owner_Velocity:
                    var velocityLen = owner.Velocity.Length();
                    // A stationary owner falls back to its X axis instead of dividing by zero.
                    if(velocityLen > 0.0f)
                    {
                        tangent = owner.Velocity / velocityLen;
                    }
                    else
                    {
                        tangent = owner.Transform.Right;
                    }
                    break;
                default:
                    throw new NotImplementedException(@"Unhandled particle tangent method: " +
                        Template.TangentMethod);
            }

            // Scale it by our angle direction and remove any normalization that might exist
            tangent *= angleDirection;
            // The 1e-6 floor keeps a zero-length axis from dividing by zero.
            tangent /= Math.Max(tangent.Length(), 0.000001f);

            Matrix tempMatrix = LocalSpaceObject != null ? LocalSpaceObject.GetInvTransform() : Matrix.Identity;
            // TransformNormal ignores translation, so only the local object's rotation and scale
            // affect the tangent.
            Vector3 position = Vector3.TransformNormal(tangent, tempMatrix);
            return position;
        }

        /// <summary>
        /// Appends a point unless it lies closer than MinSegmentLength to the newest one; the first
        /// point is always accepted. Oldest points are dropped while the array is full or the
        /// length exceeds MaxLength, with RemoveControlPoints recomputing TotalLength on each pass.
        /// </summary>
        public void AddPoint(Vector3 point, Vector3 tangent, Vector2 offsets, float lifespan)
        {
            Logger.Assert(MiscMath.IsFinite(lifespan), @"Trail component adding point with non-finite remaining time");
            RenderPolygon polygon = Visual.Polygons[0];
            float dist = 0.0f;
            if(ControlPoints.Count > 0)
            {
                dist = (point - ControlPoints.Last().Position).Length();
            }
            if(ControlPoints.Count > 0 && dist < Template.MinSegmentLength)
                return;

            TotalLength += dist;

            while((ControlPoints.Count == ControlPoints.Capacity) || (Template.MaxLength < TotalLength))
            {
                RemoveControlPoints(0, 0);
            }

            // With fewer than two points left there is no segment, so all totals restart at zero
            // and texture U starts over.
            if(ControlPoints.Count < 2)
            {
                TotalLength = 0.0f;
                TotalAngleSpan = 0.0f;
                RemovedLength = 0.0f;
                RemovedAngleSpan = 0.0f;
            }

            TrailControlPoint newPoint = new TrailControlPoint();
            newPoint.Position = point;
            newPoint.Tangent = Vector3.Normalize(tangent);
            newPoint.RemainingLife = lifespan;
            ControlPoints.Add(newPoint);

            // Keeps vertices at twice the point count once two points exist: beyond two only the
            // new point's pair is appended, while at exactly two the lone earlier point gets its
            // pair too.
            if(ControlPoints.Count > 2)
            {
                AddEdgeToTrail(ControlPoints.Count - 1, offsets);
            }
            else if(2 == ControlPoints.Count)
            {
                AddEdgeToTrail(0, offsets);
                AddEdgeToTrail(1, offsets);
            }
        }

        /// <summary>
        /// The normal is the tangent turned 90 degrees in the XY plane; the two vertices sit at
        /// offsets.X and offsets.Y along it, with V of 0 and 1.
        /// </summary>
        private void AddEdgeToTrail(int cpIndex, Vector2 offsets)
        {
            TrailControlPoint cp = ControlPoints[cpIndex];

            Vector3 point = cp.Position;
            Vector3 tangent = cp.Tangent;
            Vector3 normal = new Vector3(-tangent.Y, tangent.X, 0.0f);
            normal.Normalize();

            // U is the distance or angle travelled since the trail started, scaled by
            // 1/TextureTileDistance: with a tile distance of 4, a total of 10 gives U 2.5. Angle
            // mode measures radians.
            float fractionalDistance = TextureTileFactor;
            if(Template.TexCoordMethod == TrailTemplate.ETexCoordMethod.LinearDistance)
            {
                fractionalDistance *= TotalLength + RemovedLength;
            }
            else
            {
                fractionalDistance *= TotalAngleSpan + RemovedAngleSpan;
            }

            RenderPolygon polygon = Visual.Polygons[0];
            polygon.AddPoint(point + normal * offsets.X, new Vector2(fractionalDistance, 0.0f));
            polygon.AddPoint(point + normal * offsets.Y, new Vector2(fractionalDistance, 1.0f));
        }

        /// <summary>
        /// Removes points start through end inclusive with their vertex pairs, or clears every
        /// vertex when fewer than two points remain.
        /// </summary>
        void RemoveControlPoints(int start, int end)
        {
            ControlPoints.Remove(start, end - start + 1);

            // Adjust vertices
            if(ControlPoints.Count >= 2)
            {
                Visual.Polygons[0].Remove(start * 2, (end - start + 1) * 2);
            }
            else
            {
                Visual.Polygons[0].ClearVertices();
            }
            Visual.Polygons[0].bModified = true;

            bool angularU = TrailTemplate.ETexCoordMethod.AngularDistance == Template.TexCoordMethod;

            float oldLength = TotalLength;
            float oldAngleSpan = TotalAngleSpan;
            TotalLength = 0.0f;
            TotalAngleSpan = 0.0f;
            // Totals are rebuilt from the remaining points and the amount they shrank by is added
            // to the removed totals, so total plus removed, and thus the next vertex's U, does not
            // jump.
            for(int kk = 1; kk < ControlPoints.Count; kk++)
            {
                TotalLength += (ControlPoints[kk].Position - ControlPoints[kk - 1].Position).Length();

                if(angularU)
                {
                    var angle = MiscMath.Clamp(Vector3.Dot(ControlPoints[kk].Tangent, ControlPoints[kk - 1].Tangent), -1.0f, 1.0f);
                    TotalAngleSpan += (float) Math.Acos(angle);
                }
            }
            RemovedLength += oldLength - TotalLength;
            RemovedAngleSpan += oldAngleSpan - TotalAngleSpan;

            VerifyCounts();
        }

        void VerifyCounts()
        {
        }

        /// <summary>
        /// Moves existing points and vertices into a new frame so the trail stays put on screen:
        /// the old transform takes them to world space and the new inverse into the new frame,
        /// applied in that order by the row-vector Matrix product.
        /// </summary>
        public void SetLocalSpace(ScriptableObject newLocalSpaceObject)
        {
            if(newLocalSpaceObject == LocalSpaceObject)
                return;
        
            Matrix oldTransform = (LocalSpaceObject != null ? LocalSpaceObject.Transform : Matrix.Identity);
        
            // The world transform here(in theory) should never be set to anything but
            // the identity or imprecision will occur.  Perhaps we should enforce the identity
            // works somehow? 
            Matrix newTransform = (newLocalSpaceObject != null ? newLocalSpaceObject.GetInvTransform() : Matrix.Identity);
        
        
            Matrix fullTransform = oldTransform * newTransform;
        
            // Also transform all existing data (just cp's and edge_triangles are sufficient)
            for(int i = 0; i < ControlPoints.Count; ++i)
            {
                Vector3 newPosition = Vector3.Transform(ControlPoints[i].Position, fullTransform);
                Vector3 newTangent = Vector3.TransformNormal(ControlPoints[i].Tangent, fullTransform);
                // Renormalised because a scaled transform changes the tangent's length.
                newTangent /= Math.Max(newTangent.Length(), 0.00001f);
        
                ControlPoints.Data[i].Position = newPosition;
                ControlPoints.Data[i].Tangent = newTangent;
            }
        
            RenderPolygon polygon = Visual.Polygons[0];
            for(int kk = 0; kk < polygon.Count; kk++)
            {
                Vector3 point = Vector3.Transform(polygon[kk].Position, fullTransform);
                polygon.Data[kk].Position = point;
            }
        
            Visual.Transform = newLocalSpaceObject != null ? newLocalSpaceObject.Transform : Matrix.Identity;
        
            LocalSpaceObject = newLocalSpaceObject;
        }

        public PolygonListControlProxy Visual { get; private set; }
        public TrailTemplate Template;
        /// <summary>
        /// Created lazily by SetTemplate when the template has no material.
        /// </summary>
        private Material VanillaMaterial;

        /// <summary>
        /// 1 / SegmentLifespan, turning remaining life into a 0 to 1 fraction for the fade.
        /// </summary>
        private float InvSegmentLifespan;
        private float TextureTileFactor;

        /// <summary>
        /// Oldest point first; index k owns vertices 2k and 2k+1 once there are two or more points.
        /// </summary>
        private DynamicArray<TrailControlPoint> ControlPoints;

        /// <summary>
        /// Sum of segment lengths between the points currently held; TotalAngleSpan is the matching
        /// sum of turning angles in radians.
        /// </summary>
        private float TotalLength;
        private float TotalAngleSpan;
        // Length and angle dropped with removed points, kept so texture coordinates stay continuous.
        private float RemovedLength;
        private float RemovedAngleSpan;
        /// <summary>
        /// Null means points are kept in world space.
        /// </summary>
        private ScriptableObject LocalSpaceObject;

        private struct TrailControlPoint
        {
            public Vector3 Position;
            public Vector3 Tangent;
            public float RemainingLife;
        }
    }
}
