/*
 * Collision queries and helpers for the 2D physics: a line cast that keeps the nearest arena block
 * hit, two overlap tests of a mesh against a list of objects, and a push that moves an object and
 * then checks whether it is squished. Every query first passes each candidate through
 * ShouldTestCollision and then a bounding-sphere test, so the costlier edge or penetration work
 * runs only on plausible pairs. PushObject borrows a collision buffer from the world and hands it
 * back before returning, relying on TryMovePhysObject for the per-type move rules.
 */
using System;
using System.Linq;
using GameWork;
using GameWork.Graphics;
using GameWork.Collision;
using GameWork.Geometry;

using Microsoft.Xna.Framework;

using Inversion2D;
using GameWork.Graphics;

namespace Inversion2D.Physics
{
    public static class CollisionUtils
    {
        /// <summary>
        /// Finds the closest point of collision to the line.  Only intersects with objects possessing all the query flags and not
        /// belonging to the ignore collision group.
        /// </summary>
        public static CollisionResult IntersectLine<T>( CollisionSet collisionWorld, DynamicArray<T> testObjects, LineSegment line, CollisionQueryFlags flags, int ignoreCollisionGroup, bool bComplex = true )
            where T : ScriptableObject
        {
            // Stopped just before the single return, after all objects and the optional edge pass
            // have run.
            GameWork.Performance.PerformanceWarningTimer perfTimer = new GameWork.Performance.PerformanceWarningTimer("Arena.IntersectLine", 0.001f);
            CollisionResult collisionResult = new CollisionResult(collisionWorld);
            // SetDefaults gives the arena result the starting IntersectTime that the first block
            // hit is compared against further down.
            collisionResult.SetDefaults();
            // The direction is normalised, so ray times in [0, segmentLength] fall on the segment.
            Vector3 segment = line.End - line.Start;
            float segmentLength = segment.Length();
            // A zero-length line keeps the zero vector as its direction instead of dividing by
            // zero, and the accepted time window shrinks to exactly 0.
            Ray ray = new Ray( line.Start, segmentLength > 0.0f ? segment / segmentLength : segment );
            int count = 0;
            for (int i = 0; i < testObjects.Count; ++i)
            {
                ScriptableObject testObj = testObjects[i];
                if (ShouldTestCollision(testObj, null, flags, null, ignoreCollisionGroup))
                {
                    // Cheap bounding-sphere cull: an object is mesh-tested only if the ray meets
                    // its sphere within the segment. Example: a 5-unit line whose ray meets a
                    // sphere at time 7 skips that object.
                    Nullable<float> sphereIntersectTime = testObj.CollisionMesh.WorldSpaceBoundingSphere.Intersects(ray);
                    if (sphereIntersectTime != null && sphereIntersectTime >= 0 && sphereIntersectTime <= segmentLength)
                    {
                        count++;
                        var meshResult = testObj.IntersectLine(line);
                        // A non-negative IntersectTime.Max from the mesh test counts as a hit.
                        if (meshResult.ConvexResult.BaseResult.IntersectTime.Max >= 0)
                        {
                            // Arena blocks need special treatment
                            if (testObj is Arena.CollisionBlock)
                            {                                
                                // Among arena blocks only the one with the smallest entry time is
                                // kept, so the arena result holds the nearest block. Every other
                                // object type is handed to AddPhysObjResult.
                                if (meshResult.ConvexResult.BaseResult.IntersectTime.Min < collisionResult.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min)
                                {
                                    collisionResult.ArenaResult.MeshResult = meshResult;
                                    collisionResult.ArenaResult.Block = (Arena.CollisionBlock)testObj;
                                }
                            }
                            else
                            {
                                collisionResult.AddPhysObjResult(testObj, ref meshResult);
                            }
                        }
                    }
                }
            }
            if( bComplex )
            {
                // Only when bComplex is set does DetermineIntersectionEdge refine the arena
                // result. Callers passing false get the raw nearest-block hit.
                collisionResult.ArenaResult = Arena.DetermineIntersectionEdge(collisionResult.ArenaResult);
            }


            perfTimer.Stop();
            return collisionResult;
        }

