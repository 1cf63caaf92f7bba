using System;
using Microsoft.Xna.Framework;
using GameWork.Geometry;
using GameWork.Types;
using GameWork.Sort;
using GameWork.Serialization;
using GameWork.Performance;

namespace GameWork.Collision
{
    [SerializerCountsBytes]
    public class CollisionMesh : IDiskSerializable
    {
        /// <summary>
        /// Flags for the mesh
        /// </summary>
        [Flags]
        public enum EFlags
        {
            /// <summary>
            /// No flags
            /// </summary>
            None = 0,
            /// <summary>
            /// Decorative meshes only collide against certain classes, and don't generate hits against
            /// everything like normal meshes.
            /// </summary>
            Decorative = (1 << 0),
            /// <summary>
            /// Collide normal meshes against this decorative mesh too
            /// </summary>
            CollideAgainstDecorative = (1 << 2),
            /// <summary>
            /// This bit sits between Decorative and CollideAgainstDecorative, so the three values
            /// stay distinct single bits.
            /// </summary>
            Flag = (1 << 1),
            /// <summary>
            /// A blocking mesh is only hit by decorative queries.
            /// </summary>
            Blocking = (1 << 3),
            /// <summary>
            /// Explosions push this mesh's owner.
            /// </summary>
            AffectedByExplosions = (1 << 4),
            /// <summary>
            /// The owner does not wrap around the screen edges.
            /// </summary>
            IgnoreScreenWrap = (1 << 5),
        }

        /// <summary>
        /// Maps a mesh edge to the volume and plane generated from it
        /// </summary>
        public struct EdgePlaneMapping
        {
            public int VolumeIndex;
            public int PlaneIndex;
        }

        #region Volumes BSP Tree

        /// <summary>
        /// A node in the volumes BSP tree
        /// </summary>
        public struct VolumeBSPNode
        {
            /// <summary>
            /// The plane at which this node splits the space into a half space on either side
            /// </summary>
            public Plane DividingPlane;

            /// <summary>
            /// A sphere that bounds all the volumes within this node (and its children if applicable)
            /// </summary>
            public BoundingSphere SphereBounds;

            /// <summary>
            /// Index of this node's first child (plane side)
            /// </summary>
            public int TopChildNodeIndex;
            /// <summary>
            /// Index of this node's second child (plane backside)
            /// </summary>
            public int BottomChildNodeIndex;

            /// <summary>
            /// Volumes that this node contains (node may contain no volumes, and rely on its children)
            /// </summary>
            public DynamicArray<ConvexVolume> Volumes;
            public DynamicArray<int> VolumeIndices;
        }

        #endregion

        #region Points BSP Tree

        /// <summary>
        /// A node in the verts BSP tree, where the leaf nodes contain points to test against and the
        /// non-leaf nodes just serve to query those leaves and cull off large regions with a bounding sphere
        /// </summary>
        public struct PointBSPNode
        {
            /// <summary>
            /// The plane at which this node splits the space into a half space on either side
            /// </summary>
            public Plane DividingPlane;

            /// <summary>
            /// A sphere that bounds all the verts within this node (and its children if applicable)
            /// </summary>
            public BoundingSphere SphereBounds;

            /// <summary>
            /// Index of this node's first child (plane side)
            /// </summary>
            public int TopChildNodeIndex;
            /// <summary>
            /// Index of this node's second child (plane backside)
            /// </summary>
            public int BottomChildNodeIndex;

            /// <summary>
            /// Points that this node contains (node may contain no points, and rely on its children)
            /// </summary>
            public DynamicArray<Vector3> Points;
        }

        /// <summary>
        /// Sorts based on a SortingAxis (x or y coordinate, z assumed to be zero) for a vector
        /// </summary>
        private class PointAxisSorter : TypeComparer<Vector3, Vector3>
        {
            /// <summary>
            /// Vector to sort points along
            /// </summary>
            public Vector3 SortingAxis;
            #region Sorting

            /// <summary>
            /// Orders points by their projection onto SortingAxis. Equal projections compare as 0,
            /// so their relative order depends on the sort used.
            /// </summary>
            public int Compare(Vector3 a, Vector3 b)
            {
                float valA = Vector3.Dot(a, SortingAxis);
                float valB = Vector3.Dot(b, SortingAxis);

                if (valA > valB)
                    return 1;
                else if (valB > valA)
                    return -1;
                return 0;
            }

            #endregion
        }

        #endregion

        #region NonPublic Members

        protected delegate ConvexCollisionResult OnePointQueryFunc(ref Vector3 point1, ref Vector3 velocity,
            float angVel, ConvexVolume volume);

        protected delegate ConvexCollisionResult TwoPintQueryFunc(ref Vector3 point1, ref Vector3 point2,
            ref Vector3 velocity, float angVel, ConvexVolume volume);

        protected struct CollisionGenerator
        {
            public Vector3 Point1;
            public Vector3 Point2;
            public Vector3 VelocityOrPivot;
            public float AngVel;
            public ConvexVolume Volume;
            public OnePointQueryFunc OnePointFunc;
            public TwoPintQueryFunc TwoPointFunc;

            public void Collide1Point(ref ConvexCollisionResult result)
            {
                result = OnePointFunc(ref Point1, ref VelocityOrPivot, AngVel, Volume);
            }

            public void Collide2Points(ref ConvexCollisionResult result)
            {
                result = TwoPointFunc(ref Point1, ref Point2, ref VelocityOrPivot, AngVel, Volume);
            }
        }

        #endregion

        #region BSP and performance members

        /// <summary>
        /// Tolerance used when testing points against planes and padding bounds
        /// </summary>
        private const float EdgeDelta = 3.0517578e-05f;
        /// <summary>
        /// Smallest component treated as non-zero when computing barycentric values
        /// </summary>
        private const float VerySmallNumber = 0.00048828125f;
        /// <summary>
        /// Square of VerySmallNumber
        /// </summary>
        private const float VerySmallNumberSquared = 2.3841858e-07f;

        /// <summary>
        /// Maximum number of planes in a volumes BSP tree leaf node
        /// </summary>
        private static int MaxPlanesPerHierarchicalVolumeGroup = 10;
        /// <summary>
        /// Maximum number of points in a points BSP tree leaf node
        /// </summary>
        private static int MaxPointsPerHierarchicalGroup = 30;
        /// <summary>
        /// Smallest a node bounding sphere's radius can be
        /// </summary>
        private static float MinNodePhysicalSize = 3.0f;

        /// <summary>
        /// A single static sorter is shared by all meshes. Its axis is overwritten before each
        /// sort, so tree builds running at the same time would conflict.
        /// </summary>
        private static PointAxisSorter PointsSorter = new PointAxisSorter();

        #endregion

        #region Members

        [DiskSerializable]
        protected Matrix Transform;
        [DiskSerializable]
        protected Matrix InvTransform;

        [DiskSerializable]
        public Vector3[] Points;
        [DiskSerializable]
        public int NumPoints;

        [ExternalReference]
        [DiskSerializable]
        public DynamicArray<ConvexVolume> CollisionVolumes;

        [ExternalReference]
        [DiskSerializable]
        public DynamicArray<DynamicArray<MeshLineSegment>> CollisionPolys;

        #region BSP Vars

        /// <summary>
        /// BSP tree of volumes
        /// </summary>
        [ExternalReference]
        private DynamicArray<VolumeBSPNode> VolumesBSPTree;

        /// <summary>
        /// BSP tree of points
        /// </summary>
        [ExternalReference]
        private DynamicArray<PointBSPNode> PointsBSPTree;

        #endregion
        
        #region Bounds

        [DiskSerializable]
        protected BoundingSphere BoundingSphere;

        [DiskSerializable]
        protected BoundingSphere WorldBoundingSphere;

        /// <summary>
        /// Bounds that are the same even on the mesh is rotated referenced from the local origin point(rotating about the
        /// mesh origin, that is )
        /// </summary>
        [DiskSerializable]
        protected BoundingSphere RotationallyInvariantBoundingSphere;

        #endregion

        #region Collision Group
        /// <summary>
        /// This collision group id represents clashing meshes of certian game play types... actors with each other,
        /// vehicles with other vehicles, etc.
        /// </summary>
        [DiskSerializable]
        public int CollisionGroup;

        #endregion

        #region Flags

        [DiskSerializable]
        public EFlags Flags;

        #endregion
        
        [DiskSerializable]
        public EdgePlaneMapping[] EdgeMap;

        /// <summary>
        /// Starts at 1 and is shared by all meshes.
        /// </summary>
        private static int UsedCollisionGroups = 1;

        #endregion

        #region Properties
        /// <summary>
        /// The transform matrix for this mesh in model space
        /// </summary>
        public Matrix TransformMatrix
        {
            get
            {
                return Transform;
            }
        }
        /// <summary>
        /// The inverse of the mesh's matrix in model space
        /// </summary>
        public Matrix InvTransformMatrix
        {
            get
            {
                return InvTransform;
            }
        }

        /// <summary>
        /// The bounding sphere of this mesh in mesh space
        /// </summary>
        public BoundingSphere LocalSpaceBoundingSphere
        {
            get
            {
                return BoundingSphere;
            }
        }

        /// <summary>
        /// The bounding sphere of this mesh in world space
        /// </summary>
        public BoundingSphere WorldSpaceBoundingSphere
        {
            get
            {
                return WorldBoundingSphere;
            }
        }

        /// <summary>
        /// Boudning sphere of this mesh in mesh space, is unaffected by rotations
        /// </summary>
        public BoundingSphere LocalSpaceRotationallyInvariantBoundingSphere
        {
            get
            {
                return RotationallyInvariantBoundingSphere;
            }
        }

        #endregion

        #region IDiskSerializable Members

        /// <summary>
        /// The shared arrays and trees are passed by reference with copying off, so the instance
        /// shares this mesh's geometry. The transform is reset to identity.
        /// </summary>
        public CollisionMesh LinkInstance(CollisionMesh instance)
        {
            if (instance == null)
            {
                instance = new CollisionMesh(Flags, Matrix.Identity, Points, NumPoints, 
                    CollisionVolumes, CollisionPolys, EdgeMap, VolumesBSPTree, PointsBSPTree, false);
            }
            else
            {
                instance.Init(Flags, Matrix.Identity, Points, NumPoints, CollisionVolumes,
                    CollisionPolys, EdgeMap, VolumesBSPTree, PointsBSPTree, false);
            }
            return instance;
        }

        public void PreSave()
        {
        }

        public void PostSave()
        {
        }

        #region DiskSerializable Member

        public void LoadDependencies()
        {
        }

        /// <summary>
        /// Raising the shared counter past every loaded group keeps GetNextAvailableCollisionGroup
        /// from handing out an id that is already in use.
        /// </summary>
        public void PostLoad()
        {
            // Touch the global collision group id
            UsedCollisionGroups = Math.Max(UsedCollisionGroups, CollisionGroup + 1);
        }

        /// <summary>
        /// The BSP trees are not serialized, so they are rebuilt on every load. Files older than
        /// version 7 also recompute volume spheres first, because the tree bounds depend on them.
        /// </summary>
        public void Serialize(DiskSerializer serializer)
        {
            if (serializer.GetFileVersion() < 7)
                ComputeVolumeBoundingSpheres();

            // Re-create all BSP trees
            CreateBSPTrees();
        }

