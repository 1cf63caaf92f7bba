namespace GameWork.Geometry
{
	using System;
	using System.Linq;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;

	using GameWork.Serialization;

	/// <summary>
	/// A collection of points in 3D space, rendered for debug purposes as a set of connected lines
	/// </summary>
	public class LineMesh
	{
		#region Data

		/// <summary>
		/// The points defining the shape of this mesh
		/// </summary>
		[DiskSerializable]
		public DynamicArray<Vector3> Vertices;

		/// <summary>
		/// A transform to be added if the mesh is used to render an entity of some sort
		/// </summary>
		[DiskSerializable]
		public Matrix Transform;

		/// <summary>
		/// Whether the list of vertices should be interpreted as a closed shape
		/// </summary>
		[DiskSerializable]
		protected bool bClosed;

		/// <summary>
		/// Public wrapper for our closedness flag
		/// </summary>
		public bool Closed { get { return bClosed; } }

		#endregion

        #region Functions

		/// <summary>
		/// Return the number of edges in the mesh, worked out based on whether we're open or closed
		/// </summary>
		public int GetNumEdges()
		{
			// An open polyline of N points has N-1 edges and a closed one adds the edge back to
			// the first, so 4 points give 3 or 4. An empty open mesh gives -1.
			return bClosed ? Vertices.Count : Vertices.Count - 1;
		}
		
		#endregion

        #region Constructors

		/// <summary>
		/// Main construction function _ using just the transform, and an array of verts
		/// </summary>
		public LineMesh(Matrix xform, Vector3[] verts, bool bVertsRelativeToXForm, bool in_bClosed)
		{
			this.Construct(xform, verts, verts.Length, bVertsRelativeToXForm, in_bClosed);
		}

		/// <summary>
		/// Construction function using a dynamic array
		/// </summary>
		public LineMesh(Matrix xform, DynamicArray<Vector3> verts, bool bVertsRelativeToXForm, bool in_bClosed)
		{
			this.Construct(xform, verts.Data, verts.Count, bVertsRelativeToXForm, in_bClosed);
		}

		/// <summary>
		/// Construction function using a partial array and count, e.g. sweep the first N points from an array
		/// </summary>
		public LineMesh(Matrix xform, Vector3[] verts, int numVerts, bool bVertsRelativeToXForm, bool in_bClosed)
		{
			this.Construct(xform, verts, numVerts, bVertsRelativeToXForm, in_bClosed);
		}

		/// <summary>
		/// Copy constructor
		/// </summary>
		public LineMesh(LineMesh mesh)
		{
			// The source verts are already local to its transform, so passing true copies them
			// without re-inverting; the new mesh gets its own array.
			this.Construct(mesh.Transform, mesh.Vertices.Data, mesh.Vertices.Count, (true), mesh.Closed);
		}

		/// <summary>
		/// Default constructor - doesn't initialize anything!
		/// </summary>
		protected LineMesh()
		{

		}

		#endregion

        #region Functions

		/// <summary>
		/// Main construction function. Takes a matrix and array of vertices. The vertices are either
		/// already relative to the matrix, or in world space and moved into the matrix's local space.
		/// </summary>
		private void Construct(Matrix xform, Vector3[] verts, int numVerts, bool bVertsRelativeToXForm, bool in_bClosed)
		{
			this.Transform = xform;
			this.bClosed = in_bClosed;

			Matrix inverseMatrix;
			// A singular transform (for example zero scale) has no meaningful inverse, so
			// world-space verts only work with an invertible matrix.
			if (bVertsRelativeToXForm)
			{
				// If the verts are already in the coord system of the xform, they need no conversion
				inverseMatrix = Matrix.Identity;
			}
			else
			{
				// Otherwise, calculate the inverse so we can get the verts into the local space
				Matrix.Invert(ref xform, out inverseMatrix);
			}

			// Copy the verts into this mesh with their points moved into local space
			this.Vertices = new DynamicArray<Vector3>();
			// Setting Count sizes the array before the indexed writes; numVerts must not exceed
			// the source array length or the loop reads past it.
			this.Vertices.Count = numVerts;
			for (int i = 0; i < numVerts; ++i)
			{
				// With the identity matrix this is a plain copy, so relative verts are stored
				// unchanged.
				this.Vertices[i] = Vector3.Transform(verts[i], inverseMatrix);
			}
		}

		#endregion
	}
}
