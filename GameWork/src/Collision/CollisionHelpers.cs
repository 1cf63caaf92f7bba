using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Performance;
using GameWork.Sort;
using GameWork.Types;

namespace GameWork.Collision
{
	public static class CollisionHelpers
	{
		/// <summary>
		/// All three tolerances are powers of two, so they are exact in float: SmallEpsilon is
		/// about 0.0000305, Epsilon about 0.000488, BigEpsilon 0.015625.
		/// </summary>
		public const float SmallEpsilon = 1.0f / 32768.0f;
		public const float Epsilon = 1.0f / 2048.0f;
		public const float BigEpsilon = 1.0f / 64.0f;

		public const float SmallEpsilonSquared = SmallEpsilon * SmallEpsilon;
		public const float EpsilonSquared = Epsilon * Epsilon;
		public const float BigEpsilonSquared = BigEpsilon * BigEpsilon;

		/// <summary>
		/// Compared against the dot of two unit edge directions; 0.9998 is the cosine of roughly
		/// 1.15 degrees.
		/// </summary>
		public const float ColinearThreshold = 0.9998f;		// angle slighly smaller than this and we'll consider them colinear
		
		
		#region Volumes + Intervals
		
		public static bool ContainsPositiveTime(ref Interval interval )
		{
			// True when the interval has a finite start and ends after time 0, so some part of it
			// lies in the future.
			return interval.Min<float.PositiveInfinity && interval.Max>0.0f;
		}
		#endregion

		#region Lines/Edges/Winding
		/// <summary>
		/// Adds up the signed turn at every vertex; a simple closed polygon turns by plus or minus
		/// 2 pi in total, and the sign gives the winding in the xy plane.
		/// </summary>
		public static bool IsCounterClockwise( Vector3[] verts, int numVerts )
		{
			// we're dealing with 2d, so it OK to just use the x and y of the vert. And z-axis is pointing towards camera
			float angleSum = 0.0f;
			// Needs at least two vertices; a zero-length edge makes Normalize give NaN, and the
			// test then returns false.
			Vector3 inEdge = verts[ 1 ] - verts[ 0 ];
			inEdge.Normalize();
			for( int v = 0; v < numVerts; ++ v )
			{
				Vector3 outEdge = verts[ ( v + 2 ) % numVerts ] - verts[ ( v + 1 ) % numVerts ];
				outEdge.Normalize();
				float cross = Vector3.Cross( inEdge, outEdge ).Z;
				float dot = Vector3.Dot( inEdge, outEdge );
				float angle =(float)Math.Atan2( cross, dot ); // angle can be +/- PI
				angleSum += angle;
				inEdge = outEdge;
			}

			// the largest angle might be slightly less than PI ( floating point error ), so compensate by allowing an epsilon for each vert
			bool bFullAngle = Math.Abs( Math.Abs( angleSum )  - MathHelper.TwoPi ) < CollisionHelpers.Epsilon * numVerts;
			return bFullAngle && angleSum > 0.0f; // angle will be negative for backward-facing verts (?)
		}

		#region Setting Min and Max Bounds
		public static void UpdateBoundingBoxForPoint( ref Vector2 min, ref Vector2 max, Vector2 point )
		{
			min.X = Math.Min( min.X, point.X );
			min.Y = Math.Min( min.Y, point.Y );
			max.X = Math.Max( max.X, point.X );
			max.Y = Math.Max( max.Y, point.Y );
		}

		/// <summary>
		/// Updates the 2d bounding box represented by the two 3d points that represent the min and max verts of the box
		/// </summary>
		public static void UpdateBoundingBoxForPoint( ref Vector3 min, ref Vector3 max, Vector2 point )
		{
			min.X = Math.Min( min.X, point.X );
			min.Y = Math.Min( min.Y, point.Y );
			max.X = Math.Max( max.X, point.X );
			max.Y = Math.Max( max.Y, point.Y );
		}

		public static void UpdateBoundingBoxForPoint( ref Vector3 min, ref Vector3 max, Vector3 point )
		{
			min.X = Math.Min( min.X, point.X );
			min.Y = Math.Min( min.Y, point.Y );
			min.Z = Math.Min( min.Z, point.Z );
			max.X = Math.Max( max.X, point.X );
			max.Y = Math.Max( max.Y, point.Y );
			max.Z = Math.Max( max.Z, point.Z );
		}
		#endregion

		#region Using Indices

		/// <summary>
		/// Makes sure the polygons are wound counter-clockwise ( direction), disregarding holes
		/// </summary>
		/// <param name="polygon">List of indices into a 2d vertex buffer that specify the line segments making up the boundaries of the poly, in order, including holes</param>
		public static void Wind( DynamicArray<MeshLineSegment> polygon )
		{
			// first, determine positive or negative winding order
			int firstIndex = int.MaxValue;
			int secondIndex = int.MinValue;
			for( int l = 0; l < polygon.Count; ++ l )
			{
				MeshLineSegment line = polygon[ l ];

				if( line.StartIndex < firstIndex )
					firstIndex = line.StartIndex;
				if( line.StartIndex > secondIndex )
					secondIndex = line.StartIndex;

				if( line.EndIndex < firstIndex )
					firstIndex = line.EndIndex;
				if( line.EndIndex > secondIndex )
					secondIndex = line.EndIndex;
			}
			
			// now re-wind them so all winding orders are the same as poly[0], which we assume is outer-most CCW
			for( int l = 0; l < polygon.Count; ++ l )
			{
				MeshLineSegment line = polygon[ l ];

				// A segment that joins the smallest and largest index is kept only if it runs from
				// high to low; every other segment is kept only if it runs from low to high; any
				// other segment is reversed.
				if( ( line.Contains( firstIndex ) && line.Contains( secondIndex ) ) ==
					( line.StartIndex < line.EndIndex ) )
				{
					MeshLineSegment reversed = new MeshLineSegment();
					reversed.StartIndex = line.EndIndex;
					reversed.EndIndex = line.StartIndex;

					// now replace the original line with the reversed one
					polygon[ l ] = reversed;
				}
			}

			// at this point, we can assume that they are all wound CCW (so poly[0] is on the outside, all others are holes);
			// it is convenient for other methods to have the indices in a series: poly[0].start, poly[0].end, poly[1].start, poly[1].end,
			// so now all we need to do is sort the polygon based on the indexed line segments
			Sort<MeshLineSegment>.QuickSort( polygon, new MeshLineSegmentComparer() );
		}

		/// <summary>
		/// Makes sure the polygons are wound counter-clockwise ( direction)
		/// </summary>
		/// <param name="polygons">List of polygon lists. poly[0] is assumed to be the outermost hull. All others are assumed to be holes</param>
		public static void Wind( DynamicArray<DynamicArray<MeshLineSegment>> polygons )
		{
			for( int p = 0; p < polygons.Count; ++ p )
			{
				CollisionHelpers.Wind( polygons[ p ] );
			}
		}

		#endregion
		#endregion
		#region Point Collision

		/// <summary>
		/// Determines at what time a given point will hit a plane assuming it's travelling at <paramref name="velocity"/>
		/// </summary>
		public static float PointGetTravelTimeToPlane( ref Vector3 point, ref Vector3 velocity, ref Plane plane )
		{
			// NOTE: Do NOT normalize!  "Travel time" meaning that velocity is step size in a series a Euler steps
			float planeDist = -plane.DotCoordinate( point );

			// determines how fast the point is approaching the plane
			float facingDot = Vector3.Dot( velocity, plane.Normal );

			// A velocity parallel to the plane divides by zero and gives an infinity or NaN in
			// float.
			float timeStep = planeDist / facingDot;	// planeDist is always negative if the the point behind the plane, so negative time => heading backwards

			return timeStep;
		}

		/// <summary>
		/// Returns the interval of time over which the given timeStep represents the intersection time of a point
		/// at position <paramref name="point"/> and traveling at velocity <paramref name="velocity"/>
		/// </summary>
		public static Interval PointGetTimeInsideHalfSpace( ref Vector3 point, ref Vector3 velocity, ref Plane plane )
		{
			//
			// For one plane, this is equivalent to the point-line check,  otherwise all normals must face the SAME
			// direction as the entering normal.  We need normals pointing inward and the polys to be wound clockwise
			//
			float planeDist = -plane.DotCoordinate( point );

			float facingDot = Vector3.Dot( velocity, plane.Normal );
			// Parallel motion: a point more than Epsilon in front of the plane stays there for all
			// time, anything else never gets there.
			if( 0 == facingDot )
			{
				if( planeDist < -CollisionHelpers.Epsilon )
				{
					return new Interval( float.MinValue, float.MaxValue );
				}
				else
				{
					return Interval.InvalidInterval;
				}
			}

			// otherwise,
			// NOTE: Do NOT normalize!  "Function" means total distance traveled if 1 second were to pass
			float timeStep = planeDist / facingDot;	// planeDist is always negative if the the point behind the plane, so negative time => heading backwards

			// Moving along the normal, the point is in front from the crossing time on; moving
			// against it, it is in front until the crossing time.
			bool normalFacingWithVelocity = facingDot >= 0.0f;

			if( normalFacingWithVelocity )
			{
				// the point is outside the closed half space right now, and will exit before entering if t' < tp
				return new Interval( timeStep, float.MaxValue );
			}

			// else the point is inside the closed half space right now, and will exit before entering if t' < tp
			return new Interval( float.MinValue, timeStep );
		}