        #endregion

        #endregion

        #region Static

        /// <summary>
        /// Gets the Collision Group that can be used
        /// </summary>
        /// <returns>The next available collision group</returns>
        public static int GetNextAvailableCollisionGroup()
        {
            // Returns the current value and then increments it, so ids start at 1 and each call
            // yields a new one.
            return UsedCollisionGroups++;
        }

        #endregion

        /// <summary>
        /// Collision Mesh that does not allocate space for verts. During serialization, the verts are copied from
        /// their own array
        /// </summary>
        protected CollisionMesh()
        {
        }

        /// <summary>
        /// Creates a CollisionMesh with a array of points and volumes, typically created by a geometry helper
        /// </summary>
        /// <param name="xform">The transform for the mesh(types into world space)</param>
        /// <param name="endPoints">Unique, sorted array of points defining the volume</param>
        /// <param name="numPoints">Number of points in "endPoints"</param>
        /// <param name="collisionVolumes">Volumes created from the CollisionPolys, can be null to have the lazy create them</param>
        /// <param name="collisionPolys">Lines defining the volumes, can be null to have the lazy create them</param>
        /// <param name="edgeMap">Mapping for the edges in this mesh</param>
        /// <param name="volumesBSPTree">BSP Tree of volumes, can be null to have the lazy create them</param>
        /// <param name="pointsBSPTree">BSP Tree of verts, can be null to have the lazy create them</param>
        /// <param name="bCopyVerts">Should this mesh use a copy of the incoming point array, as opposed to a reference to it?</param>
        /// <remarks>
        /// The volumes can be null to have the lazy query code create them.  For best performance, however,
        /// they should be pregenerated by the geometry helper.
        /// </remarks>
        public CollisionMesh(EFlags flags, Matrix xform, Vector3[] endPoints, int numPoints, DynamicArray<ConvexVolume> collisionVolumes,
            DynamicArray<DynamicArray<MeshLineSegment>> collisionPolys, EdgePlaneMapping[] edgeMap,
            DynamicArray<VolumeBSPNode> volumesBSPTree, DynamicArray<PointBSPNode> pointsBSPTree, bool bCopyVerts)
        {
            Init(flags, xform, endPoints, numPoints, collisionVolumes, collisionPolys, edgeMap, 
                volumesBSPTree, pointsBSPTree, bCopyVerts);
        }

        public CollisionMesh(Matrix xform, Vector3[] endPoints, int numPoints, DynamicArray<ConvexVolume> collisionVolumes,
            DynamicArray<DynamicArray<MeshLineSegment>> collisionPolys, EdgePlaneMapping[] edgeMap,
            DynamicArray<VolumeBSPNode> volumesBSPTree, DynamicArray<PointBSPNode> pointsBSPTree, bool bCopyVerts)
        {
            Init(EFlags.None, xform, endPoints, numPoints, collisionVolumes, collisionPolys, edgeMap,
                volumesBSPTree, pointsBSPTree, bCopyVerts);
        }

        /// <summary>
        /// Initializes mesh with the word's origin at (0,0,0) with no geometry and no volumes.
        /// </summary>
        private void Init(EFlags flags, Matrix xform, 
            Vector3[] endPoints, int numPoints, DynamicArray<ConvexVolume> collisionVolumes,
            DynamicArray<DynamicArray<MeshLineSegment>> collisionPolys, EdgePlaneMapping[] edgeMap,
            DynamicArray<VolumeBSPNode> volumesBSPTree, DynamicArray<PointBSPNode> pointsBSPTree, bool bCopyVerts)
        {
            // Copy the points, so as to isolate from outside code
            if (bCopyVerts)
            {
                Points = new Vector3[numPoints];
                Array.Copy(endPoints, Points, numPoints);
            }
            else
            {
                Points = endPoints;
            }

            // Set flags
            Flags = flags;

            NumPoints = numPoints;

            Transform = xform;
            // A singular transform yields a non-finite inverse. This is only asserted, not
            // rejected.
            InvTransform = Matrix.Invert(xform);
            Logger.Assert(MiscMath.IsFinite(InvTransform), "Inverse Transform not finite!");

            // With null volumes, volumes, edge map, spheres and both trees are built from the
            // points. Otherwise every supplied structure is used as given.
            if (collisionVolumes == null)
            {
                CreateVolumes();
            }
            else
            {
                CollisionVolumes = collisionVolumes;
                CollisionPolys = collisionPolys;
                EdgeMap = edgeMap;
                VolumesBSPTree = volumesBSPTree;
                PointsBSPTree = pointsBSPTree;
            }

            // Bounds come last because they need Points and Transform.
            ComputeBounds();
        }

        #region ConvenienceConstructors

        /// <summary>
        /// Creates simple mesh, identified by only points and transform
        /// </summary>
        /// <param name="xform">transform matrix</param>
        /// <param name="endPoints">the mesh's endpoints</param>
        /// <param name="bCopyVerts">Should this mesh use a copy of the incoming point array, as opposed to a reference to it?</param>
        public CollisionMesh(Matrix xform, Vector3[] endPoints, bool bCopyVerts)
            : this(EFlags.None, xform, endPoints, endPoints.Length, null, null, null, null, null, bCopyVerts)
        {
        }

        public CollisionMesh(Matrix xform, DynamicArray<Vector3> endPoints, bool bCopyVerts)
            : this(EFlags.None, xform, endPoints.Data, endPoints.Count, null, null, null, null, null, bCopyVerts)
        {
        }

        public CollisionMesh(Matrix xform, DynamicArray<Vector3> endPoints, DynamicArray<ConvexVolume> collisionVolumes,
            DynamicArray<DynamicArray<MeshLineSegment>> collisionPolys, EdgePlaneMapping[] edgeMap,
            DynamicArray<VolumeBSPNode> volumesBSPTree, DynamicArray<PointBSPNode> pointsBSPTree, bool bCopyVerts)
            : this(EFlags.None, xform, endPoints.Data, endPoints.Count, collisionVolumes, collisionPolys, edgeMap,
                volumesBSPTree, pointsBSPTree, bCopyVerts)
        {
        }

        public CollisionMesh(EFlags flags, Matrix xform, Vector3[] endPoints, bool bCopyVerts)
            : this(flags, xform, endPoints, endPoints.Length, null, null, null, null, null, bCopyVerts)
        {
        }

        public CollisionMesh(EFlags flags, Matrix xform, DynamicArray<Vector3> endPoints, bool bCopyVerts)
            : this(flags, xform, endPoints.Data, endPoints.Count, null, null, null, null, null, bCopyVerts)
        {
        }

        private CollisionMesh(EFlags flags, Matrix xform, DynamicArray<Vector3> endPoints, 
            DynamicArray<ConvexVolume> collisionVolumes, DynamicArray<DynamicArray<MeshLineSegment>> collisionPolys, 
            EdgePlaneMapping[] edgeMap, DynamicArray<VolumeBSPNode> volumesBSPTree, DynamicArray<PointBSPNode> pointsBSPTree,
            bool bCopyVerts)
            : this(flags, xform, endPoints.Data, endPoints.Count, collisionVolumes, collisionPolys, edgeMap, 
                volumesBSPTree, pointsBSPTree, bCopyVerts)
        {
        }
        #endregion

        /// <summary>
        /// Sets mesh transform matrix, and automatically calculates the inverse for the user
        /// </summary>
        /// <param name="xform">Mesh-to-World transform</param>
        public void SetTransform(ref Matrix xform)
        {
            Matrix invXform = Matrix.Invert(xform);
            SetTransform(ref xform, ref invXform);
        }

        /// <summary>
        /// Sets the mesh transform, allowing the user to specify the inverse (be careful!)
        /// </summary>
        /// <param name="xform">Mesh-to-World transform</param>
        /// <param name="invXform">World-to-Mesh transform</param>
        public void SetTransform(ref Matrix xform, ref Matrix invXform)
        {
            Transform = xform;
            InvTransform = invXform;
            Logger.Assert(MiscMath.IsFinite(InvTransform), "Inverse Transform not finite!");

            // Only the center is transformed, so the world sphere radius assumes the transform
            // does not scale.
            WorldBoundingSphere = new BoundingSphere(Vector3.Transform(BoundingSphere.Center, xform), BoundingSphere.Radius);
        }

        /// <summary>
        /// Computes mesh and volume bounds
        /// </summary>
        public void ComputeBounds()
        {
            // This is the largest distance from the local origin, so the sphere stays valid under
            // any rotation about that origin.
            float rotationallyInvariantRadiusSquared = 0.0f;
            for (int i = 0; i < NumPoints; i++)
            {
                    float squaredLength = Points[i].LengthSquared();
                    rotationallyInvariantRadiusSquared = Math.Max(rotationallyInvariantRadiusSquared, squaredLength);
            }

            float radius = (float)Math.Sqrt(rotationallyInvariantRadiusSquared);
            RotationallyInvariantBoundingSphere = new BoundingSphere(new Vector3(), radius);

            // The local sphere uses Points.Length rather than NumPoints. With an array longer than
            // NumPoints, it also covers the trailing unused entries.
            BoundingSphere = GeometryMath.ComputeBoundingSphereFromPoints(Points, Points.Length);

            WorldBoundingSphere = new BoundingSphere(Vector3.Transform(BoundingSphere.Center, Transform), 
                BoundingSphere.Radius);

        }

        /// <summary>
        /// Creates all the coalesced planes
        /// </summary>
        public void CreateVolumes()
        {
            // Volumes, edge map, volume spheres and trees are built in that order. The trees read
            // each volume's Planes and the polys, and the edge map needs the polys.
            LineMesh lineMesh = new LineMesh(Transform, Points, NumPoints, true, true);

            // Persist collision data into mesh in order to avoid recomputing it for
            // each body in world at runtime
            CollisionVolumes = ConvexAreaCreator.GenerateConvexAreas(lineMesh, out CollisionPolys);

            MapMeshEdgesToCollisionPlanes();
            ComputeVolumeBoundingSpheres();
            CreateBSPTrees();
        }

        private void CreateBSPTrees()
        {
            CreateVolumesBSPTree();
            CreatePointsBSPTree();
        }

        #region Volume BSP Tree

        private void CreateVolumesBSPTree()
        {
            VolumesBSPTree = new DynamicArray<VolumeBSPNode>();

            // Create the volumes list to push through the BSP tree.  This is a list of
            // indices into the volumes array: no pointers to the actual volumes
            DynamicArray<int> volumes = new DynamicArray<int>(CollisionVolumes.Count);
            for (int v = 0; v < CollisionVolumes.Count; v++)
                volumes.Add(v);

            PushThroughVolumesBSPTree(-1, volumes);
            // Verification runs after every build and reports through Logger assertions rather
            // than exceptions.
            VerifyVolumesBSPTree();
        }

        public void VerifyVolumesBSPTree()
        {
            // Starting again with the root node...

            // All volumes must be inside their souce node's
            // bounding sphere, otherwise it can not be used for
            // collision culling
            VerifyMasterListContainsNodeVolumes(0);

            // All node volumes contained in each node must be within that node's
            // bounding sphere
            VerifyVolumeNodeBounds(0);
        }

