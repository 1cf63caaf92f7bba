using System;
using GameWork;
using GameWork.Types;
using Inversion2D;

namespace Inversion2DEditor
{
    /// <summary>
    /// Conversions between block, edge and vertex selections. Only exact runtime types are matched,
    /// so subclasses are ignored. Edges and vertices produced here are new objects created with
    /// true as their first argument.
    /// </summary>
    public class SelectionConverters
    {
        /// <summary>
        /// Given a set of selected objects, returns the blocks owning the selected objects only lists
        /// each block once.
        /// </summary>
        /// <param name="selectedObjects">The objects selected.</param>
        /// <returns>The set of unique blocks owned by the selected objects.</returns>
        public static DynamicArray<EditableObject> ConvertSelectionToBlocks(DynamicArray<EditableObject> selectedObjects)
        {
            DynamicArray<EditableObject> selectedBlocks = new DynamicArray<EditableObject>();
            for (int i = 0; i < selectedObjects.Count; ++i)
            {
                EditableObject obj = selectedObjects[i];
                Type type = obj.GetType();
                // A block selected directly is added without a duplicate check, so if one of its
                // vertices or edges comes earlier in the selection, the block can appear twice.
                if (typeof(EditableCollisionBlock) == type)
                {
                    selectedBlocks.Add(obj);
                }
                else if (typeof(EditableCollisionVertex) == type)
                {
                    ArrayHelpers.AddUniqueReference(selectedBlocks, ((EditableCollisionVertex)obj).GetOwningBlock());
                }
                else if (typeof(EditableCollisionEdge) == type)
                {
                    ArrayHelpers.AddUniqueReference(selectedBlocks, ((EditableCollisionEdge)obj).GetOwningBlock());
                }
            }
            return selectedBlocks;
        }

        /// <summary>
        /// Given a set of selected objects, returns a list of edges/vertices such that that list contains only
        /// unique edges/vertices present in the selection list.
        /// </summary>
        /// <param name="selectedObjects">The objects selected.</param>
        /// <returns>A set of unique edges/vertices.</returns>
        public static DynamicArray<EditableObject> ConvertSelectionToEdges(DynamicArray<EditableObject> selectedObjects)
        {
            DynamicArray<EditableCollisionEdge> selectedEdges = new DynamicArray<EditableCollisionEdge>();
            for (int i = 0; i < selectedObjects.Count; ++i)
            {
                EditableObject obj = selectedObjects[i];
                Type type = obj.GetType();
                if (typeof(EditableCollisionBlock) == type)
                {
                    AddEdgesFromBlock(selectedEdges, (EditableCollisionBlock)obj);
                }
                else if (typeof(EditableCollisionVertex) == type)
                {
                    AddUniqueEdgesUsingVertex(selectedEdges, (EditableCollisionVertex)obj);
                }
                else if (typeof(EditableCollisionEdge) == type)
                {
                    // The selected edge is cloned rather than reused, so the caller's selection
                    // keeps its own objects; a clone that is a duplicate is destroyed.
                    EditableCollisionEdge newEdge = (EditableCollisionEdge)EditableObject.Clone(obj, true);
                    AddUniqueEdge(selectedEdges, newEdge, true);
                }
            }
            // The edges are copied into a base-typed array because DynamicArray of a derived type
            // is not used as DynamicArray<EditableObject> here.
            DynamicArray<EditableObject> dynamicResult = new DynamicArray<EditableObject>(selectedEdges.Count);
            for (int i = 0; i < selectedEdges.Count; ++i)
            {
                dynamicResult.Add(selectedEdges[i]);
            }
            return dynamicResult;
        }

        public static void AddEdgesFromBlock(DynamicArray<EditableCollisionEdge> selectedEdges, EditableCollisionBlock block)
        {
            // A closed block has one edge per control point, including the wrap-around edge from
            // last to first; an open block has one edge fewer. For example, 4 points give 4 closed
            // edges or 3 open ones. Edges are added without a uniqueness check.
            int iterExtreme = (block.bClosed) ? block.ControlPoints.Count : block.ControlPoints.Count - 1;
            for (int j = 0; j < iterExtreme; ++j)
            {
                EditableCollisionEdge edge = new EditableCollisionEdge(true, block,
                                                   j, (j + 1) % block.ControlPoints.Count);
                selectedEdges.Add(edge);
            }
        }