		/// <summary>
		/// Note: the positive interval runs counter-clockwise
		/// </summary>
		public static Interval PointRotatingGetTimeInsideHalfSpace( ref Vector3 point, ref Vector3 pivot, float angularVelocity, ref Plane plane )
		{
			// Assumes the point is not on the pivot; a zero radius divides by zero below.
			Vector3 globalPivotToLocal = point - pivot;

			// supremely strange NOTE:  ANY PLANE can be thought of as a single NORMAL and it's DISTANCE FROM THE ORIGIN,
			// but in the case of a 2D plane where the normal is on the xy-plane, the SIGN of the distance from the origin
			// actually matters. if the stored distance is POSITIVE, we're dealing with the bottom bounding planes, but
			// if the stored distance is NEGATIVE, we're dealing with the top bounding planes!
			float globalPivotToLocalLength = globalPivotToLocal.Length();
			// returns the sine of the angle between the plane normal and the local pivot-to-point normal
			float axisAlignment = ( plane.DotCoordinate( pivot ) / globalPivotToLocalLength );
			// if abs( sine ) > 1, the local point remains on the same side of the plane forever!
			if( axisAlignment > 1.00f )
                return Interval.LargestInterval;
			else if( axisAlignment < -1.0f )
                return Interval.InvalidInterval;
			
			Vector3 d1 = new Vector3( 0.0f, 0.0f, 1.0f );	// cheese - init as arbitrary vector
			Vector3 d2 = MiscMath.OrthoNormalize( d1, plane.Normal );	// rest on plane
			float d1Alignment = Vector3.Dot( plane.Normal, globalPivotToLocal ) / globalPivotToLocalLength;
			float d2Alignment = Vector3.Dot( d2, globalPivotToLocal ) / globalPivotToLocalLength;

			// get angle of alignment; a very small angle means the point is VERY CLOSE to the plane
			float angleofNormalAlignment = (float)Math.Atan2( d1Alignment, d2Alignment );
            // get angle of a ray from the pivot, perpendicular to the plane normal ( i.e. horizontal ), to the perimeter of the circle encompassing the pivot-to-point radius
            float angleofPerimeterPoint = (float)Math.Acos( -axisAlignment );
			// angles range from -PI to PI, so total degree measure 2*PI
			float TwoPi = MathHelper.TwoPi / 1.0f;
			
			// subtract the plane normal angle to align the Atan2 range with that of our angleOfPerimeterPoints
			float entryAngle = angleofPerimeterPoint - angleofNormalAlignment;
			// we know the magnitude of the change in position per unit of time, so now we need to get how much of that
			// change corresponds to the proper magnitude of this step's angular velocity, and return that value as an inverse of the standard rotation formula,
			// i.e. x(steps) = angleDifference(radians) / angularVelocity(radians / time)
			float entryTime = entryAngle / angularVelocity;
			// subtract 1 cycle from result to get an OUT time (entry for rotation )
			if( entryTime < 0.0f )
				entryTime += TwoPi / Math.Abs( angularVelocity );

			// subtract the plane normal angle to align the Atan2 range with that of our angleOfPerimeterPoints
			float exitAngle = -angleofPerimeterPoint - angleofNormalAlignment;
			// we know the magnitude of the change in position per unit of time, so now we need to get how much of that
			// change corresponds to the proper magnitude of this step's angular velocity, and return that value as an inverse of the standard rotation formula,
			// i.e. x(steps) = angleDifference(radians) / angularVelocity(radians / time)
			float exitTime = exitAngle / angularVelocity;
			// subtract 1 cycle from result to get an OUT time (entry for rotation )
			if( exitTime < 0.0f )
				exitTime += TwoPi / Math.Abs( angularVelocity );
			
			// since we're moving on the opposite side of the circle if exitTime > entryTime, we want to return a valid interval in all cases
			if( exitTime > entryTime )
				return new Interval( entryTime, exitTime );

			return new Interval( exitTime, entryTime );
		}
		#endregion
		#region Line Segment Collision
		// a line segment is just a pair of points, so swept line */ player and swept point/player line are the same thing
		public static Interval LineSegmentRotatingGetHalfSpaceIntersectionTimeInterval( ref Vector3 p1, ref Vector3 p2, ref Vector3 pivot, float angularVelocity, ref Plane plane )
		{
			// Each end is swept separately and the earliest continuous stretch made from the two
			// intervals is returned.
			Interval p1Interval = PointRotatingGetTimeInsideHalfSpace( ref p1, ref pivot, angularVelocity, ref plane );
			Interval p2Interval = PointRotatingGetTimeInsideHalfSpace( ref p2, ref pivot, angularVelocity, ref plane );
			Interval returnInterval = Interval.EarliestContinuousInterval( p1Interval, p2Interval );
			return returnInterval;
		}
		#endregion

		#region Mesh Boolean Operations
		/// <summary>
		/// This is of n-squared complexity.  THIS IS PLACE TO THINK ABOUT WHERE OPTIMIZATIONS CAN BE MADE IN OUR COLLISION RESOLUTION LIB
		/// </summary>
		public static float FindSurfaceOfLeastPenetration( CollisionMesh meshToSearch, CollisionMesh queryMesh, out Plane plane, out Vector3 penetrationPoint )
		{
			// Starting just below zero means only penetrations of at least -SmallEpsilon can be
			// picked; if none qualify the result is float.MinValue with default outputs.
			float maxPenetration = -SmallEpsilon;
			Plane maxPenetrationPlane = new Plane();
			Vector3 maxPenetrationPoint = new Vector3();
			int bestVolumeIndex = -1;

			// NOTE:  normal orientation matters!  Normals should be pointing INTO the volume

			// iterate through colliding volumes and resolve the mesh-wise collision for each of the local sub-collisions
			// must by symmetric
			for( int meshVol = 0; meshVol < meshToSearch.CollisionVolumes.Count; ++ meshVol )
			{
				Plane curSurfacePlane;
				Vector3 penetrationVertex;
				// meshToSearch is passed as the other mesh and queryMesh as the local one, so the
				// volume index refers to meshToSearch.
				float penetration = FindSurfaceOfLeastPenetrationAgainstVolume( queryMesh, meshToSearch, meshVol, out curSurfacePlane, out penetrationVertex );

				// for each pair of volumes, compare their sub-collisions with each other, and keep the sub-collision that is farthest from globally resolved
				// by searching MESH TO QUERY overall position, not necessarily closest
				if( penetration > maxPenetration )
				{
					maxPenetration = penetration;
					maxPenetrationPlane = curSurfacePlane;
					maxPenetrationPoint = penetrationVertex;
					bestVolumeIndex = meshVol;
				}
			}

			if( -1 == bestVolumeIndex )
			{
				plane = default( Plane );
				penetrationPoint = default( Vector3 );
				return float.MinValue;
			}

			// this resolves the side where the object embedded itself shallowest inside the world; I assume that means
			// it came from the direction of less overlap in my collision tests, and that's  where I want to
			// resolve it from, becaues that  is most often the direction  of motion when collision occurs symmetrically
			// might also be combination of two overlaps, an area greatest penetration_p in two collisions
			plane = maxPenetrationPlane;
			penetrationPoint = maxPenetrationPoint;
			return maxPenetration;
		}