        private int CountBSPTreeVolumes(int nodeIndex)
        {
            VolumeBSPNode node = VolumesBSPTree[nodeIndex];
            // Children are at index 0 only when absent, because the root is never anyone's child.
            int count = node.Volumes == null ? 0 : node.Volumes.Count;
            if (node.TopChildNodeIndex > 0)
                count += CountBSPTreeVolumes(node.TopChildNodeIndex);
            if (node.BottomChildNodeIndex > 0)
                count += CountBSPTreeVolumes(node.BottomChildNodeIndex);

            return count;
        }

        private void VerifyMasterListContainsNodeVolumes(int nodeIndex)
        {
            VolumeBSPNode node = VolumesBSPTree[nodeIndex];
            if (node.Volumes != null)
            {
                for (int i = 0; i < node.Volumes.Count; i++)
                {
                }
            }

            // Push the check down through child nodes
            if (node.TopChildNodeIndex > 0)
                VerifyMasterListContainsNodeVolumes(node.TopChildNodeIndex);
            if (node.BottomChildNodeIndex > 0)
                VerifyMasterListContainsNodeVolumes(node.BottomChildNodeIndex);
        }

        private void VerifyVolumeNodeBounds(int nodeIndex)
        {
            VolumeBSPNode node = VolumesBSPTree[nodeIndex];
            VerifyNodeBoundsContainVolumes(node);

            // Push the check down through child nodes
            if (node.TopChildNodeIndex > 0)
                VerifyVolumeNodeBounds(node.TopChildNodeIndex);
            if (node.BottomChildNodeIndex > 0)
                VerifyVolumeNodeBounds(node.BottomChildNodeIndex);
        }

        /// <summary>
        /// Recursive BSP tree subdivision method for inserting volumes
        /// </summary>
        /// <param name="nodeIndex">Node to insert volumes into</param>
        /// <param name="volumes">Volumes to consider</param>
        private void PushThroughVolumesBSPTree(int nodeIndex, DynamicArray<int> volumes)
        {
            // If no BSP tree has been instantiated, this set of volumes will be used to create it
            if (-1 == nodeIndex)
            {
                VolumesBSPTree.Add(new VolumeBSPNode());
                nodeIndex = 0;
            }

            // The node sphere covers every edge endpoint of the given volumes, padded by
            // EdgeDelta.
            BoundingSphere sphere = ComputeNodeBounds(volumes);

            // Verify bounding sphere contains all volumes
            VerifyNodeBoundsContainVolumes(sphere, volumes);

            float size = sphere.Radius * 2;
            VolumesBSPTree.Data[nodeIndex].SphereBounds = sphere;

            // Count the number of collision planes in the node rather than the volumes
            int numPlanes = CountVolumesPlanes(volumes);

            // Base cases
            if (numPlanes < MaxPlanesPerHierarchicalVolumeGroup || size < MinNodePhysicalSize)
            {
                AssignVolumes(nodeIndex, GetVolumes(volumes), volumes);
            }
            // Recurse into sub tree
            else
            {
                // Do top level assignment
                AssignVolumes(nodeIndex, new DynamicArray<ConvexVolume>(), new DynamicArray<int>());

                int bestSplit = int.MaxValue;
                Plane bestSplitPlane = new Plane();

                FindBestVolumesSplitPlane(volumes, sphere, out bestSplit, out bestSplitPlane);

                // Sort the volume's into partitions: top half, bottom half, and internal
                DynamicArray<int> topVolumes = new DynamicArray<int>();
                DynamicArray<int> botVolumes = new DynamicArray<int>();

                // Count edges in each partition, so as to make sure we don't go infinitely recursive
                int numPlanesTop = 0;
                int numPlanesBot = 0;
                int numPlanesInternal = 0;

                // Sort convex volumes into the list they belong to

                for (int i = 0; i < volumes.Count; i++)
                {
                    // Rebind types for easier reading
                    int volumeIndex = volumes[i];
                    ConvexVolume collisionVolume = CollisionVolumes[volumeIndex];
                    DynamicArray<MeshLineSegment> collisionPoly = CollisionPolys[volumeIndex];

                    bool isWholeVolumeInFront = true;
                    bool isWholeVolumeInBack = true;

                    // Test each edge of convex volume against splitting plane
                    for (int p = 0; p < collisionPoly.Count; p++)
                    {
                        // Test the start point of each edge.  Since they're sorted, the end point of one edge is the
                        // start point of the next edge
                        int edgesStartIndex = collisionPoly[p].StartIndex;
                        Vector3 testPoint1 = Points[edgesStartIndex];

                        // Perform Plane test to determine origin, or whether this plane is straddling
                        float dot = bestSplitPlane.DotCoordinate(testPoint1);

                        // If this point is fully in front of the split plane,
                        if (dot > -EdgeDelta)
                        {
                            // Current volume can't be intersected by this split plane one the back-half is empty...
                            if (topVolumes.Count == 0 || volumeIndex != topVolumes.Last())
                            {
                                isWholeVolumeInBack = false;
                            }
                        }
                        if (dot < EdgeDelta)
                        {
                            if (botVolumes.Count == 0 || volumeIndex != botVolumes.Last())
                            {
                                isWholeVolumeInFront = false;
                            }
                        }
                    }

                    int volumePlanes = collisionVolume.Planes.Length;

                    // Make sure we are placing the entire volume into top or bottom, even if the dividing
                    // plane lies exactly along its edge
                    if (isWholeVolumeInFront)
                    {
                        topVolumes.Add(volumeIndex);
                        numPlanesTop += volumePlanes;
                    }
                    else if (isWholeVolumeInBack)
                    {
                        botVolumes.Add(volumeIndex);
                        numPlanesBot += volumePlanes;
                    }
                    // Otherwise, we are straddling the plane, or using the same edge as it!
                    else
                    {
                        VolumesBSPTree.Data[nodeIndex].Volumes.Add(CollisionVolumes[volumeIndex]);
                        VolumesBSPTree.Data[nodeIndex].VolumeIndices.Add(volumeIndex);
                        numPlanesInternal += volumePlanes;
                    }

                }

                // Determine if there was any benefit, at all, to this split
                int ignoreThreshold = 10;

                // Each count is summed from whole volumes' plane counts, the same units as
                // numPlanes.
                int maxChildPlanes = Math.Max(Math.Max(numPlanesTop, numPlanesBot), numPlanesInternal);

                int numPlanesRemovedFromParent = numPlanes - maxChildPlanes;

                // Return if volume split didn't shrink the highest edges count by some number
                if (numPlanesRemovedFromParent < ignoreThreshold)
                {
                    // The split is abandoned, so this node becomes a leaf holding all volumes. Any
                    // volumes already added to the internal list are replaced by the full set.
                    AssignVolumes(nodeIndex, GetVolumes(volumes), volumes);
                    return;
                }
                else
                {
                    // Set volumes to NULL if it has gone unused
                    if (VolumesBSPTree.Data[nodeIndex].Volumes.Count == 0)
                        AssignVolumes(nodeIndex, null, null);
                }

                // Assign the BSP dividing plane
                VolumesBSPTree.Data[nodeIndex].DividingPlane = bestSplitPlane;

                // Child nodes are appended before recursion so their indices are fixed. The top
                // child, if present, sits at firstChildIndex and the bottom child follows it. The
                // second loop replays the same order to match each list to its slot.
                int firstChildIndex = VolumesBSPTree.Count;
                int nextChildIndex = firstChildIndex;

                // Create space for the child volumes, and push them through recursively
                if (topVolumes.Count > 0)
                {
                    // Create node, assign child index, and push volumes through the sub-tree
                    VolumesBSPTree.Add(new VolumeBSPNode());
                    VolumesBSPTree.Data[nodeIndex].TopChildNodeIndex = nextChildIndex++;
                }
                if (botVolumes.Count > 0)
                {
                    // Create node, assign child index, and push volumes through the sub-tree
                    VolumesBSPTree.Add(new VolumeBSPNode());
                    VolumesBSPTree.Data[nodeIndex].BottomChildNodeIndex = nextChildIndex++;
                }

                // Push volumes through the BSP sub-tree
                nextChildIndex = firstChildIndex;
                if (topVolumes.Count > 0)
                    PushThroughVolumesBSPTree(nextChildIndex++, topVolumes);

                if (botVolumes.Count > 0)
                    PushThroughVolumesBSPTree(nextChildIndex++, botVolumes);
            }
        }

        private void AssignVolumes(int nodeIndex, DynamicArray<ConvexVolume> volumes,
            DynamicArray<int> volumeIndices)
        {
            VolumesBSPTree.Data[nodeIndex].Volumes = volumes;
            VolumesBSPTree.Data[nodeIndex].VolumeIndices = volumeIndices;
        }

        /// <summary>
        /// Computes BSP node bounds based on the given volume indices
        /// </summary>
        /// <param name="volumes">Volumes to consider</param>
        /// <returns>Bounds that encapsulate the given volumes</returns>
        private BoundingSphere ComputeNodeBounds(DynamicArray<int> volumes)
        {
            // Populate node's fixed-size array of verts from the volumes it contains
            DynamicArray<Vector3> nodePoints = new DynamicArray<Vector3>();
            for (int i = 0; i < volumes.Count; i++)
            {
                int v = volumes[i];
                ConvexVolume cv = CollisionVolumes[v];
                DynamicArray<MeshLineSegment> poly = CollisionPolys[v];
                for (int p = 0; p < poly.Count; p++)
                {
                    Vector3 start = Points[poly[p].StartIndex];
                    Vector3 end = Points[poly[p].EndIndex];

                    nodePoints.Add(start);
                    nodePoints.Add(end);
                }
            }
            nodePoints.Trim();

            BoundingSphere sphere = GeometryMath.ComputeBoundingSphereFromPoints(nodePoints.Data, nodePoints.Count);

            // Pad sphere by epsilon to avoid doubt when intersecting plane calc with sphere and
            // point at (0,0,0)
            sphere.Radius += EdgeDelta;


            return sphere;
        }

        #region Volume BSP Tree Verification

        private void VerifyNodeBoundsContainVolumes(VolumeBSPNode node)
        {
            VerifyNodeBoundsContainVolumes(node.SphereBounds, node.VolumeIndices);
        }

        /// <summary>
        /// Verifies that the sphere bounds attached to this node contains all of the volumes
        /// in this node
        /// </summary>
        private void VerifyNodeBoundsContainVolumes(BoundingSphere bounds, DynamicArray<int> volumes)
        {
            if (null == volumes)
                return;

            for (int i = 0; i < volumes.Count; i++)
            {
                int v = volumes[i];
                ConvexVolume cv = CollisionVolumes[v];
                DynamicArray<MeshLineSegment> poly = CollisionPolys[v];
                for (int p = 0; p < poly.Count; p++)
                {
                    Vector3 start = Points[poly[p].StartIndex];
                    Vector3 end = Points[poly[p].EndIndex];

                    Logger.Assert(bounds.Contains(start) != ContainmentType.Disjoint, "BSP node bounds do not " +
                        "contain all volumes of that node");
                    Logger.Assert(bounds.Contains(end) != ContainmentType.Disjoint, "BSP node bounds do not " +
                        "contain all volumes of that node");
                }
            }
        }

        #endregion

