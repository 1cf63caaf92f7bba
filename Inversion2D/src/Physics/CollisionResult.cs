using System;
using System.Linq;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Collision;
using GameWork.Sort;
using GameWork.Types;

namespace Inversion2D.Physics {
	/// <summary>
	/// Stores the results of a collision between a query and the world. Even though this structure contains references, you don't need to dispose it
	/// </summary>
	public struct		CollisionResult {

		/// <summary>
		/// Stores the results of a collision against the Arena
		/// </summary>
		public ArenaCollisionResult			ArenaResult;

		/// <summary>
		/// Stores the result of a shape query against the physics object grid. This array can be sorted.
		/// </summary>
		public PhysObjectCollisionResult[]	PhysObjectResult;

		/// <summary>
		/// Stores the pickup of a touched pickup object
		/// </summary>
		public PickupCollisionResult		PickupResult;

		/// <summary>
		/// Pointer to the collision world that generated this result. Used to return the result arrays to their pool
		/// </summary>
		CollisionSet						CollisionWorld;

		/// <summary>
		/// Initialization
		/// </summary>
		public		CollisionResult(CollisionSet collisionWorld) {
			ArenaResult = new ArenaCollisionResult();
			PhysObjectResult = null;
			PickupResult = new PickupCollisionResult();
			// The set is kept only so Cleanup can return the array to its pool.
			CollisionWorld = collisionWorld;
		}

		/// <summary>
		/// Set all the collision status variables to their default values
		/// </summary>
		public void		SetDefaults() {
			ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime = Interval.InvalidInterval;
			ArenaResult.EdgeIndex = -1;
			// Drops the array without returning it to the pool; call Cleanup first if it came from
			// the pool.
			PhysObjectResult = null;
		}

		/// <summary>
		/// Release this structure's dynamic memory
		/// </summary>
		public void		Cleanup() {
			if ( PhysObjectResult != null ) {
				// The array is returned to the pool but the reference is kept, so it must not be
				// used after Cleanup.
				CollisionWorld.PhysObjCollisionResultPool.ReturnItem(PhysObjectResult);
			}
		}

		/// <summary>
		/// Determine if we have any collision with a subset of the world objects
		/// </summary>
		/// <param name="flags">Set of collision channels that determine which objects we care about</param>
		/// <param name="timeLimit">Only intersections within the interval [0.0f, timeLimit] are considered</param>
		public bool		HasCollisionWithinTimeLimit(CollisionQueryFlags flags, float timeLimit) {
			Interval		TimeInterval = new Interval(0.0f, timeLimit);

			// Check the Arena first
			if ( (flags & CollisionQueryFlags.Arena) != 0 ) {
				if (		ArenaResult.Block != null
						&&	ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Overlaps(TimeInterval)) {
					return true;
				}
			}

			// Check Physics objects
			bool			bTestFighters = (flags & CollisionQueryFlags.Fighters) != 0;
			bool			bTestPhysObj = (flags & CollisionQueryFlags.PhysObjects) != 0;
			if ( bTestFighters || bTestPhysObj ) {
				if ( PhysObjectResult != null ) {
					for (int ColIndex = PhysObjectResult.Length, i = 0; i < ColIndex; i++)
					{
						// Only valid objects
						if ( PhysObjectResult[i].IsValid ) {
							// Filter out objects by type
							bool			bFighter = PhysObjectResult[i].Obj is Fighter;
							// Fighters and other physics objects are filtered by separate flags.
							if ( bFighter && !bTestFighters ) {
								continue;
							} else if ( !bFighter && !bTestPhysObj ) {
								continue;
							}

							// Determine intersection
							if ( PhysObjectResult[i].MeshResult.ConvexResult.BaseResult.IntersectTime.Overlaps(TimeInterval) ) {
								return true;
							}
						}
					}
				}
			}

			// Pickups are checked last and ignore the time limit.
			return (flags & CollisionQueryFlags.Pickups) != 0 && PickupResult.TouchedPickup != null;
		}

		/// <summary>
		/// Add a physics object result entry in the first available position
		/// </summary>
		/// <param name="entity">Object that was collided with</param>
		/// <param name="meshResult">Mesh result to be copied into the arrays</param>
		public void		AddPhysObjResult(ScriptableObject entity, ref MeshCollisionResult meshResult) {

			//
			// Resize the array if it's full
			//
			int				InsertIndex = 0;
			if ( PhysObjectResult == null ) {
				PhysObjectResult = CollisionWorld.PhysObjCollisionResultPool.GetItem();
			} else if ( PhysObjectResult[PhysObjectResult.Length - 1].IsValid ) {
				InsertIndex = PhysObjectResult.Length;
				// Doubling the length puts the new entry at the old length; for 4 entries it grows
				// to 8 and writes slot 4.
				Array.Resize(ref PhysObjectResult, InsertIndex * 2);
			} else {
				// Array is not full
				for (int i = 0; i < PhysObjectResult.Length; i++) {
					if ( !PhysObjectResult[i].IsValid ) {
						InsertIndex = i;
						break;
					}
				}
			}

			//
			// Add the actual result
			//
			PhysObjectResult[InsertIndex].Obj = entity;
			PhysObjectResult[InsertIndex].MeshResult = meshResult;
		}
		
		/// <summary>
		/// Add a physics object result entry in the first available position
		/// </summary>
		/// <param name="result">Result entry to be copied into the arrays</param>
		public void		AddPhysObjResult(ref PhysObjectCollisionResult result)
		{
			AddPhysObjResult(result.Obj, ref result.MeshResult);
		}

		/// <summary>
		/// Sort the physics object array according to collision time they occurred
		/// </summary>
		public void		SortPhysObjResults() {
			if ( PhysObjectResult == null ) {
				return;
			}

			int				ValidCount = 0;
			// Counts only the leading valid entries, relying on them being packed at the front.
			for (int i = 0; i < PhysObjectResult.Length && PhysObjectResult[i].Obj != null; i++) {
				ValidCount = i + 1;
			}

			Sort<PhysObjectCollisionResult>.SelectionSort(PhysObjectResult, ValidCount, PhysObjCollisionSorter);
		}

		private class PhysObjResultComparer : GameWork.Types.TypeComparer<PhysObjectCollisionResult, PhysObjectCollisionResult> {
			public int Compare(PhysObjectCollisionResult a, PhysObjectCollisionResult b)
			{
				if ( b.Obj == null ) {
					// Entries without an object sort after those with one, keeping valid results
					// at the front.
					return a.Obj == null ? 0 : -1;
				}
				if ( a.Obj == null ) {
					return +1;
				}

				// Ordered by the earliest time in each collision interval.
				return TimeComparer.Compare(a.MeshResult.ConvexResult.BaseResult.IntersectTime.Min, b.MeshResult.ConvexResult.BaseResult.IntersectTime.Min);
			}

			FloatComparer		TimeComparer = new FloatComparer();
		}

		private static PhysObjResultComparer		PhysObjCollisionSorter = new PhysObjResultComparer();
	}
}