        /// <summary>
        /// Finds edges that use the specified vertex and adds them to the list.
        /// </summary>
        /// <param name="selectedEdges">The list of selected edges.</param>
        /// <param name="vertex">The vertex.</param>
        public static void AddUniqueEdgesUsingVertex(DynamicArray<EditableCollisionEdge> selectedEdges, EditableCollisionVertex vertex)
        {
            int blockVertexCount = vertex.GetOwningBlock().ControlPoints.Count;
            // A block with fewer than two points has no edges.
            if (blockVertexCount < 2) return;

            // The first vertex of an open block has no incoming edge, and its last vertex has no
            // outgoing edge. In a closed block, the edge before vertex 0 is (count-1, 0); for
            // count 4 that is (3, 0).
            bool bNeedAddEdgeLastToFirst = (vertex.GetOwningBlock().bClosed || vertex.GetVertexIndex() > 0);
            bool bNeedAddEdgeFirstToLast = (vertex.GetOwningBlock().bClosed || vertex.GetVertexIndex() < blockVertexCount - 1);

            if (bNeedAddEdgeLastToFirst)
            {
                EditableCollisionEdge edge = new EditableCollisionEdge(true, vertex.GetOwningBlock(),
                                               (vertex.GetVertexIndex() + blockVertexCount - 1) % blockVertexCount,
                                                    vertex.GetVertexIndex());
                AddUniqueEdge(selectedEdges, edge, true);
            }

            if (bNeedAddEdgeFirstToLast)
            {
                EditableCollisionEdge edge = new EditableCollisionEdge(true, vertex.GetOwningBlock(), vertex.GetVertexIndex(),
                                               (vertex.GetVertexIndex() + 1) % blockVertexCount);
                AddUniqueEdge(selectedEdges, edge, true);
            }
        }

        /// <summary>
        /// Adds an edge to the current selection, if it's not already there.
        /// </summary>
        /// <param name="selectedEdges">The selected edges thus far.</param>
        /// <param name="edge">The edge to add.</param>
        /// <param name="bDestroyIfDuplicate">Whether or not the edge should be destroyed if it's a duplicate.</param>
        /// <returns>Whether or not the edge is added to the array.</returns>
        public static bool AddUniqueEdge(DynamicArray<EditableCollisionEdge> selectedEdges,
                                                EditableCollisionEdge edge, bool bDestroyIfDuplicate)
        {
            // Linear scan using Equals, so building a selection of n edges costs O(n²)
            // comparisons.
            bool bMatchFound = false;
            foreach (EditableCollisionEdge knownEdge in selectedEdges)
            {
                if (knownEdge.Equals(edge))
                {
                    bMatchFound = true;
                    break;
                }
            }
            // A duplicate is not added, and it is destroyed only when the caller asks. The caller
            // then owns a rejected edge that was not destroyed.
            if (bMatchFound)
            {
                if (bDestroyIfDuplicate)
                    edge.Destroy();
            }
            else selectedEdges.Add(edge);
            return !bMatchFound;
        }


        public static DynamicArray<EditableObject> ConvertSelectionToPoints(DynamicArray<EditableObject> selectedObjects)
        {
            DynamicArray<EditableCollisionVertex> selectedPoints = new DynamicArray<EditableCollisionVertex>();
            for (int i = 0; i < selectedObjects.Count; ++i)
            {
                EditableObject obj = selectedObjects[i];
                Type type = obj.GetType();
                if (typeof(EditableCollisionBlock) == type)
                {
                    AddVertsFromBlock(selectedPoints, (EditableCollisionBlock)obj);
                }
                else if (typeof(EditableCollisionVertex) == type)
                {
                    // Cloned for the same reason as edges in ConvertSelectionToEdges.
                    EditableCollisionVertex newVert = (EditableCollisionVertex)EditableObject.Clone(obj, true);
                    AddUniqueVertex(selectedPoints, newVert, true);
                }
                else if (typeof(EditableCollisionEdge) == type)
                {
                    AddUniqueVertsFromEdge(selectedPoints, (EditableCollisionEdge)obj);
                }
            }
            DynamicArray<EditableObject> dynamicResult = new DynamicArray<EditableObject>(selectedPoints.Count);
            for (int i = 0; i < selectedPoints.Count; ++i)
            {
                dynamicResult.Add(selectedPoints[i]);
            }
            return dynamicResult;
        }