        /// <summary>
        /// Tests candidate planes to determine which produces the most
        /// balanced number of convex hulls on top and bottom of plane 
        /// </summary>
        /// <param name="volumeIndices">Volumes we are considering</param>
        /// <param name="nodeBounds">Bounds of the volumes</param>
        /// <param name="bestSplit">optimal number of planes	 that are completely on one side</param>
        /// <param name="splitPlane">Plane that achieves that value</param>
        private void FindBestVolumesSplitPlane(DynamicArray<int> volumeIndices, BoundingSphere nodeBounds,
            out int bestSplit, out Plane splitPlane)
        {
            // Starting at int.MinValue guarantees the first candidate plane is accepted, so
            // splitPlane is always one of the eight tried planes.
            bestSplit = int.MinValue;
            splitPlane = new Plane();

            // Compute hull points
            int numHullPoints = 0;
            Vector3 hullCenter = new Vector3();

            // Only increment hull polygons if they are exposed
            for (int i = 0; i < volumeIndices.Count; i++)
            {
                int volumeIndex = volumeIndices[i];
                ConvexVolume collisionVolume = CollisionVolumes[volumeIndex];
                DynamicArray<MeshLineSegment> collisionPoly = CollisionPolys[volumeIndex];

                // Evaluate all edges of this polytope as candidate splitting lines
                for (int p = 0; p < collisionPoly.Count; p++)
                {
                    // Only count edges that are exposed
                    if (!collisionVolume.Planes[p].bInternal)
                    {
                        // Rebind types for easy of reading
                        Vector3 pointA = Points[collisionPoly[p].StartIndex];
                        Vector3 pointB = Points[collisionPoly[p].EndIndex];

                        // Increment center to compute average
                        hullCenter += pointA;
                        hullCenter += pointB;
                        numHullPoints += 2;
                    }
                }
            }
            // If no edges are exposed, numHullPoints is 0. The division then gives a non-finite
            // center, and the hull-centered planes carry non-finite D values.
            hullCenter /= (float)numHullPoints;

            // This determines which axis direction to split on.  We'll guess three different planes,
            // which have in common that they are all orthogonal to the Z axis, as well as that they form
            // 90 and 45 angles in every possible location.
            //
            // ASSUMPTION:  This code is only assuming that the Z axis is static for the incoming hulls.
            // It might be worthwhile to sample the Z axis and re-attempt the split if it performs better
            // than the best up until this point
            Vector3 dividingLineNormal;

            // Normal pointing up/down
            dividingLineNormal = new Vector3(1, 0, 0);
            Plane testPlaneHull = new Plane(dividingLineNormal, -Vector3.Dot(dividingLineNormal, hullCenter));
            Plane testPlaneNode = new Plane(dividingLineNormal, -Vector3.Dot(dividingLineNormal, nodeBounds.Center));

            TryVolumesSplitPlane(volumeIndices, testPlaneHull, ref bestSplit, ref splitPlane);
            TryVolumesSplitPlane(volumeIndices, testPlaneNode, ref bestSplit, ref splitPlane);

            // Normal pointing left/right
            dividingLineNormal = new Vector3(0, 1, 0);
            testPlaneHull = new Plane(dividingLineNormal, -Vector3.Dot(dividingLineNormal, hullCenter));
            testPlaneNode = new Plane(dividingLineNormal, -Vector3.Dot(dividingLineNormal, nodeBounds.Center));

            TryVolumesSplitPlane(volumeIndices, testPlaneHull, ref bestSplit, ref splitPlane);
            TryVolumesSplitPlane(volumeIndices, testPlaneNode, ref bestSplit, ref splitPlane);


            // 45 degree normal pointing top-right/bottom-left
            float diagonalNormalComponents = (float)(Math.Sqrt(2) * .5);
            dividingLineNormal = new Vector3(diagonalNormalComponents, diagonalNormalComponents, 0);
            testPlaneHull = new Plane(dividingLineNormal, -Vector3.Dot(dividingLineNormal, hullCenter));
            testPlaneNode = new Plane(dividingLineNormal, -Vector3.Dot(dividingLineNormal, nodeBounds.Center));

            TryVolumesSplitPlane(volumeIndices, testPlaneHull, ref bestSplit, ref splitPlane);
            TryVolumesSplitPlane(volumeIndices, testPlaneNode, ref bestSplit, ref splitPlane);

            // 45 degree normal pointing bottom-right/top-left
            dividingLineNormal = new Vector3(diagonalNormalComponents, -diagonalNormalComponents, 0);
            testPlaneHull = new Plane(dividingLineNormal, -Vector3.Dot(dividingLineNormal, hullCenter));
            testPlaneNode = new Plane(dividingLineNormal, -Vector3.Dot(dividingLineNormal, nodeBounds.Center));

            TryVolumesSplitPlane(volumeIndices, testPlaneHull, ref bestSplit, ref splitPlane);
            TryVolumesSplitPlane(volumeIndices, testPlaneNode, ref bestSplit, ref splitPlane);
        }

        /// <summary>
        /// Tests the specified plane to determine which produces the most
        /// balanced number of convex hulls on top and bottom of plane 
        /// </summary>
        /// <param name="volumeIndices">Volumes we are considering</param>
        /// <param name="testPlane">Plane we are considering</param>
        /// <param name="bestSplit">optimal number of planes that are completely on one side
        /// divided by the total sum of edges on both sides</param>
        /// <param name="splitPlane">Plane that achieves that value</param>
        private void TryVolumesSplitPlane(DynamicArray<int> volumeIndices, Plane testPlane,
            ref int bestSplit, ref Plane splitPlane)
        {
            // Only start points are tested. In a closed polygon the end of each edge is the start
            // of the next, so every vertex is still covered.
            int numPlanesTop = 0;
            int numPlanesBot = 0;

            // Determine number of edges above and below testPlane
            for (int i = 0; i < volumeIndices.Count; i++)
            {
                // Check to see if the test plane lies to far above or below this
                // bounding sphere
                bool isFrontOfSphere = true;
                bool isBehindSphere = true;

                // Rebind for easier reading
                DynamicArray<MeshLineSegment> collisionPoly = CollisionPolys[volumeIndices[i]];

                for (int p = 0; p < collisionPoly.Count; p++)
                {
                    Vector3 vertex = Points[collisionPoly[p].StartIndex];

                    // Update stats
                    float planeTest = testPlane.DotCoordinate(vertex);

                    // Determine whether this volume straddles the test volume
                    if (planeTest < EdgeDelta)
                    {
                        isFrontOfSphere = false;
                    }
                    if (planeTest > -EdgeDelta)
                    {
                        isBehindSphere = false;
                    }
                }

                if (isFrontOfSphere)
                {
                    numPlanesTop += collisionPoly.Count;
                }
                else if (isBehindSphere)
                {
                    numPlanesBot += collisionPoly.Count;
                }
            }

            // Compute Score for split, and save off most efficient one
            int score = numPlanesTop + numPlanesBot - Math.Abs(numPlanesTop - numPlanesBot) / 4;

            if (score > bestSplit)
            {
                bestSplit = score;
                splitPlane = testPlane;
            }
        }

        /// <summary>
        /// Returns total number of edges of all volumes given
        /// </summary>
        /// <param name="volumes"></param>
        /// <returns></returns>
        private static int CountVolumesEdges(DynamicArray<ConvexVolume> volumes)
        {
            int count = 0;
            for (int i = 0; i < volumes.Count; i++)
            {
                count += volumes[i].Planes.Length;
            }
            return count;
        }

        private int CountVolumesPlanes(DynamicArray<int> volumeIndices)
        {
            int count = 0;
            for (int i = 0; i < volumeIndices.Count; i++)
            {
                count += CollisionVolumes[volumeIndices[i]].Planes.Length;
            }
            return count;
        }

        /// <summary>
        /// Gets a copy of the actual ConvexVolumes that the given indices represent
        /// </summary>
        /// <param name="volumeIndices">Volume indices to query</param>
        /// <returns>Actual ConvexVolumes at the given indices</returns>
        private DynamicArray<ConvexVolume> GetVolumes(DynamicArray<int> volumeIndices)
        {
            DynamicArray<ConvexVolume> volumes = new DynamicArray<ConvexVolume>(volumeIndices.Count);

            for (int i = 0; i < volumeIndices.Count; i++)
            {
                volumes.Add(CollisionVolumes[volumeIndices[i]]);
            }

            return volumes;
        }

        #endregion

        #region Points BSP Tree

        private void CreatePointsBSPTree()
        {
            PointsBSPTree = new DynamicArray<PointBSPNode>();
            // Push all the verts into the points BSP tree
            DynamicArray<Vector3> points = new DynamicArray<Vector3>(NumPoints);
            // The point tree takes NumPoints entries, not Points.Length.
            for (int i = 0; i < NumPoints; i++)
                points.Add(Points[i]);

            PushThroughPointsBSPTree(-1, points);
        }

        public void VerifyPointsBSPTree()
        {
            PointBSPNode rootNode = PointsBSPTree[0];

            int vertsCount = 0;

            // Count leaf level verts
            if (rootNode.Points != null)
                vertsCount = rootNode.Points.Count;
            // Verify top-half child verts are on correct side of plane, and tally them
            if (rootNode.TopChildNodeIndex > 0)
            {
                // Each child is checked against the half space on its side. The bottom side uses
                // the negated plane, so positive distance means the correct side for both.
                vertsCount += VerifyPointsBSPSubtree(PointsBSPTree[rootNode.TopChildNodeIndex],
                    rootNode.DividingPlane);
            }
            // Verify bottom-half child verts are on correct side of plane, and tally them
            if (rootNode.BottomChildNodeIndex > 0)
            {
                vertsCount += VerifyPointsBSPSubtree(PointsBSPTree[rootNode.BottomChildNodeIndex],
                    new Plane(-rootNode.DividingPlane.Normal, -rootNode.DividingPlane.D));
            }
        }

        private int VerifyPointsBSPSubtree(PointBSPNode node, Plane halfSpace)
        {
            if (0.0f == node.SphereBounds.Radius)
                Logger.LogFailure("Node with zero-radius bounding sphere detected in points BSP tree");

            int vertsCount = 0;
            // Get level vertcount
            if (node.Points != null)
            {
                vertsCount = node.Points.Count;

                // Make sure verts in this child are all on the right side
                for (int i = 0; i < node.Points.Count; i++)
                {
                    float dist = halfSpace.DotCoordinate(node.Points[i]);
                    if (dist < 0.0f)
                        Logger.LogFailure("Verts in BSP tree are not consistent with dividing " +
                            "planes");

                }
            }


            // Continue checking level
            if (node.TopChildNodeIndex > 0)
            {
                // Get the level vertcount
                PointBSPNode childNode = PointsBSPTree[node.TopChildNodeIndex];
                // Points are checked against each ancestor's half space through halfSpace, and
                // again against the node's own plane on a second pass. Only the first pass adds to
                // the count.
                vertsCount += VerifyPointsBSPSubtree(childNode, halfSpace);

                // Go down the new branch
                VerifyPointsBSPSubtree(childNode, node.DividingPlane);
            }
            if (node.BottomChildNodeIndex > 0)
            {
                // Get level vert count
                PointBSPNode childNode = PointsBSPTree[node.BottomChildNodeIndex];
                vertsCount += VerifyPointsBSPSubtree(childNode, halfSpace);

                // Go down new branch
                VerifyPointsBSPSubtree(childNode, new Plane(-node.DividingPlane.Normal, -node.DividingPlane.D));
            }

            return vertsCount;
        }

