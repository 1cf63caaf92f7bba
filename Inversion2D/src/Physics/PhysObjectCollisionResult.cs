using GameWork.Collision;

namespace Inversion2D.Physics {
	/// <summary>
	/// Stores the results of a collision of a shape query with a physics object
	/// </summary>
	public struct PhysObjectCollisionResult
	{
		/// <summary>
		/// Pointer to the object with which we collided against
		/// </summary>
		public ScriptableObject			Obj;

		/// <summary>
		/// Mesh result with collision time, normals, and collision points
		/// </summary>
		public MeshCollisionResult		MeshResult;

		/// <summary>
		/// Determines if this result contains a collision
		/// </summary>
		public bool						IsValid {
											// A result counts as a collision only when it names an
											// object; the mesh data is not checked.
											get { return Obj != null;
											}
										}

		/// <summary>
		/// Initialize this result struct
		/// </summary>
		public void		Init() {
			// Both fields are reset so a reused entry reads as empty.
			MeshResult = new MeshCollisionResult(ref ConvexCollisionResult.InvalidResult, null, -1);
			Obj = null;
		}
	}
}