		// :PARTICULAR A concave mesh is composed of some number of convex volumes, which are created by the union operation
		/// <summary>
		/// Returns the penetration travel distance to the plane between myCollisionMesh and otherMesh, skipping 
		/// penetrations that are scanned from otherMesh -> myCollisionMesh ( not from myCollisionMesh -> otherMesh )
		/// </summary>
		public static float FindSurfaceOfLeastPenetrationAgainstVolume( CollisionMesh myCollisionMesh, CollisionMesh otherMesh, int otherVolumeIndex, out Plane penetrationPlane, out Vector3 penetrationPoint )
		{
			// theory:  iterate through fit detail mesh to local mesh vertices, and return the travel time to the plane of the bounding detail vertex that penetrates the
			// fit ( that  is, has travel time to the plane that is less then another vertices
			// gives a stable surface normal based on  the orientation of the  vertices) )
			penetrationPlane = default( Plane );
			penetrationPoint = default( Vector3 );
			// Results are compared strictly greater than this start value, so an unchanged
			// -SmallEpsilon below exactly means no candidate was found.
			float maxPenetration = -SmallEpsilon;

			// iterate through all volumes  of this mesh
			// for collaborating meshes, we are simply adding the returned result of the collaboration for each translation of the detail mesh)
			Matrix otherToMe = Matrix.Multiply( myCollisionMesh.TransformMatrix, otherMesh.InvTransformMatrix );
			Matrix meToOther = Matrix.Multiply( otherMesh.TransformMatrix, myCollisionMesh.InvTransformMatrix );

			if( -1 == otherVolumeIndex )
			{
				// For index -1 the answer falls back to polygon 0 and volume 0 of the other mesh
				// and returns 0; both must exist.
				Logger.LogFailure( "FindSurfaceOfLeastPenetrationAgainstVolume: invalid volume index specified", false );
				penetrationPoint = otherMesh.Points[ otherMesh.CollisionPolys[ 0 ][ 0 ].StartIndex ];
				penetrationPlane = otherMesh.CollisionVolumes[ 0 ].Planes[ 0 ].plane;
				return 0;
			}

			// other loop iterates through volumes of local mesh and returns
			ConvexVolume otherConvexVol = otherMesh.CollisionVolumes[ otherVolumeIndex ];

			int myMeshNumVolumes = myCollisionMesh.CollisionVolumes.Count;
			for( int meIndex = 0; meIndex < myMeshNumVolumes; ++ meIndex )
			{
				Plane otherPenetrationSurface;
				Vector3 otherPenetrationSurfaceVertex;
				// Tests the other mesh's volume against each of this mesh's polygons, then this
				// mesh's volume against the other mesh's polygons, so the search runs both ways.
				float otherPenetration = FindSurfaceOfLeastPenetration_VolumeIntoVolume( otherConvexVol, myCollisionMesh, meIndex, ref otherToMe, out otherPenetrationSurface, out otherPenetrationSurfaceVertex );

				if( otherPenetration >
					maxPenetration )
				{
					// transform to our coordinate system and save results
					penetrationPoint = Vector3.Transform( otherPenetrationSurfaceVertex, otherMesh.TransformMatrix );
					otherPenetrationSurface = GeometryMath.TransformPlane( otherPenetrationSurface, otherMesh.TransformMatrix );
					penetrationPlane = otherPenetrationSurface;
					maxPenetration = otherPenetration;
				}

				float penetration = FindSurfaceOfLeastPenetration_VolumeIntoVolume( myCollisionMesh.CollisionVolumes[ meIndex ], otherMesh, otherVolumeIndex, ref meToOther, out otherPenetrationSurface, out otherPenetrationSurfaceVertex );

				if( penetration > maxPenetration )
				{
					// transform to our coordinate system and save results
					penetrationPoint = Vector3.Transform( otherPenetrationSurfaceVertex, myCollisionMesh.TransformMatrix );
					otherPenetrationSurface = GeometryMath.TransformPlane( otherPenetrationSurface, myCollisionMesh.TransformMatrix );

					// deliberately flipped plane
					penetrationPlane = new Plane( -otherPenetrationSurface.Normal, -otherPenetrationSurface.D );
					maxPenetration = penetration;
				}
			}


			if( -SmallEpsilon == maxPenetration )
			{
				// -SmallEpsilon means there was no exit surface
				return float.MinValue;
			}
			return maxPenetration;
		}

		/// <summary>
		/// returns positive travel time for positive time-to-plane-penetration
		/// </summary>
		public static float FindSurfaceOfLeastPenetration_VolumeIntoVolume( ConvexVolume comparisonVolume, CollisionMesh mesh, int volumeIndexWithinMesh, ref Matrix meshToVolume, out Plane plane, out Vector3 penetrationPoint )
		{
			// Only the StartIndex vertex of each segment is tested, so each vertex of the polygon
			// is visited once.
			DynamicArray<MeshLineSegment> detailPolygonSet = mesh.CollisionPolys[ volumeIndexWithinMesh ];

			// iterate through vertices of detail mesh, keeping track of the vertex with the time that took it
			// the longest to penetrate any of the planes of the local mesh's volume
			penetrationPoint = new Vector3();
			// Picks the vertex that sits deepest inside the volume, measured by its distance to
			// the nearest outward plane, and returns that plane with the distance.
			float maxTravelTime = -SmallEpsilon;
			int bestPlaneIndex = -1;
			
			for( int poly = 0, numPolys = detailPolygonSet.Count; poly < numPolys; ++poly )
			{
				float worstMinPlaneTime = float.PositiveInfinity;
				// transform the polygon's first vert into the local volume's space
				Vector3 localVertexInVolumeSpace = Vector3.Transform( mesh.Points[ detailPolygonSet[ poly ].StartIndex ], meshToVolume );
				// now we're dealing with local "sw" corner of a quad that represents a pair of adjacent triangles
				int worstMinPlaneIndex = -1;
				// find the worst minimum plane; i.e. there is at least one plane that will force the point to teleport to a
				// different start location if the computed dot product is NON-POSITIVE ( i.e. "behind" the point ) meaning
				// that although the closest time for this polygon might be negative, one of the polygon's verts hit the plane
				// at a positive time
				for( int myPlane = 0, myNumPlanes = comparisonVolume.Planes.Length; myPlane < myNumPlanes;++myPlane )
				{
					// NOTE: faster to just do vector dot products
					// the dot of an orthoNormalized plane,  given its N is plane normal, and Vec is a vec resulting from Plane_Substraction( CollisionPoint, PointOnPlane)
					//  = (normal * vec) = || normal || * || vec || * cos(theta) = || vec || * cos( theta )
					float planeDist = comparisonVolume.Planes[ myPlane ].plane.DotCoordinate( localVertexInVolumeSpace );
					// A vertex more than SmallEpsilon behind any plane is outside the convex
					// volume and is skipped, even if that plane is internal.
					if( worstMinPlaneTime >planeDist )
					{
						if( planeDist < -SmallEpsilon )
						{
							worstMinPlaneIndex = -1;
							// trivially reject this detail polygon; no need to check other planes
							break;
						}
						else if( !comparisonVolume.Planes[ myPlane ].bInternal )
						{
							worstMinPlaneTime = planeDist;
							worstMinPlaneIndex = myPlane;
						}
					}
				}

				if( worstMinPlaneIndex >= 0 )
				{
					// if this vertex stays outside all planes for the longest amount of time, it is the best candidate
					// for reversing penetration
					if( worstMinPlaneTime > maxTravelTime )
					{
						// store the best distance for the target
						maxTravelTime = worstMinPlaneTime;
						bestPlaneIndex = worstMinPlaneIndex;
						penetrationPoint = localVertexInVolumeSpace;
					}
				}
			}

			if( bestPlaneIndex >= 0 )
			{
				plane = comparisonVolume.Planes[ bestPlaneIndex ].plane;
				return maxTravelTime;
			}
			plane = default( Plane );
			return float.MinValue;
		}
		#endregion
		#region Volume Collision Resolution
		public static Vector3[] GetVertsCCWFailureTolerant( Vector3[] points, int numVerts )
		{
			return GetVertsCCWInternal( points, numVerts, false );
		}

		public static Vector3[] GetVertsCCW( Vector3[] points, int numVerts )
		{
			return GetVertsCCWInternal( points, numVerts, true );
		}

		private static Vector3[] GetVertsCCWInternal( Vector3[] points, int numVerts, bool bAssertOnFailure )
		{
			Vector3[] verts = new Vector3[ numVerts ];
			// Fewer than 3 vertices are copied as they are; otherwise a clockwise list is
			// reversed, and null is returned if it is still not counter-clockwise after that.
			if( numVerts < 3 || IsCounterClockwise( points, numVerts ) )
			{
				for( int i = 0; i < numVerts; ++i )
					verts[ i ] = points[ i ];
			}
			else
			{
				// notes for windings -- if chance to get clockwise verts -- iterate through edges reversed, constructing
				// verts and normals, and viola -- counter-clockwise
				int index = 0;
				for( int p = numVerts - 1; p >= 0; --p, ++index )
				{
					verts[ index ] = points[ p ];
				}

				bool bNowCounterClockwise = IsCounterClockwise( verts, verts.Length );
				if( !bNowCounterClockwise )
				{
					return null;
				}
			}
			return verts;
		}
		#endregion
		#region Colinear Edge Merging