        private void PushThroughPointsBSPTree(int nodeIndex, DynamicArray<Vector3> points)
        {
            if (-1 == nodeIndex)
            {
                PointsBSPTree.Add(new PointBSPNode());
                nodeIndex = 0;
            }

            // Trim the verts to take up minimal space (since the node list is constant size, alloc size is very
            // important)
            points.Trim();

            // Assign bounds based on this given list of vers
            PointsBSPTree.Data[nodeIndex].SphereBounds = GeometryMath.ComputeBoundingSphereFromPoints(points.Data,
                points.Count);
            
            // NOTE: Without this padding, the bounding sphere test will
            // return disjoint when adjacent spheres are at exactly 0 units away from one another.
            // This epsilon fixes that behavior
            PointsBSPTree.Data[nodeIndex].SphereBounds.Radius += EdgeDelta;

            // Base cases
            if (points.Count < MaxPointsPerHierarchicalGroup)
            {
                // Assign verts in this graph
                PointsBSPTree.Data[nodeIndex].Points = points;
            }
            // Recurse into sub tree
            else
            {
                Plane splitPlane;
                FindBestPointsSplitPlane(points, out splitPlane);

                // Store the plane that sliced this volume in order to perform culling on parent bounding spheres
                // before querying down to this node
                PointsBSPTree.Data[nodeIndex].DividingPlane = splitPlane;

                // Points are sorted along the split axis, so find the index where they cross the
                // dividing plane

                // Assign all verts that are on one half of the dividing plane to one list
                int workingIndex = points.Count / 2;
                // Move down all the way to the bottom
                while (workingIndex > 0 && splitPlane.DotCoordinate(points[workingIndex]) > 0.0f)
                    workingIndex--;
                // Move up all the way to the top
                while (workingIndex < points.Count && splitPlane.DotCoordinate(points[workingIndex]) < 0.0f)
                    workingIndex++;

                // Create temporary verts lists to pass down to points BSP sub-tree
                DynamicArray<Vector3> verts1 = new DynamicArray<Vector3>(workingIndex);
                // Points before workingIndex are behind the split plane and points from
                // workingIndex onward are in front of or on it. Top child gets verts2 and bottom
                // child gets verts1, matching the plane's front and back sides.
                DynamicArray<Vector3> verts2 = new DynamicArray<Vector3>(points.Count - workingIndex);

                // Bottom plane-half verts
                for (int i = 0; i < workingIndex; i++)
                {
                    // Rebind types for easier reading
                    Vector3 cachedVert = points[i];
                    verts1.Add(cachedVert);
                }

                // Top plane-half verts
                for (int i = workingIndex; i < points.Count; i++)
                {
                    // Rebind types for easier reading
                    Vector3 cachedVert = points[i];
                    verts2.Add(cachedVert);
                }

                // Create 2 empty leaf nodes to assign each child list of verts to.  This must happen before
                // the verts are pushed down in order to avoid conflicts with recursion.
                int childIndex = PointsBSPTree.Count;
                // Both child slots are appended before recursing, so their indices are fixed at
                // Count and Count + 1. Recursion keeps appending nodes after them, so reserving
                // the slots later would give children non-adjacent indices.
                PointsBSPTree.Add(new PointBSPNode());
                PointsBSPTree.Add(new PointBSPNode());
                PointsBSPTree.Data[nodeIndex].TopChildNodeIndex = childIndex;
                PointsBSPTree.Data[nodeIndex].BottomChildNodeIndex = childIndex + 1;

                // Recurse into the top half of the split plane
                PushThroughPointsBSPTree(childIndex, verts2);

                // Recurse into the bottom half of the split plane
                PushThroughPointsBSPTree(childIndex + 1, verts1);
            }
        }

        private void FindBestPointsSplitPlane(DynamicArray<Vector3> points, out Plane splitPlane)
        {
            // Get the major axis to split on
            Vector3 testAxis = FindPointsMajorAxis(points);
            // Get the best corresponding split plane given that axis
            splitPlane = FindPointsSplitPlane(points, testAxis);
        }

        /// <summary>
        /// Finds the major axis of the given set of points
        /// </summary>
        /// <param name="points">Points to test</param>
        /// <returns>Major axis vector (x, y, z = 0)</returns>
        private Vector3 FindPointsMajorAxis(DynamicArray<Vector3> points)
        {
            float currentSpanLength = 0.0f;
            // Initialize to x axis
            Vector3 bestSpanDirection = new Vector3(1, 0, 0);

            // Test different angles
            int numSpanDivisions = 8;
            for (int angle = 0; angle < numSpanDivisions; angle++)
            {
                // Eight angles at 45 degree steps are tried: 0, 45, ..., 315 degrees. Opposite
                // directions give the same span, so only four distinct spans exist. The strict
                // comparison below keeps the first direction reaching the largest span.
                double radAngle = angle * 2 * Math.PI / numSpanDivisions;
                // We want a parameteric equation to describe all axes we will test according to our division
                // parameter.  At first we're going to test parallel lines to X...

                // Polar coordinates of the given angle
                Vector3 axis = new Vector3((float)Math.Cos(radAngle), (float)Math.Sin(radAngle), 0);

                // We'll need the results of this to narrow the mins and maxes
                float minDot = float.MaxValue;
                float maxDot = float.MinValue;

                // Discretize the extent along this axis and record the length to determine which is best
                for (int p = 0; p < points.Count; p++)
                {
                    // Project each point along the split line test
                    float projectionOntoDirection = Vector3.Dot(axis, points[p]);

                    minDot = Math.Min(projectionOntoDirection, minDot);
                    maxDot = Math.Max(projectionOntoDirection, maxDot);
                }

                float spanLength = maxDot - minDot;

                // If every point coincides, all spans are 0 and the X axis is kept.
                if (spanLength > currentSpanLength)
                {
                    currentSpanLength = spanLength;
                    bestSpanDirection = axis;
                }
            }

            return bestSpanDirection;
        }

        /// <summary>
        /// Finds the best dividing line that splits a set of points into two equal halves along
        /// a given axis
        /// </summary>
        /// <param name="points">Points to consider</param>
        /// <param name="testAxis">Major axis to use</param>
        /// <returns>Split plane along best axis</returns>
        private Plane FindPointsSplitPlane(DynamicArray<Vector3> points, Vector3 testAxis)
        {
            // Sort points along the axis
            PointsSorter.SortingAxis = testAxis;
            GameWork.Sort.Sort<Vector3>.QuickSort(points, PointsSorter);

            // Average the dot of the two middle elements, so that the culling plane splits differently
            // depending on the orientation of the major axis
            Vector3 vert1 = points[Math.Max(0, points.Count / 2 - 1)];
            Vector3 vert2 = points[points.Count / 2];
            Vector3 avgVert = (vert1 + vert2) * .5f;

            Plane splitPlane = new Plane(testAxis, -Vector3.Dot(testAxis, avgVert));

            return splitPlane;
        }

        #endregion

        /// <summary>
        /// Creates a simple, brute force mapping for mesh edges to their corresponding plane.
        /// </summary>
        private void MapMeshEdgesToCollisionPlanes()
        {
            // Allocate enough space for each edge to map to its respective plane
            int volumesCount = NumPoints;
            // The table has one entry per point and is indexed by each exposed edge's start point.
            // Entries default to volume 0, plane 0, so the assert cannot tell a real mapping to
            // volume 0, plane 0 from an unset entry.
            EdgeMap = new EdgePlaneMapping[volumesCount];

            for (int v = 0; v < CollisionVolumes.Count; v++)
            {
                ConvexVolume cv = CollisionVolumes[v];
                for (int p = 0; p < cv.Planes.Length; p++)
                {
                    // Don't map internal planes, since they currently don't have real edges
                    if (!cv.Planes[p].bInternal)
                    {
                        int edgeStartIndex = CollisionPolys[v][p].StartIndex;
                        Logger.Assert(EdgeMap[edgeStartIndex].VolumeIndex == 0 &&
                            0 == EdgeMap[edgeStartIndex].PlaneIndex, "doubly assigning edge " +
                            "map entry");
                        EdgeMap[edgeStartIndex].VolumeIndex = v;
                        EdgeMap[edgeStartIndex].PlaneIndex = p;
                    }
                }
            }
        }

        /// <summary>
        /// Computes all volume bounding spheres.  This is a convenience function in case a CollisionMesh is ever
        /// queried for collisions without calling ComputeVolumes(), or if a CollisionMesh is dynamically changed.
        /// </summary>
        public void ComputeVolumeBoundingSpheres()
        {
            // Clear the volume cached bounding spheres
            for (int v = 0; v < CollisionVolumes.Count; v++)
            {
                CollisionVolumes[v].SphereBounds = new BoundingSphere();
            }

            ComputeVolumeBoundingSpheres(CollisionVolumes);
        }
        /// <summary>
        /// Computes bounding spheres for a set of mesh volumes
        /// </summary>
        /// <param name="volumes">Volumes to compute cached bounding spheres for (can be called multiple times)</param>
        private void ComputeVolumeBoundingSpheres(DynamicArray<ConvexVolume> volumes)
        {
            // Size for the maximum number of points this convex hull could be made of
            DynamicArray<Vector3> cachedPoints = new DynamicArray<Vector3>(Points.Length);
            for (int i = 0; i < volumes.Count; i++)
            {
                // Rebind types for easier reading
                ConvexVolume volume = volumes[i];
                // A radius of 0 marks a sphere as not yet computed. The public overload zeroes
                // every sphere first so all are rebuilt. The padded result is never 0 again, so
                // repeated calls skip spheres already done.
                if (0.0f == volume.SphereBounds.Radius)
                {
                    // CollisionPolys is indexed with i, the position in the given list. That
                    // matches a volume's own index only when the full CollisionVolumes list is
                    // passed, as the public overload does.
                    DynamicArray<MeshLineSegment> collisionPoly = CollisionPolys[i];

                    // Cache the points and make sure the cache array is the same size as the loads
                    // of the current volume path
                    cachedPoints.Count = 0;
                    cachedPoints.Capacity = collisionPoly.Count;

                    // Get all the volume's points
                    for (int c = 0; c < collisionPoly.Count; c++)
                    {
                        cachedPoints.Add(Points[collisionPoly[c].StartIndex]);
                    }

                    // Create bounding sphere
                    volume.SphereBounds = GeometryMath.ComputeBoundingSphereFromPoints(cachedPoints.Data,
                        cachedPoints.Count);

                    // Pad bounding sphere to alleviate doubt when intersecting real-numbered spheres who barely
                    // collide
                    volume.SphereBounds.Radius += EdgeDelta;
                }
            }
        }

        /// <summary>
        /// Linear search for finding a given volume in the cached volumes of this mesh.
        /// </summary>
        /// <param name="volume">Volume who's index we want</param>
        /// <returns>Index of volume in CollisionVolumes if found, or -1</returns>
        public int FindVolume(ConvexVolume volume)
        {
            int volumeIndex = -1;
            for (int i = 0; i < CollisionVolumes.Count; i++)
            {
                // This matches by equality, so only the first occurrence is found. It is a linear
                // search of cost O(volumes).
                if (volume == CollisionVolumes[i])
                {
                    volumeIndex = i;
                    break;
                }
            }

            return volumeIndex;
        }

