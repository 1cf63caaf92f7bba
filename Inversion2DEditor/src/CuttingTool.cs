/*
 * Lets the user draw a two-point cutting line in the editor viewport, and splits each selected
 * closed collision block along it when Return is pressed. A click places the first point. Hovering
 * then adds and stretches the second point, and a second click fixes it and marks the line
 * complete. Once the line is complete its end points can be dragged, and Escape clears it. The
 * line is held as vertices 0 and 1 of the first polygon in LineVisual, which Enable creates and
 * Disable destroys, so the other members rely on Enable having run. DoCut wraps the block edits in
 * an operation, CutBlock peels off one piece per pass using ClipEdge and TransferControlPoints,
 * and the pieces are recorded as one Create transaction.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Input;
using GameWork.Graphics;
using GameWork.Geometry;
using GameWork.Collision;
using System.Windows.Forms;
using Inversion2D;

namespace Inversion2DEditor
{
    public class CuttingTool : EditorViewportTool
    {
        /// <summary>
        /// Scene polygon whose first polygon holds the cut line as zero, one or two vertices in its
        /// own local space; WorldToLocal and LineVisual.Transform convert between that space and
        /// world space.
        /// </summary>
        private PolygonListControlProxy LineVisual;
        /// <summary>
        /// World position of the dragged point when the drag began; drags add the total mouse world
        /// delta to it rather than moving the point step by step.
        /// </summary>
        private Vector2 DragPointStartPos;
        /// <summary>
        /// Index of the line point being dragged, or -1 when no drag is in progress; clicks are
        /// ignored while it is set.
        /// </summary>
        private int DragPointIndex;
        /// <summary>
        /// Set once the second click fixes the end point. After that, hover stretching stops,
        /// points can be grabbed, and CutBlock will cut.
        /// </summary>
        private bool bLineComplete;

        public CuttingTool()
            : base(null)
        {
            // -1 marks that no point is being dragged.
            DragPointIndex = -1;
        }
        public override void Enable(EditorViewportControl viewport)
        {
            base.Enable(viewport);
            LineVisual = new PolygonListControlProxy(viewport.GetScene(), "CuttingToolLine");
        }
        public override void Disable(EditorViewportControl viewport)
        {
            base.Disable(viewport);
            // Guards against Disable running without a matching Enable; clearing the drag index
            // and completion flag makes the next Enable start from an empty line.
            if (null != LineVisual)
            {
                LineVisual.Destroy();
                LineVisual = null;
            }
            DragPointIndex = -1;
            bLineComplete = false;
        }
        /// <summary>
        /// Box selection and default click selection are turned off, so left clicks in the viewport
        /// go to building and editing the cut line.
        /// </summary>
        public override bool IsBoxSelectingAllowed()
        {
            return false;
        }
        public override bool IsDefaultMouseSelectionAllowed(
            EditorViewportControl viewport, 
            Vector2 mouseScreenPos,
            Vector2 mouseWorldPos,
            MouseButtons buttons, 
            KeyboardInput.EModifier modifiers)
        {
            return false;
        }
        private int GetPointCount()
        {
            // No polygon exists until AddPoint creates one, so the count is zero before the first
            // click.
            if (0 == LineVisual.Polygons.Count)
                return 0;
            return LineVisual.Polygons[0].Count;
        }

        public override bool ProcessCmdKey(EditorViewportControl viewport, ref Message msg, Keys keyData)
        {
            // Escape empties the line and returns true; the polygon object itself is kept and
            // reused by AddPoint.
            if (Keys.Escape == keyData)
            {
                bLineComplete = false;
                if (LineVisual.Polygons.Count > 0)
                    LineVisual.Polygons[0].ClearVertices();
                return true;
            }
            else if (Keys.Return == keyData)
            {
                // Return runs the cut but still returns false; CutBlock checks bLineComplete, so
                // an unfinished line cuts nothing.
                DoCut(viewport);
            }

            return false;
        }

        public override bool AcceptMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // Accepts only a press of the left button alone; the equality test rejects a chord
            // that includes other buttons.
            return MouseButtons.Left == buttons;
        }
        public override bool ProcessMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            if (AcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons))
            {
                MouseDownAction(viewport, mouseScreenPos, mouseWorldPos, buttons);
                return true;
            }
            return false;
        }
        public override bool ProcessMouseUp(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // Every button release is accepted, so any mouse up ends a point drag.
            if (AcceptMouseUp(viewport, mouseScreenPos, mouseWorldPos, buttons))
            {
                MouseUpAction(viewport, mouseScreenPos, mouseWorldPos, buttons);
                return true;
            }
            return false;
        }
        public override bool AcceptMouseUp(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            return true;
        }
        public override bool AcceptMouseClick(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            return true;
        }
        public override bool ProcessMouseDrag(
            EditorViewportControl viewport, 
            Vector2 mouseScreenPos,
            Vector2 mouseWorldPos,
            MouseButtons buttons,
            Vector2 dragStartScreenPos,
            Vector2 dragDeltaScreen,
            Vector2 dragStartWorldPos,
            Vector2 dragDeltaWorld)
        {
            // Drags are always forwarded and return true; MouseDragAction ignores them unless a
            // point was grabbed on mouse down.
            MouseDragAction(
                viewport,
                mouseScreenPos,
                mouseWorldPos,
                buttons,
                dragStartScreenPos,
                dragDeltaScreen,
                dragStartWorldPos,
                dragDeltaWorld);
            return true;
        }
        public override void MouseDownAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // Points can be grabbed only once the line is complete; while it is still being drawn,
            // the end point follows the mouse instead.
            if (bLineComplete)
            {
                // Begin dragging an existing point.
                int foundPoint = GetTouchedPoint(mouseWorldPos);
                if (-1 != foundPoint)
                {
                    BeginTranslatingPoint(foundPoint);
                }
            }
        }
        public override void MouseUpAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            DragPointIndex = -1;
        }
        public override void MouseClickAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // A click that comes with a point drag must not also add a point.
            if (-1 != DragPointIndex)
                return;
            // Two points on an incomplete line means the second point is following the hover, so
            // this click fixes it. Otherwise AddPoint runs: it places the first point, or the
            // second if no hover added one, or clears a complete line and starts a new one.
            if (2 == GetPointCount() && !bLineComplete)
            {
                SetPoint(1, mouseWorldPos);
                bLineComplete = true;
            }
            else
                AddPoint(mouseWorldPos);
        }
        public override void MouseHoverAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            if (bLineComplete)
                return;
            int pointCount = GetPointCount();
            if (0 == pointCount || bLineComplete)
                return;
            // With only the start point placed, the first hover adds the second point at the
            // mouse; later hovers move that point.
            if (1 == pointCount)
            {
                AddPoint(mouseWorldPos);
            }
            else
            {
                // Modify the end point to stretch with the mouse movement.
                SetEndPoint(mouseWorldPos);
            }
        }
        public override void MouseDragAction(
            EditorViewportControl viewport, 
            Vector2 mouseScreenPos,
            Vector2 mouseWorldPos,
            MouseButtons buttons,
            Vector2 dragStartScreenPos,
            Vector2 dragDeltaScreen,
            Vector2 dragStartWorldPos,
            Vector2 dragDeltaWorld)
        {
            // Only acts after BeginTranslatingPoint stored a grabbed index on mouse down.
            if (DragPointIndex < 0)
                return;
            // Translate the selection points.
            Vector2 dragDeltaPos = mouseWorldPos - dragStartWorldPos;

            Vector2 translatedPoint = DragPointStartPos + dragDeltaPos;
            SetPoint(
                DragPointIndex,
                translatedPoint);
        }

        #region Polygon modification
        /// <summary>
        /// Uses the inverse of LineVisual.Transform to reach the space the polygon vertices are
        /// stored in.
        /// </summary>
        private Vector2 WorldToLocal(Vector2 worldPos)
        {
            Vector2 local = Vector2.Transform(
                            worldPos,
                            Matrix.Invert(LineVisual.Transform));
            return local;
        }
        private void AddPoint(Vector2 worldPos)
        {
            // Adding any point reopens the line, so a click on a complete line starts over.
            bLineComplete = false;
            if (0 == LineVisual.Polygons.Count)
                LineVisual.Polygons.Add(new RenderPolygon());
            
            int pointCount = GetPointCount();
            // A third point is never kept: a full line is cleared first, so the new point becomes
            // point 0 of a fresh line.
            if (2 == pointCount)
                LineVisual.Polygons[0].ClearVertices();
            
            // Find the local point from the world pos.
            LineVisual.Polygons[0].AddPoint(WorldToLocal(worldPos));
        }
        private void SetEndPoint(Vector2 mouseWorldPos)
        {
            SetPoint(1, mouseWorldPos);
        }
        /// <summary>
        /// Converts to local space before writing; the index must already exist in the polygon.
        /// </summary>
        private void SetPoint(int index, Vector2 mouseWorldPos)
        {
            Vector2 pt = WorldToLocal(mouseWorldPos);
            LineVisual.Polygons[0].SetPoint(
                index,
                pt);
        }
        private int GetTouchedPoint(Vector2 worldPos)
        {
            int pointCount = GetPointCount();
            if (0 == pointCount)
                return -1;
            const float ScreenSpaceRadius = 0.05f;
            // Divides by the zoom factor so the hit radius stays the same size on screen: 0.025 at
            // zoom 2 and 0.1 at zoom 0.5. Distances are measured in the line's local space.
            float radius = ScreenSpaceRadius / Editor.GetEditor().GetZoomFactor();
            Vector2 localPos = WorldToLocal(worldPos);
            // Returns the first point within the radius, so point 0 wins when both overlap; -1
            // means nothing was hit.
            for (int i = 0; i < pointCount; i++)
            {
                Vector3 p = LineVisual.Polygons[0][i].Position;
                float dist = (localPos - new Vector2(p.X, p.Y)).Length();
                if (dist < radius)
                    return i;
            }
            return -1;
        } 
        #endregion
        #region EditablePolygon Modification
        private void BeginTranslatingPoint(int pointIndex)
        {
            DragPointIndex = pointIndex;
            Vector3 pt = LineVisual.Polygons[0][pointIndex].Position;
            // Keeps the start position in world space, matching the world-space delta
            // MouseDragAction adds to it.
            DragPointStartPos = Vector2.Transform(new Vector2(pt.X, pt.Y), LineVisual.Transform);
        } 
        #endregion

        #region Cutting
        private void DoCut(EditorViewportControl viewport)
        {
            // The mouse positions are only handed to BeginOperation; the cut itself uses the line,
            // not the mouse.
            CollisionEditor CollEd = viewport.GetEditor().CollEd;
            Vector2 mouseScreenPos = viewport.GetMousePos();
            Vector2 mouseWorldPos = (viewport as ArenaEditorViewportControl).ConvertScreenPosToWorldPos(mouseScreenPos);
            DynamicArray<EditableObject> CutObjects = new DynamicArray<EditableObject>();
            // BeginOperation and FinishOperation bracket the in-place changes CutBlock makes to
            // the selected blocks.
            BeginOperation(viewport, mouseScreenPos, mouseWorldPos);

            foreach (EditableObject SelectedObj in CollEd.SelectedObjects)
            {
                // Only collision blocks are cut; other selected objects are skipped.
                if (!TypeHelpers.TypeCanCastTo(SelectedObj.GetType(), typeof(EditableCollisionBlock)))
                    continue;
                var block = SelectedObj as EditableCollisionBlock;

                DynamicArray<EditableObject> newObjects = CutBlock(block);
                if (null != newObjects)
                {
                    for (int i = 0; i < newObjects.Count; i++)
                    {
                        var newBlock = (EditableCollisionBlock)newObjects[i];
                        newBlock.CopyValuesFrom(block);
                    }
                    // Appends the whole array of pieces from this block in one call.
                    CutObjects.Add(newObjects);
                }
            }
            FinishOperation(viewport);

            // If no block produced pieces, no Create transaction is recorded.
            if (0 == CutObjects.Count)
                return;

            foreach (EditableObject obj in CollEd.SelectedObjects)
            {
                if (!TypeHelpers.TypeCanCastTo(obj.GetType(), typeof(EditableCollisionBlock)))
                    continue;
                EditableCollisionBlock SelectedBlock = obj as EditableCollisionBlock;
                // Updates each selected block after the cut has trimmed its control points.
                SelectedBlock.Update();
            }

            foreach (EditableObject obj in CutObjects)
            {
                if (!TypeHelpers.TypeCanCastTo(obj.GetType(), typeof(EditableCollisionBlock)))
                    continue;
                EditableCollisionBlock block = obj as EditableCollisionBlock;
                // Destroys and clears the piece's Block and sets bClosed, then runs PostUndoRedo
                // with a Create type on it. A piece that leaves that call no longer closed is
                // destroyed; the rest are reported to the collision editor.
                block.Block.Destroy(null);
                block.Block = null;
                block.bClosed = true;

                block.PostUndoRedo(CollEd, ETransactionType.Create);
                if (!block.bClosed)
                {
                    block.Destroy();
                }
                else
                {
                    CollEd.NotifyCreated(block);
                }
            }
            Transaction trans = new Transaction(ETransactionType.Create);
            trans.BeginEdit(CutObjects);
            trans.FinishEdit(CutObjects);
            UndoSystem.GetUndoSystem().AddTransaction(trans);
        }
        private DynamicArray<EditableObject> CutBlock(EditableCollisionBlock block)
        {
            // Open blocks and incomplete lines are not cut; null means no pieces.
            if (!block.bClosed || !bLineComplete)
                return null;
            Matrix blockTransform   = block.GetTransform();
            Matrix invBlockTransform = block.InvTransformMatrix;
            // Composes line-local to world (LineVisual.Transform) with world to block-local (the
            // inverse block matrix), so the cut works in the block's own control-point space.
            Matrix modTransform     = LineVisual.Transform * invBlockTransform;
            // Build a cutting plane to use.
            Vector3 desiredNormal = LineVisual.Polygons[0][1].Position - LineVisual.Polygons[0][0].Position;
            // The normal is the line direction turned a quarter turn in the XY plane, giving a
            // plane that contains the line. Example: points (0,0) and (2,0) give direction (2,0),
            // normal (0,1) and D 0, so DotCoordinate returns a point's signed distance above the
            // line.
            Vector3 normal = Vector3.Normalize(new Vector3(-desiredNormal.Y, desiredNormal.X, 0.0f));
            float distance = Vector3.Dot(LineVisual.Polygons[0][0].Position, normal);
            Plane cutPlane = new Plane(normal, -distance);
            cutPlane = GeometryMath.TransformPlane(cutPlane, modTransform);

            Vector3 pt0     = Vector3.Transform(LineVisual.Polygons[0][0].Position, modTransform);

            float modPolyDistance = Vector3.Dot(pt0, cutPlane.Normal);
            DynamicArray<EditableObject> newObjects = null;
            // Each pass splits off one piece, so at most 1000 passes run for one block; a block
            // with no further crossing returns from inside the loop.
            const int MaxCuts = 1000;
            for (int MainCount = 0; MainCount < MaxCuts; MainCount++)
            {
                // Find the start of the cutting edge.
                float edgeDistance = cutPlane.DotCoordinate(block.ControlPoints[0]);

                float modDistance    = Vector3.Dot(cutPlane.Normal, block.ControlPoints[0]) + cutPlane.D;

                const float Epsilon = 1.0f/2048;
                // bIsCoincident is true when control point 0 lies more than Epsilon (1/2048) from
                // the plane. edgeDistance is then reduced to its sign, +1 or -1, marking the side
                // being followed.
                bool bIsCoincident = Math.Abs(edgeDistance) > Epsilon;
                if (bIsCoincident)
                    edgeDistance = (float)Math.Sign(edgeDistance);

                int WrapCounter = 0;
                int i = 1;
                float d;
                // Walks forward from point 1 while points stay on the side of point 0; if point 0
                // is on the plane, the first point off it sets the side. WrapCounter ends as the
                // last index of that leading run, and reaches Count - 1 only if no point reaches
                // the plane or the other side.
                for (; i < block.ControlPoints.Count ; i++)
                {
                    d = cutPlane.DotCoordinate(block.ControlPoints[i]);
                    if (bIsCoincident)
                    {
                        if (d * edgeDistance < Epsilon)
                        {
                            break;
                        }
                    }
                    else
                    {
                        bIsCoincident = Math.Abs(d) > Epsilon;
                        if (bIsCoincident)
                            edgeDistance = (float)Math.Sign(d);
                    }
                    WrapCounter = i;
                }
                // Nothing is left to cut when every point lies on the plane or the whole polygon
                // stays on one side, so the pieces found so far are returned.
                if (!bIsCoincident || WrapCounter == block.ControlPoints.Count - 1)
                    return newObjects;

                // Find the end of the cutting chain (0 -> End).
                int cutChainMax = 0;
                // Walks back from the last point while points stay on the same side, so
                // cutChainMax is the first index of the run that wraps round to point 0. Example:
                // signed distances +,+,-,-,+ give WrapCounter 1 and cutChainMax 4, the chain 4, 0,
                // 1.
                for (i = block.ControlPoints.Count - 1; i >= 0 ; i--)
                {
                    d = cutPlane.DotCoordinate(block.ControlPoints[i]);

                    if (d * edgeDistance < Epsilon)
                    {
                        break;
                    }
                    cutChainMax = i;
                }

                // Look ahead for another check.
                bool bFound = false;
                // Touching the plane is not enough: at least one point must lie strictly on the
                // other side before a piece is split off.
                for (i = 1; i < block.ControlPoints.Count; i++)
                {
                    d = cutPlane.DotCoordinate(block.ControlPoints[i]);
                    if (d * edgeDistance < -Epsilon)
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                    return newObjects;

                // Add the cutPlane to the main list.
                EditableCollisionBlock newBlock = new EditableCollisionBlock(block.Arena);
                // Gives the piece the source block's transform, flags and layers, so the points
                // moved into it keep their local coordinates.
                newBlock.SetTransform(block.TransformMatrix);
                newBlock.Flags = block.Flags;
                newBlock.Layers = block.Layers;
                if (null == newObjects)
                    newObjects = new DynamicArray<EditableObject>();
                newObjects.Add(newBlock);

                // Clip points 0 and cutStart-1 to cutPlane.
                Vector3[] clipPoints = new Vector3[2];
                bool[] validPoint = new bool[2];
                
                // Clips the two edges that leave the chain against the cut line. The entry edge
                // runs into cutChainMax, wrapping to Count - 1 when the chain starts at 0; the
                // exit edge runs out of WrapCounter. An edge the segment misses, or meets within
                // Epsilon of an end, yields no point.
                validPoint[0] = ClipEdge(block, (cutChainMax - 1 + block.ControlPoints.Count) % block.ControlPoints.Count, out clipPoints[0]);
                validPoint[1] = ClipEdge(block, WrapCounter, out clipPoints[1]);

                int insertPoint = cutChainMax;
                if (validPoint[1])
                {
                    // Each insertion at insertPoint moves the chain start up by one, and moves
                    // WrapCounter too when it lies at or after that index, so both still name the
                    // same points. In the example the points become 0, 1, 2, 3, clip0, clip1, 4,
                    // with the chain now 6, 0, 1.
                    block.InsertPoint(clipPoints[1], insertPoint, false);
                    cutChainMax++;
                    if (WrapCounter >= insertPoint)
                        WrapCounter++;
                }
                if (validPoint[0])
                {
                    // The piece starts with the entry clip point; the exit clip point is appended
                    // after the chain, closing the piece along the cut line.
                    newBlock.AddPoint(clipPoints[0]);
                    block.InsertPoint(clipPoints[0], insertPoint, false);
                    cutChainMax++;
                    if (WrapCounter >= insertPoint)
                        WrapCounter++;
                }

                // Relocate the 0 -> cutStart-1 points.
                TransferControlPoints(newBlock, block, cutChainMax, WrapCounter);
                if (validPoint[1])
                    newBlock.ControlPoints.Add(clipPoints[1]);

                // Clamp to the curve ranges to the new block's control point count.
                int newMax = newBlock.ControlPoints.Count - 1;
                for (int j = 0; j < newBlock.Curves.Count; j++)
                {
                    // Clamps to the piece's last index any curve end past it, such as the newEnd +
                    // 1 slot that TransferControlPoints uses when no exit clip point was appended.
                    newBlock.Curves.Data[j].EndIndex = Math.Min(newBlock.Curves[j].EndIndex, newMax);
                }
            }

            // Reached only when all 1000 passes ran.
            return null;
        }
        private bool ClipEdge(EditableCollisionBlock block, int edgeIndex, out Vector3 clipPoint)
        {
            // Compute the modified cutting segment.
            Matrix blockTransform   = block.GetTransform();
            Matrix invBlockTransform = block.InvTransformMatrix;
            Matrix modTransform     = LineVisual.Transform * invBlockTransform;
            // Carries both line points into block-local space, using the same mapping as CutBlock;
            // the block edge runs from edgeIndex to the next control point, wrapping back to point
            // 0.
            LineSegment cutSegment = new LineSegment(LineVisual.Polygons[0][0].Position, LineVisual.Polygons[0][1].Position);
            cutSegment.Start = Vector3.Transform(cutSegment.Start, modTransform);
            cutSegment.End = Vector3.Transform(cutSegment.End, modTransform);


            // Compute the line segment to test with the cutting line.
            LineSegment blockSegment = new LineSegment(block.ControlPoints[edgeIndex], block.ControlPoints[(edgeIndex + 1) % block.ControlPoints.Count]);

            // Test for a line segment collision.
            float intersectValue = LineSegmentCollision.GetIntersectValue2D(blockSegment, cutSegment);
            // The result is used as the Lerp parameter along the block edge; only values strictly
            // between Epsilon and 1 - Epsilon count, so a cut at or next to an edge end adds no
            // point. Example: 0.25 on an edge from (0,0) to (4,0) gives (1,0).
            const float Epsilon = 1.0f / 2048;
            const float EpsInv = 1.0f - Epsilon;
            if (intersectValue > Epsilon && intersectValue < EpsInv)
            {
                clipPoint = Vector3.Lerp(blockSegment.Start, blockSegment.End, intersectValue);

                return true;
            }
            // On a miss the out value is zeroed, and false tells the caller not to insert it.
            clipPoint = new Vector3();
            return false;
        }
        /// <summary>
        /// Test whether or not a value is in a wrapped range.
        /// </summary>
        private bool IsInWrapRange(int val, int min, int max)
        {
            // Inclusive range when max is above min; otherwise the range wraps past the end of the
            // list. Example: min 5, max 1 holds 5, 6, … and 0, 1, but not 3. Equal bounds take the
            // wrapping branch, which accepts every value.
            if (max > min)
                return val >= min && val <= max;
            return val >= min || val <= max;
        }

        private void AddCurveToBlock(EditableCollisionBlock dest, MeshLineSegment curve)
        {
            // Find the appropriate place in the list to add the curve.
            int i;
            // Keeps dest.Curves ordered by StartIndex: the new curve goes before the first curve
            // that starts later, or at the end when none does.
            for (i = 0; i < dest.Curves.Count; i++)
            {
                if (dest.Curves[i].StartIndex > curve.StartIndex)
                {
                    break;
                }
            }

            if (-1 == i)
                dest.Curves.Add(curve);
            else
                dest.Curves.Insert(curve, i);
        }
        private void TransferControlPoints(EditableCollisionBlock dest, EditableCollisionBlock src, int start, int end)
        {
            int copyCount;
            // Counts the inclusive range start..end, wrapping past the end of src. Example: with 7
            // points, start 6 and end 1 copy 6, 0, 1, so copyCount is 1 + 1 + 1 = 3.
            if (end >= start)
                copyCount = (end - start) + 1;
            else
                copyCount = end + 1 + (src.ControlPoints.Count - start);
            // The copied points follow whatever dest already holds; with one clip point already in
            // dest, newStart is 1 and newEnd 3.
            int newStart = dest.ControlPoints.Count;
            int newEnd = newStart + copyCount - 1;

            // Copy the points to the new CP list.
            int index = newStart - start;
            int i;
            for (i = 0; i < copyCount; i++)
            {
                dest.ControlPoints.Add(src.ControlPoints[(start + i) % src.ControlPoints.Count]);
            } 
            // Copy all curves to dest that are in the range of start -> end.
            if (1 == src.Curves.Count && src.Curves[0].StartIndex == src.Curves[0].EndIndex)
            {
                // Special case for nodes.
                dest.Curves.Count = 1;
                // A lone curve whose start equals its end is replaced by one curve from 0 to
                // newEnd + 1, the slot after the copied points.
                dest.Curves[0] = new MeshLineSegment(0, newEnd + 1);
            }
            else
            {
                for (i = 0; i < src.Curves.Count; i++)
                {
                    MeshLineSegment curve = src.Curves[i];
                    // When the copied range lies inside one curve, dest gets only that curve,
                    // trimmed to the piece. It keeps newStart only if the curve began exactly at
                    // start, else it begins at 0, and keeps newEnd only if it ended exactly at
                    // end, else it runs to newEnd + 1. No other curves are examined.
                    bool bCSInRange = IsInWrapRange(start, curve.StartIndex, curve.EndIndex);
                    bool bCEInRange = IsInWrapRange(end, curve.StartIndex, curve.EndIndex);
                    if (bCSInRange && bCEInRange)
                    {
                        // Handle start curve.
                        MeshLineSegment newCurve = new MeshLineSegment();
                        newCurve.StartIndex = start == curve.StartIndex ? newStart : 0;
                        newCurve.EndIndex   = end == curve.EndIndex ? newEnd : newEnd + 1;
                        dest.Curves.Count = 0;
                        AddCurveToBlock(dest, newCurve);
                        break;
                    }

                    bool bOSInRange = IsInWrapRange(curve.StartIndex, start, end);
                    bool bOEInRange = IsInWrapRange(curve.EndIndex, start, end);
                    // Copy all curves that are in it.
                    if (bOSInRange && bOEInRange)
                    {
                        MeshLineSegment newCurve = new MeshLineSegment();
                        // Wrapped indices map to newEnd - (end - index). Example: with start 6,
                        // end 1, newStart 1 and newEnd 3, src 6 maps to 1, src 0 to 2 and src 1 to
                        // 3.
                        newCurve.StartIndex = curve.StartIndex >= start ? curve.StartIndex + index : newStart + copyCount - 1 - (end - curve.StartIndex);
                        newCurve.EndIndex   = curve.EndIndex >= start ? curve.EndIndex + index : newEnd - (end - curve.EndIndex);
                        AddCurveToBlock(dest, newCurve);
                    }
                    else if (bOSInRange)
                    {
                        MeshLineSegment newCurve = new MeshLineSegment();
                        newCurve.StartIndex = curve.StartIndex >= start ? curve.StartIndex + index : newStart + copyCount - 1 - (end - curve.StartIndex);
                        // A curve that starts in the range but ends outside it is cut to run to
                        // newEnd + 1.
                        newCurve.EndIndex   = newEnd + 1;
                        AddCurveToBlock(dest, newCurve);
                    }
                    else if (bOEInRange)
                    {
                        MeshLineSegment newCurve = new MeshLineSegment();
                        // A curve that ends in the range but starts outside it is made to begin at
                        // point 0 of dest.
                        newCurve.StartIndex = 0;
                        newCurve.EndIndex   = curve.EndIndex >= start ? curve.EndIndex + index : newEnd - (end - curve.EndIndex);
                        AddCurveToBlock(dest, newCurve);
                    }
                }
            }

            // Remove those control points from the block.
            if (end >= start)
            {
                // Removes from the highest index down, so the indices still to be removed stay
                // valid.
                for (i = end; i >= start; i--)
                {
                    src.RemovePoint(i, false);
                }
            }
            else
            {
                // For a wrapped range the tail from start onwards is removed first, then indices
                // end down to 0, so removing the tail never shifts the head indices.
                while (src.ControlPoints.Count > start)
                    src.RemovePoint(src.ControlPoints.Count - 1, false);
                for (i = end; i >= 0; i--)
                {
                    src.RemovePoint(i, false);
                }
            }
        }
        #endregion
    }

}