		/// <summary>
		/// Checks whether any two adjacent edges of the mesh are colinear
		/// </summary>
		public static bool MeshHasColinearAdjacentEdges( LineMesh mesh )
		{
			// Compares each edge with the next one, from edge 0-1 onwards; the last edge wraps to
			// vertex 0 through the modulo.
			const int numIterations = 1;
			for( int n = 0; n < numIterations; ++ n )
			{
				const int firstVert = 0;
				const int secondVert = 1;
				Vector3 edgeNormal1 = mesh.Vertices[ secondVert ] - mesh.Vertices[ firstVert ];
				edgeNormal1.Normalize();

				int numVerts = mesh.Vertices.Count;

				int numEdges = mesh.GetNumEdges();
				for( int edgeIndex = 1; edgeIndex<numEdges;++edgeIndex)
				{
					int firstVert2 = edgeIndex;
					int secondVert2 = ( edgeIndex + 1 ) % numVerts;

					Vector3 edgeNormal2 = mesh.Vertices[ secondVert2 ] - mesh.Vertices[ firstVert2 ];
					edgeNormal2.Normalize();

					float colinearity = Vector3.Dot( edgeNormal1, edgeNormal2 );

					// angle slighly smaller than this and we'll consider them colinear
					if( colinearity >= ColinearThreshold )
					{
						return true;
					}
					edgeNormal1 = edgeNormal2;
				}
			}
			return false;
		}

		public static Vector3[] MergeAdjacentColinearEdges( DynamicArray<Vector3> edgeVertices, bool bClosed )
		{
			return MergeAdjacentColinearEdges( edgeVertices.Data, edgeVertices.Count, bClosed );
		}
		public static Vector3[] MergeAdjacentColinearEdges( Vector3[] edgeVertices, bool bClosed )
		{
			return MergeAdjacentColinearEdges( edgeVertices, edgeVertices.Length, bClosed );
		}

		public static Vector3[] MergeAdjacentColinearEdges( Vector3[] edgeVertices, int numVertices, bool bClosed )
		{
			// Sized from numVertices, so it can hold every input vertex;
			// only the first edgeIndex entries are copied out at the end.
			Vector3[] validEdgeVertices = new Vector3[ numVertices ];

			if( numVertices < 3 )
			{
				for( int n = 0; n < numVertices; ++ n )
				{
					validEdgeVertices[ n ] = edgeVertices[ n ];
				}
				return validEdgeVertices;
			}

            // start with the first edge
            int edgeIndex = 0;

			// always save the first edge if the line isn't closed; else the last edge will get checked for merging with the first edge
			if( !bClosed )
			{
				// An open line always keeps both end vertices; only middle vertices can be
				// dropped.
				validEdgeVertices[ edgeIndex++ ] = edgeVertices[ 0 ];
			}

			// last edge index is actually the first edge if line is closed;
			// otherwise last edge index is the second to last edge because the first edge index will have a wrap-around calculation done and be added if it's non-colinear with the last split edge
			int firstEdgeIndex = bClosed ? numVertices - 1 : 0;
			int firstEdgeNextIndex = ( firstEdgeIndex + 1 ) % numVertices;
			int lastEdgeIndex = firstEdgeNextIndex + numVertices - ( bClosed ? 0 : 2 );
			Vector3 prevEdgeNorm = edgeVertices[ firstEdgeNextIndex ] - edgeVertices[ firstEdgeIndex ];
			float prevEdgeNormLength = prevEdgeNorm.Length();
			// A zero-length edge gives NaN here; NaN fails every comparison below, so the vertex
			// is kept.
			prevEdgeNorm /= prevEdgeNormLength;
			// start iterating after the first edge
			for( int i = firstEdgeNextIndex; i < lastEdgeIndex; ++i )
			{
				// keep track of first edge if this is the last edge of a closed sequence, or if this is an open sequence
				Vector3 curEdgeNorm = edgeVertices[ ( i + 1 ) %numVertices ] - edgeVertices[ i ];
				float curEdgeNormLength = curEdgeNorm.Length();
				curEdgeNorm /= curEdgeNormLength;

				float edgeDot = Vector3.Dot( prevEdgeNorm, curEdgeNorm );

				bool bKeepVert = true;
				// 0.99939 is about the cosine of 2 degrees, the loosest threshold used below, so
				// sharper turns skip the length test.
				if( edgeDot > 0.99939 )
				{
					// threshold determined by shortest of two edges' length;
					float shortEdgeLength = Math.Min( curEdgeNormLength, prevEdgeNormLength );

					float angleOfChange = MathHelper.ToRadians( 1.0f );
					float maxThresholdAngle = angleOfChange * 0.1f;
					float minThresholdAngle = angleOfChange * 2.0f;

					// The allowed bend goes from 2 degrees for a shorter edge of 5 or less down to
					// 0.1 degrees at 25 or more; for example a shorter edge of 15 gives 0.5 and
					// about 1.05 degrees.
					float normalizedShortEdgeLength = MiscMath.Clamp( ( shortEdgeLength - 5.0f ) / 20.0f, 0.0f, 1.0f );

					float thresholdAngle = MiscMath.Lerp( minThresholdAngle, maxThresholdAngle, normalizedShortEdgeLength );
					
					float thresholdDot = (float)Math.Cos( thresholdAngle );

					// The vertex where two nearly straight edges meet is dropped; the edge
					// direction still moves on, so a long run of small bends is judged one pair at
					// a time.
					if( edgeDot > thresholdDot )
					{
						bKeepVert = false;
					}
				}
				
				if( bKeepVert )
				{
					validEdgeVertices[ edgeIndex++ ] = edgeVertices[ i ];
				}

				// The current edge becomes the previous one even when its start vertex was
				// dropped.
				prevEdgeNorm = curEdgeNorm;
				prevEdgeNormLength = curEdgeNormLength;
			}

			// always save last edge (only matters if bClosed==false, otherwise, we would have just wrapped to first vertex)
			if( !bClosed )
			{
				validEdgeVertices[ edgeIndex++ ] = edgeVertices[ numVertices - 1 ];
			}

			// copy the final array into an exact-length list

			if( edgeVertices.Length != edgeIndex )
				Console.WriteLine( "Merged " + ( edgeVertices.Length - edgeIndex ) + " colinear edges" );
			Vector3[] returnList = new Vector3[ edgeIndex ];
			for( int i = 0; i < edgeIndex; ++i )
			{
				returnList[ i ] = validEdgeVertices[ i ];
			}
			return returnList;
		}
		#endregion
		#region Collision With Single Volume

		#region Cheese Shitty Edge-Collision Resolution Library
		// NOTE:  mapping # is always internal plane index + 1, so we can use special numbers -1, 0, +1 to represent no-mapping, internal edge, external edge
		private struct Mapped2DEdge
		{
			public Vector2 FirstVertex;
			public short NextEdge;
			public short Mapping;

			public Mapped2DEdge( Vector2 firstVertex, short nextEdge, short mapping )
			{
				FirstVertex = firstVertex;
				NextEdge = nextEdge;
				Mapping = mapping;
			}
		}

		
		// NOTE: a scratch buffer for the edge-intersection storage:  store the first vertex of each edge if a graph with the
		// following four initial points ( ccw winding ):
		// 0, 1
		// 0, 0
		// 1, 0
		// 1, 1,
		// And that set up with next edge pointer including the edges 2 --> 3 --> 0
		//
		private static DynamicArray<Mapped2DEdge> EdgeScratchBuffer = new DynamicArray<Mapped2DEdge>();

		// hack;  since th only reason that a point might hit a line earlier than another point is if the target moves in a backwards direction,
		// pre-initialize rectangles so that time totals are calculated correctly -- 
		private static void PrepareDefault2DInterval()
		{
			// now setup the graph with a finite bounding box whose intersection with points is infinite
			// 2.(0,1)--3(max,1)
			EdgeScratchBuffer.Count = 0;
			// The start region is the rectangle with times from 0 to float.MaxValue / 8 and edge
			// parameters from 0 to 1, walked 0 -> 1 -> 2 -> 3 -> 0; dividing by 8 leaves room so
			// the line intersection math on these corners stays finite.
			EdgeScratchBuffer.Add( new Mapped2DEdge( new Vector2( 0.0f, 0.0f ), 1, -1 ) );
			// 3.(0,0)--0(max,0)
			EdgeScratchBuffer.Add( new Mapped2DEdge( new Vector2( 0.0f, 1.0f ), 2, -1 ) );
			// 0.(max,0)--1(0,0)
			EdgeScratchBuffer.Add( new Mapped2DEdge( new Vector2( float.MaxValue / 8.0f, 1.0f ), 3, -1 ) );
			// 1.(max,1)--2(0,1)
			EdgeScratchBuffer.Add( new Mapped2DEdge( new Vector2( float.MaxValue / 8.0f, 0.0f ), 0, -1 ) );
		}


