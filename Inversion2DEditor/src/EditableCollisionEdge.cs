/*
 * Represents one editable segment of a collision block as a pair of vertex wrappers plus a
 * two-point debug line drawn in the block's scene. Moves happen in block-local space. World
 * positions and offsets go through the block's inverse transform, each vertex is moved, the block
 * is rebuilt with UpdateBlock, and the line is then redrawn through the block's forward transform.
 * Direction and normal are derived from the vertex positions and flipped for closed blocks whose
 * control points wind clockwise. The edge has no transform of its own and is non-persistent, so
 * the undo system builds a fresh edge for an edit and destroys it afterwards.
 */
using System;
using System.Linq;

using GameWork;
using GameWork.Graphics;
using GameWork.Collision;

using Microsoft.Xna.Framework;

namespace Inversion2DEditor
{
    // #-----------------------------
    public class EditableCollisionEdge : EditableObject
    {
        /// <summary>
        /// Start is set by the indexed constructor or during Recreate; GetOwningBlock, the visual
        /// and every move go through it, so it must exist before any of them run.
        /// </summary>
        [CopyTransactable]
        public EditableCollisionVertex Start;

        /// <summary>
        /// End vertex; GetVertex returns it for any index other than 0.
        /// </summary>
        [CopyTransactable]
        public EditableCollisionVertex End;
        
        // #-----------------------------
        private PolygonListControlProxy Visual = null;

        // #-----------------------------
        public EditableCollisionEdge(bool bCreateGuid, EditableCollisionBlock block, int startIndex, int endIndex)
            : base(bCreateGuid)
        {
            // Vertices are created with bCreateGuid false, so they keep Guid.Empty and are not
            // registered with the undo system even when the edge is.
            Start = new EditableCollisionVertex(false, block, startIndex);
            End = new EditableCollisionVertex(false, block, endIndex);            
            
            // Start must already be assigned here, because CreateVisual finds the block through
            // Start.
            CreateVisual();
        }

        // #-----------------------------
        public EditableCollisionBlock GetOwningBlock()
        {
            // The block comes from the Start vertex only; End's block is not consulted.
            return Start.GetOwningBlock();
        }

        // #-----------------------------
        public EditableCollisionEdge()
            : base(false)
        {
        }

        // #-----------------------------
        public override void Destroy()
        {
            // Base Destroy unregisters the edge's guid if it has one; the vertices and the debug
            // line are torn down after it.
            base.Destroy();

            Start.Destroy();
            End.Destroy();

            if (null != Visual)
            {
                Visual.Destroy();
            }
        }

        // #-----------------------------
        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {            
            // Only the vertices are notified; the edge's own line is left as it is here.
            Start.PostUndoRedo(editor, transactionType);
            End.PostUndoRedo(editor, transactionType);            
        }

        // #-----------------------------
        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            // The base copies the template's state and sets the guid first, so the vertex visuals
            // and then the edge line are rebuilt from the copied data.
            base.Recreate(template, guid, bRegisterWithUndoSystem);
            Start.CreateVisual();
            End.CreateVisual();
            CreateVisual();
        }

        // #-----------------------------
        public override void Refresh()
        {
            // Refresh creates the line only when it is missing; an existing line is not redrawn
            // here, UpdateVisual does that.
            Start.Refresh();
            End.Refresh();

            if (null == Visual)
            {
                CreateVisual();
            }
        }

        // #-----------------------------
        public EditableCollisionVertex GetVertex(int index)
        {
            // Index 0 gives Start; every other index, negatives included, gives End.
            return 0 == index ? Start : End;
        }

        // #-----------------------------
        public bool SetLocalLocation(Vector2 start, Vector2 end)
        {
            // Lifts the 2D points to z = 0 and uses the Vector3 overload.
            return SetLocalLocation(new Vector3(start.X, start.Y, 0), new Vector3(end.X, end.Y, 0));
        }

