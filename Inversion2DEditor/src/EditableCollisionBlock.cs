/*
 * Edits one collision block in the level editor by keeping a mirror of its settings and outline
 * and syncing it with a runtime CollisionBlock held in Block. UpdateBlock is the push path: it
 * bakes ControlPoints and Curves through GetFinalVerts, copies the settings, material, attachments
 * and transforms into Block, and redraws the point markers. Refresh is the pull path that reads
 * the block back into the fields. Point edits shift curve indices to stay in step with
 * ControlPoints before rebuilding, and points are stored in local space, with TransformMatrix and
 * InvTransformMatrix kept as a matching pair. bClosed is shared state that UpdateBlock sets,
 * GetFinalVerts can clear and Refresh derives from the block's collision mesh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Xna.Framework;

using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Types;
using GameWork.Performance;

using Inversion2D;
using static Inversion2D.Arena;
using Inversion2D.Physics;
using Color = Microsoft.Xna.Framework.Color;

namespace Inversion2DEditor
{
    /// <summary>
    /// Nothing edited here reaches the runtime block until UpdateBlock runs, either directly or
    /// through Update, CloseBlock, a transform call or SetPivot.
    /// </summary>
    public class EditableCollisionBlock : EditableObject
    {
        /// <summary>
        /// Technique written into an existing main material by UpdateBlockMaterial when ShaderName
        /// is null or empty.
        /// </summary>
        public const String DefaultTechnique = "OpaqueWrapUVTechnique";

        /// <summary>
        /// Arena that owns Block. Destroy and PostUndoRedo remove the block through it,
        /// PostUndoRedo replaces it with the editor's current arena, and UpdateBlock passes it to
        /// SetAttachments.
        /// </summary>
        public Arena Arena;

        /// <summary>
        /// Runtime block being edited. SetBlock destroys the previous one, Destroy and PostUndoRedo
        /// delete it from Arena, and Destroy leaves it null.
        /// </summary>
        public CollisionBlock Block;
        [Editable]
        public String Name;

		[Editable]
		public String Tags;

        /// <summary>
        /// Whether the outline is treated as a closed polygon. UpdateBlock overwrites it with its
        /// argument, GetFinalVerts resets it to false when a closed outline cannot be ordered, and
        /// Refresh sets it from whether Block has a collision mesh.
        /// </summary>
        [Transactable]
        public bool bClosed = false;
        /// <summary>
        /// Outline points in local space; TransformMatrix places them in the world. Curves refer to
        /// these by index, so every insert or removal below also shifts the curve indices.
        /// </summary>
        [Transactable]
        public DynamicArray<Vector3> ControlPoints;
        /// <summary>
        /// Each entry names a start and end index into ControlPoints for an edge that GetFinalVerts
        /// expands as a circular curve.
        /// </summary>
        [Transactable]
        public DynamicArray<MeshLineSegment> Curves;
        /// <summary>
        /// Local-to-world transform for the points. Every writer in this class (Transform,
        /// SetTransform, SetPivot, Refresh) also rebuilds InvTransformMatrix, which the attachment
        /// local transforms and the collision mesh use.
        /// </summary>
        [Transactable]
        public Matrix TransformMatrix;
        [Transactable]
        public Matrix InvTransformMatrix;
        [Transactable]
        public Color ObjectColor;

        [Transactable]
        public DamageDescriptor InitialDamage;
        [Transactable]
        public DamageDescriptor DamagePerSecond;
        [Editable]
        public CollisionBlock.EBlockFlags Flags;
        [Transactable]
        public BlockMaterial Material;
        [Transactable]
        public DynamicArray<ScriptableObject.Attachment> Attachments;
        [Transactable]
        public ScriptableObject AttachedTo;
        [Transactable]
        public DynamicArray<ScriptableComponent> Components;

        [Editable]
        public String ShaderName;
        [Editable]
        public String RenderTechniqueName;

        /// <summary>
        /// Pushed into the main material by UpdateBlockMaterial. Refresh reads it back only when
        /// UseColorTransform is set, so otherwise the editor keeps its last value.
        /// </summary>
        [Editable]
        public Matrix ColorTransform = Matrix.Identity;

        [Editable]
        public CollisionQueryFlags Layers;

        /// <summary>
        /// Clamped to 0..255 by UpdateBlock before it is passed on as the render layer.
        /// </summary>
        [Editable]
        public int DrawLayer;
        /// <summary>
        /// Clamped by UpdateBlock to -8388608..8388607, the signed 24-bit range;
        /// EnsureInternalDrawingOrder writes the top of that range to the polygon proxy.
        /// </summary>
        [Editable]
        public int SortOrder;

        [Editable]
        public RenderCamera.ERenderPass RenderPasses;

        [Editable]
        public bool UseColorTransform;

        [Editable]
        public bool bCanCollideWithStaticBlocks = true;
        [Editable]
        public bool bCanCollideWithDynamicBlocks = true;

        [Editable]
        public EBlockCollisionResponse BlockCollisionResponse = EBlockCollisionResponse.Stop;

        /// <summary>
        /// UpdateBlock hands Block a new array of the first Count entries, or null when this list
        /// is null or empty.
        /// </summary>
        [Editable(bCopyTransactable = true)]
        public DynamicArray<ScriptableAction> Actions;

        #region Physics Params

        [Editable]
        public Vector2 Velocity;

        [Editable]
        public bool bActiveMovement;

        [Editable]
        public int CollisionGroup;

        [Editable]
        public float RotationsPerSecond;

        [Editable]
        public bool bGravityChangesWithInteractions;

        [Editable]
        public bool bRotationRateChangesWithInteractions;

        [Editable]
        public float SpringDistance;

        [Editable]
        public float VisualExtrusion;

        [Editable]
        public float Squishiness;

        [Editable]
        public float RunAngleSmoothing;

        [Editable]
        public float RunPositionSmoothing;

        #endregion

        /// <summary>
        /// Copies settings only. Name, control points, curves, bClosed, transforms, attachments,
        /// components and actions are left as they are, and Material goes through CopyFrom rather
        /// than plain assignment. Nothing reaches Block until the next UpdateBlock.
        /// </summary>
        public void CopyValuesFrom(EditableCollisionBlock other)
        {
            Material.CopyFrom(ref other.Material);
            InitialDamage                       = other.InitialDamage;
            DamagePerSecond                     = other.DamagePerSecond;
            bActiveMovement                     = other.bActiveMovement;
            bCanCollideWithDynamicBlocks        = other.bCanCollideWithDynamicBlocks;
            bCanCollideWithStaticBlocks         = other.bCanCollideWithStaticBlocks;
            bGravityChangesWithInteractions     = other.bGravityChangesWithInteractions;
            BlockCollisionResponse              = other.BlockCollisionResponse;
            CollisionGroup                      = other.CollisionGroup;
            ColorTransform                      = other.ColorTransform;
            DrawLayer                           = other.DrawLayer;
            Flags                               = other.Flags;
            Layers                              = other.Layers;
            ObjectColor                         = other.ObjectColor;
            RenderPasses                        = other.RenderPasses;
            RenderTechniqueName                 = other.RenderTechniqueName;
            RotationsPerSecond                  = other.RotationsPerSecond;
            RunAngleSmoothing                   = other.RunAngleSmoothing;
            RunPositionSmoothing                = other.RunPositionSmoothing;
            ShaderName                          = other.ShaderName;
            SortOrder                           = other.SortOrder;
            SpringDistance                      = other.SpringDistance;
            Squishiness                         = other.Squishiness;
            Tags                                = other.Tags;
            UseColorTransform                   = other.UseColorTransform;
            Velocity                            = other.Velocity;
            VisualExtrusion                     = other.VisualExtrusion;
        }
        
        /// <summary>
        /// Point list that draws the control points. CreateVisual replaces it and DestroyVisual
        /// nulls it; ComputeVertexVisualSize reads its scene's camera, so the marker methods need
        /// it non-null.
        /// </summary>
        private PointListControlProxy VertexVisual;

        /// <summary>
        /// Creates the runtime block and the marker visual in the arena's scene, and starts with
        /// identity transforms, a white color and the Collision flag.
        /// </summary>
        public EditableCollisionBlock( Arena arena ) : base( true )
        {
            Arena = arena;
            Scene scene = arena.GetScene();

            Block = new CollisionBlock(scene);

            VertexVisual = new PointListControlProxy(scene, "EditableBlockVertices");
        
            ControlPoints = new DynamicArray<Vector3>();
            Curves = new DynamicArray<MeshLineSegment>();

            TransformMatrix = Matrix.Identity;
            InvTransformMatrix = Matrix.Identity;

            ObjectColor = Color.White;

            // Set on both sides because the Refresh that follows copies Block.Flags back into
            // Flags, together with the rest of the new block's default values.
            Block.Flags = Flags = CollisionBlock.EBlockFlags.Collision;
            Refresh();

            // Runs after Refresh so that the polygon proxy, if the new block already has one, is
            // sorted at 8388607.
            EnsureInternalDrawingOrder();
        }

        /// <summary>
        /// Sets the block - if the new block's PolygonProxy has a scene, that scene is used
        ///     for the vertex visual.
        /// </summary>
        /// <param name="block"></param>
        public void SetBlock(CollisionBlock block)
        {
            // Passing the current block does nothing; otherwise the old block is destroyed before
            // the new one is adopted.
            if (block == Block)
                return;

            if (null != Block)
            {
                Block.Destroy(null);
            }

            Scene scene = null;
            // The old visual's scene is kept as a fallback for the new visual, in case the new
            // block's polygon proxy has no scene.
            if (null != VertexVisual)
            {
                scene = VertexVisual.GetScene();
                DestroyVisual();
            }

            Block = block;
            // A block without an id takes the editor's id; otherwise the editor adopts the block's
            // id, so both carry the same guid.
            if (block.GetGuid().Equals(Guid.Empty))
                block.SetGuid(GetEditingGuid());
            else
                SetEditingGuid(block.GetGuid());
            // Pulls the new block's values into the editor fields, including bClosed, which
            // becomes true when the block has a collision mesh.
            Refresh();

            if (block.PolygonProxy != null && null != block.PolygonProxy.GetScene())
            {
                scene = block.PolygonProxy.GetScene();
            }

            CreateVisual(scene);

            // Only blocks that Refresh found closed get a line proxy rebuilt and their draw order
            // reapplied.
            if (bClosed)
            {
                // Tell the geometry to recompute and make a bogus triangulated polygon proxy
                Block.CreateLineProxy();

                EnsureInternalDrawingOrder();
            }

        }

        /// <summary>
        /// Puts the polygon proxy at the highest sort order that UpdateBlock's clamp allows; does
        /// nothing while the block has no proxy.
        /// </summary>
        private void EnsureInternalDrawingOrder()
        {
            if (null != Block.PolygonProxy)
                Block.PolygonProxy.RenderFlags.SortOrder = 8388607;
        }

        /// <summary>
        /// Predicate to check if adding a point to the end of the current list of verts would
        ///     cause the next edge to self-intersect.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="bConsiderEndPoint"></param>
        public bool WouldAddingPointCauseInvalidGeometry(Vector3 point, bool bConsiderEndPoint)
        {
            // Builds the mesh from the baked outline, the same one UpdateBlock would use, and
            // tests only the candidate edge from the last baked vertex to point. A null result
            // from GetFinalVerts, which also clears bClosed, counts as invalid.
            DynamicArray<Vector3> vertsFinal = GetFinalVerts();
            if (null == vertsFinal)
                return true;

            // With fewer than two vertices there is no previous edge to compare against, so any
            // point is accepted.
            if (vertsFinal.Count < 2)
                return false;

            LineMesh mesh               = new LineMesh(Matrix.Identity, vertsFinal, true, bClosed);
            int numVerts                = mesh.Vertices.Count;
            int numEdges                = mesh.GetNumEdges();

            if (numEdges < 1)
                return false;

            Vector3 lastVertex          = mesh.Vertices.Last();
            LineSegment lineToTest      = new LineSegment(lastVertex, point);
            Vector3 lineDir             = Vector3.Normalize(lineToTest.End - lineToTest.Start);
            // The last edge is the one between the final two mesh vertices, whatever bClosed is.
            MeshLineSegment lastEdge    = new MeshLineSegment(numVerts - 2, numVerts - 1);
            Vector3 lastEdgeDir         = Vector3.Normalize(mesh.Vertices[lastEdge.EndIndex] - mesh.Vertices[lastEdge.StartIndex]);
            float dot                   = Vector3.Dot(lineDir, lastEdgeDir);

            // Rejects a segment that folds back onto the last edge. A dot product below -0.9995117
            // means the two directions are within roughly 1.8 degrees of opposite, for example a
            // last edge along +X and a new segment pointing almost exactly along -X.
            if (dot < -0.9995117f)
            {
                return true;
            }

            // Intersects2D tests every line whatever its direction; its flags only make touching endpoints count.
            LineEndPointCollisionFlags endPointFlags = (bConsiderEndPoint ? LineEndPointCollisionFlags.All : 0);

            // Edges are built as (edge, edge+1 wrapped by numVerts), and the loop stops before
            // index numEdges-1, so that edge is never tested. With four vertices and three
            // reported edges, edges 0 and 1 are tested and edge 2, which ends at the last vertex
            // that the new segment always touches, is skipped.
            for (int edge = 0; edge < numEdges - 1; ++edge)
            {
                MeshLineSegment edgeSegment = new MeshLineSegment(edge, (edge + 1) % numVerts);
                LineSegment line = new LineSegment(mesh.Vertices[edgeSegment.StartIndex], mesh.Vertices[edgeSegment.EndIndex]);
                if (LineSegmentCollision.Intersects2D(lineToTest, line, endPointFlags))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Appends to the end of the outline, but silently ignores a point that would fold back or
        /// cross an existing edge; touching endpoints count as crossing here.
        /// </summary>
        public void AddPoint( Vector3 point )
        {
            if( WouldAddingPointCauseInvalidGeometry( point, true ) )
                return;

            ControlPoints.Add(point);
            // A single point cannot form a block, so only the markers are refreshed. From the
            // second point on, the block is rebuilt as an open chain, which also sets bClosed to
            // false.
            if( ControlPoints.Count > 1 )
            {
                    UpdateBlock(false);
            }
            else
            {
                UpdateVertexVisual();
            }
        }

        /// <summary>
        /// Inserts point at insertIndex and shifts every curve index at or past it up by one, so
        /// curves keep naming the same points. With insertIndex 3, a curve (2,3) becomes (2,4) and
        /// puts the new point inside its span, while (3,4) becomes (4,5).
        /// </summary>
        public void InsertPoint( Vector3 point, int insertIndex, bool bUpdateBlock )
        {
            ControlPoints.Insert(point, insertIndex);

            for ( int i = 0; i < Curves.Count; ++i )
            {
                MeshLineSegment curve = Curves[i];
                if ( curve.StartIndex >= insertIndex )
                    ++curve.StartIndex;
                if ( curve.EndIndex >= insertIndex )
                    ++curve.EndIndex;
                Curves[i] = curve;
            }

            // Closing needs at least three points. With bUpdateBlock false or only one point, just
            // the markers are refreshed.
            if( ControlPoints.Count > 1 && bUpdateBlock )
            {
                    UpdateBlock( bClosed && ControlPoints.Count >= 3 );
            }
            else
            {
                UpdateVertexVisual();
            }
        }

        /// <summary>
        /// Same index shift as InsertPoint, but by the number of inserted points: inserting two
        /// points at index 1 turns a curve (1,2) into (3,4).
        /// </summary>
        public void InsertPoints( Vector3[] points, int insertIndex)
        {
            int numVerts = points.Length;

            ControlPoints.Insert(points, insertIndex);
            for (int i = 0; i < Curves.Count; ++i)
            {
                MeshLineSegment curve = Curves[i];
                if ( curve.StartIndex >= insertIndex )
                    curve.StartIndex += numVerts;
                if ( curve.EndIndex >= insertIndex )
                    curve.EndIndex += numVerts;
                Curves[i] = curve;
            }

            // Unlike InsertPoint and Update, this passes bClosed through without the three-point
            // check.
            if( ControlPoints.Count > 1 )
            {
                    UpdateBlock( bClosed );
            }
            else
            {
                UpdateVertexVisual();
            }
        }

        public void RemovePoint(int index, bool bUpdateBlock)
        {
            // The point is removed first, so ControlPoints.Count in the loop below is already the
            // reduced count.
            ControlPoints.Remove(index);
            for (int i = 0; i < Curves.Count; ++i)
            {
                MeshLineSegment curve = Curves[i];

                // A curve whose ends already coincide is reset to (0,0) and kept rather than
                // removed.
                bool bDegenerate = curve.StartIndex == curve.EndIndex;
                if (bDegenerate)
                {
                    Curves[i] = new MeshLineSegment(0, 0);
                }
                else if (curve.StartIndex == index)
                {
                    // A curve that started at the removed point now starts at the point that
                    // followed it, and the modulo wraps to 0 when the last point was removed. With
                    // five points, removing index 4 from curve (4,0) gives start 4 % 4 = 0 and end
                    // 0, so the now-empty curve is dropped.
                    curve.StartIndex = curve.StartIndex % ControlPoints.Count;
                    if (curve.EndIndex > index)
                        --curve.EndIndex;
                    curve.EndIndex = (curve.EndIndex + ControlPoints.Count) % ControlPoints.Count;
                    if (curve.StartIndex == curve.EndIndex)
                    {
                        Curves.Remove(i);
                        // Stepping i back re-examines the slot that the removal refilled.
                        --i;
                    }
                    else
                    {
                        Curves[i] = curve;
                    }
                }
                else if (curve.EndIndex == index)
                {
                    // A curve that ended at the removed point now ends at the point before it,
                    // wrapping -1 to the last index. With five points, removing 3 from curve (1,3)
                    // gives end (3 - 1 + 4) % 4 = 2, so the curve becomes (1,2).
                    curve.EndIndex = (curve.EndIndex - 1 + ControlPoints.Count) % ControlPoints.Count;
                    if (curve.StartIndex == curve.EndIndex)
                    {
                        Curves.Remove(i);
                        --i;
                    }
                    else
                    {
                        Curves[i] = curve;
                    }
                }
                else
                {
                    // Curves that do not touch the removed point only shift down past it: removing
                    // index 1 turns (2,4) into (1,3).
                    if( curve.StartIndex > index ) 
                        --curve.StartIndex;
                    if( curve.EndIndex > index ) 
                        --curve.EndIndex;
                    Curves[i] = curve;
                }
            }

            // Goes through Update, so the block closes only if bClosed is set and at least three
            // points remain.
            if( bUpdateBlock )
                    Update();
        }

        /// <summary>
        /// Derives the main material from ShaderName and the color-transform fields and pushes the
        /// whole material into Block. It then chooses solid rendering only when a main material
        /// exists and the block allows solid mode, and wireframe otherwise.
        /// </summary>
        public void UpdateBlockMaterial()
        {
            // A non-empty shader name creates the main material if needed. A null or empty one
            // keeps any existing material, but clears its effect and falls back to
            // DefaultTechnique.
            if (null != ShaderName && ShaderName.Length > 0)
            {
                if (null == Material.MainMaterial)
                    Material.MainMaterial = new Material();
                Material.MainMaterial.Effect = ShaderName;
                Material.MainMaterial.Technique = RenderTechniqueName;
            }
            else if( null != Material.MainMaterial )
            {
                Material.MainMaterial.Effect = null;
                Material.MainMaterial.Technique = DefaultTechnique;                
            }
            if( null != Material.MainMaterial )
            {
                Material.MainMaterial.bUseColorTransform = UseColorTransform;
                Material.MainMaterial.ColorTransform = ColorTransform;
            }

            // Without a main material, the texture transform is replaced by new Matrix(), the
            // all-zero struct default, so any UV change made through TransformUVs does not survive
            // in that case.
            if (null == Material.MainMaterial )
            {
                Material.TextureTransform = new Matrix();
            }

            Block.SetMaterial(Material);

            // Set rendering mode appropriately
            bool bSolid = (null != Material.MainMaterial) && Block.AllowsSolidRenderingMode();
            Block.SetRenderingMode(bSolid ? CollisionBlock.ERenderingMode.Solid : CollisionBlock.ERenderingMode.Wireframe) ;
        }

        /// <summary>
        /// Rebuilds the block, closing it only when bClosed is set and there are at least three
        /// points; with fewer points it is rebuilt open and bClosed becomes false.
        /// </summary>
        public override void Update()
        {
            base.Update();
            UpdateBlock(bClosed && ControlPoints.Count >= 3);
        }

        /// <summary>
        /// Main push from the editor fields into Block. Returns false when the outline cannot be
        /// baked or Block rejects the geometry, and true once the settings, geometry, attachments,
        /// actions and transforms are all applied.
        /// </summary>
        public bool UpdateBlock( bool in_bClosed )
        {
            Block.SetGuid( GetEditingGuid() );
            // Timer named after this method with threshold 0.01; it is stopped on every return
            // path below.
            PerformanceWarningTimer warningTimer = new PerformanceWarningTimer("EditableCollisionBlock.UpdateBlock", 0.01f);

            // Must be set before GetFinalVerts, which reads bClosed to decide whether to wrap and
            // reorder the outline.
            bClosed = in_bClosed;
            DynamicArray<Vector3> verts = GetFinalVerts();
            // Baking failed, and GetFinalVerts has also cleared bClosed; Block is left untouched.
            if (null == verts)
            {
                warningTimer.Stop();
                return false;
            }

            // The clamped values are written back to the editor fields themselves, so a DrawLayer
            // of 300 becomes 255.
            DrawLayer = MiscMath.Clamp(DrawLayer, 0, 255);
            SortOrder = MiscMath.Clamp(SortOrder, -8388608, 8388607);

            Block.Name                          = Name;
            Block.Tags						    = Tags;
            Block.InitialDamage                 = InitialDamage;
            Block.DamagePerSecond               = DamagePerSecond;
            Block.Flags                         = Flags;

            Block.Layers                        = Layers;

            // Set render priority
            Block.SetRenderLayer((uint)DrawLayer);
            Block.SetSortOrder( SortOrder );
            Block.SetRenderPasses( RenderPasses );

            // Set material
            UpdateBlockMaterial();

            // Color
            Block.SetColor( ObjectColor );

            // Parameters
            Block.Velocity                      = new Vector3(Velocity, 0);
            Block.RotationsPerSecond            = RotationsPerSecond;
            Block.bActiveMovement               = bActiveMovement;
            Block.bCanCollideWithStaticBlocks   = bCanCollideWithStaticBlocks;
            Block.bCanCollideWithDynamicBlocks  = bCanCollideWithDynamicBlocks;
            Block.BlockCollisionResponse        = BlockCollisionResponse;
            Block.bGravityChangesWithInteractions = bGravityChangesWithInteractions;
            Block.bRotationRateChangesWithInteractions = bRotationRateChangesWithInteractions;
            Block.SpringDistance                = SpringDistance;
            Block.VisualExtrusion               = VisualExtrusion;
            Block.Squishiness                   = Squishiness;
            Block.RunAngleSmoothing             = RunAngleSmoothing;
            Block.RunPositionSmoothing          = RunPositionSmoothing;

            // Make the geometry
            if (!Block.SetSourceData(ControlPoints, Curves, verts, bClosed, TransformMatrix))
                {
                    // Block rejected the geometry. The settings copied above stay on Block, but
                    // components, attachments, actions and transforms are not updated, and only
                    // the markers are redrawn.
                    UpdateVertexVisual();
                warningTimer.Stop();
                    return false;
                }

            // Components
            Block.Components = Components;

            // Update the sprite locations in case the block has moved
            UpdateAttachedSpriteLocations();

            // Update attachments :P
            Block.SetAttachments(Attachments, Arena);
            // The attachment lists are applied before UpdateAttachments positions them, and before
            // the attached editor objects are refreshed from their runtime objects.
            Block.SetAttachedTo(AttachedTo);
            Block.UpdateAttachments(null, 0.001f);

            // Update the local transforms of each of the attached objects as well
            UpdateAttachedBlocks();

            // Always render collision block editor at the max layer of the internal polygon
            Block.PolygonProxy.RenderFlags.Layer        = 255;

            // Copies only the first Count entries of Actions.Data into a fresh array, so Block
            // does not share the editor's list.
            if (null == Actions || 0 == Actions.Count )
                Block.Actions = null;
            else
            {
                Block.Actions = new ScriptableAction[Actions.Count];
                Array.Copy( Actions.Data, Block.Actions, Actions.Count );
            }

            // Update stuff like collision group that I just forgot before
            if (null != Block.CollisionMesh)
            {
                // The collision mesh, present only on closed blocks, gets both the transform and
                // its inverse, plus the collision group.
                Block.CollisionMesh.SetTransform(ref TransformMatrix, ref InvTransformMatrix);
                Block.CollisionMesh.CollisionGroup = CollisionGroup;
            }

            // The debug drawer and polygon proxy receive the same local-to-world matrix as the
            // collision mesh.
            if( null != Block.DebugDrawer )
                Block.DebugDrawer.Collisuals.Transform = TransformMatrix;

            if( null != Block.PolygonProxy )
                Block.PolygonProxy.Transform   = TransformMatrix;

            // Markers are redrawn last, so they use the final TransformMatrix.
            UpdateVertexVisual();

            warningTimer.Stop();

            return true;
        }

        /// <summary>
        /// For each attachment, finds its editor object by guid in the undo system and has it
        /// re-read its runtime object with Refresh, then push back with Update; this runs after
        /// Block.UpdateAttachments.
        /// </summary>
        private void UpdateAttachedBlocks()
        {
            if( null == Attachments )
                return;

            UndoSystem undoSys = UndoSystem.GetUndoSystem();

            for( int i = 0; i < Attachments.Count; ++i )
            {
                EditableObject editableObj = null;
                ScriptableObject scriptableObj = Attachments[i].Attached;
                CollisionBlock collisionBlock = scriptableObj as CollisionBlock;
                if( null != collisionBlock )
                    editableObj = undoSys.GetObject( collisionBlock.GetGuid() );
                if( null == editableObj )
                    editableObj = UndoSystem.GetUndoSystem().GetObject( Attachments[i].Attached.GetGuid() );
                
                if( null == editableObj )
                {
                    // Fail silently because we can't yet find this for undo ordering reasons!
                }
                else
                {
                    editableObj.Refresh();
                    editableObj.Update();
                }
            }
        }

        /// <summary>
        /// Only SpriteComponent entries are moved, each given the block through UpdateTransform;
        /// other component types are skipped.
        /// </summary>
        private void UpdateAttachedSpriteLocations()
        {
            if ( null == Components )
                return;

            for (int i = 0; i < Components.Count; ++i )
            {
                SpriteComponent sprite = Components[i] as SpriteComponent;
                if (null == sprite)
                    continue;

                sprite.UpdateTransform(Block);
            }
        }
        /// <summary>
        /// Moves the pivot to the average of the control points without moving the shape. With
        /// points (0,0), (4,0), (4,2), (0,2) and an identity transform, the pivot becomes (2,1),
        /// the points shift by (-2,-1) and the translation becomes (2,1).
        /// </summary>
        public void ReCenter()
        {
            if ( 0 == ControlPoints.Count )
                return;
            Vector3 centerOfMass = new Vector3();
            for( int i = 0; i < ControlPoints.Count; ++i )
            {
                centerOfMass += ControlPoints[i];
            }
            centerOfMass /= ControlPoints.Count;
            SetPivot(Vector3.Transform(centerOfMass, TransformMatrix));
        }

        public void SetPivot( Vector3 pivot )
        {
            Matrix invTransform = Matrix.Invert(TransformMatrix);
            // Converts the world-space pivot to local space; subtracting it from every point makes
            // the pivot the new local origin.
            Vector3 delta = -Vector3.Transform(pivot, invTransform);
            for( int i = 0; i < ControlPoints.Count; ++i )
            {
                ControlPoints.Data[i] += delta;
            }

            // Only the translation row changes, so rotation and scale are kept and every point's
            // world position stays the same: with q as the local pivot, R(p - q) + pivot equals Rp
            // + T because pivot = Rq + T.
            TransformMatrix.Translation = pivot;
            InvTransformMatrix = Matrix.Invert(TransformMatrix);
            Logger.Assert(MiscMath.IsFinite( InvTransformMatrix ), "Inverse Transform not finite!", false);

            // The inverse has changed, so the attachment local transforms are recomputed before
            // UpdateBlock pushes them.
            RecomputeAttachmentLocalTransforms();

            UpdateBlock(bClosed);
        }

        /// <summary>
        /// Local equals world times the inverse of this block's transform, so LocalTransform *
        /// TransformMatrix gives back each attachment's current world transform. Null entries are
        /// skipped, and results are written in place through Data.
        /// </summary>
        private void RecomputeAttachmentLocalTransforms()
        {
            if( null == Attachments )
                return;

            for (int i = 0; i < Attachments.Count; ++i)
            {
                ScriptableObject attachment = Attachments[i].Attached;
                if( null == attachment )
                {
                    continue;
                }

                Matrix worldTransform = attachment.GetTransform();
                Attachments.Data[i].LocalTransform = worldTransform * InvTransformMatrix;
            }
        }

        /// <summary>
        /// Bakes the control points and curves into the vertex list the geometry uses, returning a
        /// new array each call. A null result means a closed outline could not be ordered, and
        /// bClosed has been set to false.
        /// </summary>
        public DynamicArray<Vector3> GetFinalVerts()
        {
            // Bake the curves into the final list of control points
            DynamicArray<Vector3> verts =
                MeshHelpers.ExpandCurves(ControlPoints, Curves, MeshHelpers.EdgeCurveMode.Circular);
            int numVerts = verts.Count;
            // A closed outline also has the wrap-around edge from the last vertex to the first, so
            // four vertices give four edges when closed and three when open.
            int numEdges = bClosed ? numVerts : numVerts - 1;

            // Remove degenerate/duplicate edges
            for (int i = 0; i < numEdges; ++i)
            {
                // A squared length below 2.3841858e-07 (a length under about 0.00049) marks a
                // duplicate. The edge's end vertex is removed, which for the closing edge of a
                // closed outline is vertex 0.
                if ((verts[(i + 1) % numVerts] - verts[i]).LengthSquared() < 2.3841858e-07f)
                {
                    verts.Remove((i + 1) % numVerts);
                    --numVerts;
                    --numEdges;
                }
            }

            // If the block is closed, we need to make sure that our verts are in CCW order!
            Vector3[] verts2 = null;
            if( bClosed)
            {
                // A null result from the counter-clockwise helper is treated as failure: the block
                // is made open and no vertices are returned.
                verts2 = CollisionHelpers.GetVertsCCWFailureTolerant(verts.Data, verts.Count);
                if (null == verts2)
                {
                    Console.WriteLine("Error attempting to close current creation block");
                    bClosed = false;
                    return null;
                }
            }

            // If the block is open, the verts are used as they are
            if (!bClosed)
            {
                // Open chains keep their drawing order; only closed polygons are reordered.
                verts2 = ArrayHelpers.CopyToNativeArray<Vector3>(verts);
            }

            

            // Finally, merge edges that are co-linear
            Vector3[] colinearMergedVerts = CollisionHelpers.MergeAdjacentColinearEdges(verts2, bClosed);

            // The merged result is copied into a new DynamicArray, so no caller shares storage
            // with the helpers' arrays.
            DynamicArray<Vector3> finalVerts = ArrayHelpers.Copy(colinearMergedVerts);


            return finalVerts;
        }

        /// <summary>
        /// Returns false when closing fails; in that case GetFinalVerts has already set bClosed
        /// back to false, or Block rejected the geometry.
        /// </summary>
        public bool CloseBlock()
        {
            return UpdateBlock( true );
        }

        /// <summary>
        /// Updates both the editor copy and the block immediately, without a full UpdateBlock.
        /// </summary>
        public override void SetColor(Color color)
        {
            ObjectColor = color;
            Block.SetColor(color);
        }

        /// <summary>
        /// For blocks with a main material, only the polygon proxy takes the highlight color and
        /// the debug drawer is reset to white; untextured blocks tint both. Each part is skipped
        /// when it is absent.
        /// </summary>
        public override void Highlight(Color color)
        {
            // Don't edit debug drawing visualization for textured level geometry
            if( null != Block.Material.MainMaterial )
            {
                if( null != Block.DebugDrawer )
                    Block.DebugDrawer.SetColor(Color.White);
                if( null != Block.PolygonProxy )
                    Block.PolygonProxy.SetColor( color );
            }
            else
            {
                if( null != Block.DebugDrawer )
                    Block.DebugDrawer.SetColor(color);
                if( null != Block.PolygonProxy)
                    Block.PolygonProxy.SetColor( color );
            }
        }

        /// <summary>
        /// Restores the block's own color, then tints the polygon proxy by collision state: the
        /// collision editor's unselected color when the Collision flag is set,
        /// CollisionBlock.NonCollidableColor otherwise. Untextured blocks also get a Sienna debug
        /// drawer; unlike Highlight, both proxies must exist here.
        /// </summary>
        public override void Unhighlight()
        {
            Block.RefreshColor();

            Color nonCollidableColor;
            if( 0 != (Block.Flags & CollisionBlock.EBlockFlags.Collision) )
                nonCollidableColor = Editor.GetEditor().CollEd.UnselectedColor;
            else
                nonCollidableColor = CollisionBlock.NonCollidableColor;

            // Don't edit debug drawing visualization for textured level geometry
            if( null != Block.Material.MainMaterial )
            {
                Block.RefreshColor();
                Block.PolygonProxy.SetColor(nonCollidableColor);
            }
            else
            {
                Block.DebugDrawer.SetColor( Color.Sienna );

                Block.PolygonProxy.SetColor(nonCollidableColor);
            }
        }

        private float ComputeVertexVisualSize()
        {
            // Marker radius is 0.015 divided by the zoom of camera 0 in the marker's scene, so a
            // zoom of 2 gives 0.0075 and a zoom of 0.5 gives 0.03.
            float radius = 0.015f / VertexVisual.GetScene().GetCameraControlProxy(0).Data.GetZoom();
            return radius;
        }

        /// <summary>
        /// Rebuilds the markers from scratch: it clears the list, adds each control point in local
        /// space, lets TransformMatrix place them, and draws them on layer 255.
        /// </summary>
        public void UpdateVertexVisual()
        {
            VertexVisual.DefaultColor = Color.YellowGreen;
            VertexVisual.DefaultPointSize = ComputeVertexVisualSize();
            VertexVisual.Points.Count = 0;

            for (int i = 0; i < ControlPoints.Count; ++i)
            {
                VertexVisual.AddPoint(ControlPoints[i]);
            }

            VertexVisual.Transform = TransformMatrix;
            VertexVisual.RenderFlags.Layer = 255;
        }

        /// <summary>
        /// Resizes the existing markers to follow the current zoom without rebuilding the point
        /// list.
        /// </summary>
        public void RefreshVertexSize()
        {
            VertexVisual.SetPointSize(ComputeVertexVisualSize());
        }
        /// <summary>
        /// Identity comparison: two editors are equal only when they are the same instance.
        /// </summary>
        public override bool Equals(EditableObject obj)
        {
            return this == obj;
        }

        public override bool IsPersistent()
        {
            return true;
        }

        public override bool IsSelectable()
        {
            return true;
        }

        /// <summary>
        /// Leaves Arena, Block, ControlPoints, Curves and VertexVisual null, so ControlPoints must
        /// be assigned before PostUndoRedo or any point edit runs.
        /// </summary>
        public EditableCollisionBlock() : base( false )
        {
            
        }

        /// <summary>
        /// Removes the block from the arena and drops the point list's capacity. VertexVisual must
        /// still exist here, and the object is left with Block and VertexVisual null.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            if( null != Block )
            {
                Arena.DeleteBlock(Block);
                Block = null;
            }
            ControlPoints.Capacity = 0;
            VertexVisual.Destroy();
            VertexVisual = null;
        }

        /// <summary>
        /// After an undo or redo the editor fields are the source of truth. The current block is
        /// removed, a new block and marker visual are created in the editor's current arena, and
        /// UpdateBlock rebuilds everything from the restored fields, guid included. editor must be
        /// a CollisionEditor.
        /// </summary>
        public override void PostUndoRedo( Object editor, ETransactionType transactionType )
        {
            if( null != Block )
            {
                Arena.DeleteBlock(Block);
            }

            CollisionEditor ce = (CollisionEditor)editor;
            Arena = ce.GetCurrentArena();
            CreateVisual(Arena.GetScene());
            Block = new CollisionBlock(Arena.GetScene());
            Arena.AddBlock(Block);

            UpdateBlock( bClosed && ControlPoints.Count >= 3 );

            EnsureInternalDrawingOrder();
        }

        public override void Refresh()
        {
            // Opposite direction to UpdateBlock: copies the block's current state into the editor
            // fields. Attachments, control points and curves are copied, while Components is
            // shared with the block.
            SetEditingGuid(Block.GetGuid());

            InitialDamage                       = Block.InitialDamage;
            DamagePerSecond                     = Block.DamagePerSecond;
            Name                                = Block.Name;
            Tags                                = Block.Tags;
            Flags                               = Block.Flags;
            Layers                              = Block.Layers;
            DrawLayer                           = (int)Block.RenderFlags.Layer;
            SortOrder                           = Block.RenderFlags.SortOrder;
            RenderPasses                        = Block.RenderFlags.SupportedRenderPasses;
            Material                            = Block.Material;
            Attachments                         = ArrayHelpers.Copy(Block.Attachments);
            AttachedTo                          = Block.AttachedTo;
            Components                          = Block.Components;
                // Shader
            if( null != Material.MainMaterial )
            {
                // Without a main material, ShaderName and RenderTechniqueName keep their previous
                // values.
                ShaderName                      = Material.MainMaterial.Effect;
                RenderTechniqueName             = Material.MainMaterial.Technique;
            }

            // ColorTransform is only read back when the material uses it.
            UseColorTransform                   = null != Block.Material.MainMaterial && Block.Material.MainMaterial.bUseColorTransform;
            if( UseColorTransform )
                ColorTransform                  = Block.Material.MainMaterial.ColorTransform;
            ObjectColor                         = Block.GetColor();

            // Physics
            Velocity                            = new Vector2( Block.Velocity.X, Block.Velocity.Y );
            RotationsPerSecond                  = Block.RotationsPerSecond;
            bActiveMovement                     = Block.bActiveMovement;
            bCanCollideWithStaticBlocks         = Block.bCanCollideWithStaticBlocks;
            bCanCollideWithDynamicBlocks        = Block.bCanCollideWithDynamicBlocks;
            BlockCollisionResponse              = Block.BlockCollisionResponse;
            bGravityChangesWithInteractions     = Block.bGravityChangesWithInteractions;
            bRotationRateChangesWithInteractions= Block.bRotationRateChangesWithInteractions;
            SpringDistance                      = Block.SpringDistance;
            VisualExtrusion                     = Block.VisualExtrusion;
            Squishiness                         = Block.Squishiness;
            RunAngleSmoothing                   = Block.RunAngleSmoothing;
            RunPositionSmoothing                = Block.RunPositionSmoothing;


            // Actions

            if (null == Block.Actions)
            {
                Actions = null;
            }
            else
            {
                // The existing list is reused when there is one, cleared and refilled from the
                // block.
                if( null == Actions )
                    Actions = new DynamicArray<ScriptableAction>( Block.Actions.Length );
                Actions.Count = 0;
                Actions.Add(Block.Actions);

            }

            // A collision mesh is taken to mean the block is closed, and only then is the
            // transform read back; an open block keeps the editor's current TransformMatrix.
            bClosed = null != Block.CollisionMesh;
            if( bClosed )
            {
                TransformMatrix     = Block.CollisionMesh.TransformMatrix;
                InvTransformMatrix  = Matrix.Invert( TransformMatrix );
                Logger.Assert(MiscMath.IsFinite( InvTransformMatrix ), "Inverse Transform not finite!", false);
            }

            ControlPoints.Count = 0;
            if (null != Block.ControlPoints)
                ControlPoints = ArrayHelpers.Copy(Block.ControlPoints);
            else
                ControlPoints.Count = 0;

            // Missing curves become an empty list, so the index-shifting loops can always iterate
            // it.
            Curves = (null != Block.Curves) ? ArrayHelpers.Copy(Block.Curves) : new DynamicArray<MeshLineSegment>();

            if( null != Block.CollisionMesh )
            {
                CollisionGroup = Block.CollisionMesh.CollisionGroup;
            }
        }

        /// <summary>
        /// Ignores an object whose guid is already among the block's attachments; otherwise
        /// attaches it on the block and copies the updated list back into Attachments.
        /// </summary>
        public void AttachObject( ScriptableObject obj )
        {
            if( null != Block.Attachments )
            {
                for( int i = 0; i < Block.Attachments.Count; ++i )
                {
                    if( Block.Attachments[i].ObjectGuid == obj.GetGuid() )
                        return;
                }
            }

            Block.AttachObject(obj);
            Attachments = ArrayHelpers.Copy(Block.Attachments);
        }
        /// <summary>
        /// Replaces any existing marker visual with a new one in scene and fills it from
        /// ControlPoints.
        /// </summary>
        public virtual void CreateVisual(Scene scene)
        {
            DestroyVisual();

            VertexVisual = new PointListControlProxy(scene, "EditableBlockVertices");

            UpdateVertexVisual();
        }

        public virtual void DestroyVisual()
        {
            if (null != VertexVisual)
            {
                VertexVisual.Destroy();
                VertexVisual = null;
            }
        }

        #region Transformable Interface

        public override bool Translate(Vector3 translation)
        {
            return Transform(Matrix.CreateTranslation(translation));
        }

        /// <summary>
        /// Post-multiplies, so in XNA's row-vector convention the new transform applies after the
        /// existing one. A 90-degree rotation about the world origin swings a block translated to
        /// (5,0) round to (0,5). The block is rebuilt only when one exists.
        /// </summary>
        public override bool Transform(Matrix transform)
        {
            TransformMatrix     *= transform;
            InvTransformMatrix  = Matrix.Invert(TransformMatrix);
            Logger.Assert(MiscMath.IsFinite( InvTransformMatrix ), "Inverse Transform not finite!", false);
            if (null != Block)
            {            
                return UpdateBlock(bClosed);
            }

            return true;
        }

        /// <summary>
        /// Replaces the transform outright; like Transform, it rebuilds the block only when one
        /// exists and returns UpdateBlock's result.
        /// </summary>
        public override bool SetTransform( Matrix transform )
        {
            TransformMatrix     = transform;  
            InvTransformMatrix  = Matrix.Invert(transform);
            Logger.Assert(MiscMath.IsFinite( InvTransformMatrix ), "Inverse Transform not finite!", false);
            if (null != Block)
            {            
                return UpdateBlock(bClosed);
            }
            return true;
        }

        public override Matrix GetTransform()
        {
            return TransformMatrix;
        }

        public bool TranslateUVs( Vector3 translation )
        {
            return TransformUVs( Matrix.CreateTranslation( translation ) );
        }

        /// <summary>
        /// Post-multiplies the material's texture transform, then rebuilds the block, which pushes
        /// the material through UpdateBlockMaterial.
        /// </summary>
        public bool TransformUVs( Matrix transform )
        {
            Matrix newTexTransform      = Material.TextureTransform * transform;
            Material.TextureTransform   = newTexTransform;
            if (null != Block)
            {
                return UpdateBlock(bClosed);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// World-space XY box of the control points only, with z forced to 0, so curve bulges are
        /// not included. With no points, min stays at float.MaxValue and max at float.MinValue.
        /// </summary>
        public override BoundingBox GetBoundingBox()
        {
            Vector2 min = new Vector2(float.MaxValue);
			Vector2 max = new Vector2(float.MinValue);
            foreach (Vector3 controlPoint in ControlPoints)
            {
                Vector3 transformedControlPoint = Vector3.Transform(controlPoint, TransformMatrix);
                min.X = Math.Min(min.X, transformedControlPoint.X);
                min.Y = Math.Min(min.Y, transformedControlPoint.Y);
                max.X = Math.Max(max.X, transformedControlPoint.X);
                max.Y = Math.Max(max.Y, transformedControlPoint.Y);
            }

            return new BoundingBox(new Vector3(min, 0), new Vector3(max, 0));
        }

        /// <summary>
        /// Returns the index of the first control point exactly equal to vertex (no tolerance),
        /// which is also the index of the edge that starts there, or -1 when none matches.
        /// </summary>
        public int FindEdgeForStartingVertex(Vector3 vertex)
        {
            for (int i = 0; i < ControlPoints.Count; ++i)
            {
                if (vertex == ControlPoints[i])
                    return i;
            }
            return -1;
        }

        /// <summary>
		/// HasTag()
		/// Returns true if the block has a tag with the TagString
		/// The `true` return value means the tag string was found in the serialized Tags string
		/// </summary>
		/// <param name="tag">string. things like hazard, drill, etc</param>
		public bool HasTag(string tag)
		{
			// Reads the tags stored on Block, which match the editor's Tags only as of the last
			// UpdateBlock or Refresh.
			return Block.HasTag(tag);
		}
		/// <summary>
		/// AddTag()
		/// Add a tag if it is not already present.
		/// </summary>
		/// <param name="tag">string. things like hazard, drill, etc</param>
		public void AddTag(string tag)
		{
			// Tags form one semicolon-separated string: adding "drill" to "hazard" gives
			// "hazard;drill".
			if (string.IsNullOrWhiteSpace(Tags))
				Tags = tag;
			else
			{
				// The duplicate check goes through HasTag, so it sees Block's tags rather than the
				// Tags field being built here.
				if (HasTag(tag))
					return;
				Tags = String.Format("{0};{1}", Tags, tag);
			}
		}

        /// <summary>
        /// Exact type checks, so subclasses of these types are not matched. Edges and vertices
        /// resolve to their owning block, and anything else gives null.
        /// </summary>
        public static EditableCollisionBlock GetBlock( EditableObject obj )
        {
            Type objType = obj.GetType();
            if( objType == typeof( EditableCollisionBlock ) )
                return (EditableCollisionBlock)obj;
            else if( objType == typeof( EditableCollisionEdge ) )
                return ((EditableCollisionEdge)obj).GetOwningBlock();
            else if( objType == typeof( EditableCollisionVertex ) )
                return ((EditableCollisionVertex)obj).GetOwningBlock();

            return null;
        }
    }
}