		/// <summary>
		/// </summary>
		/// <param name="initialFirstGraphEdge">First edge to start scanning on</param>
		/// <param name="graphPoint0">First end of line segment</param>
		/// <param name="graphPoint1">Second end of line segment</param>
		/// <returns>The first edge that was added ( to the left side of the intersect/cross )</returns>
		private static int InsertInto2DIntervalGraph( int initialFirstGraphEdge, ref Vector2 graphPoint0, ref Vector2 graphPoint1, short mappedPlane )
		{
			// The new edge from graphPoint0 to graphPoint1 cuts the graph polygon along its
			// infinite line; insertPlane is that line's normal (edge direction turned clockwise),
			// and a graph vertex is on the kept side when its dot with insertPlane minus planeDist
			// is positive.
			Vector2 edgeVec = graphPoint1 - graphPoint0;
			Vector2 insertPlane = new Vector2( edgeVec.Y, -edgeVec.X );
			float planeDist = Vector2.Dot( insertPlane, graphPoint0 );
			// walk the graph and store the first and last edge indices that intersect the infinite lines through the new graphPoint0 and graphPoint1 points
			//
			// These test cases will always involve the same number of tests, and will always come out
			// returning one of the line segments:
			// test case 1:  remove a chunk from the middle of an infinite span: each pair of loops will iterate over the same persistent edges
			// ( as many edges as necessary to reach the one far side of the volume )
			// test case 2:  trim just the end from an infinite span: The first loop will show no intersection and exit, the second loop will iterate the whole
			// infinite span and find no end. The second loop will end at the same place.
			// test case 3: the line doesn't intersect the infinite span at all, but the second loop walk will find no end
			// NOTE:  The second loop is the ONLY one that has a condition for termination that works,
			// because the other ones will always end up back at the start edge (and maybe continue if )
			//
			// Case 1 - edge not found, intersection set
			int edge = initialFirstGraphEdge;
			int firstIntersectingEdgeOfInfiniteSpans = initialFirstGraphEdge;
			// If the start vertex is not strictly on the kept side, walk forward to the first one
			// that is; if the walk comes back to the start, every vertex is cut away and -1 is
			// returned, which callers treat as "no interaction".
			if( Vector2.Dot( insertPlane, EdgeScratchBuffer[ edge ].FirstVertex ) - planeDist <= 0.0f )
			{
				firstIntersectingEdgeOfInfiniteSpans = EdgeScratchBuffer[ edge ].NextEdge;
				// loop past edges until we find one edge that intersects, or we start revisiting the original edge
				while( ( Vector2.Dot( insertPlane, EdgeScratchBuffer[ firstIntersectingEdgeOfInfiniteSpans ].FirstVertex ) - planeDist ) <= 0.0f && firstIntersectingEdgeOfInfiniteSpans != edge )
				{
					firstIntersectingEdgeOfInfiniteSpans = EdgeScratchBuffer[ firstIntersectingEdgeOfInfiniteSpans ].NextEdge;
				}

				// if no intersection edge is found, this means that the query line overlaps the centered line graph, and can be rejected
				// this SHOULDN'T EVER HAPPEN
				if( firstIntersectingEdgeOfInfiniteSpans == edge )
				{
					return -1;
				}
			}

			// ASSUMPTION:  backward winding (outside of a volume is a super structure, structure of individual points)
			// NOTE:  an edge is directed, and INTO the shape, SO checks starts off on the left side, until it hits an intersection, until it leaves the shape
			// NOTE:  the line walk and check is backwards relative to the shape construction walk and check due to shape-to-point and point-to-shape spaces

			// case 2 -- walk the infinite spans in the graph to find the END of the intersection ( where the middle pair walk started )
			int lastIntersectingEdgeOfInfiniteSpans = firstIntersectingEdgeOfInfiniteSpans;


			// This walk collects the run of vertices on the kept side (zero counts as kept); if it
			// wraps all the way round, nothing is clipped and the polygon is left unchanged.
			int prevEdge = firstIntersectingEdgeOfInfiniteSpans;
			// NOTE: numSpans is always <= 4
			for( edge = EdgeScratchBuffer[ prevEdge ].NextEdge; ( ( Vector2.Dot( insertPlane, EdgeScratchBuffer[ edge ].FirstVertex ) - planeDist ) >= 0.0f ) && edge != prevEdge; edge = EdgeScratchBuffer[ edge ].NextEdge )
			{
				lastIntersectingEdgeOfInfiniteSpans = edge;
			}

			// case 3 -- we got stuck in an infinite look because all edges in the graph intersect the line
			if( edge == prevEdge )
			{
				return firstIntersectingEdgeOfInfiniteSpans;
			}

			int onePlaneBeforeIntersectingEdgesOfInfiniteSpans = edge; // now that loop exited, edge is back on a non-intersecting loop
			// so to correctly save the first edge moved outside the line query, we need to step back one edge;
			// otherwise we will jump the entire line query by one edge
			// so to correctly set the mapping, we need to record the mapping from the  edge BEHIND the plane we want to modify
			prevEdge = edge;
			// This walk collects the run of vertices on the cut side, ending on the last vertex
			// before the polygon comes back to the kept side.
			for( edge = EdgeScratchBuffer[ edge ].NextEdge; ( Vector2.Dot( insertPlane, EdgeScratchBuffer[ edge ].FirstVertex ) - planeDist ) <= 0.0f && edge != prevEdge; edge = EdgeScratchBuffer[ edge ].NextEdge )
			{
				onePlaneBeforeIntersectingEdgesOfInfiniteSpans = edge;
			}

			// edge is now the exiting edge
			LineSegment query = new LineSegment( new Vector3( graphPoint0, 0.0f ), new Vector3( graphPoint1, 0.0f ) );


			// :NOTE IT IS ASSUMED THAT PLANE EDGES ABUT THE SPANS OF INFINITY, BUT ARE NOT THEREIN!!!1shift+1
			// NOTE:  so need to invert the 2d line-line intersection: get value of lerp across LineQuery points
			int firstIntersectingEdgeOnPlane = EdgeScratchBuffer[ lastIntersectingEdgeOfInfiniteSpans ].NextEdge;
			int lastIntersectingEdgeOnPlane = EdgeScratchBuffer[ onePlaneBeforeIntersectingEdgesOfInfiniteSpans ].NextEdge;

			// NOTE: This not implemented with overlapping edge lines [ or edges where segment p1-->p2 overlaps
			// p3-->p4 in both segments ) )
			// In most cases, this isn't a problem because the points are centered to (0,0,0), so the endpoints of a segment hit 0 at close to the same intersect value
			LineSegment firstIntersectingInfiniteLine = new LineSegment( new Vector3( EdgeScratchBuffer[ lastIntersectingEdgeOfInfiniteSpans ].FirstVertex, 0.0f ), new Vector3( EdgeScratchBuffer[ firstIntersectingEdgeOnPlane ].FirstVertex, 0.0f ) );
			LineSegment lastIntersectingInfiniteLine = new LineSegment( new Vector3( EdgeScratchBuffer[ onePlaneBeforeIntersectingEdgesOfInfiniteSpans ].FirstVertex, 0.0f ), new Vector3( EdgeScratchBuffer[ lastIntersectingEdgeOnPlane ].FirstVertex, 0.0f ) );

			// Both values are parameters along the query segment: 0 is graphPoint0 and 1 is
			// graphPoint1, so the crossing points are rebuilt by lerping along edgeMovement.
			float firstIntersection = LineSegmentCollision.GetIntersectValue2D( query, firstIntersectingInfiniteLine );
			float secondIntersection = LineSegmentCollision.GetIntersectValue2D( query, lastIntersectingInfiniteLine );

			Vector2 edgeMovement = graphPoint1 - graphPoint0;

			// only set the first and last intersected vertices; entire intersection path of field is same as already
			// existing edge; sections were just removed
			Vector2 firstIntersectingVertex = graphPoint0 + firstIntersection * edgeMovement;
			Vector2 lastIntersectingVertex = graphPoint0 + secondIntersection * edgeMovement;
			int newLastEdgeAddress = EdgeScratchBuffer.Count;

			// NOTE: at this point, lastIntersectingEdgeOnPlane points to the LAST GOOD EDGE on a plane, NOT the first INVALID EDGE on a plane
			EdgeScratchBuffer[ firstIntersectingEdgeOnPlane ] = new Mapped2DEdge( firstIntersectingVertex, (short)newLastEdgeAddress, mappedPlane );
			// NextEdge is a short, so the graph can hold at most 32767 entries.
			EdgeScratchBuffer.Add( new Mapped2DEdge( lastIntersectingVertex, (short)lastIntersectingEdgeOnPlane, mappedPlane ) );

			return lastIntersectingEdgeOfInfiniteSpans;
		}