        /// <summary>
        /// Returns true if the inputted MeshCollisionQuery is overlapping with any of the passed-in list of objects with the specified query flags.  outEdges
        /// will contain all intersected edges.  Note that outEdge.Object may not (and probably will not) be unique per overlapping object, since multiple
        /// edges can intersect.  To check for a single result per object, put a check into your loop to regard already-intersected objects.
        /// </summary>
        public static bool OverlapCheck<T>( DynamicArray<T> testObjects, MeshCollisionQuery query, bool bOneResultPerObject, DynamicArray<ObjectCollisionInfo> outPlanes )
            where T : ScriptableObject
        {
            // The query mesh's own CollisionGroup becomes the ignore group, so objects sharing a
            // nonzero group with it are skipped.
            return OverlapCheck( testObjects, query.Mesh, query.Flags, query.IgnoreEntity, query.Mesh.CollisionGroup, bOneResultPerObject, outPlanes );
        }

        /// <summary>
        /// Returns true if the inputted MeshCollisionQuery is overlapping with any of the passed-in list of objects with the specified query flags.  outEdges
        /// will contain all intersected edges.  Note that outEdge.Object may not (and probably will not) be unique per overlapping object, since multiple
        /// edges can intersect.  To check for a single result per object, put a check into your loop to regard already-intersected objects.
        /// </summary>
        public static bool OverlapCheck<T>( DynamicArray<T> testObjects, CollisionMesh queryMesh, CollisionQueryFlags flags, 
            ScriptableObject ignoreObj, int ignoreCollisionGroup,
            bool bOneResultPerObject, DynamicArray<ObjectCollisionInfo> outPlanes )
            where T : ScriptableObject
        {
            bool hit = false;
            for (int i = 0; i < testObjects.Count; ++i)
            {
                var testObj = testObjects[i];
                if (ShouldTestCollision(testObj, queryMesh, flags, ignoreObj, ignoreCollisionGroup))
                {
                    if (testObj.CollisionMesh.WorldSpaceBoundingSphere.Intersects(queryMesh.WorldSpaceBoundingSphere))
                    {
                        // Maps the test object's points from its local space into the query mesh's
                        // local space, so they can be checked directly against the query's
                        // collision volumes.
                        var mapToTestMesh = testObj.CollisionMesh.TransformMatrix * queryMesh.InvTransformMatrix;
                        var thisPoints = testObj.CollisionMesh.Points;
                        for (int p = 0; p < thisPoints.Length; ++p)
                        {
                            // Edges wrap around: with 4 points they are 0-1, 1-2, 2-3 and 3-0.
                            var testSeg = new MeshLineSegment(p, (p + 1) % thisPoints.Length);
                            var tempPointSeg = new LineSegment(Vector3.Transform(thisPoints[testSeg.StartIndex], mapToTestMesh),
                                Vector3.Transform(thisPoints[testSeg.EndIndex], mapToTestMesh));
                            bool bHit = false;
                            for (int v = 0; v < queryMesh.CollisionVolumes.Count; ++v)
                            {
                                var colVol = queryMesh.CollisionVolumes[v];
                                // First test: either end of the edge lies inside one of the
                                // query's volumes, within a small tolerance.
                                if (colVol.IsInside(tempPointSeg.Start, 3.0517578e-05f) || colVol.IsInside(tempPointSeg.End, 3.0517578e-05f))
                                {
                                    var mapping = testObj.CollisionMesh.EdgeMap[p]; // EdgeMap[p], v is wrong!!                                        
                                    var collidingPlane = testObj.CollisionMesh.CollisionVolumes[mapping.VolumeIndex].Planes[mapping.PlaneIndex];
                                    // An edge whose plane is internal is not reported here, and
                                    // the search moves on to the next volume.
                                    if (!collidingPlane.bInternal)
                                    {
                                        // The plane is carried into world space with the test
                                        // object's transform. A null outPlanes skips recording but
                                        // still lets the hit count.
                                        if (null != outPlanes) { outPlanes.Add(new ObjectCollisionInfo(testObj, p, GeometryMath.TransformPlane(collidingPlane.plane, testObj.CollisionMesh.TransformMatrix))); }
                                        bHit = true;
                                        break;
                                    }
                                }
                            }
                            if (bHit)
                            {
                                hit = true;
                                // After an endpoint hit the crossing test is skipped for this
                                // edge. With bOneResultPerObject the edge loop ends and the next
                                // object is tried; otherwise the next edge is checked.
                                if (!bOneResultPerObject)
                                {
                                    continue;
                                }
                                    
                                break;
                            }


                            // Second test: walk the query mesh's outline edge by edge and look for
                            // one that crosses this edge in 2D. The modulo closes the loop back to
                            // point 0.
                            var ourPointSeg = new LineSegment(queryMesh.Points[0], Vector3.Zero);
                            for (int j = 1; j <= queryMesh.NumPoints; ++j)
                            {
                                ourPointSeg.End = queryMesh.Points[j % queryMesh.NumPoints];

                                if (LineSegmentCollision.Intersects2D(ourPointSeg, tempPointSeg))
                                {
                                    // Any crossing sets hit, even when the edge's plane is
                                    // internal and nothing is recorded.
                                    hit = true;

                                    var mapping = testObj.CollisionMesh.EdgeMap[p]; // EdgeMap[p], v is wrong!!                                        
                                    var collidingPlane = testObj.CollisionMesh.CollisionVolumes[mapping.VolumeIndex].Planes[mapping.PlaneIndex];
                                    if (!collidingPlane.bInternal)
                                    {
                                        if (null != outPlanes) { outPlanes.Add(new ObjectCollisionInfo(testObj, p, GeometryMath.TransformPlane(collidingPlane.plane, testObj.CollisionMesh.TransformMatrix))); }
                                        bHit = true;
                                        // Stops at the first recorded crossing, so each edge adds
                                        // at most one entry across both tests.
                                        break;
                                    }
                                }

                                // The end of this outline edge becomes the start of the next one.
                                ourPointSeg.Start = ourPointSeg.End;
                            }
                            if (bHit)
                            {
                                hit = true;

                                if (bOneResultPerObject)
                                {
                                    break;
                                }
                            }
                            
                        }
                    }
                }
            }

            return hit;
        }

