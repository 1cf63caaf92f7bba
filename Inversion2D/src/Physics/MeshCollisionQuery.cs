using System;
using Microsoft.Xna.Framework;
using GameWork.Collision;

namespace Inversion2D.Physics {
	/// <summary>
	/// This structure stores everything required to perform a sweeped mesh query against the grid
	/// </summary>
	public struct		MeshCollisionQuery {

		/// <summary>
		/// Starting mesh
		/// </summary>
		public CollisionMesh		Mesh;

		/// <summary>
		/// Sweep vector
		/// </summary>
		public Vector3				Velocity;

		/// <summary>
		/// Subset of object types to consider when performing the collision detection
		/// </summary>
		public CollisionQueryFlags	Flags;

		/// <summary>
		/// Ignore all collisions with this object
		/// </summary>
		public ScriptableObject		IgnoreEntity;

		/// <summary>
		/// Bounding sphere for querying a relevant area of the grid
		/// </summary>
		public BoundingSphere		BoundingSphere;

		/// <summary>
		/// Maximal time to consider for a collision event
		/// </summary>
		public float				MaxTime;

		/// <summary>
		/// Simple constructor
		/// </summary>
		/// <param name="mesh">Starting mesh</param>
		/// <param name="velocity">Sweep vector</param>
		/// <param name="maxTime">Max time that we consider for collisions</param>
		/// <param name="flags">Subset of object types to consider when performing the collision detection</param>
		/// <param name="ignoreEntity">Ignore all collisions with this object</param>
		public			MeshCollisionQuery(CollisionMesh mesh, Vector3 velocity, float maxTime, CollisionQueryFlags flags, ScriptableObject ignoreEntity) {
			Mesh = mesh;
			Velocity = velocity;
			Flags = flags;
			IgnoreEntity = ignoreEntity;
			MaxTime = maxTime;

			// Compute bounding sphere
			Vector3		TranslationSweep = velocity * maxTime;
			float		SweepVectorLength = TranslationSweep.Length();
			// The sphere is centred halfway along the sweep and grown by half its length, so it
			// holds the mesh's sphere at both ends; a radius 1 mesh moving 4 units gives radius 3
			// at the midpoint.
			float		Radius = mesh.WorldSpaceBoundingSphere.Radius + 0.5f * SweepVectorLength;
			Vector3		Center = mesh.WorldSpaceBoundingSphere.Center + 0.5f * TranslationSweep;

			BoundingSphere = new BoundingSphere(Center, Radius);
		}
	}
}