		//
		// REALLY IMPORTANT NOTE:  EDGES should be mapped, NOT THE PLANES;  then we can iterate through the edges
		// of the product horizon and pick the intersect TIME of the one where the initial v0 edge NORMAL stayed  positive, while none
		// became negative
		//

		// REALLY IMPORTANT NOTE:  Currently, this LIBRARY takes the outward-facing normals for a counter clockwise winding mesh, and the resulting collision mask plane should be a valid outward-facing normal
		// outward-facing [ CCW mesh], outward-facing [ edge walk splits CCW] ==outward-facing[ cut horizon mesh]

		private static ConvexCollisionResult CollideEdgeWithVolume( ref Vector3 v0, ref Vector3 v1, ref Vector3 velocity, ConvexVolume volume )
		{
			// The graph is a convex region in (time, edge parameter) space: X is the time, Y runs
			// from 0 at v0 to 1 at v1; every plane clips it, and what is left holds the times at
			// which some point of the edge is inside the volume.
			PrepareDefault2DInterval();
			// so  NOTE, THAT PLANES SHOULD GIVE OUT-FACING NORMALS ( interaction with the point space), and that EDGES SHOULD GIVE an edge walk view from the INSIDE of the polygon!!!!!!

			// go through the planes of the volume shape space; there is one line representing each plane 
			int firstGraphEdge = 0;
			int numPlanesWithTimeDomainInformation = -1;
			float minInteractionParameterForPointInCurrentVolume = float.MaxValue;
			int bestPlaneSoFarForV0 = -1;
			bool bEnteredPlane = false;

			// consider 0 --> 1 to always represent a line ray pointing into the shape
			foreach( ConvexVolume.CollisionPlane plane in volume.Planes )
			{
				++ numPlanesWithTimeDomainInformation;
				
				// this is more streamlined then GetTimeStepForShapePlaneVector, though not as clean in design
				float velocityPointingInPlaneNormalDirectionValue = Vector3.Dot( velocity, plane.plane.Normal );

				// vecPointA --> vecPointB is an inward-winding edge because it is CCW
				// it should also be the fact that point on this instance is equal to the plane vertex 1 of the collision poly

				// get surrounding time values - to be used with time quadratic
				float distToPlaneForVert0 = -plane.plane.DotCoordinate( v0 );
				float distToPlaneForVert1 = -plane.plane.DotCoordinate( v1 );

				// CLOSED INTERVAL OBVIOUSLY INCLUDES 0, but how do we represent a ray that runs the length of the infinite plane, but DOESN'T include the starting plane point for an edge ( which is kind of arbitrary anyway ))
				// ( to make it 'infinitesimally' not contained--in  which case this whole apparatus would fail )
				// ALSO NOTE:  the whole concept of getting the shortest /simultaneous time is called into question when you fold ray dirs into it ( most of the time for triangles, it will get the time for a ray that
				// passes through the plane, but that is beyond it's segments ... and INTERSCETS the plane before one of the segments, oops
				// -- actually, that might work, because in these cases, the shortest time still corresponds to the OVERLAP, not the non-overlap)
				if( 0.0f == velocityPointingInPlaneNormalDirectionValue )
				{
					// the main reason we need time when we are simply looking to quantify the intersection domain of
					//  a timing interval in 1D is to catch the edge case of an edge rotating around the plane into this
					// case, which will produce an open interval [ condition reaching infinity)
					// just pray that the velocity wasn't actually (0,0,0) --well, if it WAS, then the plane-less case
					// would resolve the line move in isolation
					// ALSO RECALL: that velocity direction cannot flip, as it is the value shared by all points on
					// the line
					bool bVert0Inside = distToPlaneForVert0 <= 0.0f;
					bool bVert1Inside = distToPlaneForVert1 <= 0.0f;
					if( bVert0Inside || bVert1Inside )
					{
						float interactionParameter;
						// The candidate is the inside vertex that lies closer to the plane; if
						// both are inside and at the same distance, v0 is used.
						if( bVert0Inside && ( !bVert1Inside || distToPlaneForVert0 >= distToPlaneForVert1 ) )
						{
							interactionParameter = -distToPlaneForVert0;
						}
						else
						{
							interactionParameter = -distToPlaneForVert1;
						}

						// Keeps the parallel plane that the edge lies closest to, for use by the
						// fallback below when no plane gave time information.
						if( interactionParameter < minInteractionParameterForPointInCurrentVolume )
						{
							minInteractionParameterForPointInCurrentVolume = interactionParameter;
							bestPlaneSoFarForV0 = numPlanesWithTimeDomainInformation;
						}
						continue;
					}
					return ConvexCollisionResult.InvalidResult;
				}

				// After dividing by the normal speed, these values are the times at which each
				// vertex reaches the plane; for example a vertex 2 units in front of the plane
				// with a normal speed of -0.5 gives -(2) / -0.5 = 4.
				distToPlaneForVert0 /= velocityPointingInPlaneNormalDirectionValue;
				distToPlaneForVert1 /= velocityPointingInPlaneNormalDirectionValue;

				// at this point, these times are the PLANAR INTERSECTION TIMES for these points

				// the trick first, is to turn this interval into a set of known-valid points;
				bool bSwappedTimes = ( distToPlaneForVert0 * velocityPointingInPlaneNormalDirectionValue ) < ( distToPlaneForVert1 * velocityPointingInPlaneNormalDirectionValue );
				// The two points are ordered so the clipping line always keeps the side of the
				// (time, parameter) plane where the edge is inside this plane, whatever the sign
				// of the velocity; with equal times the velocity sign alone decides.
				bool bKeepVertOrder;
				if( distToPlaneForVert0 == distToPlaneForVert1 )
				{
					bKeepVertOrder = velocityPointingInPlaneNormalDirectionValue >= 0.0f;
				}
				else
				{
					bKeepVertOrder = bSwappedTimes == ( distToPlaneForVert0 <= distToPlaneForVert1 );
				}
				// use valid line ranges to cast our 2d set of reasonable time ranges
				Vector2 linePoint0, linePoint1;
				if( bKeepVertOrder )
				{
					linePoint0 = new Vector2( distToPlaneForVert0, 0.0f );
					linePoint1 = new Vector2( distToPlaneForVert1, 1.0f );
				}
				else
				{
					// calculate new graph point
					linePoint0 = new Vector2( distToPlaneForVert1, 1.0f );
					linePoint1 = new Vector2( distToPlaneForVert0, 0.0f );
				}

				// NOTE the line computed from this velocity vec should create intersections given a bounding box
				// extended to +/- infinity
				firstGraphEdge = InsertInto2DIntervalGraph( firstGraphEdge, ref linePoint0, ref linePoint1, (short)numPlanesWithTimeDomainInformation );

				bEnteredPlane = true;
				// A -1 from the insert means the region was cut away completely, so the remaining
				// planes are not needed.
				if( -1 == firstGraphEdge )
				{
					break;
				}
			}


			// This branch is reached only when every plane was parallel to the velocity and the
			// edge was inside each of them, so the result holds for all time and uses the closest
			// parallel plane found above.
			if( false == bEnteredPlane )
			{
				ConvexVolume.CollisionPlane comparisonPlane = volume.Planes[ bestPlaneSoFarForV0 ];
				float distFromPlaneForV0 = comparisonPlane.plane.DotCoordinate( v0 );
				float distFromPlaneForV1 = comparisonPlane.plane.DotCoordinate( v1 );

				Vector3 nearestPoint;
				Vector3 velocityComponent;
				// it's alright if we get the magic 0.005 - the effect of the movement value is already going to be imperceptible at that level... but floating point error might become a problem eventually...
				// because we're resolving the deep-penetration case, and only the deep-penetration case

				// both points inside - in this case the distance delta does NOT cross a penetration threshold, because the points are small delta - so
				// at least we are pretty sure that we had a vertex starting out side of the polyhedral volume, that hit it exactly )
				float vertexTooCloseThreshold = BigEpsilon;
				// actually, these point-near-plane tests are seriously magic; need something simple
				if( System.Math.Abs( distFromPlaneForV0 ) < vertexTooCloseThreshold && System.Math.Abs( distFromPlaneForV0 ) < System.Math.Abs( distFromPlaneForV1 ) )
				{
					// save v0 result
					nearestPoint = v0;
					velocityComponent = nearestPoint;
				}
				// else one point is inside, so use the 't' parameter to lerp to get a mid-collision result
				else
				{
					// still might be one vertex is clearly within the above threshold by this point,
					// and the other is not; so we again we choose the inside point
					if( System.Math.Abs( distFromPlaneForV1 ) < vertexTooCloseThreshold )
					{
						nearestPoint = v1;
					}
					else
					{
						// a real time-clipping intersection:
						float d1 = comparisonPlane.plane.DotCoordinate( v0 );
						float d2 = comparisonPlane.plane.DotCoordinate( v1 );

						// For example d1 = -1 and d2 = 3 give t = 0.25, one quarter of the way
						// from v0 to v1.
						float t = ( d2 == d1 ) ? 0.0f : -d1 / ( d2 - d1 );
						// save v0 --> v1 line - dot results
						nearestPoint = v0 + ( v1 - v0 ) * t;
					}
					// do not use tangent on this result
					velocityComponent = new Vector3();
				}
				
				// if we took the path of NO graph intersection, then the only way we ended in this state
				// is if we found some plane for edge 0 such that d0 < 0 ( i.e. both edge were  AT the plane-- poor vertex i just don't want to let vertex 0 go check another plane so eventually i find one where d0>= 0 and d1 < 0 ( and can compute a valid vert--NOTE: the other guy felt the same way, because i FIND THE SAME PLANE, EVEN THOUGH I DESPERATELY TRY TO FIND ANOTHER ONE )
				return new ConvexCollisionResult( new BasicCollisionResult( new Interval( float.MinValue, float.MaxValue ), nearestPoint, comparisonPlane.plane.Normal ), volume, comparisonPlane.plane, bestPlaneSoFarForV0, velocityComponent );
			}


			// invalid intersection; these edges are not currently interacting
			if( -1 == firstGraphEdge )
			{
				return ConvexCollisionResult.InvalidResult;
			}

			// the fact that edges are missing from the graph is actually the interval; it shifts the parametric stage
			// by definition-- and there is no purpose to trying to retrieve the interval associated with an edge; it
			// must stay one continuous line ) to that end, the parametric shift imposed by the removal transitions the
			// edge to one that either starts at negative or POSITIVE TIME

			// the mapping of the edge before the one being walked; used when the walked edge has no mapping
			int prevEdgeMapping = EdgeScratchBuffer[ firstGraphEdge ].Mapping;
			float minTime = float.MaxValue;
			float maxTime = float.MinValue;
			// the closest intersection with the volume represents the latest time feasible for the closed ray interval
			float closestIntersection = -1.0f;
			// the edge responsible for the last intersection is always 'seen' through it's starting vertex only;

			int edgeIndexOfClosestIntersect = -1;

			int edge = EdgeScratchBuffer[ firstGraphEdge ].NextEdge;
			int startEdgeIndex = edge;
			// Walks every vertex of the clipped polygon exactly once; the smallest X is the
			// earliest contact time, the largest X is the last time any part of the edge is
			// inside, and the Y at the earliest vertex tells where on the edge the contact
			// happens.
			for( bool bFirstEdge = true; ( ( edge != startEdgeIndex ) || ( bFirstEdge ) ); bFirstEdge = false )
			{
				int nextEdgeMapping = EdgeScratchBuffer[ edge ].Mapping;
				Vector2 vert = EdgeScratchBuffer[ edge ].FirstVertex;
				float localTime = vert.X;
				if( localTime < minTime )
				{
					minTime = localTime;
					// NOTE:  the ground temporal volume doesn't actually have a mapping, so the previous edge's mapping is used for it
					closestIntersection = vert.Y;
					edgeIndexOfClosestIntersect = -1 == nextEdgeMapping ? prevEdgeMapping : nextEdgeMapping;
				}
				if( localTime >maxTime )
				{
					maxTime = localTime;
				}
				// shift next pointer
				edge = EdgeScratchBuffer[ edge ].NextEdge;
				prevEdgeMapping = nextEdgeMapping;
			}

			// The contact point is the point on the edge at parameter closestIntersection, moved
			// forward by minTime steps of velocity.
			Vector3 nearestContactPoint = v0 + closestIntersection * ( v1 - v0 ) + minTime * velocity;
			Vector3 contactVelocityComponent;
			// special case when the nearest intersection is on one of the edge's end points
			if( closestIntersection < Epsilon )
			{
				contactVelocityComponent = v0;
			}
			else
			{
				if( closestIntersection > ( 1.0f - Epsilon ) )
				{
					contactVelocityComponent = v1;
				}
				else
				{
					contactVelocityComponent = default( Vector3 );
				}
			}

			// If the earliest vertex and the edge before it both come from the bounding box,
			// edgeIndexOfClosestIntersect is -1 here.
			return new ConvexCollisionResult( new BasicCollisionResult( new Interval( minTime, maxTime ), nearestContactPoint, volume.Planes[ edgeIndexOfClosestIntersect ].plane.Normal ), volume, volume.Planes[ edgeIndexOfClosestIntersect ].plane, edgeIndexOfClosestIntersect, contactVelocityComponent );
		}


