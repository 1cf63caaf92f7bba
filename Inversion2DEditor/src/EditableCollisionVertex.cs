using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Graphics;
using GameWork.Geometry;
using GameWork.Collision;


namespace Inversion2DEditor
{
    //--------------------------------------------------------------------------------------
    public class EditableCollisionVertex : EditableObject
    {
        //======================================================================================
        //======================================================================================
        [Transactable]
        public int              VertexIndex;
        [Transactable]
        public Vector3          Location;
        [Transactable]
        public Guid             BlockGuid;  //guid of owning block

        //======================================================================================
        private PointListControlProxy Visual;

        //======================================================================================
        public EditableCollisionBlock GetOwningBlock() { return (EditableCollisionBlock)UndoSystem.GetUndoSystem().GetObject(BlockGuid); }

        //======================================================================================
        public int GetVertexIndex() { return VertexIndex; }

        //////////////////////////////////////////////////////////////////////////
        public EditableCollisionVertex(bool bCreateGuid, EditableCollisionBlock block, int vertexIndex)
            :base(bCreateGuid)
        {
            BlockGuid = block.GetEditingGuid();
            VertexIndex = vertexIndex;
            Location = block.ControlPoints[vertexIndex];

            CreateVisual();
        }

        //////////////////////////////////////////////////////////////////////////
        public EditableCollisionVertex()
            :base(false)
        { }

        //////////////////////////////////////////////////////////////////////////
        //! Destructor
        public override void Destroy()
        {
            base.Destroy();

            // Clean up our visual stuff
            if(null != Visual)
            {
                Visual.Destroy();
            }
        }

        //////////////////////////////////////////////////////////////////////////
        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            // Undo/redo restores the Transactable fields, and this pushes the restored Location
            // back into the block and the visual.
            SetLocalLocation(Location);
        }

