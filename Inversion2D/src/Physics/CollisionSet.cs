using System.Diagnostics.CodeAnalysis;
using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Threading;
using GameWork.Types;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Inversion2D.Physics
{
	[SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is the main collision interface" )]
	[SuppressMessage( "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "This is the main collision interface" )]
	public class CollisionSet
	{
		/// <summary>
		/// Twenty arrays of twenty results each are made up front; the pool runs
		/// ClearPhysObjCollisionResultArray on its items so stale hits do not carry into the next
		/// query.
		/// </summary>
		private const int PhysObjCollisionResultPoolSize = 20;
		private const int PhysObjCollisionResultEntrySize = 20;

		#region Squish


		public struct PotentialSquish
		{
			public PotentialSquish( ScriptableObject victim, ScriptableObject squisher )
			{
				Victim = victim;
				Squisher = squisher;
			}

			public ScriptableObject Victim;
			public ScriptableObject Squisher;
		}

		/// <summary>
		/// Filled during the frame and always emptied at the end of DoSquishChecks, so a pair
		/// queued this frame is checked once.
		/// </summary>
		public DynamicArray<PotentialSquish> SquishChecks_ThisFrame = new DynamicArray<PotentialSquish>( 100 );

		#endregion

		public Arena TheArena;
		public DynamicArray<Fighter> Fighters;

		public ObjectPool<PhysObjectCollisionResult[]> PhysObjCollisionResultPool;

		//NOTE: Make sure all collision functions clean up their PhysObjectCollisionResult pointers!!!

		private DynamicArray<DynamicArray<CollisionInfo>> PlanesBuffers = new DynamicArray<DynamicArray<CollisionInfo>>( 32 );


		public CollisionSet()
		{
			Fighters = new DynamicArray<Fighter>();
			InitPools();
		}

		~CollisionSet()
		{

		}
		// Just test collisions against everything individually. This isn't designed to be fast at all
		public CollisionResult GetCollision( MeshCollisionQuery query, bool bStopAtFirst = true )
		{
			CollisionResult result = new CollisionResult( this );
			result.SetDefaults();

			//Check arena
			if( ( query.Flags & CollisionQueryFlags.Arena ) != 0 )
			{
				result.ArenaResult = TheArena.GetBlockCollision( query );
			}

			//Check enemy fighters
			if( ( query.Flags & CollisionQueryFlags.Fighters ) != 0 )
			{
				// Tracks the earliest hit time so far. With bStopAtFirst a fighter is added only
				// when it hits earlier than every fighter before it, so which results get added
				// depends on list order.
				float prevMinTime = query.MaxTime;
				for( int i = 0; i < Fighters.Count; ++i )
				{
					Fighter f = Fighters[ i ];
					if( CollisionUtils.ShouldTestCollision( f, query.Mesh, query.Flags, query.IgnoreEntity, query.Mesh.CollisionGroup ) )
					{
						// Level AI fighters are tested only when the query also carries the
						// LevelAI flag; other fighters need only the Fighters flag.
						CollisionQueryFlags layerFlags = ( f.Controller.bLevelAI ) ? CollisionQueryFlags.AiFighters : CollisionQueryFlags.Fighters;

						if( ( query.Flags & layerFlags ) != 0 )
						{
							MeshCollisionResult singleFighterResult = query.Mesh.CollideTranslation2D( query.Velocity, f.CollisionMesh, query.BoundingSphere, query.MaxTime );

							// AE-41829: Sometimes bExits is true even if there's no collision
							// For now, let's just do this as a quick fix:
							if( singleFighterResult.ConvexResult.BaseResult.IntersectTime.Max >= 0.0f )
							{
								if( singleFighterResult.ConvexResult.BaseResult.IntersectTime.Min < prevMinTime )
								{
									result.AddPhysObjResult( f, ref singleFighterResult );
									prevMinTime = singleFighterResult.ConvexResult.BaseResult.IntersectTime.Min;
								}
								else if( !bStopAtFirst && singleFighterResult.ConvexResult.BaseResult.IntersectTime.Min < query.MaxTime )
								{
									result.AddPhysObjResult( f, ref singleFighterResult );
								}
							}

						}
					}
				}
			}

			//Check ScriblioObjects
			if( ( query.Flags & CollisionQueryFlags.PhysObjects ) != 0 )
			{
				TheArena.GetPhysObjectCollision( query, ref result );
			}

			// Sorting happens before the pickup pass, so only fighter and phys object results are
			// ordered; the pickup hit is kept apart in PickupResult.
			result.SortPhysObjResults();

			//Check pickups
			if( ( query.Flags & CollisionQueryFlags.Pickups ) != 0 )
			{
				float prevMinTime = query.MaxTime;
				for( int i = 0; i < TheArena.Pickups.Count; ++i )
				{
					Pickup p = TheArena.Pickups[ i ];
					if( p.IsActive() && !p.IsPendingDeactivation() && p.bCollide )
					{
						MeshCollisionResult pickupResult = query.Mesh.CollideTranslation2D( query.Velocity, p.CollisionMesh, query.BoundingSphere, query.MaxTime );

						if( pickupResult.Mesh != null && pickupResult.ConvexResult.BaseResult.IntersectTime.Min < prevMinTime && pickupResult.ConvexResult.BaseResult.IntersectTime.Max >= 0.0f )
						{
							result.PickupResult.TouchedPickup = p;
							prevMinTime = pickupResult.ConvexResult.BaseResult.IntersectTime.Min;
							// Only the first touched pickup in list order is recorded, not the
							// nearest.
							break;
						}
					}
				}
			}

			//FINISHED!

			return result;
		}

		/// <summary>
		/// Returns true only if this call appended to outPlanes; entries already in the caller's
		/// list are kept and not counted, so a reused list does not give a false hit.
		/// </summary>
		public bool OverlapCheck( MeshCollisionQuery query, bool bOneResultPerObject, DynamicArray<ObjectCollisionInfo> outPlanes )
		{
			int startCount = outPlanes.Count;

			if( ( query.Flags & CollisionQueryFlags.Arena ) != 0 )
			{
				ObjectCollisionInfo blockInfo = TheArena.BlockOverlapCheck( query.Mesh, query.Flags, ( ( int )query.Flags & ( int )CollisionQueryFlags.StaticGeometry ) != 0, ( ( int )query.Flags & ( int )CollisionQueryFlags.DynamicGeometry ) != 0, ( bOneResultPerObject ) ? null : outPlanes );
				// With one result per object the block check fills its own buffer and returns the
				// first block it overlaps, which is appended here.
				if( bOneResultPerObject && null != blockInfo.Object )
				{
					outPlanes.Add( blockInfo );
				}
			}

			if( ( query.Flags & CollisionQueryFlags.Fighters ) != 0 )
			{
				CollisionUtils.OverlapCheck( Fighters, query, bOneResultPerObject, outPlanes );
			}

			if( ( query.Flags & CollisionQueryFlags.PhysObjects ) != 0 )
			{
				CollisionUtils.OverlapCheck( TheArena.PhysObjects, query, bOneResultPerObject, outPlanes );
			}

			if( ( query.Flags & CollisionQueryFlags.Pickups ) != 0 )
			{
				CollisionUtils.OverlapCheck( TheArena.Pickups, query, bOneResultPerObject, outPlanes );
			}

			return outPlanes.Count != startCount;
		}

		public CollisionResult TraceLine( LineSegment line, CollisionQueryFlags flags, int ignoreCollisionGroup, ScriptableObject ignoreEntity )
		{
			CollisionResult result = new CollisionResult( this );
			result.SetDefaults();

			float tMax = 1.0f;
			// The direction is left as End - Start, not normalized, so a parameter of 0..1 spans
			// the segment from Start to End.
			Ray ray = new Ray( line.Start, line.End - line.Start );
			// The bounding sphere test needs a unit direction; its times are distances, so 0..segmentLength
			// spans the segment.
			float segmentLength = ray.Direction.Length();
			Ray sphereRay = new Ray( line.Start, segmentLength > 0.0f ? ray.Direction / segmentLength : ray.Direction );

			//Check arena
			if( ( flags & CollisionQueryFlags.Arena ) != 0 )
			{
				result.ArenaResult = CollisionUtils.IntersectLine<Arena.CollisionBlock>( this, TheArena.Blocks, line, flags, ignoreCollisionGroup, false ).ArenaResult;
				// AE-41829: Sometimes bExits is true even if there's no collision
				// For now, let's just do this as a quick fix:
				if( result.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Max >= 0.0f &&
					result.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Max <= 1.0f )
				{
					// Objects past the first arena hit are not reported, because each later
					// TraceLine is capped at this time.
					tMax = result.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min;
				}
				else
				{
					// An arena hit outside the segment is dropped, so the result reads as no arena
					// contact.
					result.SetDefaults();
				}
			}

			PhysObjectCollisionResult physresult = new PhysObjectCollisionResult();
			physresult.Init();

			//Check everyone else
			if( ( flags & CollisionQueryFlags.Fighters ) != 0 )
			{
				for( int i = 0; i < Fighters.Count; ++i )
				{
					Fighter f = Fighters[ i ];
					if( CollisionUtils.ShouldTestCollision( f, null, flags, null, ignoreCollisionGroup ) )
					{
						float? hit = f.CollisionMesh.WorldSpaceBoundingSphere.Intersects( sphereRay );
						// The bounding sphere is a cheap reject before tracing the full fighter
						// mesh.
						if( hit != null && hit >= 0.0f && hit <= segmentLength )
						{
							MeshCollisionResult fightresult = new MeshCollisionResult();
							if( f.CollisionMesh.TraceLine( ref ray, ref fightresult, tMax ) )
								result.AddPhysObjResult( f, ref fightresult );
						}
					}
				}
			}

			//Check ScriblioObjects
			if( ( flags & CollisionQueryFlags.PhysObjects ) != 0 )
			{
				for( int i = 0; i < TheArena.PhysObjects.Count; ++i )
				{
					ScriptableObject o = TheArena.PhysObjects[ i ];
					MeshCollisionResult objresult = new MeshCollisionResult();
					if( o.CollisionMesh.TraceLine( ref ray, ref objresult, tMax ) )
						result.AddPhysObjResult( o, ref objresult );
				}
			}

			//Check pickups
			if( ( flags & CollisionQueryFlags.Pickups ) != 0 )
			{
				for( int i = 0; i < TheArena.Pickups.Count; ++i )
				{
					Pickup p = TheArena.Pickups[ i ];
					MeshCollisionResult pickupResult = new MeshCollisionResult();
					if( p.CollisionMesh.TraceLine( ref ray, ref pickupResult, tMax ) )
						result.AddPhysObjResult( p, ref pickupResult );
				}
			}

			return result;
		}

		//This is DEC and for debugging. Don't call it otherwise. You have been warned
		public bool IsPointInsideAnyMesh( Vector3 point, CollisionQueryFlags flags, int ignoreCollisionGroup, ScriptableObject ignoreEntity )
		{
			if( ( flags & CollisionQueryFlags.Arena ) != 0 )
			{
				for( int i = 0; i < TheArena.Blocks.Count; ++i )
				{
					Arena.CollisionBlock block = TheArena.Blocks[ i ];
					// A collision group of 0 ignores no group; any other value skips meshes in
					// that group. The first mesh found containing the point returns true.
					if( block.bCollide && !ReferenceEquals( ignoreEntity, block ) && ( ignoreCollisionGroup == 0 || ignoreCollisionGroup != block.CollisionMesh.CollisionGroup ) &&
						( block.Flags & Arena.CollisionBlock.EBlockFlags.Collision ) != 0 && CollisionHelpers.IsPointInsideMesh( point, block.CollisionMesh ) )
						return true;
				}
			}
			if( ( flags & CollisionQueryFlags.Fighters ) != 0 )
			{
				for( int i = 0; i < Fighters.Count; ++i )
				{
					Fighter f = Fighters[ i ];
					if( !ReferenceEquals( ignoreEntity, f ) && ( ignoreCollisionGroup == 0 || ignoreCollisionGroup != f.CollisionMesh.CollisionGroup ) &&
						CollisionHelpers.IsPointInsideMesh( point, f.CollisionMesh ) )
						return true;
				}
			}
			if( ( flags & CollisionQueryFlags.PhysObjects ) != 0 )
			{
				for( int i = 0; i < TheArena.PhysObjects.Count; ++i )
				{
					ScriptableObject o = TheArena.PhysObjects[ i ];
					if( !ReferenceEquals( ignoreEntity, o ) && ( ignoreCollisionGroup == 0 || ignoreCollisionGroup != o.CollisionMesh.CollisionGroup ) &&
						CollisionHelpers.IsPointInsideMesh( point, o.CollisionMesh ) )
						return true;
				}
			}
			if( ( flags & CollisionQueryFlags.Pickups ) != 0 )
			{
				for( int i = 0; i < TheArena.Pickups.Count; ++i )
				{
					Pickup p = TheArena.Pickups[ i ];
					if( !ReferenceEquals( ignoreEntity, p ) && ( ignoreCollisionGroup == 0 || ignoreCollisionGroup != p.CollisionMesh.CollisionGroup ) &&
						CollisionHelpers.IsPointInsideMesh( point, p.CollisionMesh ) )
						return true;
				}
			}
			return false;
		}

		public void GetScriptableObjects( Vector3 queryOrigin, float queryRadius, CollisionQueryFlags flags, DynamicArray<ScriptableObject> outFighters )
		{
			GetScriptableObjects( new BoundingSphere( queryOrigin, queryRadius ), flags, outFighters );
		}

		public void GetScriptableObjects( BoundingSphere querySphere, CollisionQueryFlags flags, DynamicArray<ScriptableObject> outFighters )
		{
			if( ( flags & CollisionQueryFlags.Arena ) != 0 )
			{
				GetScriptableObjects<Arena.CollisionBlock>( TheArena.Blocks, querySphere, flags, outFighters );
			}

			if( ( flags & CollisionQueryFlags.Fighters ) != 0 )
			{
				GetScriptableObjects<Fighter>( Fighters, querySphere, flags, outFighters );
			}

			if( ( flags & CollisionQueryFlags.PhysObjects ) != 0 )
			{
				GetScriptableObjects<ScriptableObject>( TheArena.PhysObjects, querySphere, flags, outFighters );
			}

			if( ( flags & CollisionQueryFlags.Pickups ) != 0 )
			{
				GetScriptableObjects<Pickup>( TheArena.Pickups, querySphere, flags, outFighters );
			}
		}

		/// <summary>
		/// Appends to outResults without clearing it, so an object in more than one checked list
		/// can appear more than once.
		/// </summary>
		public void GetScriptableObjects<T>( DynamicArray<T> checkObjects, BoundingSphere querySphere, CollisionQueryFlags flags, DynamicArray<ScriptableObject> outResults )
			where T : ScriptableObject
		{
			for( int i = 0; i < checkObjects.Count; i++ )
			{
				ScriptableObject obj = checkObjects[ i ];
				if( IntersectsScriptableObject( querySphere, obj ) )
				{
					outResults.Add( obj );
				}
			}
		}

		public bool IntersectsAnyFighter( BoundingSphere querySphere )
		{
			for( int i = 0; i < Fighters.Count; i++ )
			{
				Fighter f = Fighters[ i ];
				if( IntersectsScriptableObject( querySphere, f ) )
					return true;
			}
			return false;
		}

		/// <summary>
		/// Tests the sphere's bounding overlap first, then the sphere's centre inside the mesh,
		/// then each edge of the mesh outline. The mesh must have at least one point.
		/// </summary>
		public static bool IntersectsScriptableObject( BoundingSphere querySphere, ScriptableObject obj )
		{
			if( obj.CollisionMesh.WorldSpaceBoundingSphere.Intersects( querySphere ) )
			{
				if( obj.CollisionMesh.ContainsPoint( querySphere.Center ) )
					return true;

				// We assume the collision mesh is convex, 
				// so if none of the sphere's cross a line, then the sphere must be contained in the interior

				Vector3[] points = obj.CollisionMesh.Points;
				int numPoints = points.Length;
				LineSegment line = new LineSegment();
				line.End = Vector3.Transform( points[ 0 ], obj.CollisionMesh.TransformMatrix );

				for( int i = 0; i < numPoints; ++i )
				{
					line.Start = line.End;

					// Note: At this point, we know that the sphere does not contain the center of the mesh.
					// Thus, if the sphere contains one of the vertices, it must intersect with an edge.
					if( querySphere.Contains( line.Start ) != ContainmentType.Disjoint ) return true;

					// The modulo wraps the last edge back to the first point, closing the outline.
					line.End = Vector3.Transform( points[ ( i + 1 ) % numPoints ], obj.CollisionMesh.TransformMatrix );

					float t = LineSegmentCollision.GetSphereIntersectionCoordinate( line, querySphere );
					if( t >= 0.0f && t <= 1.0f )
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// For each queued pair, repeatedly pushes the victim out of arena blocks. If it is still
		/// overlapping after four attempts it is killed, and if it was pushed between opposing
		/// surfaces it is moved back toward where it started.
		/// </summary>
		public void DoSquishChecks( GameWorld world )
		{
			DynamicArray<CollisionInfo> planes1 = BorrowCollisionBuffer();
			DynamicArray<CollisionInfo> planes2 = BorrowCollisionBuffer();
			for( int i = 0; i < SquishChecks_ThisFrame.Count; i++ )
			{
				PotentialSquish squish = SquishChecks_ThisFrame[ i ];
				if( squish.Victim.IsActive() && !squish.Victim.IsPendingDeactivation() )
				{
					ScriptableObject victim = squish.Victim;
					Matrix originalMat = victim.GetTransform();

					CollisionQueryFlags checkLayers = CollisionQueryFlags.AllLayers;
					if( victim is Fighter )
					{
						checkLayers = ( ( Fighter )victim ).LayersToCollideAgainst;
					}
					else if( victim is Arena.CollisionBlock )
					{
						checkLayers = ( ( Arena.CollisionBlock )victim ).Layers;
					}

					// planes2 gathers every distinct penetrating plane across all attempts for
					// this victim, so opposing walls seen on different attempts still count.
					planes2.Count = 0; //We don't care about previous results
					bool bFoundResult = false;
					bool bNeedsBackup = false;
					const int attemptLimit = 4;
					for( int loop = 0; loop < attemptLimit; loop++ )
					{
						bFoundResult = false;
						bNeedsBackup = false;
						planes1.Count = 0;
						CollisionUtils.OverlapCheck_PenetrationBased( world.TheArena.Blocks, victim.CollisionMesh, CollisionQueryFlags.Arena | checkLayers, victim,
							victim.CollisionMesh.CollisionGroup, planes1 );

						// Remove all planes from checks in planes2
						for( int planeIndex = 0; planeIndex < planes1.Count; ++planeIndex )
						{
							if( planes1[ planeIndex ].Penetration <= 0.0f )
								continue;

							bool bFoundMatchingPlane = false;
							for( int otherPlaneIndex = 0; otherPlaneIndex < planes2.Count; ++otherPlaneIndex )
							{
								// A plane counts as already seen only if both the block and the
								// plane match.
								if( ReferenceEquals( planes1[ planeIndex ].Object, planes2[ otherPlaneIndex ].Object ) &&
									planes1[ planeIndex ].Plane == planes2[ otherPlaneIndex ].Plane )
								{
									bFoundMatchingPlane = true;
									break;
								}
							}
							if( !bFoundMatchingPlane )
							{
								planes2.Add( planes1[ planeIndex ] );
							}
						}

						Vector3 combinedBackup = new Vector3();
						// With more than one surface, look for opposing pairs to back out along
						if( planes2.Count > 1 )
						{
							for( int p1Index = 0; p1Index < planes2.Count; ++p1Index )
							{
								CollisionInfo plane1 = planes2[ p1Index ];

								for( int p2Index = 0; p2Index < planes2.Count; ++p2Index )
								{
									if( p1Index == p2Index )
										continue;

									CollisionInfo plane2 = planes2[ p2Index ];

									// Ignore any parallel surfaces
									float dot = Vector3.Dot( plane1.Plane.Normal, plane2.Plane.Normal );
									// A negative dot means the normals face against each other, so
									// the victim is wedged between two surfaces. Summing and
									// negating the pair gives a direction out of the wedge.
									if( dot < 0.0f )
									{
										bNeedsBackup = true;
										combinedBackup = combinedBackup - ( plane1.Plane.Normal + plane2.Plane.Normal );
										// No need to check p1Index's opposition again
										break;
									}
								}
							}
						}

						// Check if we're already backed up complete along a valid range
						if( bNeedsBackup && combinedBackup.LengthSquared() < 0.00048828125f )
						{
							bNeedsBackup = false;
						}

						// If we found something overlapping and the overlaps are complimentary, backout again!
						if( bNeedsBackup )
						{
							// The step is a fixed length of 0.015625 along the combined direction
							// however deep the overlap is. The overlap is then recomputed so the
							// per-plane pass below sees the moved position.
							combinedBackup.Normalize();
							combinedBackup = combinedBackup * 0.015625f;
							victim.SetTransform( victim.GetTransform() * Matrix.CreateTranslation( combinedBackup ) );
							bFoundResult = false;
							planes1.Count = 0;
							CollisionUtils.OverlapCheck_PenetrationBased( world.TheArena.Blocks, victim.CollisionMesh, CollisionQueryFlags.Arena | checkLayers, victim,
							victim.CollisionMesh.CollisionGroup, planes1 );
						}

						// Try to back out if there's *any* overlaps... we found a less intrusive option to fix the overlaps.
						for( int planeIndex = 0; planeIndex < planes1.Count; ++planeIndex )
						{
							CollisionInfo p = planes1[ planeIndex ];
							if( p.Penetration <= 0.0f )
								continue;

							bFoundResult = true;
							// Pushing the victim out of an object it is not attached to also
							// detaches it from its current parent.
							if( !victim.IsAttachedTo( p.Object, false ) )
							{
								victim.Detach();
							}

							// Pushes back by 1.5 times the penetration along the plane normal, but
							// never less than 0.00048828125. For example, a penetration of 0.1
							// moves 0.15, and 0.0001 moves the minimum 0.00048828125.
							Vector3 adjustBackupAmount = -System.Math.Max( p.Penetration * 1.5f, 0.00048828125f ) * p.Plane.Normal;
							victim.SetTransform( victim.GetTransform() * Matrix.CreateTranslation( adjustBackupAmount ) );
						}

						if( !bFoundResult )
						{
							// Found a solution!
							break;
						}
					}

					// If we didn't find anything, KILL!!
					if( bFoundResult )
					{
						// Every attempt still found a penetrating plane, so the victim could not
						// be freed.
						Squish( world, squish.Victim, squish.Squisher );
						continue;
					}

					// We want to figure out if we ended up getting the victim stuck in more walls, and to retain it's window-flip behaviors if nothing more intrusive happens
					else if( bNeedsBackup )
					{
						// Generally we only get into this state if the victim is already embedded into a wall. 
						// All of that being the case, let's use a radical backout, we check all directions until we find one that solves our problem:)
						victim.Move( world, CollisionQueryFlags.StaticGeometry | CollisionQueryFlags.DynamicGeometry | checkLayers, Matrix.CreateTranslation( originalMat.Translation - victim.GetTransform().Translation ),
							false );
					}
				}
			}
			ReturnCollisionBuffer( planes1 );
			ReturnCollisionBuffer( planes2 );
			SquishChecks_ThisFrame.Count = 0;
		}

		public void Squish( GameWorld world, ScriptableObject obj, ScriptableObject squisher )
		{
			DamageEvent damageEvent = new DamageEvent();
			damageEvent.Source = squisher;
			damageEvent.AttackID = world.GetNextAttackID();
			damageEvent.DamageDesc = new DamageDescriptor();
			// The amount is set far above any health value so the hit is lethal, and the filter
			// lets it apply to any recipient.
			damageEvent.DamageDesc.DamageAmount = 100000; // MORE THAN ENOUGH TO KILLLL!!!
			damageEvent.DamageDesc.Filter = EDamageRecipient.All;
			damageEvent.DamageDesc.Name = "squish";
			damageEvent.DamageDesc.Type = EDamageType.Default;
			damageEvent.DamageScale = 1.0f;
			damageEvent.Origin = obj.CollisionMesh.WorldSpaceBoundingSphere.Center;

			obj.TryTakeDamage( ref damageEvent, world );
		}

		#region Pools

		private void InitPools()
		{
			// A second call leaves the existing pools untouched.
			if( PhysObjCollisionResultPool != null ) return;

			PhysObjCollisionResultPool = new ObjectPool<PhysObjectCollisionResult[]>( PhysObjCollisionResultPoolSize, ClearPhysObjCollisionResultArray );
			for( int i = 0; i < PhysObjCollisionResultPoolSize; i++ )
			{
				PhysObjCollisionResultPool.AddItem( new PhysObjectCollisionResult[ PhysObjCollisionResultEntrySize ] );
			}

			//Init static planes buffers
			{
				// Count is raised to Capacity first so that each of the 32 slots can be assigned
				// through the indexer.
				PlanesBuffers.Count = PlanesBuffers.Capacity;
				for( int i = 0; i < PlanesBuffers.Capacity; i++ )
				{
					PlanesBuffers[ i ] = new DynamicArray<CollisionInfo>( 32 );
				}
			}
		}

		private static void ClearPhysObjCollisionResultArray( PhysObjectCollisionResult[] item )
		{
			for( int i = 0; i < item.Length; ++i )
			{
				item[ i ].Init();
			}
		}

		public DynamicArray<CollisionInfo> BorrowCollisionBuffer()
		{
			// In case we run out of buffers, make a new one.
			if( PlanesBuffers.Count == 0 )
			{
				// AE-44600: Sometimes we need to allocate more buffers.
				DynamicArray<CollisionInfo> buf = new DynamicArray<CollisionInfo>( 32 );
				return buf;
			}
			return PlanesBuffers.PopLast();
		}

		public void ReturnCollisionBuffer( DynamicArray<CollisionInfo> buffer )
		{
			PlanesBuffers.Add( buffer );
			// The count is reset on return, so a borrowed buffer always starts empty.
			buffer.Count = 0;
		}

		#endregion
	}
}