		#endregion
		
		#region SAT Intervals
		private static ConvexCollisionResult CollideEdgesWithVolume( Vector3[] edgeVertices, int numEdges, ref Matrix vertsTransform, Vector3 velocity, ConvexVolume volume )
		{
			// by definition, there are 4 maps + total # of planes edges per edge of the local quad
			int maxMappingsRequired = 4 + volume.Planes.Length;
			EdgeScratchBuffer.BoundCapacity( maxMappingsRequired, Math.Max( maxMappingsRequired * 2, 50 ) );
			EdgeScratchBuffer.Count = 0;
			Vector3 v0 = Vector3.Transform( edgeVertices[ 0 ], vertsTransform );
			Vector3 v1 = Vector3.Transform( edgeVertices[ 1 ], vertsTransform );
			ConvexCollisionResult returnIntervalSet = CollideEdgeWithVolume( ref v0, ref v1, ref velocity, volume );

			// implicitly wraps onto vert 0
			for( int edgeIndex = 2; edgeIndex <= numEdges; ++edgeIndex )
			{
				v0 = v1;
				v1 = Vector3.Transform( edgeVertices[ edgeIndex % numEdges ], vertsTransform );

				ConvexCollisionResult result = CollideEdgeWithVolume( ref v0, ref v1, ref velocity, volume );

				// if the intervals overlap, replace the results with the Union
				bool bResultsOverlap = result.BaseResult.IntersectTime.OverlapsOpen( returnIntervalSet.BaseResult.IntersectTime );

				// check to see if we missed the tighter interval at the end of the candidate interval
				bool bReplacingFirstResult = ( result.BaseResult.IntersectTime.Min < returnIntervalSet.BaseResult.IntersectTime.Min ) && ( result.BaseResult.IntersectTime.Max >= 0.0f );

				if( bReplacingFirstResult )
				{
					returnIntervalSet = result;
				}
				else
				{
					Interval newInterval = ( bResultsOverlap ? // get maximum interval based on simultaneous time, or
					Interval.UnionOfOverlappingIntervals( returnIntervalSet.BaseResult.IntersectTime, result.BaseResult.IntersectTime ) : // use the single candidate interval as no overlap means we're looking for one valid interior time at a single point on the edge inside the volume, ok as additional interior edges cannot affect the already created interval
					returnIntervalSet.BaseResult.IntersectTime );
					// change only the interval if this edge result only increases the test time span
					returnIntervalSet.BaseResult.IntersectTime = newInterval;
				}
			}

			return returnIntervalSet;
		}