        /// <summary>
        /// Performs translation collision by testing this mesh edges against candidates' convex volumes.  This performs a r1->r2
        /// ->q1->q2 interval based intersection (same FREST stuff as associated with CollisionMesh::Collide())
        /// </summary>
        /// <param name="velocity">Velocity of this mesh</param>
        /// <param name="other">Mesh to test against this one</param>
        /// <param name="collisionBounds">Bounding sphere, if it was "collisionBounds" units away from this mesh</param>
        /// <returns>MeshCollisionResult</returns>
        /// <remarks>
        /// This only checks the bounding sphere collision and does not use any of the currently cached BSP trees.
        /// This only does 2D collision planes.
        /// 
        /// IMPORTANT:  THIS ONLY EVALUATES THE COLLISION TIME FOR r1->p2! It does not compute it for the other mesh colliding
        /// against this mesh!  You'll need to make a second call with the meshes reversed in order to do the full 
        /// r1->r2->q1->q2 evaluation typically associated with moving meshes colliding against one another!
        /// </remarks>
        public MeshCollisionResult CollideTranslation2D_IntervalBased(Vector3 velocity, 
            CollisionMesh other, BoundingSphere collisionBounds)
        {
            // Convert collision bounds into model space, for direct colliion testing against each convex volume
            BoundingSphere collisionBounds_selfSpace = collisionBounds.Transform(other.InvTransform);

            // This path tests every edge against every volume inside the bounds and does not use
            // the BSP trees.
            int volumeIndex = -1;
            Matrix localSpaceTransform = Matrix.Multiply(Transform, other.InvTransform);
            Vector3 relativeVelocity = Vector3.TransformNormal(velocity, other.InvTransform);
            ConvexCollisionResult result = 
                CollisionHelpers.CollideEdgesWithVolumes(collisionBounds_selfSpace, Points, NumPoints, ref localSpaceTransform, 
                relativeVelocity, other.CollisionVolumes, out volumeIndex);

            // Resolve the volume index to a volume index in the coming in mesh (this is ridiculous, we should just
            // be using the exact same code path for this as we currently do with BSP culling stuff)
            if (result.Volume != null)
            {
                volumeIndex = other.FindVolume(result.Volume);
            }

            MeshCollisionResult meshResult = new MeshCollisionResult(ref result, other, volumeIndex);
            return meshResult; 
        }