        // #-----------------------------
        public bool SetLocalLocation(Vector3 start, Vector3 end)
        {
            // Old local positions are saved so that a vertex refusal can put both ends back,
            // keeping the edge from ending up half moved.
            Vector3 prevStart = Start.GetLocalLocation();
            Vector3 prevEnd = End.GetLocalLocation();

            // The || short-circuits, so if Start refuses, End is not tried; either way both are
            // reset to their saved positions.
            if (!Start.SetLocalLocation(start) || !End.SetLocalLocation(end))
            {
                Start.SetLocalLocation(prevStart);
                End.SetLocalLocation(prevEnd);
                return false;
            }

            // The owning block is rebuilt with its current closed flag once both vertices have
            // moved; if that fails the method returns false without redrawing the line.
            if (!GetOwningBlock().UpdateBlock(GetOwningBlock().bClosed))
                return false;

            UpdateVisual();
            return true;
        }
        /// <summary>
        /// Lifts the 2D world points to z = 0 and uses the Vector3 overload.
        /// </summary>
        public bool SetWorldLocation(Vector2 start, Vector2 end)
        {
            return SetWorldLocation(new Vector3(start.X, start.Y, 0), new Vector3(end.X, end.Y, 0));
        }

        // #-----------------------------
        public bool SetWorldLocation(Vector3 start, Vector3 end)
        {
            // The saved positions are local because the rollback restores them through
            // SetLocalLocation.
            Vector3 prevStart = Start.GetLocalLocation();
            Vector3 prevEnd = End.GetLocalLocation();

            EditableCollisionBlock block = GetOwningBlock();
            // World targets are mapped into block-local space with the inverse block transform,
            // since vertices store local positions. Example: for a block translated by (10, 0),
            // world (12, 3) becomes local (2, 3).
            Matrix invTransformMatrix = block.InvTransformMatrix;
            Vector3 localStart = Vector3.Transform(start, invTransformMatrix);
            Vector3 localEnd = Vector3.Transform(end, invTransformMatrix);

            if (!Start.SetLocalLocation(localStart) || !End.SetLocalLocation(localEnd))
            {
                Start.SetLocalLocation(prevStart);
                End.SetLocalLocation(prevEnd);
                return false;
            }

            if (!GetOwningBlock().UpdateBlock(GetOwningBlock().bClosed))
                return false;

            UpdateVisual();
            return true;
        }

        // #-----------------------------
        public override bool Translate(Vector3 translation)
        {
            EditableCollisionBlock block = GetOwningBlock();
            // TransformNormal drops the translation part of the inverse matrix, so only rotation
            // and scale act on the offset. Example: for a block rotated 90° and translated by (5,
            // 5), world offset (1, 0) becomes local (0, -1), and the block's position has no
            // effect.
            Vector3 localTranslation = Vector3.TransformNormal(translation, block.InvTransformMatrix);
            return SetLocalLocation(Start.GetLocalLocation() + localTranslation, End.GetLocalLocation() + localTranslation);
        }

        // #-----------------------------
        public override bool Transform(Matrix transform)
        {
            // Transform requests are accepted and do nothing; an edge moves only through Translate
            // or the SetLocation methods.
            return true;
        }


        // #-----------------------------
        public override bool SetTransform(Matrix transform)
        {
            return true;
        }


        // #-----------------------------
        public override Matrix GetTransform()
        {
            // Identity, since the edge's placement is held only in its vertex positions.
            return Matrix.Identity;
        }

        // #-----------------------------
        public Vector3 GetLocalDirection()
        {
            EditableCollisionBlock block = GetOwningBlock();
            float dirMultiplier = 1.0f;
            
            // The direction is flipped when a closed block's control points wind clockwise. Open
            // blocks are never flipped.
            if (block.bClosed && false == CollisionHelpers.IsCounterClockwise(block.ControlPoints.Data, block.ControlPoints.Count))
                dirMultiplier = -1.0f;

            Vector3 start = Start.GetLocalLocation();   
            Vector3 end = End.GetLocalLocation();
            Vector3 dir = (end - start);
            // Normalizing happens in local space, before the sign flip. Example: start (0, 0) and
            // end (2, 0) give (1, 0), or (-1, 0) on a clockwise closed block.
            dir.Normalize();

            return dir * dirMultiplier;
        }

        // #-----------------------------
        public Vector3 GetLocalNormal()
        {
            Vector3 dir = GetLocalDirection();
            // Rotates the direction 90° counter-clockwise, (x, y) to (-y, x), so (1, 0) yields (0,
            // 1); the winding flip in GetLocalDirection carries over to the normal.
            Vector3 normal = new Vector3(-dir.Y, dir.X, 0);
            return normal;
        }