        /// <summary>
        /// Given an editable object, return the block.
        /// Returns null if the editable object is not sub-editable object of a block.
        /// </summary>
        /// <param name="obj">The object you want the containing block for.</param>
        /// <returns>The containing block, or null.</returns>
        public static EditableCollisionBlock GetBlock(EditableObject obj)
        {
            // Matches the exact type only, so a subclass of any of these returns null.
            Type type = obj.GetType();
            if (typeof(EditableCollisionBlock) == type)
            {
                return (EditableCollisionBlock)obj;
            }
            else if (typeof(EditableCollisionEdge) == type)
            {
                return ((EditableCollisionEdge)obj).GetOwningBlock();
            }
            else if (typeof(EditableCollisionVertex) == type)
            {
                return ((EditableCollisionVertex)obj).GetOwningBlock();
            }
            return null;
        }

        public static void AddVertsFromBlock(DynamicArray<EditableCollisionVertex> selectedverts, EditableCollisionBlock block)
        {
            // Every control point becomes a vertex, whether the block is open or closed, and no
            // duplicate check is done.
            int vertCount = block.ControlPoints.Count;
            for (int j = 0; j < vertCount; ++j)
            {
                EditableCollisionVertex vert = new EditableCollisionVertex(true, block,
                                                   j);
                selectedverts.Add(vert);
            }
        }

        /// <summary>
        /// Adds a vertex to the current selection, if it's not already there.
        /// </summary>
        /// <param name="selectedVerts">The selected vertices thus far.</param>
        /// <param name="vert">The vertex to add.</param>
        /// <param name="bDestroyIfDuplicate">Whether or not to destroy the vertex if it's a duplicate.</param>
        /// <returns>Whether or not the vertex is added to the selection.</returns>
        public static bool AddUniqueVertex(DynamicArray<EditableCollisionVertex> selectedVerts,
                                                EditableCollisionVertex vert, bool bDestroyIfDuplicate)
        {
            bool bMatchFound = false;
            foreach (EditableCollisionVertex knownVert in selectedVerts)
            {
                if (knownVert.Equals(vert))
                {
                    bMatchFound = true;
                    break;
                }
            }
            if (bMatchFound)
            {
                if (bDestroyIfDuplicate)
                    vert.Destroy();
            }
            else selectedVerts.Add(vert);
            return !bMatchFound;
        }

        /// <summary>
        /// Adds the verts from the endpoints of an edge to the selected verts list, if they haven't been added yet.
        /// </summary>
        /// <param name="selectedVerts">The list of selected vertices.</param>
        /// <param name="edge">The edge.</param>
        public static void AddUniqueVertsFromEdge(DynamicArray<EditableCollisionVertex> selectedVerts, EditableCollisionEdge edge)
        {
             // The start vertex uses the edge's owning block, and the end vertex uses End's owning
             // block.
             AddUniqueVertex(selectedVerts, new EditableCollisionVertex(true, edge.GetOwningBlock(), edge.Start.GetVertexIndex()), true);
             AddUniqueVertex(selectedVerts, new EditableCollisionVertex(true, edge.End.GetOwningBlock(), edge.End.GetVertexIndex()), true);
        }

        /// <summary>
        /// Only blocks are expanded. Vertices and edges are re-created as fresh objects and put
        /// first, and the block vertices follow. Any object that is neither a block nor a vertex is
        /// cast to an edge, so any other type throws.
        /// </summary>
        public static DynamicArray<EditableObject> ConvertAnySelectedBlocksToPoints(DynamicArray<EditableObject> selectedObjects)
        {
            DynamicArray<EditableObject> selectedResult = new DynamicArray<EditableObject>();
            DynamicArray<EditableCollisionVertex> selectedPoints = new DynamicArray<EditableCollisionVertex>();

            for (int i = 0; i < selectedObjects.Count; ++i)
            {
                EditableObject obj = selectedObjects[i];
                if (typeof(EditableCollisionBlock) == obj.GetType())
                {
                    // this is a block, so convert it to points
                    AddVertsFromBlock(selectedPoints, (EditableCollisionBlock)obj);
                }
                else if (typeof(EditableCollisionVertex) == obj.GetType())
                {
                    EditableCollisionVertex edObj = (EditableCollisionVertex)obj;
                    selectedResult.Add(new EditableCollisionVertex(true, edObj.GetOwningBlock(), edObj.GetVertexIndex()));
                }
                else
                {
                    EditableCollisionEdge edObj = (EditableCollisionEdge)obj;
                    selectedResult.Add(new EditableCollisionEdge(true, edObj.GetOwningBlock(), edObj.Start.GetVertexIndex(), edObj.End.GetVertexIndex()));
                }
            }

            foreach (EditableCollisionVertex edObj in selectedPoints)
            {
                selectedResult.Add(edObj);
            }

            return selectedResult;
        }
    }
}