		/// <summary>
		/// Use SAT to produce the collision overlap interval of the points with this polyhedral volume
		/// </summary>
		public static ConvexCollisionResult CollideVerticesWithVolume( Vector3[] vertices, int numVertices, ref Matrix vertsTransform, Vector3 velocity, ConvexVolume volume )
		{
			// initialize on the first vertex, and start it as the starting set
			Vector3 detailVertWorldc = Vector3.Transform( vertices[ 0 ], vertsTransform );
			ConvexCollisionResult returnIntervalSet = volume.CollideTranslation( detailVertWorldc, velocity );
			if( false == returnIntervalSet.BaseResult.IntersectTime.IsInvalid() )
			{
				// The stored vertex is the untransformed input vertex, not the world-space one
				// used in the test.
				returnIntervalSet.SourceMeshCollisionVertex = vertices[ 0 ];
			}

			// go through the rest of the vertices and union/maximize the intersection time domain
			for( int vert = 1; vert < numVertices; ++vert )
			{
				detailVertWorldc = Vector3.Transform( vertices[ vert ], vertsTransform );
				ConvexCollisionResult result = volume.CollideTranslation( detailVertWorldc, velocity );

				// if the intervals overlap, replace the results with the Union
				bool bResultsOverlap = result.BaseResult.IntersectTime.OverlapsOpen( returnIntervalSet.BaseResult.IntersectTime );

				// Union intervals if they overlap, else eventual result doesn't change if their intervals don't
				// overlap
				Interval newInterval = ( bResultsOverlap ? Interval.UnionOfOverlappingIntervals( returnIntervalSet.BaseResult.IntersectTime, result.BaseResult.IntersectTime ) : returnIntervalSet.BaseResult.IntersectTime );

				// if test interval is tighter, set singular collision result to the singular but "deeper penetrating" result of this polygon test
				// this also saves more precise information about the point on the edge at which the ray entered the volume
				bool bChangeResults = result.BaseResult.IntersectTime.Min < returnIntervalSet.BaseResult.IntersectTime.Min && result.BaseResult.IntersectTime.Max >= 0.0f;
				if( bChangeResults )
				{
					returnIntervalSet = result;
					returnIntervalSet.SourceMeshCollisionVertex = vertices[ vert ];
					newInterval = result.BaseResult.IntersectTime;
				}

				// change only the interval as this represents the true collision set
				returnIntervalSet.BaseResult.IntersectTime = newInterval;
			}
			return returnIntervalSet;
		}

		public enum EPointCloudVolumeQueryFunc
		{
			CollideVertices,
			CollideEdges
		}

		/// <summary>
		/// collide point cloud with complex volume
		/// </summary>
		public static ConvexCollisionResult CollidePointCloudWithVolumes( BoundingSphere collisionBounds, EPointCloudVolumeQueryFunc queryFunc, Vector3[] vertices, int numVertices, ref Matrix vertsTransform, Vector3 velocity, DynamicArray<ConvexVolume> volumes, out int volumeIndex )
		{
			PerformanceWarningTimer t = new PerformanceWarningTimer( "CollideVerticesWithVolumes", 0.001f );
			
			// no volume is clipped with a time interval starting at positive infinity, and ending at zero
			ConvexCollisionResult returnIntervalSet = ConvexCollisionResult.InvalidResult;
			volumeIndex = -1;

			// go through local volume and see if there is collision set
			for( int i=0;i<volumes.Count; ++ i)
			{
				ConvexVolume volume = volumes[ i ];

				// Volumes whose bounding sphere misses collisionBounds are skipped without any
				// plane tests.
				if( !collisionBounds.Intersects( volume.SphereBounds ) )
					continue;

				ConvexCollisionResult volumeResult;
				if( EPointCloudVolumeQueryFunc.CollideVertices == queryFunc )
				{
					volumeResult = CollideVerticesWithVolume( vertices, numVertices, ref vertsTransform, velocity, volume );
				}
				else
				{
					volumeResult = CollideEdgesWithVolume( vertices, numVertices, ref vertsTransform, velocity, volume );
				}

				// if the points collided with an smaller points of time, THEY COLLIDED WITH A DIFFERENT VOLUME
				// unless they have the same window edge, which can never happen anyway...
				bool bResultsOverlap = volumeResult.BaseResult.IntersectTime.OverlapsOpen( returnIntervalSet.BaseResult.IntersectTime );

				// The volume whose contact starts earliest wins and its index is returned;
				// volumeIndex stays -1 if no volume ever wins.
				bool bChangeResults = volumeResult.BaseResult.IntersectTime.Min < returnIntervalSet.BaseResult.IntersectTime.Min && volumeResult.BaseResult.IntersectTime.Max >= 0.0f;
				// change the results AND forget the closest volume so far
				if( bChangeResults )
				{
					returnIntervalSet = volumeResult;
					volumeIndex = i;
				}

				// if results overlap, make sure the eventual time union will increase the size of the containing interval
				if( bResultsOverlap )
				{
					returnIntervalSet.BaseResult.IntersectTime = Interval.UnionOfOverlappingIntervals( returnIntervalSet.BaseResult.IntersectTime, volumeResult.BaseResult.IntersectTime );
				}
			}
			t.Stop();
			return returnIntervalSet;
		}

		/// <summary>
		/// collide points with complex volume
		/// </summary>
		public static ConvexCollisionResult CollideEdgesWithVolumes( BoundingSphere collisionBounds, Vector3[] vertices, int numVertices, ref Matrix vertsTransform, Vector3 velocity, DynamicArray<ConvexVolume> volumes, out int volumeIndex )
		{
			return CollidePointCloudWithVolumes( collisionBounds, EPointCloudVolumeQueryFunc.CollideEdges, vertices, numVertices, ref vertsTransform, velocity, volumes, out volumeIndex );
		}


		public static ConvexCollisionResult CollideVerticesWithVolumes( BoundingSphere collisionBounds, Vector3[] vertices, int numVertices, ref Matrix vertsTransform, Vector3 velocity, DynamicArray<ConvexVolume> volumes, out int volumeIndex )
		{
			return CollidePointCloudWithVolumes( collisionBounds, EPointCloudVolumeQueryFunc.CollideVertices, vertices, numVertices, ref vertsTransform, velocity, volumes, out volumeIndex );
		}

		public static bool DoesConvexVolumePlaneExcludePolygon( ConvexVolume vol, CollisionMesh polyOwner, int polyIndex, Matrix polyToVol )
		{
			int numPlanes = vol.Planes.Length;
			DynamicArray<MeshLineSegment> poly = polyOwner.CollisionPolys[ polyIndex ];
			int numPts = poly.Count;
			// for each plane of the volume, test whether all vertices of the polygon are behind it
			// if they are, return true immediately as the polygon cannot be crossing the volume
			for( int p = 0; p < numPlanes; ++p )
			{
				int v = 0;
				for( ; v < numPts; ++v )
				{
					// transform v into the volume-local space
					Vector3 volSpaceVertex = Vector3.Transform( polyOwner.Points[ poly[ v ].StartIndex ], polyToVol );
					float dot = vol.Planes[ p ].plane.DotCoordinate( volSpaceVertex );
					// Inside a plane means DotCoordinate greater than -SmallEpsilon, so a vertex
					// must be more than SmallEpsilon behind a plane to count as outside it.
					if( dot > -CollisionHelpers.SmallEpsilon )
					{
						// as soon as one vert is within the plane, that plane is probably worthless,
						// and we shouldn't reject that volume
						break;
					}
				}

				// keep iterating through all planes
				if( v == numPts )
				{
					// if all the verts are outside at least one of the planes of the volume,
					// their polygon intersection MUST be zero
					return true;
				}
			}
			return false;
		}


		#endregion
		#region Collision With Point
		/// <summary>
		/// <paramref name="point"/> is in world space
		/// NOTE: Could be a point that is behind a plane(corner of volume) that doesn't hit all planes.. not quite an interval test anyway
		/// </summary>
		public static bool IsPointInsideMesh( Vector3 point, CollisionMesh mesh )
		{
			// test if it's inside the bounds in the first place. these can return false only, but not true without testing each individual volume:
			if( mesh.WorldSpaceBoundingSphere.Contains( point ) == ContainmentType.Disjoint )
			{
				return false;
			}

			Vector3 meshSpacePoint = Vector3.Transform( point, mesh.InvTransformMatrix );

			bool bInVolume;
			for( int vol = 0; vol < mesh.CollisionVolumes.Count; ++vol )
			{
				ConvexVolume volume = mesh.CollisionVolumes[ vol ];
				// The volume sphere is tested with the world-space point while the planes use the
				// mesh-space point.
				if( volume.SphereBounds.Contains( point ) != ContainmentType.Disjoint )
				{
					// :NOTE: each volume can do am independent check now, since they are just volumes with an identical ray influx domain
					bInVolume = true;

					// have to test all planes - micro radius doesn't work because point could be near an edge
					// on the volume, and already in the plane, and not pass this trivial test ) )
					ConvexVolume.CollisionPlane[] planeSet = volume.Planes;
					for( int plane=0;plane<planeSet.Length;++plane )
					{
						ConvexVolume.CollisionPlane planeObj = planeSet[ plane ];
						float distToPlaneForVert0 = planeObj.plane.DotCoordinate( meshSpacePoint );
						// A point lying exactly on a plane (distance 0) still counts as inside.
						if( distToPlaneForVert0 < 0.0f )
						{
							bInVolume = false;
							break;
						}
					}
					if( bInVolume )
					{
						return true;
					}
				}
			}
			return false;
		}
		#endregion Collision With Point
	}
}
#endregion