        public static bool ShouldTestCollision( ScriptableObject testObj, CollisionMesh queryMesh, CollisionQueryFlags flags, ScriptableObject ignoreObj, int ignoreCollisionGroup )
        {
            // Rejects non-colliding objects, the ignored object, the query mesh itself and members
            // of the ignored group. A group of 0 never filters anything out.
            if ((false == testObj.bCollide) || (testObj == ignoreObj) || (queryMesh == testObj.CollisionMesh) || (0 != ignoreCollisionGroup && ignoreCollisionGroup == testObj.CollisionMesh.CollisionGroup))
            {
                return false;
            }

            bool isArena = (testObj is Inversion2D.Arena.CollisionBlock);
            bool isFighter = (testObj is Fighter);

            // Arena blocks need the Collision block flag, a layer shared with the query, and a
            // query flag matching their motion. Blocks without bActiveMovement need
            // StaticGeometry, and moving ones need DynamicGeometry.
            if (isArena)
            {
                Arena.CollisionBlock block = (Arena.CollisionBlock)testObj;
                if (0 == (block.Flags & Arena.CollisionBlock.EBlockFlags.Collision))
                {
                    return false;
                }

                if (0 == (flags & block.Layers))
                {
                    return false;
                }

                if (0 == (flags & CollisionQueryFlags.StaticGeometry) && (false == block.bActiveMovement))
                {
                    return false;
                }

                if (0 == (flags & CollisionQueryFlags.DynamicGeometry) && block.bActiveMovement)
                {
                    return false;
                }

            }
            else
            {
                // Non-block objects are skipped while inactive or pending deactivation.
                if (false == testObj.IsActive() || testObj.IsPendingDeactivation())
                {
                    return false;
                }

                if (isFighter)
                {
                    Fighter fighter = (Fighter)testObj;

                    // Fighters also need one of their LayersToCollideAgainst in the query. They
                    // also need the AiFighters or PlayerFighters flag, chosen by bLevelAI on their
                    // controller.
                    if (0 == (flags & fighter.LayersToCollideAgainst))
                    {
                        return false;
                    }

                    CollisionQueryFlags playerOrAi = fighter.Controller.bLevelAI ? CollisionQueryFlags.AiFighters : CollisionQueryFlags.PlayerFighters;
                    if (0 == (flags & playerOrAi))
                    {
                        return false;
                    }
                }
                else if (0 == (flags & CollisionQueryFlags.Flags) && 0 != (testObj.CollisionMesh.Flags & CollisionMesh.EFlags.Flag))
                {
                    // Non-fighter objects whose mesh has the Flag flag are tested only by queries
                    // that include Flags.
                    return false;
                }
            }

            // The query counts as decorative through its flags or its mesh, but only a mesh can
            // make it blocking.
            bool queryDecorative = (0 != (flags & CollisionQueryFlags.Decorative)) || ((null != queryMesh) && (0 != (queryMesh.Flags & CollisionMesh.EFlags.Decorative)));
            bool queryBlocking = (null != queryMesh && (0 != (queryMesh.Flags & CollisionMesh.EFlags.Blocking)));

            // A blocking query only meets decorative targets, and a blocking target is only met by
            // decorative queries. Example: a blocking query mesh against a plain block returns
            // false.
            if (queryBlocking && 0 == (testObj.CollisionMesh.Flags & CollisionMesh.EFlags.Decorative))
            {
                return false;
            }

            if (false == queryDecorative && (0 != (testObj.CollisionMesh.Flags & CollisionMesh.EFlags.Blocking)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks for any collision whatsoever, and adds the minimum direction and magnitude of all of the penetration of queried meshes with any rigid bodies
        /// of layers included in the query.
        /// </summary>        
        public static void OverlapCheck_PenetrationBased<T>
        ( 
            DynamicArray<T> comparisonObjects,
            CollisionMesh queryMesh, 
            CollisionQueryFlags flags, 
            ScriptableObject ignoreObj,
            int ignoreCollisionGroup,
            DynamicArray<CollisionInfo> outOverlapping ) where T : ScriptableObject
        {

            for (int i = 0; i < comparisonObjects.Count; ++i)
            {
                var testObj = comparisonObjects[i];
                if (ShouldTestCollision(testObj, queryMesh, flags, ignoreObj, ignoreCollisionGroup))
                {
                    // Sphere cull before the penetration search.
                    if (queryMesh.WorldSpaceBoundingSphere.Intersects(testObj.CollisionMesh.WorldSpaceBoundingSphere))
                    {
                        Plane plane;
                        Vector3 point;
                        float pen = CollisionHelpers.FindSurfaceOfLeastPenetration( testObj.CollisionMesh, queryMesh, out plane, out point );
                        // Results within a small negative tolerance still count, so touching
                        // surfaces are reported. Entries are appended and outOverlapping is never
                        // cleared here, so callers reset it first.
                        if (pen > -3.0517578e-05f)
                        {
                            outOverlapping.Add(new CollisionInfo(testObj, plane, point, pen));
                        }
                    }
                }
            }
        }

        public static float FindSurfaceOfLeastPenetration( CollisionMesh myCollisionMesh, ref CollisionResult result, out Vector3 penetrationPoint )
        {
            Plane targetPlane = new Plane();
            Vector3 point = new Vector3();
            // Starting at float.MinValue means an invalid arena result yields no overlap: the
            // result is left unchanged, the point is zero and 0 is returned.
            var pen = float.MinValue;
            if (!result.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.IsInvalid())
            {
                var collMesh = result.ArenaResult.MeshResult.Mesh;
                var collVol = result.ArenaResult.MeshResult.VolumeIndex;
                pen = CollisionHelpers.FindSurfaceOfLeastPenetrationAgainstVolume(myCollisionMesh, collMesh, collVol, out targetPlane, out point);
            }

            if (pen > -3.0517578e-05f)
            {
                // Only an overlapping result has its plane and normal overwritten with the surface
                // of least penetration.
                result.ArenaResult.MeshResult.ConvexResult.Plane = targetPlane;
                result.ArenaResult.MeshResult.ConvexResult.BaseResult.Normal = targetPlane.Normal;
                penetrationPoint = point;
            }
            else
            {
                penetrationPoint = new Vector3();
            }

            // Clamped so that the small negative values accepted above return 0.
            return Math.Max( pen, 0.0f );
        }

        /// <summary>
        /// Pushes the inputted physics object out of the arena, returning false if it would cause it to squish.
        /// </summary>
        public static bool PushObject( GameWorld world, ScriptableObject obj, ScriptableObject pusher, Vector3 translation, Plane plane, bool bCheckForSquish )
        {
            bool squished = false;
            // If the move is refused, nothing is rechecked and true is returned.
            if (TryMovePhysObject(world, obj, pusher, translation, plane))
            {
                // Since we now moved the object, recheck and make sure it's not overlapping anything (that the object collides with anyway)
                DynamicArray<CollisionInfo> overlaps = world.CollisionWorld.BorrowCollisionBuffer();
                // The borrowed buffer may still hold old entries, so it is emptied before the
                // penetration query appends to it.
                overlaps.Count = 0;
                CollisionQueryFlags layers = CollisionQueryFlags.AllLayers;
                if ( obj is Fighter )
                {
                    // Fighters collide only against their own layers, while other objects use all
                    // layers.
                    layers = ((Fighter)obj).LayersToCollideAgainst;
                }
                // Only arena blocks are checked, ignoring the object itself and its collision
                // group.
                CollisionUtils.OverlapCheck_PenetrationBased<Arena.CollisionBlock>(world.TheArena.Blocks, obj.CollisionMesh, CollisionQueryFlags.Arena | layers, obj, obj.CollisionMesh.CollisionGroup, overlaps);
                if (overlaps.Count > 0)
                {
                    // Any remaining overlap counts as squished whatever bCheckForSquish says. The
                    // flag only decides whether the world records the squish along with the
                    // pusher.
                    squished = true; // We still overlap something even after being moved so we are squished

                    if (bCheckForSquish)
                    {
                        world.StorePossibleSquish(obj, pusher);
                    }
                }
                // The buffer goes back to the world on every path through this block.
                world.CollisionWorld.ReturnCollisionBuffer(overlaps);
            }

            return !squished;
        }

        static private bool TryMovePhysObject( GameWorld world, ScriptableObject obj, ScriptableObject pusher, Vector3 movement, Plane collisionPlane )
        {
            Fighter fighter = obj as Fighter;
            Arena.CollisionBlock block = obj as Arena.CollisionBlock;

            if (null != fighter)
            {
                // Registers a push with a fighter
                Fighter.MoveCollisionData collisionData;
                Vector2 flatMovement = new Vector2(movement.X, movement.Y);

                // Fighters move through their own collision movement with Z dropped, and its
                // result is returned directly.
                return fighter.MoveWithCollision(world, flatMovement, 1.0f, pusher, out collisionData);
            }
            else if (null != block)
            {
                // Arena blocks can't be pushed by other objects.
                if( !(pusher is Arena.CollisionBlock) )
                {
                    // A block pushed by anything other than another block refuses the move. A
                    // block pushed by a block falls through to the checks below.
                    return false;
                }
            }

            if ((pusher.CollisionMesh.Flags & CollisionMesh.EFlags.Blocking) != 0)
            {
                return false; // Pusher can't be a blocking collision mesh
            }
            else
            {
                if (!(obj is MeleeWeapon))
                {
                    // The translation is multiplied on after the current transform, so it shifts
                    // the object in world space. Melee weapons never reach this and return false.
                    obj.SetTransform(obj.Transform * Matrix.CreateTranslation(movement));
                
                    if( obj is Projectile )
                    {
                        Projectile projectile = obj as Projectile;
                        // The contact plane is flipped, with normal and distance both negated,
                        // before the projectile handles the collision with the pusher.
                        Plane plane = new Plane( -collisionPlane.Normal, -collisionPlane.D );
                        projectile.TryHandleCollision( world, pusher, ref plane );
                    }

                    return true;
                }
            }

            return false;
        }

        public static Vector3[] CreateCircleVerts(float radius, int numVerts)
        {
            Vector3[] retVal = new Vector3[numVerts];

            double currentAngle = 0.0;
            // Points are evenly spaced counterclockwise in the XY plane, starting on the +X axis.
            // Example: radius 2 and 4 verts give about (2,0), (0,2), (-2,0), (0,-2), and a count
            // of 0 gives an empty array.
            double deltaAngle = 2.0 * Math.PI / (double)numVerts;

            for( int vertIndex = 0; vertIndex < numVerts; ++vertIndex)
            {
                retVal[vertIndex] = radius * new Vector3((float)Math.Cos(currentAngle), (float)Math.Sin(currentAngle), 0.0f);
                currentAngle += deltaAngle;
            }

            return retVal;
        }

        public static DynamicArray<CollisionMesh> CreateWordCollisionMeshes(ScreenTextControlProxy textProxy)
        {
            CameraControlProxy cameraProxy = textProxy.GetScene().GetCameraControlProxy(0);
            // UI text is laid out against the resolution of the scene's camera 0, while other text
            // uses unit bounds.
            Vector2 screenBounds = textProxy.bUIcoordinates ? cameraProxy.GetResolution() : new Vector2(1.0f);
            DynamicArray<Vector4> outBoxes = ScreenText.RenderText(null, screenBounds, textProxy.Text, null, textProxy.Font, textProxy.Transform,
                    textProxy.Location, textProxy.Size, textProxy.Justification, textProxy.Angle, textProxy.MultiLineMaxWidth, textProxy.MultiLineSeparator,
                    textProxy.bUIcoordinates, textProxy.RenderFlags, textProxy.Color, true);


            DynamicArray<CollisionMesh> collisionMeshes = new DynamicArray<CollisionMesh>(outBoxes.Count);
            for( int i = 0; i < outBoxes.Count; ++i)
            {
                // Each box supplies X and Z as its x-extents and Y and W as its y-values for the
                // quad below.
                Vector4 outBox = outBoxes[i];
                Vector2 location = Vector2.Transform(textProxy.Location, textProxy.Transform);
                Vector3[] carveVerts = new Vector3[4];
                // Y values are mirrored about the text location, so y becomes 2 times location.Y
                // minus y. Example: location.Y 10 and box Y 12 give 8.
                carveVerts[0] = new Vector3(outBox.X, location.Y - (outBox.Y - location.Y), 0.0f);
                carveVerts[1] = new Vector3(outBox.X, location.Y - (outBox.W - location.Y), 0.0f);
                carveVerts[2] = new Vector3(outBox.Z, location.Y - (outBox.W - location.Y), 0.0f);
                carveVerts[3] = new Vector3(outBox.Z, location.Y - (outBox.Y - location.Y), 0.0f);

                // Reversing the order by swapping 0 with 3 and 1 with 2 makes the winding
                // counterclockwise when it is not.
                if( !CollisionHelpers.IsCounterClockwise(carveVerts, 4))
                {
                    Vector3 temp = carveVerts[0];
                    carveVerts[0] = carveVerts[3];
                    carveVerts[3] = temp;

                    temp = carveVerts[1];
                    carveVerts[1] = carveVerts[2];
                    carveVerts[2] = temp;
                }

                // The vertices are already in final coordinates, hence the identity transform.
                CollisionMesh carveMesh = new CollisionMesh(Matrix.Identity, carveVerts, false);
                collisionMeshes.Add(carveMesh);
            }

            return collisionMeshes;
        }
    }
}