        // #-----------------------------
        public Vector3 GetWorldDirection()
        {
            EditableCollisionBlock block = GetOwningBlock();
            // TransformNormal applies the block's rotation and scale but not its translation. The
            // result is not re-normalized, so a scaled block gives a non-unit vector.
            Vector3 dir = Vector3.TransformNormal(GetLocalDirection(), block.TransformMatrix);

            return dir;
        }

        // #-----------------------------
        public Vector3 GetWorldNormal()
        {
            EditableCollisionBlock block = GetOwningBlock();
            // As in GetWorldDirection: translation is ignored and the result is not re-normalized.
            Vector3 normal = Vector3.TransformNormal(GetLocalNormal(), block.TransformMatrix);
            return normal;
        }

        // #-----------------------------
        public override void SetColor(Color color)
        {
            // Requires Visual to exist; the indexed constructor and Recreate both create it.
            Visual.SetColor(color);
            Start.SetColor(color);
            End.SetColor(color);            
        }

        // #-----------------------------
        public override void Highlight(Color color)
        {
            SetColor(color);
        }

        // #-----------------------------
        public override void Unhighlight()
        {
            // Puts the collision editor's unselected color back on the line and both vertices.
            SetColor(Editor.GetEditor().CollEd.UnselectedColor);
        }
        
        
        // #-----------------------------
        public override bool Equals(EditableObject obj)
        {
            // The type test is exact, so an instance of a derived type never equals an edge.
            if (typeof(EditableCollisionEdge) != obj.GetType())
                return false;

            EditableCollisionEdge edge = (EditableCollisionEdge)obj;
            // Edges are equal when they share the block instance and both vertex indices, whatever
            // their guids; an edge with the indices swapped is not equal.
            return GetOwningBlock() == edge.GetOwningBlock()
                && Start.GetVertexIndex() == edge.Start.GetVertexIndex()
                && End.GetVertexIndex() == edge.End.GetVertexIndex();
        }


        // #-----------------------------
        public override bool IsPersistent()
        {
            // Non-persistent: the undo system's ApplyEdit creates an edge for the copy and
            // destroys it again, and DestroyNonPersistentObjects also disposes of edges.
            return false;
        }

        // #-----------------------------
        public override bool IsSelectable()
        {
            return true;
        }




        // #-----------------------------
        public void CreateVisual()
        {
            // Any previous line is destroyed first, so repeated calls leave a single proxy in the
            // scene.
            if (null != Visual)
            {
                Visual.Destroy();
            }

            EditableCollisionBlock block = GetOwningBlock();

            // The line is drawn in the scene of the block's debug drawer, on layer 255, starting
            // out yellow.
            Visual = new PolygonListControlProxy(block.Block.DebugDrawer.GetScene(), "EditableCollisionEdge");
            RenderPolygon poly = new RenderPolygon(2);
            Visual.Polygons.Add(poly);

            Visual.SetColor(Color.Yellow);
            Visual.RenderFlags.Layer = 255;
            // Visual is set by now, so this call takes the else branch and fills in the two
            // points.
            UpdateVisual();
        }

        // #-----------------------------
        public void UpdateVisual()
        {
            if (null == Visual)
            {
                // With no visual yet, CreateVisual builds one and calls back here to fill it.
                CreateVisual();
            }
            else
            {
                Matrix transformMatrix = GetOwningBlock().TransformMatrix;

                // The points are cleared and re-added on each call, so the polygon holds just the
                // two current end points.
                Visual.Polygons[0].ClearVertices();
                // Both ends are shifted by 0.003 in local X and Y before the block transform, so
                // the shift is rotated and scaled along with the block.
                Vector3 offset = new Vector3(0.003f, 0.003f, 0.0f);
                Vector3 start = Vector3.Transform(Start.GetLocalLocation() + offset, transformMatrix);
                Vector3 end = Vector3.Transform(End.GetLocalLocation() + offset, transformMatrix);
                Visual.Polygons[0].AddPoint(start);
                Visual.Polygons[0].AddPoint(end);
            }
        }
        
    }
}