        /// <summary>
        /// Determines if any part of the other mesh is intersecting or colliding with this mesh
        /// </summary>
        /// <param name="other">The other mesh to test against</param>
        /// <returns>True if any part of either mesh is touching or in contact with the other mesh</returns>
        /// <remarks>
        /// Relative Epsilon Bounds:
        /// This will return true if the two meshes are exactly touching at points (0,0,0), and cannot reliably
        /// distinguish zero-time collisions because of inherited relative epsilon errors when we 
        /// compute convex planes.
        /// </remarks>
        public bool IsIntersecting(CollisionMesh other)
        {
            // Bounding sphere preculling
            if (!this.WorldSpaceBoundingSphere.Intersects(other.WorldSpaceBoundingSphere))
            {
                return false;
            }

            // Test every edge of every volume of this mesh against every edge of every meshes of those meshes
            int cvCount = this.CollisionVolumes.Count;
            int otherCvCount = other.CollisionVolumes.Count;

            for (int cvDx = 0; cvDx < cvCount; cvDx++)
            {
                for (int otherCvDx = 0; otherCvDx < otherCvCount; otherCvDx++)
                {
                    // Two volumes are separated if a plane of either one excludes the other's
                    // polygon. The first pair not separated either way reports an intersection.
                    Matrix otherToSelfSpace = Matrix.Multiply(other.TransformMatrix, this.InvTransformMatrix);
                    if (CollisionHelpers.DoesConvexVolumePlaneExcludePolygon(CollisionVolumes[cvDx],
                        other, otherCvDx, otherToSelfSpace))
                    {
                        continue;
                    }

                    // Transpose collision test around to the other mesh
                    Matrix selfToOtherSpace = Matrix.Multiply(this.TransformMatrix, other.InvTransformMatrix);
                    if (CollisionHelpers.DoesConvexVolumePlaneExcludePolygon(other.CollisionVolumes[otherCvDx], 
                        this, cvDx, selfToOtherSpace))
                    {
                        continue;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Performs translation collision by testing this mesh edges against candidates' convex volumes
        /// </summary>
        /// <param name="velocity">Velocity of this mesh</param>
        /// <param name="other">Mesh to test against this one</param>
        /// <param name="collisionBounds">Bounding sphere, if it was "collisionBounds" units away from this mesh </param>
        /// <param name="timeInterval">Time interval of this test</param>
        /// <returns>MeshCollisionResult if !volume (there's no collision), or regular result if one is found</returns>
        public MeshCollisionResult CollideTranslation2D(Vector3 velocity, CollisionMesh other, 
            BoundingSphere collisionBounds, float timeInterval)
        {
            PerformanceWarningTimer watch = new PerformanceWarningTimer("CollisionMesh.CollideTranslation", 0.001f);

            // If either mesh has no geometry, return null
            if (this.CollisionVolumes.Count == 0 || other.CollisionVolumes.Count == 0 || 
                this.NumPoints == 0 || other.NumPoints == 0)
            {
                watch.Stop();
                return new MeshCollisionResult(ref ConvexCollisionResult.InvalidResult, null, -1);
            }

            // Transform the other's transform matrix into local space...
            Vector3 relativeVelocity;
            Vector3.TransformNormal(ref velocity, ref other.InvTransform, out relativeVelocity);

            // ... and ours into their local space
            Matrix localSpaceTransform;
            Matrix.Multiply(ref this.Transform, ref other.InvTransform, out localSpaceTransform);

            // Convert collision bounds into model space, for direct colliion testing against each convex volume
            BoundingSphere collisionBounds_selfSpace = collisionBounds.Transform(this.InvTransform);
            BoundingSphere collisionBounds_otherSpace = collisionBounds.Transform(other.InvTransform);

            #region Self-to-Other Points:Volumes BSP Test

            /* To test:
             * 1) Have this mesh test its points against the other mesh EDGES (they're the same thing in our game).
             * 2) Cache time interval and T value, and if
             *   a) Corresponding Cached T > -1 AND Current T >= Cached T AND Collision time interval < Current time interval:
             *      Return collision with this mesh, set mesh B to the collision mesh, and time to whatever it was
             *   b) Corresponding Cached T < Current T AND Collision time interval > Current t:
             *      Flip the result, and record it somewhere.  Then do test "B" below
             *   c) Corresponding Cached T < 0 AND T > 0 AND Time interval < current interval:
             *      Return collision with this mesh, set mesh B to the collisionm esh, and time to whatever it was
             *   d) Else Corresponding Cached T == Current T:
             *      Logic Error?
             *   e) If there is no valid interval, perform test "B" below
             * 
             * B) Then do the other mesh's edges against our points instead and cache the time and tvalue
             *   c) Corresponding Cached T < 0 AND T > 0 AND Time interval < current interval:
             *     Return collision with this mesh, set mesh B to the collisionm esh, and time to whatever it was
             *   d) No collision if we reach this point, so return NULL!
             */

            // Collide self vs. other meshes, evaluating against the other meshes points...
            int volumeIndex = -1;
            // The r1->q2 pass collides this mesh's points against the other mesh's volumes,
            // working in the other mesh's space. relativeVelocity and localSpaceTransform were
            // both mapped into that space above.
            ConvexCollisionResult result = other.CollideVerticesWithBSPTree(collisionBounds_otherSpace, collisionBounds_selfSpace,
                this.PointsBSPTree, this.PointsBSPTree[0], localSpaceTransform, relativeVelocity, out volumeIndex);

            if (result.Volume != null)
            {
                volumeIndex = other.FindVolume(result.Volume);
            }

            MeshCollisionResult r1q2_Result = new MeshCollisionResult(ref result, other, volumeIndex);

            // ... and colliding the other mesh's points against our convex volumes
            //
            // For proper behavior, the tracing axis must be aligned with the nomal of that edge coming from the 
            // prespective of the other mesh...
            Matrix r2q1_localSpaceTransform;
            // The r2->q1 pass swaps roles. The other mesh's points move with the negated velocity
            // through this mesh's volumes in this mesh's space.
            Matrix.Multiply(ref other.Transform, ref this.InvTransform, out r2q1_localSpaceTransform);

            // ... and the velocity of the other mesh must be in reference to the local coordinate space
            Vector3 r2q1_relativeVelocity = Vector3.TransformNormal(-velocity, this.InvTransform);

            // Collide other with self, using our extents...
            volumeIndex = -1;
            ConvexCollisionResult result2 = this.CollideVerticesWithBSPTree(collisionBounds_selfSpace, 
                collisionBounds_otherSpace, other.PointsBSPTree, other.PointsBSPTree[0], 
                r2q1_localSpaceTransform, r2q1_relativeVelocity, out volumeIndex);

            // Resolve the volume index to a volume index in the coming in mesh (this is ridiculous, we should just
            // be using the exact same code path for this as we currently do with BSP culling stuff)
            if (result2.Volume != null)
            {
                volumeIndex = this.FindVolume(result2.Volume);
            }

            MeshCollisionResult r2q1_Result = new MeshCollisionResult(ref result2, this, volumeIndex);

            watch.Stop();

            // If we computed a valid r1->q2 interval, use it
            if (CollisionHelpers.ContainsPositiveTime(ref r1q2_Result.ConvexResult.BaseResult.IntersectTime))
            {
                r1q2_Result.Mesh = other;

                // Save time on the second result by establishing if the two are further apart than the current one
                if (r1q2_Result.ConvexResult.BaseResult.IntersectTime.Overlaps(result2.BaseResult.IntersectTime))
                {
                    // valA < valB, and [r1->q2] is a valid collision
                    if (result.BaseResult.IntersectTime.Min <= result2.BaseResult.IntersectTime.Min)
                    {
                        // Set min to be max of both mins, so resting collisions don't jitter
                        // I don't actually think you need this, since the max interval of the combined collision is still
                        // less than the other one's max interval. There's no reason to blend between the two intervals 
                        // from a response standpoint, becuase it doesn't alter anything.
                        r1q2_Result.ConvexResult.BaseResult.IntersectTime
                            = Interval.UnionOfOverlappingIntervals(result.BaseResult.IntersectTime,
                            result2.BaseResult.IntersectTime);
                        // Location, normal and plane come back in the other mesh's space. They are
                        // moved to world space with other.Transform before returning.
                        r1q2_Result.ConvexResult.BaseResult.Location = 
                            Vector3.Transform(r1q2_Result.ConvexResult.BaseResult.Location, 
                            other.Transform);
                        r1q2_Result.ConvexResult.BaseResult.Normal = Vector3.TransformNormal(
                            r1q2_Result.ConvexResult.BaseResult.Normal, other.Transform);

                        // Transform the plane to world space
                        r1q2_Result.ConvexResult.Plane = GeometryMath.TransformPlane(r1q2_Result.ConvexResult.Plane,
                            other.Transform);

                        watch.Stop();
                        return r1q2_Result;
                    }
                    // valB < valA, so [r2<-q1] is a valid collision
                    else
                    {
                        GenerateInvertedCollisionResult(ref r2q1_Result, ref r2q1_relativeVelocity, other);

                        r2q1_Result.ConvexResult.BaseResult.IntersectTime =
                            Interval.UnionOfOverlappingIntervals(result.BaseResult.IntersectTime,
                                result2.BaseResult.IntersectTime);

                        watch.Stop();
                        return r2q1_Result;
                    }
                }
                // The two results are further apart than the current one, so just save time on the current
                //   [r1->q2] result, if we can
                else if (!CollisionHelpers.ContainsPositiveTime(ref result2.BaseResult.IntersectTime) ||
                    result.BaseResult.IntersectTime.Min < result2.BaseResult.IntersectTime.Min)
                {
                    r1q2_Result.ConvexResult.BaseResult.Location =
                        Vector3.Transform(r1q2_Result.ConvexResult.BaseResult.Location,
                        other.Transform);
                    r1q2_Result.ConvexResult.BaseResult.Normal = Vector3.TransformNormal(
                        r1q2_Result.ConvexResult.BaseResult.Normal, other.Transform);

                    // Transform the plane to world space
                    r1q2_Result.ConvexResult.Plane = GeometryMath.TransformPlane(r1q2_Result.ConvexResult.Plane,
                        other.Transform);

                    watch.Stop();
                    return r1q2_Result;
                }
                // Otherwise, we've already got the desired result in the [r2->q1] test below so let's jump to it...
            }

            // If we computed a valid r2->q1 interval, we want to invert it and send it to the calling function
            if (!result2.BaseResult.IntersectTime.IsInvalid())
            {
                GenerateInvertedCollisionResult(ref r2q1_Result, ref r2q1_relativeVelocity, other);

                watch.Stop();
                return r2q1_Result;
            }

            watch.Stop();

            return new MeshCollisionResult(ref ConvexCollisionResult.InvalidResult, null, -1);
        }

        /// <summary>
        /// Determines if a recursive collision test should continue ascending or descending the volume
        /// BSP tree
        /// </summary>
        /// <param name="nodeIndex">Index of this node in the BSP tree</param>
        /// <param name="otherMeshBsp">The BSP tree of the other mesh we are colliding against</param>
        /// <param name="collisionBounds_selfSpace">Collision bounds in self-space.  The tests
        /// will already have been loaded into
        /// their own object spaces.</param>
        /// <returns></returns>
        private ConvexCollisionResult CollideVerticesWithBSPTree(BoundingSphere collisionBounds_selfSpace,
            BoundingSphere collisionBounds_otherSpace, DynamicArray<PointBSPNode> vertsTree, PointBSPNode vertsNode,
            Matrix vertsTransform, Vector3 velocity, out int volumeIndex)
        {
            return CollideVerticesWithBSPSubtree(0, collisionBounds_selfSpace, collisionBounds_otherSpace,
                vertsTree, vertsNode, vertsTransform, velocity, true, out volumeIndex);
        }

        /// <summary>
        /// Determines if a recursive collision test should continue ascending or descending the volume
        /// BSP tree
        /// </summary>
        /// <param name="nodeIndex">Index of this node in the BSP tree</param>
        /// <param name="otherMeshBsp">The BSP tree of the other mesh we are colliding against</param>
        /// <param name="collisionBounds_selfSpace">Collision bounds in self-space.  The tests
        /// will already have been loaded into
        /// their own object spaces.</param>
        /// <returns></returns>
        private ConvexCollisionResult CollideVerticesWithBSPSubtree(int nodeIndex, 
            BoundingSphere collisionBounds_selfSpace,
            BoundingSphere collisionBounds_otherSpace, DynamicArray<PointBSPNode> vertsTree, PointBSPNode vertsNode,
            Matrix vertsTransform, Vector3 velocity, bool bRecurseVolumesTree, out int volumeIndex)
        {
            VolumeBSPNode volumeNode = VolumesBSPTree[nodeIndex];

            ConvexCollisionResult r1q2_result = ConvexCollisionResult.InvalidResult;
            volumeIndex = -1;

            // Everything under a volume node lies inside its sphere, so a miss culls the whole
            // subtree at once.
            if (!collisionBounds_selfSpace.Intersects(volumeNode.SphereBounds))
            {
                return r1q2_result;
            }

            // Volumes are tested against points only where both nodes hold data. Interior nodes
            // with null lists fall through to the recursion.
            if (null != volumeNode.Volumes && null != vertsNode.Points)
            {
                r1q2_result = CollisionHelpers.CollideVerticesWithVolumes(collisionBounds_selfSpace,
                    vertsNode.Points.Data, vertsNode.Points.Count, ref vertsTransform, velocity, 
                    volumeNode.Volumes, out volumeIndex);

                // Returned indices are positions in the node's own list; VolumeIndices maps them
                // back to positions in CollisionVolumes.
                if (volumeIndex >= 0)
                {
                    // Correct volume index to correspond to the mesh-level index and not node-level
                    volumeIndex = volumeNode.VolumeIndices[volumeIndex];
                }
            }
            ConvexCollisionResult bestResult = r1q2_result;

            // Volume-tree descent happens only on the outer recursion. Point-tree descent below
            // passes false, so each pairing of volume node and point node is visited once instead
            // of multiplying.
            if (bRecurseVolumesTree)
            {
                // Descent is into a child only if the query sphere, padded by EdgeDelta, reaches
                // that child's side of the dividing plane. A sphere crossing the plane visits both
                // children.
                float radius = collisionBounds_selfSpace.Radius + EdgeDelta;
                double volumeDot = volumeNode.DividingPlane.DotCoordinate(collisionBounds_selfSpace.Center);

                if (volumeNode.TopChildNodeIndex > 0 && volumeDot > -radius)
                {
                    int foundVolumeIndex;
                    ConvexCollisionResult mergeResult = CollideVerticesWithBSPSubtree(volumeNode.TopChildNodeIndex, 
                        collisionBounds_selfSpace, collisionBounds_otherSpace, vertsTree, vertsNode, vertsTransform,
                        velocity, true, out foundVolumeIndex);
                    MergeCollisionResult(ref mergeResult, foundVolumeIndex, ref bestResult, ref volumeIndex);
                }
                if (volumeNode.BottomChildNodeIndex > 0 && volumeDot < radius)
                {
                    int foundVolumeIndex;
                    ConvexCollisionResult mergeResult = CollideVerticesWithBSPSubtree(volumeNode.BottomChildNodeIndex,
                        collisionBounds_selfSpace, collisionBounds_otherSpace, vertsTree, vertsNode, vertsTransform,
                        velocity, true, out foundVolumeIndex);
                    MergeCollisionResult(ref mergeResult, foundVolumeIndex, ref bestResult, ref volumeIndex);
                }
            }

            float delta = collisionBounds_otherSpace.Radius + EdgeDelta;

            // Now query down the points BSP structure
            // Points can be culled by the points node's current dividing plane
            double pointDot = vertsNode.DividingPlane.DotCoordinate(collisionBounds_otherSpace.Center);

            if (vertsNode.TopChildNodeIndex > 0 && pointDot > -delta)
            {
                // Grab new child node
                PointBSPNode childNode = vertsTree[vertsNode.TopChildNodeIndex];

                // Points can be culled by the child node's bounding sphere
                if (collisionBounds_otherSpace.Intersects(childNode.SphereBounds))
                {
                    int foundVolumeIndex;
                    // Recursing with the same nodeIndex pairs the current volume node with each
                    // point child. The new point node's list is tested against this node's
                    // volumes.
                    ConvexCollisionResult mergeResult = CollideVerticesWithBSPSubtree(nodeIndex, collisionBounds_selfSpace, 
                        collisionBounds_otherSpace, vertsTree, childNode, vertsTransform,
                        velocity, false, out foundVolumeIndex);
                    MergeCollisionResult(ref mergeResult, foundVolumeIndex, ref bestResult, ref volumeIndex);
                }
            }
            if (vertsNode.BottomChildNodeIndex > 0 && pointDot < delta)
            {
                // Grab new child node
                PointBSPNode childNode = vertsTree[vertsNode.BottomChildNodeIndex];

                // Points can be culled by the child node's bounding sphere
                if (collisionBounds_otherSpace.Intersects(childNode.SphereBounds))
                {
                    int foundVolumeIndex;
                    ConvexCollisionResult mergeResult = CollideVerticesWithBSPSubtree(nodeIndex, collisionBounds_selfSpace,
                        collisionBounds_otherSpace, vertsTree, childNode, vertsTransform,
                        velocity, false, out foundVolumeIndex);
                    MergeCollisionResult(ref mergeResult, foundVolumeIndex, ref bestResult, ref volumeIndex);
                }
            }
            return bestResult;
        }

        /// <summary>
        /// Keeps the result whose interval starts earliest, but only if its interval has not ended
        /// before time 0. When the two overlap, it widens the kept end time to the later Max.
        /// Results without a volume are ignored.
        /// </summary>
        private static void MergeCollisionResult(ref ConvexCollisionResult mergeResult, int mergeVolumeIndex, 
            ref ConvexCollisionResult bestResult, ref int bestVolumeIndex)
        {
            if (null != mergeResult.Volume)
            {
                if (mergeResult.BaseResult.IntersectTime.Min <
                    bestResult.BaseResult.IntersectTime.Min && 
                    mergeResult.BaseResult.IntersectTime.Max >= 0)
                {
                    ConvexCollisionResult temp = mergeResult;
                    bestVolumeIndex = mergeVolumeIndex;

                    //If our best result's start time is less than our new result's END (but still after the new result's start),
                    //keep the later best result's end time, because it's still the one the user wants to respond to
                    if (bestResult.BaseResult.IntersectTime.Min < temp.BaseResult.IntersectTime.Max)
                    {
                        // Example: the best is [0.2, 0.9] and the new one is [0.1, 0.5]. The new
                        // one wins on start, and its end becomes max(0.9, 0.5) = 0.9, giving [0.1,
                        // 0.9].
                        temp.BaseResult.IntersectTime.Max = Math.Max(bestResult.BaseResult.IntersectTime.Max,
                            temp.BaseResult.IntersectTime.Max);
                    }

                    bestResult = temp;
                }
                else if (mergeResult.BaseResult.IntersectTime.Min < bestResult.BaseResult.IntersectTime.Max)
                {
                    bestResult.BaseResult.IntersectTime.Max = Math.Max(bestResult.BaseResult.IntersectTime.Max,
                        mergeResult.BaseResult.IntersectTime.Max);
                }
            }
        }

        /// <summary>
        /// Generates the FREST-based collision result for if the collision occured during the moving mesh's normal
        /// collision pass [r1->q2].
        /// </summary>
        /// <param name="inverseVelocity">The velocity of the other object</param>
        private void GenerateInvertedCollisionResult(ref MeshCollisionResult result, ref Vector3 inverseVelocity,
            CollisionMesh other)
        {
            // Cache the transform in our object space...
            Matrix otherToSelfSpace = Matrix.Multiply(this.Transform, other.InvTransform);

            // Clear the base result except for the interval time, and fill in the transformed values
            MeshCollisionResult returnValue = new MeshCollisionResult();
            returnValue.VolumeIndex = -1;
            returnValue.Mesh = other;

            returnValue.ConvexResult.PlaneIndex = -1;
            returnValue.ConvexResult.SourceMeshCollisionVertex = new Vector3();
            returnValue.ConvexResult.BaseResult.IntersectTime = result.ConvexResult.BaseResult.IntersectTime;

            // The location and normal move to world space through this mesh's transform. The
            // normal is negated to face the other way.
            returnValue.ConvexResult.BaseResult.Location = Vector3.Transform(result.ConvexResult.BaseResult.Location,
                Transform);
            returnValue.ConvexResult.BaseResult.Normal = -Vector3.TransformNormal(result.ConvexResult.BaseResult.Normal,
                Transform);

            // ... and approximate a position where the collision might have occured by traveling backwards up
            // the interval...
            Vector3 point = Vector3.Transform(result.ConvexResult.BaseResult.Location -
                inverseVelocity * result.ConvexResult.BaseResult.IntersectTime.Min, otherToSelfSpace);

            // Set normal pointing back at other mesh
            Vector3 pointingNormal = Vector3.TransformNormal(-result.ConvexResult.BaseResult.Normal,
                otherToSelfSpace);

            // Flags for determining if we found a good edge
            bool bFoundPlane = false;
            bool bPlaneAlmostAlignedToNormal = false;

            // Test every edge with the convex hull to find which might generate it
            int nVolumes = other.CollisionVolumes.Count;

            // Minimum divergance from the edge allowed to be considred a valid collision
            float closestDistToEdge = 0.515625f;

            // Maximum angle between the test edges plane and the normal of the collision found above
            float maxDotProximity = -1.0f;
            for (int v = 0; v < nVolumes; v++)
            {
                // Rebineds for easier reading
                DynamicArray<MeshLineSegment> collisionPoly = other.CollisionPolys[v];
                ConvexVolume collisionVolume = other.CollisionVolumes[v];

                // Test every line in this polytope to see if it might be the culprit edge
                for (int p = 0; p < collisionPoly.Count; p++)
                {
                    // Ignore internal planes (they are created in code, not from actual edges and will not
                    // provide good normal responses)
                    if (!collisionVolume.Planes[p].bInternal)
                    {
                        // Rebind for easier reading
                        Vector3 point1 = other.Points[collisionPoly[p].StartIndex];
                        Vector3 point2 = other.Points[collisionPoly[p].EndIndex];

                        // Transform the hit point onto the edge using barycentric coordinates
                        Vector3 zeroToPoint = point - point1;
                        Vector3 zeroToEnd = point2 - point1;

                        // The cross product is near zero only when the point lies nearly on the
                        // edge's line. Only those edges go on to the barycentric test.
                        Vector3 cross = Vector3.Cross(zeroToPoint, zeroToEnd);
                        float crossLengthSquared = cross.LengthSquared();
                        // Don't test wayy too close to zero length edges
                        if (crossLengthSquared < VerySmallNumberSquared)
                        {
                            float barycentricVal;
                            // Pick a non-zero diff to test against so we don't time out if we are searching for 
                            // the barycentric within the XY plane, but the vector is zero there!
                            if (Math.Abs(zeroToEnd.X) > VerySmallNumber)
                                barycentricVal = zeroToPoint.X / zeroToEnd.X;
                            else if (Math.Abs(zeroToEnd.Y) > VerySmallNumber)
                                barycentricVal = zeroToPoint.Y / zeroToEnd.Y;
                            else
                                barycentricVal = zeroToPoint.Z / zeroToEnd.Z;

                            // Determine how close this approximated point is to the edge.  If it's far unaligned,
                            // ignore this edge.
                            float distance = Math.Abs(0.5f - barycentricVal);
                            // Whittle-down the closest dist, with some extra tolerance
                            if (distance <= closestDistToEdge + EdgeDelta)
                            {
                                // A candidate replaces the current one if it is clearly closer to
                                // the midpoint, beyond EdgeDelta, or if its world normal lines up
                                // better with the result normal.
                                bool hasCloserPoint = distance < closestDistToEdge - EdgeDelta;

                                // Transform this edge's normal into model space
                                Vector3 modelSpaceEdgeNormal = Vector3.TransformNormal(collisionVolume.Planes[p].plane.Normal,
                                    other.TransformMatrix);

                                // Compute error of this plane's normal and the given normal
                                float dot = Vector3.Dot(modelSpaceEdgeNormal, returnValue.ConvexResult.BaseResult.Normal);

                                // Some sanity checks to help find the right edge!
                                hasCloserPoint = hasCloserPoint || dot > maxDotProximity;
                                if (hasCloserPoint)
                                {
                                    // We found at least one edge, so don't wipe-out the results if none are found!
                                    returnValue.ConvexResult.PlaneIndex = p;
                                    returnValue.ConvexResult.Plane = GeometryMath.TransformPlane(collisionVolume.Planes[p].plane,
                                        other.TransformMatrix);
                                    returnValue.VolumeIndex = v;
                                    returnValue.ConvexResult.Volume = collisionVolume;

                                    // Log the source vertex to help out during collision response
                                    if (barycentricVal <= .5f)
                                    {
                                        returnValue.ConvexResult.SourceMeshCollisionVertex =
                                            other.Points[collisionPoly[p].StartIndex];
                                    }
                                    else
                                    {
                                        returnValue.ConvexResult.SourceMeshCollisionVertex =
                                            other.Points[collisionPoly[p].EndIndex];
                                    }

                                    // Save this distance so we can find the one that best fits the surfae normal
                                    closestDistToEdge = distance;
                                    maxDotProximity = dot;
                                    bFoundPlane = true;

                                    // If the normal found here points out into the sky, the mesh didn't rotate
                                    // it far enough around the other mesh!
                                    if (collisionVolume.Planes[p].plane.DotNormal(pointingNormal) > EdgeDelta)
                                    {
                                        bPlaneAlmostAlignedToNormal = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                if (bPlaneAlmostAlignedToNormal)
                    break;
            }

            // NOTE: If we fail to find a good edge (sometimes zero-time collision tests fail to find a good midpoint
            // during r1->q2->r2->q1 testing because of precision errors), we should just place a 0.0 source edge in 
            // the results, so as to not mislead anything with mesh information
            if (!bFoundPlane)
            {
                returnValue.ConvexResult.SourceMeshCollisionVertex = new Vector3();
            }

            // Submit the fully processed result
            result = returnValue;
        }

        /// <summary>
        /// Brute-force line trace query where intersection time is computed for each volume
        /// </summary>
        /// <param name="ray">The ray to trace</param>
        /// <param name="result">Collision result to fill with closest hit data</param>
        /// <returns>True if a collision occured</returns>
        public bool TraceLine(ref Ray ray, ref MeshCollisionResult result, float timeLimit)
        {
            int numVolumes = CollisionVolumes.Count;
            float closestTime = timeLimit;
            bool bHasCollided = false;

            // Compute ray in model space
            Vector3 modelSpacePoint = Vector3.Transform(ray.Position, InvTransform);
            Vector3 modelSpaceDir = Vector3.TransformNormal(ray.Direction, InvTransform);

            for (int i = 0; i < numVolumes; i++)
            {
                ConvexVolume volume = CollisionVolumes[i];

                // 2D implementation of r1->q2 interval test (single-sided)
                ConvexCollisionResult r1q2Result = volume.CollideTranslation(modelSpacePoint, modelSpaceDir);

                // A hit counts when its interval ends at or after 0, starts no later than 1, and
                // starts before the closest start so far, which begins at timeLimit. The earliest
                // start among volumes wins.
                if (r1q2Result.BaseResult.IntersectTime.Max >= 0 && 
                    r1q2Result.BaseResult.IntersectTime.Min <= 1 &&
                    r1q2Result.BaseResult.IntersectTime.Min < closestTime)
                {
                    result.ConvexResult = r1q2Result;
                    // Only the location is moved back to world space. The normal and plane are
                    // left in model space.
                    result.ConvexResult.BaseResult.Location = Vector3.Transform(
                        r1q2Result.BaseResult.Location, Transform);
                    result.Mesh = this;
                    result.VolumeIndex = i;

                    closestTime = r1q2Result.BaseResult.IntersectTime.Min;
                    bHasCollided = true;
                }
            }

            return bHasCollided;
        }

        #region Point-Containment Tests

        /// <summary>
        /// Determines if the point is contained within this mesh
        /// </summary>
        /// <param name="point">The point to test (in world space)</param>
        /// <returns>True if the point is contained in this mesh</returns>
        public bool ContainsPoint(Vector3 point)
        {
            return GetConvexPenetration(point) >= 0.0f;
        }

        /// <summary>
        /// Determines how deeply embedded in the mesh a particular point is
        /// </summary>
        /// <param name="point">The point in world space</param>
        /// <returns>A measure of how far this point penetrates the mesh</returns>
        public float GetConvexPenetration(Vector3 point)
        {
            // Convert to model space...
            Vector3 modelSpacePoint = Vector3.Transform(point, InvTransformMatrix);

            // Test every volume
            int numVolumes = CollisionVolumes.Count;
            for (int v = 0; v < numVolumes; v++)
            {
                // Keep track of the shortest distance per every plane in every volume
                float shortestDist = float.MaxValue;

                // Transform point onto each plane
                ConvexVolume.CollisionPlane[] planes = CollisionVolumes[v].Planes;
                int numPlanes = planes.Length;
                int numPenetrations = 0;
                // The loop breaks at the first plane the point is outside of, so numPenetrations
                // equals numPlanes only when the point is inside every plane. The return value is
                // the depth to the nearest face of the first volume containing the point.
                for (int p = 0; p < numPlanes; p++)
                {
                    // Performs a planar projection, but has the bias set to pointing "inside" the plane,
                    // so any deflections outside the volume will update this value iteratively
                    float currentDist = planes[p].plane.DotCoordinate(modelSpacePoint);
                    
                    // We can short-circuit now, since as soon as we find a plane this point sits
                    // outside of, it's not in the volume!
                    if (currentDist < 0.0f)
                        break;
                    else
                    {
                        shortestDist = Math.Min(shortestDist, currentDist);
                        numPenetrations++;
                    }
                }

                // If this point made it through every plane of this volume, return the minimum distance previously
                // found
                if (numPenetrations == numPlanes)
                    return shortestDist;
            }

            // If we made it through every volume bound, we know this point is nowhere near this mesh, so
            // return the invalid value
            return float.MinValue;
        }

        /// <summary>
        /// Determines how deeply embedded in the mesh a particular point is pointing in a particular direction
        /// </summary>
        /// <param name="plane">The plane in world space</param>
        /// <returns>A measure of how far this point penetrates the mesh</returns>
        public float GetConvexPenetration(Plane plane)
        {
            // Keep track of the shortest distance per every plane in every volume
            float longestDist = float.MinValue;
            // This returns the largest signed distance of any world-space mesh point from the
            // plane. For no points it returns float.MinValue.
            for (int p = 0; p < NumPoints; p++)
            {
                Vector3 pt = Vector3.Transform(Points[p], Transform);
                
                // Performs a planar projection, but has the bias set to pointing "inside" the plane,
                // so any deflections outside the volume will update this value iteratively
                float currentDist = plane.DotCoordinate(pt);

                float normDot = Vector3.Dot(pt, plane.Normal);

                // Find the longest current
                longestDist = Math.Max(longestDist, currentDist);
            }

            return longestDist;
        }

        #endregion

        #endregion

    }
}