        //////////////////////////////////////////////////////////////////////////
        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);

            // The visual is not among the Transactable fields, so a recreated object has to build
            // its own.
            CreateVisual();
        }

        //////////////////////////////////////////////////////////////////////////
        public Vector3 GetLocalLocation()
        {
            EditableCollisionBlock block = GetOwningBlock();

            // An out-of-range index keeps the cached Location instead of throwing.
            if(VertexIndex >= 0 && VertexIndex < block.ControlPoints.Count)
            {
                // Get the vert position since the block could have changed it after undo/redo
                Location = block.ControlPoints[VertexIndex];
            }
            else
            {
                // Vert is out of bounds
            }
            return Location;
        }

        //////////////////////////////////////////////////////////////////////////
        /// Returns the world position of this vertex
        public Vector3 GetWorldLocation()
        {
            return Vector3.Transform(GetLocalLocation(), GetOwningBlock().TransformMatrix);
        }

        //////////////////////////////////////////////////////////////////////////
        public bool SetLocalLocation(Vector2 point)
        {
            return SetLocalLocation(new Vector3(point.X, point.Y, 0.0f));
        }
        //////////////////////////////////////////////////////////////////////////
        public bool SetLocalLocation(Vector3 point)
        {
            // The check runs before anything is written, so a refused move leaves both the cache
            // and the block's points unchanged.
            if (AdjacentEdgesWouldIntersectOtherEdges(point))
                return false;

            // Set our vertex location in our cache (but we still need to actually set it in the control_points array as well(next 2 lines)
            Location = point;

            EditableCollisionBlock block = GetOwningBlock();

            if(VertexIndex >= 0 && VertexIndex < block.ControlPoints.Count)
            {
                block.ControlPoints[VertexIndex] = point;
            }
            else
            {
                // Vert is out of bounds
            }

            UpdateVisual();

            // Now update the block
            return block.UpdateBlock(block.bClosed);
        }

        //////////////////////////////////////////////////////////////////////////
        public bool SetWorldLocation(Vector2 point)
        {
            return SetWorldLocation(new Vector3(point.X, point.Y, 0.0f));
        }
        //////////////////////////////////////////////////////////////////////////
        public bool SetWorldLocation(Vector3 point)
        {
            // Transform the vertex into the block's space
            EditableCollisionBlock block = GetOwningBlock();
            // The owning block's inverse transform brings the point into block space, because both
            // ControlPoints and the intersection test work in local space.
            Vector3 localPoint = Vector3.Transform(point, block.InvTransformMatrix);

            // Make sure we aren't altering the line in a way which would cause it to self-intersect
            if(AdjacentEdgesWouldIntersectOtherEdges(localPoint))
            {
                return false;
            }

            Location = localPoint;

            if(VertexIndex >= 0 && VertexIndex < block.ControlPoints.Count)
            {
                block.ControlPoints[VertexIndex] = localPoint;
            }
            else
            {
                // Vert is out of bounds
            }

            UpdateVisual();

            // Now update the block
            return block.UpdateBlock(block.bClosed);
        }

        //////////////////////////////////////////////////////////////////////////
        public override void Refresh()
        {
            EditableCollisionBlock block = GetOwningBlock();

            // Look up our vertex loc in the list
            if(VertexIndex >= 0 && VertexIndex < block.ControlPoints.Count)
            {
                // Writing the point back through SetLocalLocation also reruns the intersection
                // check and rebuilds the block.
                SetLocalLocation(block.ControlPoints[VertexIndex]);

                if(null == Visual)
                {
                    CreateVisual();
                }
            }
            else
            {
                // Hmmm... vertex is out of bounds for some reason.
            }
        }
        //////////////////////////////////////////////////////////////////////////
        //! Returns true if any of the verts moved, false otherwise
        public override bool Translate(Vector3 translation)
        {
            // Since vertices can be transformed, to move a vertex a vector V, we must actually keep in local space for this block, we must translate V into local space for it
            Vector3 localTranslation = Vector3.TransformNormal(translation, GetOwningBlock().InvTransformMatrix);

            // TransformNormal drops the block's translation, so only the delta is rotated and
            // scaled into local space, not moved by the block origin.
            return SetLocalLocation(Location + localTranslation);
        }
        //////////////////////////////////////////////////////////////////////////
        public override bool Transform(Matrix transform)
        {
            // Vertices only move by translation; whole-shape transforms return success without
            // changing anything.
            return true;
        }
        //////////////////////////////////////////////////////////////////////////
        public override bool SetTransform(Matrix transform)
        {
            return true;
        }
        //////////////////////////////////////////////////////////////////////////
        public override Matrix GetTransform()
        {
            return Matrix.Identity;
        }

        //////////////////////////////////////////////////////////////////////////
        //! Returns true if the vertex can be translated without the block intersecting itself
        public bool CanBeTranslated(Vector2 translation)
        {
            return CanBeTranslated(new Vector3(translation, 0.0f));
        }

        //////////////////////////////////////////////////////////////////////////
        //! Returns true if the vertex can be translated without the block intersecting itself
        public bool CanBeTranslated(Vector3 translation)
        {
            // The translation is added to the local Location without conversion, so it must
            // already be in block space, unlike Translate.
            return CanBeMovedTo(Location + translation);
        }

        //////////////////////////////////////////////////////////////////////////
        //! Returns true if the vertex can be moved there without the block intersecting itself
        public bool CanBeMovedTo(Vector2 newLocation)
        {
            return CanBeMovedTo(new Vector3(newLocation, 0.0f));
        }

        //////////////////////////////////////////////////////////////////////////
        //! Returns true if the vertex can be moved there without the block intersecting itself
        public bool CanBeMovedTo(Vector3 newLocation)
        {
            return !AdjacentEdgesWouldIntersectOtherEdges(newLocation);
        }

        //////////////////////////////////////////////////////////////////////////
        //! Returns true if the proposed vertex location puts the edges adjacent to this vertex on a collision course with any edge on the polygon
        //@param[in] newLocation a vector in _local_space_
        //@return true if one of the edges adjacent to this vertex would intersect another edge of the block formed by specifying newLocation for this vertex's location
        private bool AdjacentEdgesWouldIntersectOtherEdges(Vector3 newLocation)
        {
            bool bPrevEdge = false;
            bool bNextEdge = false;
            EditableCollisionBlock block  = GetOwningBlock();
            DynamicArray<Vector3> aPolygonEdges = block.ControlPoints;

            // If the block has less than 3 vertices, there can't be any self-intersections
            if(aPolygonEdges.Count < 3) return false;

            // Figure out if we're the first, last, or a middle vertex
            bNextEdge = block.bClosed || VertexIndex < aPolygonEdges.Count - 1;
            // An open line has no edge before its first vertex and none after its last; a closed
            // block wraps, so every vertex has both.
            bPrevEdge = block.bClosed || VertexIndex > 0;

            // Construct our prev and next line segments, check each of them for self-intersection
            int prevVertIndex = bPrevEdge ? (VertexIndex - 1 + aPolygonEdges.Count) % aPolygonEdges.Count : -1;
            // The next edge starts at this vertex, so it shares this vertex's index; -1 means
            // there is no edge to skip.
            int nextVertIndex = bNextEdge ? VertexIndex : -1;
            if(bPrevEdge)
            {
                LineSegment prevEdge = new LineSegment(aPolygonEdges[prevVertIndex], newLocation);
                // The same two indices are skipped for each proposed edge, because both edges
                // already touch this vertex and would always report a hit there.
                if( EdgeWouldIntersect(prevEdge, prevVertIndex, nextVertIndex, LineEndPointCollisionFlags.Line1_End) )
                    return true;
            }
            if(bNextEdge)
            {
                LineSegment nextEdge = new LineSegment(newLocation, aPolygonEdges[(VertexIndex + 1) % aPolygonEdges.Count]);
                // The flags differ from the previous edge because here the new location is the
                // start point of the segment, not the end.
                if( EdgeWouldIntersect(nextEdge, prevVertIndex, nextVertIndex, (LineEndPointCollisionFlags.Line1_Start | LineEndPointCollisionFlags.Line2_Start)) )
                    return true;
            }

            //... and the pseudo-edge (from the current to the new location). This is to check if the new vertex passes through an edge.
            LineSegment pseudoEdge = new LineSegment(aPolygonEdges[VertexIndex], newLocation);
            if(EdgeWouldIntersect(pseudoEdge, prevVertIndex, nextVertIndex, (LineEndPointCollisionFlags.Line1_End | LineEndPointCollisionFlags.Line1_Start | LineEndPointCollisionFlags.Line2_Start)))
                return true;

            return false;
        }

        //////////////////////////////////////////////////////////////////////////
        private bool EdgeWouldIntersect(LineSegment edge, int ignoreLine1, int ignoreLine2, LineEndPointCollisionFlags collisionFlags)
        {
            EditableCollisionBlock block  = GetOwningBlock();
            DynamicArray<Vector3> aEdgePoints = block.ControlPoints;
            // An open line with N points has N-1 edges; a closed block also has the edge from the
            // last point back to the first.
            int count = block.bClosed ? aEdgePoints.Count : (aEdgePoints.Count - 1);

            // Loop through all the lines and see if this proposed edge would collide with any non-adjacent edge
            for(int i = 0; i < count; i++)
            {
                //ignore our prev and next lines, they will always intersect at their shared vertex
                if(i == ignoreLine1 ||
                   i == ignoreLine2   )
                {
                    continue;
                }
                // The modulo only wraps for the closing edge of a closed block; for an open line
                // i+1 stays below Count.
                LineSegment aaBlockEdge = new LineSegment(aEdgePoints[i], aEdgePoints[(i + 1) % aEdgePoints.Count]);
                if( LineSegmentCollision.Intersects2D(edge, aaBlockEdge, collisionFlags) )
                    return true;
            }
            return false;
        }

        //////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////
        #region DrawableEditable Functions
        //////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////

        //////////////////////////////////////////////////////////////////////////
        public override void SetColor(Color color)
        {
            Visual.SetColor(color);
        }

        //////////////////////////////////////////////////////////////////////////
        public override void Highlight(Color color)
        {
            SetColor(color);
        }

        //////////////////////////////////////////////////////////////////////////
        public override void Unhighlight()
        {
            SetColor( Editor.GetEditor().CollEd.UnselectedColor );
        }

        //////////////////////////////////////////////////////////////////////////
        public void CreateVisual()
        {
            // Clean up the old visual, if this object has one
            if(null != Visual)
            {
                Visual.Destroy();
            }

            EditableCollisionBlock block = GetOwningBlock();
            // The visual is built from the owning block, so BlockGuid must resolve through the
            // undo system before this runs.
            Visual = new PointListControlProxy(block.Block.DebugDrawer.GetScene(), "EditableVertex");
            Visual.DefaultColor = Color.Yellow;
            Visual.RenderFlags.Layer = 255;

            // This might be invisible in some cases unless we call this stuff before UpdateVisual()
            RefreshSize();
            UpdateVisual();
        }

        //////////////////////////////////////////////////////////////////////////
        public void RefreshSize()
        {
            if(null != Visual)
                Visual.SetPointSize(  0.05f / Visual.GetScene().GetCameraControlProxy(0).Data.GetZoom()  );
        }

        //////////////////////////////////////////////////////////////////////////
        public void UpdateVisual()
        {
            if(null == Visual)
            {
                CreateVisual();
            }
            else
            {
                Visual.Points.Count = 0;  // Clears all points without resizing the array
                Visual.AddPoint(GetWorldLocation());
            }
        }

        //////////////////////////////////////////////////////////////////////////
        public override bool Equals(EditableObject obj)
        {
            if(typeof(EditableCollisionVertex) != obj.GetType())
                return false;

            EditableCollisionVertex otherVert = (EditableCollisionVertex)obj;
            return Equals(otherVert);
        }
        public bool Equals(EditableCollisionVertex otherVert)
        {
            // Two vertex objects are equal when they point at the same slot of the same block,
            // whatever their cached locations.
            return ( (GetOwningBlock() == otherVert.GetOwningBlock()) && (VertexIndex == otherVert.GetVertexIndex()) );
        }

        //////////////////////////////////////////////////////////////////////////
        public override bool IsPersistent() { return false; }

        //////////////////////////////////////////////////////////////////////////
        public override bool IsSelectable() { return true; }
        //////////////////////////////////////////////////////////////////////////

        #endregion // DrawableEditable Functions
        //////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////
    }
}
