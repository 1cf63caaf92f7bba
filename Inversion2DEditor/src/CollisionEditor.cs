namespace Inversion2DEditor {
  using Inversion2D;
  using Microsoft.Xna.Framework;
  using System;
  using System.Collections.Generic;
  using GameWork;
  using GameWork.Geometry;
  using GameWork.Graphics;
  using System.Windows.Forms;
  using GameWork.Collision;
  using GameWork.Types;
  using GameWork.Sort;

  public class CollisionEditor : IEditor {
    public enum ESelectionTarget {
      Blocks, Elements, Points, Edges
    }

    public Transaction GetCurrentTransaction() {
      return CurrentTransaction;
    }

    public bool BeginEditTransaction() {
      if( null != CurrentTransaction ) {
        // Only one edit transaction is open at a time. Any open one is committed before a new one
        // starts.
        FinishEditTransaction();
      }
      // With nothing selected, no transaction is opened and false is returned.
      // FinishEditTransaction then does nothing.
      if( 0 == SelectedObjects.Count ) {
        // something is funky. Just create objects normally
        CurrentTransaction = null;
        return false;
      } else {
        CurrentTransaction = new Transaction( ETransactionType.Edit );
        // gather all blocks from selection and store state
        DynamicArray<EditableObject> objs = GetBlocksFromAllSelectedObjects();
        // Captures the before-state of every block touched by the selection, including owners of
        // selected edges and vertices.
        CurrentTransaction.BeginEdit( objs );

        // selected objects fit into transaction. Sync them
        CurrentTransaction.SetSelectedObjects( SelectedObjects );
      }
      return true;
    }

    public bool FinishEditTransaction() {
      if( null == CurrentTransaction ) return false;
      // enforce single execution at a time
      if( bReEntrancy ) return false;

      this.bReEntrancy = true;
      try {
        DynamicArray<EditableObject> objs = GetBlocksFromAllSelectedObjects();

        // The block set is gathered again, so the after-state is taken from the blocks touched by
        // the selection at finish time.
        CurrentTransaction.FinishEdit( objs );
        UndoSystem.GetUndoSystem().AddTransaction( CurrentTransaction );
        CurrentTransaction = null;
      } finally {
        bReEntrancy = false;
      }
      return true;
    }

    /// <summary>
    /// Edit transaction that is currently open, if any.
    /// </summary>
    private Transaction CurrentTransaction = null;

    /// <summary>
    /// Guards against finishing an edit transaction while one is already being finished.
    /// </summary>
    private bool bReEntrancy = false;

    /// <summary>
    /// Scratch buffer used to restore control points when a transform fails.
    /// </summary>
    private static DynamicArray<Vector3> tempArray;

    /// <summary>
    /// Set of currently-selected blocks or vertices that are to be manipulated. 
    /// Represented using EditableCollisionBlock or EditableCollisionVertex.
    /// </summary>
    public DynamicArray<EditableObject> SelectedObjects = new DynamicArray<EditableObject>();


    /// <summary>
    /// Set of blocks that can be edited. EditableObject will be a subset of this container
    /// </summary>
    protected DynamicArray<EditableCollisionBlock> EditBlocks = new DynamicArray<EditableCollisionBlock>();


    /// <summary>
    /// Cache a reference to the current arena for easy reference.
    /// </summary>
    protected Arena CurrentArena;

    /// <summary>
    /// Cache a reference to the current block that is being created. This is a convenience variable for when the user is creating a collision block, as that is a multi-step process.
    /// Once the block has been finished, this variable is reset.
    /// </summary>
    protected EditableCollisionBlock CurrentCreationBlock;

    /// <summary>
    /// Mouse position in world space.
    /// Used for visually presents a preview of potential next edges in the current
    /// collision block being drawn, if any.
    /// </summary>
    protected Vector2 CurrentMousePos;

    /// <summary>
    /// Size of grid cells used for snapping, in world units.
    /// </summary>
    public float GridSize = .1f;

    public bool bSnapToGrid = true;

    /// <summary>
    /// Size of collision points as they are rendered in the view, in world units.
    /// </summary>
    public float PointSize = .05f;

    /// <summary>
    /// Size of collision edges as they are rendered in the view, in world units.
    /// </summary>
    public float EdgeThickness = .03f;

    /// <summary>
    /// Free draw mode in the collision editor can produce many small edges. To reduce the number of
    /// edges inserted, we throttle the addition of new points to the current collision block unless
    /// a certain minimum distance is covered
    /// </summary>
    public float FreeDrawEdgeLength = .05f;


    /// <summary>
    /// Represents next potential collision line segment that will be added to the current
    /// collision block being sketched out. This element is computed on next frame tick based
    /// on cursor movement.
    /// </summary>
    protected PolygonListControlProxy PotentialNextLine;

    /// <summary>
    /// Has the editor been modified since save?
    /// </summary>
    public bool bDirty = false;

    /// <summary>
    /// Object that captures the state of all objects at the time a continuous operation was started.
    /// This is used when performing a continuous operation like scaling or rotating.
    /// </summary>
    TransactionState CurrentTransactionState = new TransactionState();

    /// <summary>
    /// State that constitutes the operations to be performed on a selection.
    /// E.g. Selecting vertices and hitting u will delete that vertex, but selecting
    /// edges will delete the block.
    /// </summary>
    protected ESelectionTarget SelectionTargetType = ESelectionTarget.Blocks;

    /// <summary>
    /// Total world translation during current Translategesture
    /// </summary>
    protected Vector2 AccumulatedTranslation;

    /// <summary>
    /// Total accumulated, snapped translation on previous gesture tick
    /// </summary>
    protected Vector2 LastAccumulatedTranslation;

    private Color SelectedColor_Private = Color.Yellow;

    public Color SelectedColor {
      get { return SelectedColor_Private; }
      set {
        this.SelectedColor_Private = value;
        foreach( EditableObject Obj in SelectedObjects ) {
          Obj.SetColor( value );
        }
      }
    }

    private Color UnselectedColor_Private = Color.White;

    public Color UnselectedColor {
      get { return UnselectedColor_Private; }
      set { UnselectedColor_Private = value; }
    }

    /// <summary>
    /// Construct new instance of this editor with no blocks, selected objects, and regular mode.
    /// </summary>
    public CollisionEditor() {
      // Ties the three editable types to this editor, so the undo system routes their
      // notifications here. AddSelectedObject also relies on this mapping.
      UndoSystem.GetUndoSystem().RegisterEditor( this, typeof( EditableCollisionBlock ) );
      UndoSystem.GetUndoSystem().RegisterEditor( this, typeof( EditableCollisionVertex ) );
      UndoSystem.GetUndoSystem().RegisterEditor( this, typeof( EditableCollisionEdge ) );
    }

    public void Destroy() {
      ClearPotentialNextLine();
    }

    public Arena GetCurrentArena() {
      return CurrentArena;
    }

    // Configuration methods

    /// <summary>
    /// Sets current arena and syncs local state.
    /// </summary>
    public void SetCurrentArena( Arena arena ) {
      // Old blocks and selection must be cleared before the arena changes, because DeleteAll works
      // against the current state.
      DeleteAll();
      CurrentArena = arena;
      PopulateEditBlocks();
    }

    /// <summary>
    /// Delete all elements in the scene and destroy all local structures. Should only be called by the SetCurrentArena method.
    /// </summary>
    void DeleteAll() {
      ClearSelectedObjects();

      // Clear out current creation block
      if( null != CurrentCreationBlock ) {
        DeleteBlock( CurrentCreationBlock );
        CurrentCreationBlock = null;
      }

      // Clear out persistent structs.
      while( EditBlocks.Count > 0 ) {
        DeleteBlock( EditBlocks[0] );
      }

      ClearPotentialNextLine();
    }

    void ClearPotentialNextLine() {
      if( null != PotentialNextLine ) {
        PotentialNextLine.Destroy();
        PotentialNextLine = null;
      }
    }

    /// <summary>
    /// Deletes and cleans up resources for the block in the editor. Does not purge other data items like selection.
    /// </summary>
    /// <param name="block">Block to delete</param>
    protected void DeleteBlock( EditableCollisionBlock block ) {
      ArrayHelpers.RemoveUniqueReference( EditBlocks, block );
      block.Destroy();
    }

    /// <summary>
    /// Does not perform any cleanup of existing resources. Should likely only be called from SetCurrentArena
    /// </summary>
    protected void PopulateEditBlocks() {
      // Existing entries are dropped, not destroyed. Callers must clean them up first.
      EditBlocks.Count = 0;

      if( null == CurrentArena || null == CurrentArena.Blocks ) return;

      EditBlocks.Capacity = CurrentArena.Blocks.Count;
      foreach( Arena.CollisionBlock Block in CurrentArena.Blocks ) {
        EditableCollisionBlock NewBlock = new EditableCollisionBlock( CurrentArena );
        NewBlock.SetBlock( Block );
        NewBlock.Unhighlight();

        EditBlocks.Add( NewBlock );
      }

      // Runs in a separate pass after every editable block exists, so each attached sprite gets
      // its base block's guid.
      foreach( Arena.CollisionBlock Block in CurrentArena.Blocks ) {
        NotifyAttachedObjects( Block );
      }
    }

    static void NotifyAttachedObjects( Arena.CollisionBlock block ) {
      UndoSystem undoSystem = UndoSystem.GetUndoSystem();
      if( null != block.Components ) {
        for( int i = 0; i < block.Components.Count; ++i ) {
          SpriteComponent sc = block.Components[i] as SpriteComponent;
          if( null != sc ) {
            // Only sprite components are linked. The sprite is looked up in the undo system by its
            // guid and skipped if it is not found.
            EditableSprite2DAnimating sprite = (EditableSprite2DAnimating)undoSystem.GetObject( sc.SpriteGuid );
            if( null != sprite ) {
              sprite.BaseBlockGuid = block.GetGuid();
            }
          }
        }
      }
    }

    //---------------------
    // Objects

    /// <summary>
    /// Add a point to the current collision block being added to. If there is no current collision block being added to, start a new one.
    /// Points may not be added if they are too close to another point or they make the current collision shape invalid.
    /// </summary>
    /// <param name="point">World space coordinates</param>
    public void AddPointToCurrentCreationBlock( Vector2 point ) {
      // A closed current block counts as finished, so the next click starts a fresh block instead
      // of extending it.
      bool bCreatingNewBlock = CurrentCreationBlock == null || CurrentCreationBlock.bClosed;

      // If there is not a current block, create a new block.
      if( bCreatingNewBlock ) {
        EditableCollisionBlock Block = new EditableCollisionBlock( CurrentArena );
        EditBlocks.Add( Block );
        ClearSelectedObjects();
        CurrentCreationBlock = Block;
        CurrentArena.AddBlock( CurrentCreationBlock.Block );
      }

      // add point to current block, if operation was valid
      Transaction Transaction = new Transaction( bCreatingNewBlock ? ETransactionType.Create : ETransactionType.Edit );
      if( !bCreatingNewBlock ) {
        Transaction.BeginEdit( CurrentCreationBlock );
      }

      // On failure the transaction is dropped unrecorded. A newly created block has already been
      // added to EditBlocks and the arena above, and it stays there with no points.
      if( !AddPointToCurrentCreationBlock_Internal( point ) ) return;

      if( bCreatingNewBlock ) {
        Transaction.Create( CurrentCreationBlock );
      } else {
        Transaction.FinishEdit( CurrentCreationBlock );
      }
      UndoSystem.GetUndoSystem().AddTransaction( Transaction );
    }

    /// <summary>
    /// Attempts to add a point to the current collision block. Operation will fail if the block is already closed, if the point is too close to an existing
    /// point, or if the edge generated by the new point would cause the mesh to be invalid (e.g. self-intersecting)
    /// </summary>
    /// <param name="worldSpacePoint"></param>
    /// <returns>True if point was added.</returns>
    bool AddPointToCurrentCreationBlock_Internal( Vector2 point ) {
      Vector3 LocalPoint = new Vector3( SnapToGrid( point ), 0.0f );

      // transform into local space;
      Matrix InvTransform = CurrentCreationBlock.InvTransformMatrix;
      LocalPoint = Vector3.Transform( LocalPoint, InvTransform );

      // compute distance between points
      for( int j = 0; j < CurrentCreationBlock.ControlPoints.Count; j++ ) {
        float DistSq;
        Vector3 ControlPoint = CurrentCreationBlock.ControlPoints[j];
        Vector3.DistanceSquared( ref LocalPoint, ref ControlPoint, out DistSq );
        // Squared-distance test in local space: a new point whose squared distance to any existing
        // control point is below 0.000244 (about 0.0156 units apart) is rejected. This keeps
        // near-duplicate vertices out of the block.
        if( DistSq < 0.00012207031f * 2.0f ) {
          // point is too close. Discard it
          return false;
        }
      }

      // add local point to block. CurrentCreationBlock.AddPoint will validate edge
      CurrentCreationBlock.AddPoint( LocalPoint );
      return true;
    }

    /// <summary>
    /// Attempts to insert a point at the specified location along an edge of the current collision block
    /// </summary>
    /// <param name="worldSpacePoint"></param>
    /// <returns>True if point was added.</returns>
    public bool AttemptToInsertPointOnLineInCurrentCreationBlock( Vector2 worldSpacePoint ) {
      bool bResult = false;


      ESelectionTarget OriginalSelectionTarget = SelectionTargetType;
      // Edge mode is forced temporarily so that the hit test returns edges. Unless a point is
      // inserted, the original mode is restored below.
      SelectionTargetType = ESelectionTarget.Edges;

      EditableObject SelectedObject = GetFirstObjectAtLocation( worldSpacePoint );
      bool bPointInsertionVertSelectionRequested = false;
      if( null != SelectedObject ) {
        if( typeof( EditableCollisionEdge ) == SelectedObject.GetType() ) {
          EditableCollisionEdge Edge = (EditableCollisionEdge)SelectedObject;
          EditableCollisionBlock OwningBlock = Edge.GetOwningBlock();

          Transaction Transaction = new Transaction( ETransactionType.Edit );
          Transaction.BeginEdit( OwningBlock );
          // compute world space position on line that most closely corresponds to worldSpacePoint
          Vector2 LocalSpacePoint = Vector2.Transform( worldSpacePoint, OwningBlock.InvTransformMatrix );
          Vector3 StartPoint = Edge.Start.Location;
          Vector3 EndPoint = Edge.End.Location;
          // Projects the click onto the infinite line through the edge. Clicking half a unit
          // beside the middle of a 2-unit edge yields the point 1 unit from its start.
          Vector3 Delta = Vector3.Normalize( EndPoint - StartPoint );
          Vector3 NewPoint = new Vector3( LocalSpacePoint, 0.0f );
          Vector3 DeltaFromStart = NewPoint - StartPoint;
          float WorldProjection = Vector3.Dot( DeltaFromStart, Delta );
          Vector3 NewPointOnLine = StartPoint + WorldProjection * Delta;

          // Inserting at the end vertex's index places the new point between the edge's two
          // endpoints.
          int PointIndex = Edge.End.GetVertexIndex();
          OwningBlock.InsertPoint( NewPointOnLine, PointIndex, true );

          bResult = true;
          Transaction.FinishEdit( Edge.GetOwningBlock() );
          UndoSystem.GetUndoSystem().AddTransaction( Transaction );
          bPointInsertionVertSelectionRequested = true;
        }
        // A hit-test result that is not persistent belongs to this method and must be freed.
        if( !SelectedObject.IsPersistent() ) {
          SelectedObject.Destroy();
        }
      }

      // select newly created point
      if( bPointInsertionVertSelectionRequested ) {
        ClearSelectedObjects();
        // Switches to point mode so that the hit test below selects the vertex just inserted.
        SetSelectionTargetType( ESelectionTarget.Points );
        SelectObjectAtLocation( worldSpacePoint, ESelectionUpdate.Replace );
      } else {
        SelectionTargetType = OriginalSelectionTarget;
      }

      return bResult;
    }

    public void UpdateBlockDrawing( Vector2 mouseWorldPos ) {
      // use distance to determine how to update the current drawing
      Vector3 LastPoint = Vector3.Transform( CurrentCreationBlock.ControlPoints[CurrentCreationBlock.ControlPoints.Count - 1], CurrentCreationBlock.TransformMatrix );
      Vector2 Delta = mouseWorldPos - new Vector2( LastPoint.X, LastPoint.Y );
      float DistSq = Delta.LengthSquared();
      float ZoomFactor = GetZoomFactor();
      // The minimum step shrinks as the view zooms in. At zoom 2, free drawing adds a point every
      // 0.025 world units instead of 0.05.
      float MinÁddEdgeLength = FreeDrawEdgeLength / ZoomFactor;
      if( DistSq >= ( MinÁddEdgeLength * MinÁddEdgeLength ) ) {
        // Free-draw points are added without a transaction.
        AddPointToCurrentCreationBlock_Internal( mouseWorldPos );
      }
    }


    /// <summary>
    /// Exposes current block being created by editor, if any. May be null.
    /// </summary>
    public EditableCollisionBlock GetCurrentCreationBlock() {
      return CurrentCreationBlock;
    }

    /// <summary>
    /// Returns true if user is making an actual collision block.
    /// </summary>
    public bool IsUserActivelyCreatingBlock() {
      return null != CurrentCreationBlock;
    }

    /// <summary>
    /// Cancels creation of current block if user is making an actual collision block.
    /// </summary>
    public void CancelCurrentCreationBlock() {
      if( IsUserActivelyCreatingBlock() ) {
        this.DeleteCurrent();
      }
    }

    /// <summary>
    /// Closes current block if user is making an actual collision block. When block
    /// is closed, it is actually added to the current list of active blocks.
    /// </summary>
    public bool CloseCurrentCreationBlock() {
      if( null == CurrentCreationBlock ) return false;
      // A closed shape needs at least three points.
      if( CurrentCreationBlock.ControlPoints.Count <= 2 ) return false;
      // Checks the closing edge back to the first point before committing.
      if( CurrentCreationBlock.WouldAddingPointCauseInvalidGeometry( CurrentCreationBlock.ControlPoints[0], false ) ) return false; // if we are closing the mesh, then this constitutes an invalid state.

      Transaction Transaction = new Transaction( ETransactionType.Edit );
      Transaction.BeginEdit( CurrentCreationBlock );

      bool bResult = CurrentCreationBlock.bClosed;
      try {
        bResult = CurrentCreationBlock.CloseBlock();
      } catch {
        System.Console.WriteLine( "Exception encountered when trying to close collision block" );
        // Rebuilds the block as open, so a failed close leaves no partial closing edge.
        CurrentCreationBlock.UpdateBlock( false );  // clean up open edges
        return false;
      }
      if( bResult ) {
        Transaction.FinishEdit( CurrentCreationBlock );
        UndoSystem.GetUndoSystem().AddTransaction( Transaction );

        EditableObject SelectedObject = CurrentCreationBlock;
        // Cleared before selecting, because AddSelectedObject would otherwise leave the block as
        // the creation target.
        CurrentCreationBlock = null;
        AddSelectedObject( SelectedObject );   // select block
      }
      return bResult;
    }

    /// <summary>
    /// If the user is creating a block, then generate a segment that preview's the the line where the next line of the next collision edge would occur.
    /// </summary>
    public void UpdatePotentialCollisionLineSegment() {
      // if the the user is actively creating a block
      if( CurrentCreationBlock != null && CurrentCreationBlock.ControlPoints.Count > 0 && !CurrentCreationBlock.bClosed ) {
        // get information on last added point in world space
        Vector3 LastPointInLocalSpace = Vector3.Transform( CurrentCreationBlock.ControlPoints[CurrentCreationBlock.ControlPoints.Count - 1], CurrentCreationBlock.TransformMatrix );

        // Compute tentative new point based on mouse pointer posiiton
        Vector3 TestPoint = new Vector3( SnapToGrid( CurrentMousePos ), 0.0f );

        if( !CurrentCreationBlock.WouldAddingPointCauseInvalidGeometry( TestPoint, true ) ) {
          if( null == PotentialNextLine ) {
            PotentialNextLine = new PolygonListControlProxy( this.CurrentArena.GetScene(), "PotentialNextLine" );
          }

          RenderPolygon Poly = new RenderPolygon( 2 );
          // The polygon is cleared before the two points are added, so only the last point and the
          // snapped cursor form the preview.
          Poly.Count = 0;
          Poly.AddPoint( LastPointInLocalSpace );
          Poly.AddPoint( TestPoint );

          // Set as sole element in Polygon list control proxy
          PotentialNextLine.Polygons.Count = 1;
          PotentialNextLine.Polygons[0] = Poly;

          // Color appropriately
          PotentialNextLine.SetColor( SelectedColor );

        } else {
          // if the new line would violate other criteria in the complex shape, remove it.
          if( null != PotentialNextLine && PotentialNextLine.Polygons.Count > 0 ) {
            PotentialNextLine.Polygons.Count = 0;
          }
        }
      } else {
        if( null != PotentialNextLine && PotentialNextLine.Polygons.Count > 0 ) {
          PotentialNextLine.Polygons.Count = 0;
        }
      }
    }

    /// <summary>
    /// See DeleteSelectedBlocks and DeleteSelectedVertices for what this operation really does
    /// </summary>
    public void DeleteCurrent() {
      DeleteSelectedBlocks();
      DeleteSelectedVertices();
      // The selection list is emptied without deselecting, since the deleted objects are already
      // gone.
      SelectedObjects.Count = 0;
    }

    #region Delete Methods
    /// <summary>
    /// Find all objects that are blocks or are edges with one parent block selected and delete them
    /// </summary>
    private void DeleteSelectedBlocks() {
      DynamicArray<EditableCollisionBlock> deletedBlocks = new DynamicArray<EditableCollisionBlock>();
      foreach( EditableObject SelectedObject in SelectedObjects ) {
        if( typeof( EditableCollisionBlock ) == SelectedObject.GetType() ) {
          deletedBlocks.Add( (EditableCollisionBlock)SelectedObject );
        }
      }

      // make sure that current collision block is also deleted, if it is in selection
      if( null != CurrentCreationBlock ) {
        // A block still being drawn is always deleted, selected or not. AddUniqueReference avoids
        // deleting it twice.
        deletedBlocks.AddUniqueReference( CurrentCreationBlock );
        CurrentCreationBlock = null;
      }

      if( deletedBlocks.Count > 0 ) {
        Transaction Transaction = new Transaction( ETransactionType.Delete );
        // The delete is recorded first, while the blocks are still whole, so undo can restore
        // them.
        Transaction.Delete( deletedBlocks.Data, deletedBlocks.Count );
        UndoSystem.GetUndoSystem().AddTransaction( Transaction );

        foreach( EditableCollisionBlock DeletedBlock in deletedBlocks ) {
          DeleteBlock( DeletedBlock );
        }
      }
    }

    /// <summary>
    /// Find all objects that are vertices or are edges where one vert is selected and delete them
    /// </summary>
    private void DeleteSelectedVertices() {
      DynamicArray<EditableCollisionVertex> deletedVertices = new DynamicArray<EditableCollisionVertex>();
      foreach( EditableObject SelectedObject in SelectedObjects ) {
        if( typeof( EditableCollisionVertex ) == SelectedObject.GetType() ) {
          deletedVertices.Add( (EditableCollisionVertex)SelectedObject );
        }
      }

      // append all adjacent vertices if edge is selected
      foreach( EditableObject SelectedObject in SelectedObjects ) {
        if( typeof( EditableCollisionEdge ) == SelectedObject.GetType() ) {
          EditableCollisionEdge EditEdge = (EditableCollisionEdge)SelectedObject;
          // A selected edge deletes both of its end vertices, skipping any already in the list.
          for( int i = 0; i < 2; ++i ) {
            EditableCollisionVertex SubVert = EditEdge.GetVertex( i );
            bool bInList = false;
            foreach( EditableCollisionVertex CurrentPoint in deletedVertices ) {
              if( CurrentPoint.Equals( SubVert ) ) {
                bInList = true;
                break;
              }
            }
            if( !bInList )
              deletedVertices.Add( SubVert );
          }
          if( !EditEdge.IsPersistent() )
            EditEdge.Destroy();
        }
      }

      if( deletedVertices.Count > 0 ) {
        // find set of blocks that are affected
        DynamicArray<EditableCollisionBlock> blocks = new DynamicArray<EditableCollisionBlock>();
        foreach( EditableCollisionVertex vert in deletedVertices ) {
          blocks.AddUniqueReference( vert.GetOwningBlock() );
        }

        Transaction Transaction = new Transaction( ETransactionType.Edit );
        Transaction.BeginEdit( blocks.Data, blocks.Count );
        for( int i = 0; i < deletedVertices.Count; ++i ) {
          EditableCollisionVertex vert = deletedVertices[i];
          EditableCollisionBlock block = vert.GetOwningBlock();
          // verify that block will have at least three points left before deleting. 
          if( block.ControlPoints.Count > 3 ) {
            block.RemovePoint( vert.VertexIndex, false );

            // fix up sibling vertices in list that may point to same block
            for( int j = i + 1; j < deletedVertices.Count; ++j ) {
              EditableCollisionVertex sibling = deletedVertices[j];
              if( sibling.BlockGuid.Equals( vert.BlockGuid ) ) {
                if( sibling.VertexIndex > vert.VertexIndex )
                  deletedVertices[j].VertexIndex--;
              }
            }
          }

          // release selected elements that are not persistent
          if( !vert.IsPersistent() && ArrayHelpers.FindUniqueReference( SelectedObjects, vert ) >= 0 )
            vert.Destroy();
        }
        Transaction.FinishEdit( blocks.Data, blocks.Count );
        UndoSystem.GetUndoSystem().AddTransaction( Transaction );

        foreach( EditableCollisionBlock block in blocks ) {
          block.Update();
        }
      }
    }
    #endregion

    public void SetMousePos( Vector2 mousePos ) {
      CurrentMousePos = mousePos;
    }

    public Vector2 SnapToGrid( Vector2 point ) {
      if( bSnapToGrid ) {
        // Rounds each axis to the nearest grid multiple. With a grid of .1, 0.26 becomes 0.3 and
        // -0.04 becomes 0. Exact halves follow banker's rounding.
        return new Vector2( (float)Math.Round( point.X / GridSize ) * GridSize, (float)Math.Round( point.Y / GridSize ) * GridSize );
      }
      return point;
    }

    public Vector3 SnapToGrid( Vector3 point ) {
      if( bSnapToGrid ) {
        return new Vector3( (float)Math.Round( point.X / GridSize ) * GridSize, (float)Math.Round( point.Y / GridSize ) * GridSize, (float)Math.Round( point.Z / GridSize ) * GridSize );
      }
      return point;
    }

    #region Selection Methods

    public bool HasAnySelectedObjects() {
      return SelectedObjects.Count > 0;
    }

    /// <summary>
    /// Stops acquiring new points for the current block, though the existing block is deselected.
    /// </summary>
    public void StopCreatingBlock() {
      CurrentCreationBlock = null;
    }

    /// <summary>
    /// Unselect all objects, forcing caller to take ownership of any previously
    /// selected objects
    /// </summary>
    public void ClearSelectedObjects() {
      for( int i = 0; i < SelectedObjects.Count; ++i ) {
        EditableObject SelectedObject = SelectedObjects[i];
        HandleObjectDeselection( SelectedObject );
        if( !SelectedObject.IsPersistent() ) {
          SelectedObject.Destroy();
        }
      }
      SelectedObjects.Count = 0;
    }

    /// <summary>
    /// Sets application's current selection to cloned version of selectedObjects. 
    /// Selected objects are added in reverse order, preserving the natural
    /// order of the incoming objects.
    /// </summary>
    /// <param name="selectedObjects"></param>
    public void SetSelectedObjects( EditableObject[] selectedObjects ) {
      SetSelectedObjects( selectedObjects, selectedObjects.Length );
    }

    public void SetSelectedObjects( EditableObject[] selectedObjects, int count ) {
      ClearSelectedObjects();
      AddSelectedObjects( selectedObjects, count );
    }

    /// <summary>
    /// Adds EditableObject to current selection. If the object is persistent, then the object
    /// is directly added to the selection, otherwise a clone is made and added.
    /// </summary>
    /// <param name="selectedObject"></param>
    void AddSelectedObject( EditableObject selectedObject ) {
      Type existingType = selectedObject.GetType();
      UndoSystem UndoSystem = UndoSystem.GetUndoSystem();
      // Objects owned by other editors are ignored. The undo system's type mapping decides
      // ownership.
      if( this != UndoSystem.GetEditorForType( existingType ) )
        return;   // only deal with selecting object types that we own.

      // select the new object
      for( int i = 0; i < SelectedObjects.Count; ++i ) {
        EditableObject ExistingObject = SelectedObjects[i];
        // Already selected: the object is only re-highlighted, never added twice.
        if( selectedObject.Equals( ExistingObject ) ) {
          ExistingObject.Highlight( SelectedColor );
          return;
        }
      }
      // Persistent objects are referenced directly. Temporary ones are cloned, and the selection
      // owns the clone and destroys it on deselect.
      EditableObject ClonedObj = selectedObject.IsPersistent() ? selectedObject : EditableObject.Clone( selectedObject, true );
      SelectedObjects.Add( ClonedObj );
      HandleObjectSelection( ClonedObj );

      UpdateCurrentCollisionBlockFromSelectedObjects();
    }

    /// <summary>
    /// Adds EditableObjects to current selection. If the objects are persistent, then the objects
    /// are directly added to the selection, otherwise a clone is made and added.
    /// </summary>
    /// <param name="selectedObjects"></param>
    void AddSelectedObjects( EditableObject[] selectedObjects ) {
      AddSelectedObjects( selectedObjects, selectedObjects.Length );
    }

    /// <summary>
    /// Adds EditableObjects to current selection. If the objects are persistent, then the objects
    /// are directly added to the selection, otherwise a clone is made and added.
    /// </summary>
    /// <param name="selectedObjects"></param>
    void AddSelectedObjects( EditableObject[] selectedObjects, int count ) {
      // Attempt to make acquire ownership of the selected objects. 
      // If the object is persistent, then its reference is copied, 
      // otherwise the editor makes its own copy of the objects
      for( int i = 0; i < count; i++ ) {
        EditableObject selectedObject = selectedObjects[i];
        AddSelectedObject( selectedObject );
      }
      UpdateCurrentCollisionBlockFromSelectedObjects();
    }

    void UpdateCurrentCollisionBlockFromSelectedObjects() {
      CurrentCreationBlock = null;
      // A single open block in the selection becomes the creation target again, so the user can
      // keep drawing it. Closed blocks never do.
      if( 1 == SelectedObjects.Count && SelectedObjects[0].GetType() == typeof( EditableCollisionBlock ) ) {
        CurrentCreationBlock = (EditableCollisionBlock)SelectedObjects[0];
        if( CurrentCreationBlock.bClosed  )
          CurrentCreationBlock = null;
      }
    }

    /// <summary>
    /// Update the visualized color for a given editable object. 
    /// </summary>
    /// <param name="obj"></param>
    void SetObjectColor( EditableObject obj, Color color ) {
      if( obj.GetType() == typeof( EditableCollisionBlock ) ) {
        EditableCollisionBlock block = (EditableCollisionBlock)obj;
        block.SetColor( color );
      }
    }

    /// <summary>
    /// Highlights a newly selected object.
    /// </summary>
    /// <param name="selectedObject"></param>
    private void HandleObjectSelection( EditableObject selectedObject ) {
      selectedObject.Highlight( SelectedColor );
    }

    /// <summary>
    /// Removes the highlight from a deselected object.
    /// </summary>
    /// <param name="selectedObject"></param>
    private void HandleObjectDeselection( EditableObject deselectedObject ) {
      deselectedObject.Unhighlight();
    }

    private void RemoveSelectedObject( EditableObject selectedObject ) {
      if( null == selectedObject ) return;
      for( int i = 0; i < SelectedObjects.Count; ++i ) {
        EditableObject CurrentObject = SelectedObjects[i];
        if( selectedObject.Equals( CurrentObject ) ) {
          HandleObjectDeselection( selectedObject );
          SelectedObjects.RemoveNoOrder( i );
          // Only the stored clone is destroyed, never the caller's object.
          if( !CurrentObject.IsPersistent() && CurrentObject != selectedObject )
            CurrentObject.Destroy();
          return;
        }
      }
    }

    public bool IsSelected( EditableObject obj ) {
      if( null == obj )
        return false;
      Type type = obj.GetType();

      foreach( EditableObject selectedObject in SelectedObjects ) {
        if( obj.Equals( selectedObject ) )
          return true;
        // A selected block implies that all of its edges and vertices count as selected.
        if( typeof( EditableCollisionBlock ) == selectedObject.GetType()
          && typeof( EditableCollisionEdge ) == type ) {
          if( ( (EditableCollisionEdge)obj ).GetOwningBlock() == selectedObject )
            return true;
        }
        if( typeof( EditableCollisionBlock ) == selectedObject.GetType()
          && typeof( EditableCollisionVertex ) == type ) {
          if( ( (EditableCollisionVertex)obj ).GetOwningBlock() == selectedObject )
            return true;
        }
      }
      return false;
    }

    public bool SelectionContainsAny( Type type ) {
      foreach( EditableObject editObj in SelectedObjects ) {
        if( editObj.GetType() == type ) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Linear search to find selected objects at a given world location. This method guarantees that only one object will be returned, 
    /// with order of precedence of vertices, then edges then blocks.
    /// </summary>
    /// <param name="location">World location in two space.</param>
    /// <returns>Object if one is found at location, otherwise returns null.</returns>
    public EditableObject GetFirstObjectAtLocation( Vector2 location ) {
      DynamicArray<EditableObject> Objs = new DynamicArray<EditableObject>();
      GetObjectsAtLocation( location, Objs );
      if( 0 == Objs.Count )
        return null;
      // Only the first hit is kept. The remaining temporary hits are freed here, and the caller
      // owns the returned object.
      for( int i = 1; i < Objs.Count; ++i ) {
        if( !Objs[i].IsPersistent() ) Objs[i].Destroy();
      }
      return Objs[0];
    }

    public void GetObjectsAtLocation( Vector2 location, DynamicArray<EditableObject> objs ) {
      float ZoomFactor = GetZoomFactor();
      for( int i = 0; i < EditBlocks.Count; i++ ) {
        GetSelectedObjects( EditBlocks[i], location, ZoomFactor, objs );
      }
    }

    /// <summary>
    /// Computes a zoom factor based on the projection distance in world space.
    /// </summary>
    /// <returns></returns>
    public float GetZoomFactor() {
      return Editor.GetEditor().GetZoomFactor();
    }

    /// <summary>
    /// Find the first edge in any of the blocks that is near the given world point.
    /// </summary>
    /// <param name="location"></param>
    /// <returns>Edge if found, otherwise null.</returns>
    public EditableCollisionEdge GetEdgeAtLocation( Vector2 location, float minSignedDistance, float maxSignedDistance ) {
      EditableCollisionEdge edge = null;
      for( int i = 0; i < EditBlocks.Count; i++ ) {
        edge = GetSelectedEdge( EditBlocks[i], location, minSignedDistance, maxSignedDistance );
        if( null != edge ) {
          break;
        }
      }
      return edge;
    }

    /// <summary>
    /// </summary>
    /// <typeparam name="T">Type of object to acquire from the specified location. Any non-persistent object will be destroyed by this operation</typeparam>
    /// <param name="location"></param>
    /// <param name="targetType">Specific type of editable object to retrieve (e.g. ESelectionTarget.Vertex will retrieve an EditableCollisionVertex)</param>
    /// <returns></returns>
    T GetEditableObjectAtLocation<T>( Vector2 location, ESelectionTarget targetType ) where T: EditableObject {
      ESelectionTarget Temp = SelectionTargetType;
      SelectionTargetType = targetType;
      EditableObject obj = GetFirstObjectAtLocation( location );
      // The target type is restored before returning. The cast fails if another type of object is
      // returned.
      SelectionTargetType = Temp;
      return (T)obj;
    }

    public EditableCollisionVertex GetPointAtLocation( Vector2 location ) {
      return GetEditableObjectAtLocation<EditableCollisionVertex>( location, ESelectionTarget.Points );
    }

    public EditableCollisionEdge GetEdgeAtLocation( Vector2 location ) {
      return GetEditableObjectAtLocation<EditableCollisionEdge>( location, ESelectionTarget.Edges );
    }

    public EditableCollisionBlock GetBlockAtLocation( Vector2 location ) {
      return GetEditableObjectAtLocation<EditableCollisionBlock>( location, ESelectionTarget.Blocks );
    }

    /// <summary>
    /// Updates the current selection with the given object according to the update type, 
    /// then converts the selection to the current selection target type.
    /// </summary>
    /// <param name="obj">Object to select. May be null</param>
    /// <param name="updateType">Selection mode to apply</param>
    public void SelectObject( EditableObject obj, ESelectionUpdate updateType ) {
      System.Console.WriteLine( updateType + " " + obj );

      // ReplaceIfNotSelected keeps the selection when clicking an object that is already selected,
      // so a multi-selection can be dragged.
      if( ESelectionUpdate.Replace == updateType ||
        ( ESelectionUpdate.ReplaceIfNotSelected == updateType && -1 == SelectedObjects.FindUniqueReference( obj ) ) ) {
        ClearSelectedObjects();
      }

      if( null == obj )
        return;

      if( ESelectionUpdate.Remove == updateType ) {
        RemoveSelectedObject( obj );
      } else {
        AddSelectedObject( obj );
      }

      ConvertSelection();
    }

    public void SelectBlock( EditableObject obj, ESelectionUpdate updateType ) {
      EditableCollisionBlock Block = EditableCollisionBlock.GetBlock( obj );
      if( null != Block )
        SelectObject( Block, updateType );
    }

    /// <summary>
    /// Selects single object based on incoming world space location. Selection mode is decided upon via ESelectionMode parameter.
    /// </summary>
    /// <param name="Location">World space location in two space.</param>
    /// <param name="updateType">Selection mode to set</param>
    /// <returns>Object at location if one was found, otherwise null.</returns>
    public EditableObject SelectObjectAtLocation( Vector2 Location, ESelectionUpdate updateType ) {
      EditableObject result = GetFirstObjectAtLocation( Location );
      if( null == result ) {
        ClearSelectedObjects();
        return null;
      }

      SelectObject( result, updateType );
      // Temporary results were cloned into the selection, so the original is freed and null
      // returned.
      if( !result.IsPersistent() ) {
        result.Destroy();
        return null;
      }
      return result;
    }

    /// <summary>
    /// Linear search to find editable object in a given block based on current mode.
    /// </summary>
    /// <param name="selectedObject"></param>
    protected EditableObject GetSelectedObject( EditableCollisionBlock block, Vector2 location, float zoom ) {
      float VertexSize = PointSize / zoom;
      float EdgeSize = EdgeThickness / zoom;

      EditableCollisionBlock Temp1 = null;
      EditableCollisionEdge Temp2 = null;
      EditableCollisionVertex Temp3 = GetSelectedVertex( block, location, VertexSize );

      if( null != Temp3 ) {
        switch( SelectionTargetType ) {
          case ESelectionTarget.Blocks:
            Temp1 = Temp3.GetOwningBlock();
            Temp3.Destroy();
            Temp3 = null;
            break;
          case ESelectionTarget.Edges:
            Temp2 = GetSelectedEdge1FromSelectedVertex( Temp3 );
            Temp3.Destroy();
            Temp3 = null;
            break;
        }
      } else if( ESelectionTarget.Points != SelectionTargetType ) {
        Temp2 = GetSelectedEdge( block, location, -EdgeSize, EdgeSize );
        if( Temp2 != null && ESelectionTarget.Blocks == SelectionTargetType ) {
          Temp1 = Temp2.GetOwningBlock();
          Temp2.Destroy();
          Temp2 = null;
        }
      }

      // only return one of these items. Precedence: Vert, Edge, Block
      int SelectionCount = 0;
      if( null != Temp3 ) ++SelectionCount;
      if( null != Temp2 ) ++SelectionCount;
      if( null != Temp1 ) ++SelectionCount;

      if( null != Temp3 ) {
        return Temp3;
      } else if( null != Temp2 ) {
        return Temp2;
      } else if( null != Temp1 ) {
        return Temp1;
      }
      return null;
    }
    protected void GetSelectedObjects( EditableCollisionBlock block, Vector2 location, float zoom, DynamicArray<EditableObject> objs ) {
      float VertexSize = PointSize / zoom;
      float EdgeSize = EdgeThickness / zoom;

      EditableCollisionBlock Temp1 = null;
      EditableCollisionEdge Temp2 = null;
      EditableCollisionVertex Temp3 = GetSelectedVertex( block, location, VertexSize );

      if( null != Temp3 ) {
        switch( SelectionTargetType ) {
          case ESelectionTarget.Blocks:
            objs.Add( Temp3.GetOwningBlock() );
            Temp3.Destroy();
            Temp3 = null;
            break;
          case ESelectionTarget.Edges:
            // In edge mode a vertex hit yields both edges that meet at it.
            objs.Add( GetSelectedEdge0FromSelectedVertex( Temp3 ) );
            objs.Add( GetSelectedEdge1FromSelectedVertex( Temp3 ) );
            Temp3.Destroy();
            Temp3 = null;
            break;
        }
      } else if( ESelectionTarget.Points != SelectionTargetType ) {
        Temp2 = GetSelectedEdge( block, location, -EdgeSize, EdgeSize );
        if( Temp2 != null && ESelectionTarget.Blocks == SelectionTargetType ) {
          objs.Add( Temp2.GetOwningBlock() );
          Temp2.Destroy();
          Temp2 = null;
        }
      }

      // only return one of these items. Precedence: Vert, Edge, Block
      int SelectionCount = 0;
      if( null != Temp3 ) ++SelectionCount;
      if( null != Temp2 ) ++SelectionCount;
      if( null != Temp1 ) ++SelectionCount;

      if( null != Temp3 ) objs.Add( Temp3 );
      if( null != Temp2 ) objs.Add( Temp2 );
      if( null != Temp1 ) objs.Add( Temp1 );
    }

    /// <summary>
    /// Select all blocks in rect. top left is min, bottom right is max
    /// </summary>
    /// <param name="p0"></param>
    /// <param name="p1"></param>
    public void BoxSelectObjects( Vector2 topLeft, Vector2 bottomRight ) {
      ClearSelectedObjects();

      ESelectionTarget OriginalMode = SelectionTargetType;
      SelectionTargetType = ESelectionTarget.Points;

      // The Z range spans the whole float range, so only X and Y decide whether a point is inside
      // the box.
      BoundingBox BBox = new BoundingBox( new Vector3( Math.Min( topLeft.X, bottomRight.X ),
        Math.Min( topLeft.Y, bottomRight.Y ), float.MinValue ),
        new Vector3( Math.Max( topLeft.X, bottomRight.X ), Math.Max( topLeft.Y, bottomRight.Y ), float.MaxValue ) );
      for( int i = 0; i < EditBlocks.Count; ++i ) {
        EditableCollisionBlock Block = EditBlocks[i];
        for( int j = 0; j < Block.ControlPoints.Count; ++j ) {
          Vector3 Pt = Vector3.Transform( Block.ControlPoints[j], Block.TransformMatrix );
          // Anything not disjoint counts as inside, including points on the box boundary.
          if( ContainmentType.Disjoint != BBox.Contains( Pt ) ) {
            EditableCollisionVertex SelectedObj = new EditableCollisionVertex( true, Block, j );
            AddSelectedObject( SelectedObj );
            // AddSelectedObject keeps a clone of any non-persistent object, so the probe vertex
            // can be freed here.
            if( !SelectedObj.IsPersistent() )
              SelectedObj.Destroy();
          }
        }
      }
      // Selection happens in point mode. Restoring the mode converts the gathered points back to
      // the original target type.
      SetSelectionTargetType( OriginalMode );
    }


    public DynamicArray<EditableObject> GetBlocksFromAllSelectedObjects() {
      DynamicArray<EditableObject> editBlocks = new DynamicArray<EditableObject>();
      foreach( EditableObject SelectedObject in SelectedObjects ) {
        if( SelectedObject.GetType() == typeof( EditableCollisionEdge ) ) {
          EditableCollisionEdge Edge = (EditableCollisionEdge)SelectedObject;
          EditableCollisionBlock block = Edge.GetOwningBlock();
          editBlocks.AddUniqueReference( block );
        } else if( SelectedObject.GetType() == typeof( EditableCollisionVertex ) ) {
          EditableCollisionVertex Vert = (EditableCollisionVertex)SelectedObject;
          EditableCollisionBlock block = Vert.GetOwningBlock();
          editBlocks.AddUniqueReference( block );
        } else if( SelectedObject.GetType() == typeof( EditableCollisionBlock ) ) {
          EditableCollisionBlock block = (EditableCollisionBlock)SelectedObject;
          editBlocks.AddUniqueReference( block );
        }
      }
      return editBlocks;
    }

    public void DestroyNonPersistentObjects( DynamicArray<EditableObject> objects ) {
      foreach( EditableObject obj in objects ) {
        if( !obj.IsPersistent() ) {
          obj.Destroy();
        }
      }
      // Releases the array storage after its temporary elements are freed.
      objects.Capacity = 0;
    }

    public void ConvertSelection() {
      if( ESelectionTarget.Blocks == SelectionTargetType ) {
        DynamicArray<EditableObject> NewSelection = SelectionConverters.ConvertSelectionToBlocks( SelectedObjects );
        SetSelectedObjects( NewSelection.Data, NewSelection.Count );
        // SetSelectedObjects clones what it keeps, so the converted objects can be freed
        // afterwards.
        DestroyNonPersistentObjects( NewSelection );
      } else if( ESelectionTarget.Edges == SelectionTargetType ) {
        DynamicArray<EditableObject> NewSelection = SelectionConverters.ConvertSelectionToEdges( SelectedObjects );
        SetSelectedObjects( NewSelection.Data, NewSelection.Count );
        DestroyNonPersistentObjects( NewSelection );
      } else if( ESelectionTarget.Points == SelectionTargetType ) {
        DynamicArray<EditableObject> NewSelection = SelectionConverters.ConvertSelectionToPoints( SelectedObjects );
        SetSelectedObjects( NewSelection.Data, NewSelection.Count );
        DestroyNonPersistentObjects( NewSelection );
      } else {
        DynamicArray<EditableObject> NewSelection = SelectionConverters.ConvertAnySelectedBlocksToPoints( SelectedObjects );
        SetSelectedObjects( NewSelection.Data, NewSelection.Count );
        DestroyNonPersistentObjects( NewSelection );
      }
    }

    /// <summary>
    /// Attempt to find a vertex in a given block that is within the vertex size of a world location
    /// </summary>
    /// <param name="block"></param>
    /// <param name="location"></param>
    /// <param name="vertexSize">World space bounding sphere radius used in detection.</param>
    /// <returns></returns>
    protected EditableCollisionVertex GetSelectedVertex( EditableCollisionBlock block, Vector2 location, float vertexSize ) {
      Vector3 Location = new Vector3( location, 0.0f );
      float MinSquaredDistance = float.MaxValue;
      int MinSquaredDistanceIndex = -1;

      DynamicArray<Vector3> Locations = block.ControlPoints;
      for( int i = 0; i < Locations.Count; i++ ) {
        Vector3 Delta = Vector3.Transform( Locations[i], block.TransformMatrix ) - Location;
        float dist = Vector3.Dot( Delta, Delta );
        if( dist < MinSquaredDistance ) {
          MinSquaredDistance = dist;
          MinSquaredDistanceIndex = i;
        }
      }
      float VertexRadiusSq = vertexSize * vertexSize;
      // Only the nearest vertex is considered, and it must lie within vertexSize of the click.
      if( MinSquaredDistance <= VertexRadiusSq ) {
        return new EditableCollisionVertex( true, block, MinSquaredDistanceIndex );
      }
      return null;
    }


    /// <summary>
    /// Computes angle-based information about a mouse click to determine the nearest potentially selectable geometry (e.g. line or block). The line is selected if the 
    /// mouse click is close to it, or if the block is selected if the mouse is inside it.
    /// </summary>
    /// <param name="block"></param>
    /// <param name="location"></param>
    /// <param name="minSignedDistance">Minimum distance from edge to be considered for selection</param>
    /// <param name="maxSignedDistance">Maximum distance from edge to be considered for selection</param>
    /// <returns></returns>
    protected EditableCollisionEdge GetSelectedEdge( EditableCollisionBlock block, Vector2 location, float minSignedDistance, float maxSignedDistance ) {
      DynamicArray<Vector3> Locations = block.ControlPoints;

      if( !block.bClosed || Locations.Count < 2 )
        return null;

      // if block is counter clockwise, then positive distance and negative distance are flipped.
      // here we try to flip the threshold distances to be useful to the general case
      if( CollisionHelpers.IsCounterClockwise( block.ControlPoints.Data, block.ControlPoints.Count ) ) {
        // The signed distance below is measured against the left-hand perpendicular of each edge.
        // For a counter-clockwise block the inside lies on the other side, so the window is
        // mirrored. For example, [-0.03, 0.02] becomes [-0.02, 0.03]. Keep min <= max when
        // changing this.
        float temp = minSignedDistance;
        minSignedDistance = -maxSignedDistance;
        maxSignedDistance = -temp;
      }

      Vector3 Location = new Vector3( location, 0.0f );
      Vector3 pt0 = Vector3.Transform( Locations[0], block.TransformMatrix );
      float MinDistance = float.MaxValue;
      int minDistanceIndex = -1;

      int numIterations = block.bClosed ? Locations.Count : Locations.Count - 1;
      for( int i = 0; i < numIterations; i++ ) {
        Vector3 tempPt0 = pt0;
        pt0 = Vector3.Transform( Locations[( i + 1 ) % Locations.Count], block.TransformMatrix );
        Vector3 Difference = pt0 - tempPt0;
        Vector3 Diff = Vector3.Normalize( Difference );
        Vector3 normalizedLinePerp = new Vector3( -Diff.Y, Diff.X, 0.0f );

        // Projects both edge ends and the click onto the edge direction. A click whose projection
        // falls outside [Pt0ToLine, Pt1ToLine] is beside the segment rather than next to it, and
        // is skipped.
        float Pt0ToLine = Vector3.Dot( tempPt0, Diff );
        float Pt1ToLine = Vector3.Dot( pt0, Diff );
        float PtToLine = Vector3.Dot( Location, Diff );
        if( PtToLine < Pt0ToLine || PtToLine > Pt1ToLine ) {
          continue; // this point not between start and end of line. No need to compute distance
        } else {
          Vector3 LocationDelta = Location - tempPt0;
          float Distance = Vector3.Dot( LocationDelta, normalizedLinePerp );
          // Keeps the edge with the smallest absolute distance that also lies within the signed
          // window. The closest edge therefore wins even when several edges are in range.
          if( Math.Abs( Distance ) < Math.Abs( MinDistance ) && Distance >= minSignedDistance && Distance <= maxSignedDistance ) {
            MinDistance = Distance;
            minDistanceIndex = i;
          }
        }
      }
      // MinDistance stays at float.MaxValue only when no edge qualified. The returned edge spans
      // minDistanceIndex to the next index, with wrap-around for the closing edge.
      if( MinDistance != float.MaxValue ) {
        return new EditableCollisionEdge( true, block, minDistanceIndex, ( minDistanceIndex + 1 ) % Locations.Count );
      }
      return null;
    }

    protected EditableCollisionEdge GetSelectedEdge0FromSelectedVertex( EditableCollisionVertex vert ) {
      EditableCollisionBlock block = vert.GetOwningBlock();
      int numPts = block.ControlPoints.Count;

      // edge 0 is the clockwise edge
      return new EditableCollisionEdge( true, block, ( vert.GetVertexIndex() - 1 + numPts ) % numPts, vert.GetVertexIndex() );
    }

    protected EditableCollisionEdge GetSelectedEdge1FromSelectedVertex( EditableCollisionVertex vert ) {
      EditableCollisionBlock block = vert.GetOwningBlock();
      int numPts = block.ControlPoints.Count;

      // edge 1 is the counter-clockwise edge
      return new EditableCollisionEdge( true, block, vert.GetVertexIndex(), ( vert.GetVertexIndex() + 1 ) % numPts );
    }

    /// <summary>
    /// Searches for the editable block that corresponds to the incoming collision block. Returns null if no matching editable block is found.
    /// </summary>
    /// <param name="block"></param>
    /// <returns></returns>
    protected EditableCollisionBlock FindEditableCollisionBlock( Arena.CollisionBlock block ) {
      foreach( EditableCollisionBlock editBlock in EditBlocks ) {
        if( block == editBlock.Block ) {
          return editBlock;
        }
      }
      return null;
    }


    #endregion

    protected delegate bool ObjectOperationConditionFunction( DynamicArray<EditableObject> editObjects, DynamicArray<EditableCollisionVertex> vertices, Vector3 Delta );

    protected delegate bool ObjectOperationFunction( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData );

    protected bool CanAllVertsBeTranslated( DynamicArray<EditableObject> editObjects, DynamicArray<EditableCollisionVertex> verts, Vector3 translation ) {
      // Scales the translation up by a tiny factor before snapping, so that a value lying exactly
      // on a half cell rounds outward. Math.Round uses banker's rounding by default, so with
      // GridSize .1 a raw 0.05 gives Round(0.5) = 0, which is no move at all. With the factor,
      // 0.0500015 gives Round(0.500015) = 1, which snaps to 0.1.
      Vector3 OriginalTranslation = translation * 1.00003050f;  // empirical to make sure snap rounding performs as desired
      foreach( EditableCollisionVertex vert in verts ) {
        if( !vert.CanBeTranslated( SnapToGrid( OriginalTranslation ) ) ) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Applies the incoming delta translation to all selected objects.
    /// </summary>
    /// <param name="translation"></param>
    protected bool ApplyOperationToSelection( Vector3 delta, ObjectOperationConditionFunction condition, ObjectOperationFunction operation, object additionalData ) {
      // Gather all vertices in selection
      DynamicArray<EditableCollisionVertex> SelectedPoints = new DynamicArray<EditableCollisionVertex>();
      DynamicArray<EditableCollisionVertex> SelectedPointsComplement = new DynamicArray<EditableCollisionVertex>();
      foreach( EditableObject editObj in SelectedObjects ) {
        if( editObj.GetType() == typeof( EditableCollisionVertex ) ) {
          EditableCollisionVertex vertex = (EditableCollisionVertex)editObj;
          // Vertices already gathered once go into the complement list. These are vertices shared
          // by several selected items, which the operation may move without refreshing their
          // visual.
          if( !SelectionConverters.AddUniqueVertex( SelectedPoints, vertex, false ) )
            SelectionConverters.AddUniqueVertex( SelectedPointsComplement, vertex, false );
        } else if( editObj.GetType() == typeof( EditableCollisionEdge ) ) {
          EditableCollisionEdge edge = (EditableCollisionEdge)editObj;
          if( !SelectionConverters.AddUniqueVertex( SelectedPoints, edge.Start, false ) )
            SelectionConverters.AddUniqueVertex( SelectedPointsComplement, edge.Start, false );
          if( !SelectionConverters.AddUniqueVertex( SelectedPoints, edge.End, false ) )
            SelectionConverters.AddUniqueVertex( SelectedPointsComplement, edge.End, false );
        }
      }
      // see if operation can succeed at desired state
      if( null != condition ) {
        if( !condition( SelectedObjects, SelectedPoints, delta ) )
          return false;
      }


      // Applies the operation item by item and stops at the first failure. Items already handled
      // keep their change, and the caller is told false.
      for( int i = 0; i < SelectedObjects.Count; i++ ) {
        EditableObject editObj = SelectedObjects[i];
        if( !operation( editObj, i, delta, additionalData ) ) {
          return false;
        }
        editObj.Highlight( SelectedColor );
      }


      // update non-selected objects so that visual matches actual data
      foreach( EditableCollisionVertex Vert in SelectedPointsComplement ) {
        Vert.UpdateVisual();
      }


      return true;
    }

    /// <summary>
    /// Single-vertex drags snap the vertex's absolute position instead of the delta. The part lost
    /// to snapping is carried in AccumulatedTranslation, so slow drags still make progress. With
    /// grid .1, a vertex at 0.0 and moves of .04: the first tick rounds 0.04 to 0 and keeps an
    /// error of .04. The second tick gives 0.08, which snaps to 0.1 with an error of -.02.
    /// </summary>
    protected bool TranslateSingleVertex( EditableCollisionVertex vert, Vector2 translation ) {
      Vector3 Resultant = vert.GetWorldLocation() + new Vector3( AccumulatedTranslation + translation, 0.0f );
      Vector3 SnappedTranslation = SnapToGrid( Resultant );
      Vector3 Error = Resultant - SnappedTranslation;
      // This overwrites the accumulator that UpdateSnappedTranslation also uses, so the two
      // translation paths must not be mixed within one gesture.
      AccumulatedTranslation = new Vector2( Error.X, Error.Y );

      return vert.SetWorldLocation( SnappedTranslation );
    }

    /// <summary>
    /// apply delta translation to an object in the current selection. If the 
    /// delta causes a vertex in the current block to intersect/overlap with a 
    /// point or segment, the translation does not process and an error is thrown.
    /// </summary>
    /// <param name="editObj">Current object in selection set to translate</param>
    /// <param name="objectSelectionIndex">Object location in selection set, since 
    /// delta translation may be different per object</param>
    /// <param name="delta">Translation in question</param>
    /// <returns>true if translation is valid and can be carried out</returns>
    protected bool TranslateObject( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData ) {
      return editObj.Translate( delta );
    }

    //-------------------------
    // TEXTURING

    protected bool TranslateObjectUVs( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData ) {
      EditableCollisionBlock Block = editObj as EditableCollisionBlock;
      if( null == Block) return false;
      Matrix UVXForm = Block.Material.TextureTransform;
      // Converts the translation into texture space with TransformNormal, so only rotation and
      // scale apply, not the transform's offset.
      Vector3 UVTranslation = Vector3.TransformNormal( delta, UVXForm );

      return Block.TranslateUVs( UVTranslation );
    }

    public bool TranslateSelection( Vector2 translation ) {
      // A single vertex uses absolute snapping with error carry. Everything else uses snapped
      // deltas.
      if( 1 == SelectedObjects.Count && SelectedObjects[0].GetType() == typeof( EditableCollisionVertex ) ) {
        return TranslateSingleVertex( (EditableCollisionVertex)SelectedObjects[0], translation );
      }
     
      Vector3 SnappedTranslation = UpdateSnappedTranslation( ref translation );
      ObjectOperationConditionFunction Condition = null;
      // Block translation moves whole shapes, so only vertex and edge moves need the per-vertex
      // validity check.
      if( ESelectionTarget.Blocks != SelectionTargetType )
        Condition = new ObjectOperationConditionFunction( CanAllVertsBeTranslated );
      return ApplyOperationToSelection( SnappedTranslation, Condition, new ObjectOperationFunction( TranslateObject ), null );
    }

    /// <summary>
    /// Snaps the running total rather than each tick's delta, and returns only the change in the
    /// snapped total. Many small mouse moves therefore still add up to whole grid steps. With
    /// GridSize .1 and ticks of .04: the first tick snaps .04 to 0 and returns 0. The second snaps
    /// .08 to .1 and returns .1. The third snaps .12 to .1 and returns 0.
    /// </summary>
    public Vector3 UpdateSnappedTranslation( ref Vector2 translation ) {
      AccumulatedTranslation += translation;

      Vector3 SnappedTranslationLast = SnapToGrid( new Vector3( LastAccumulatedTranslation, 0.0f ) );
      Vector3 SnappedTranslationNew = SnapToGrid( new Vector3( AccumulatedTranslation, 0.0f ) );
      Vector3 SnappedTranslation = SnappedTranslationNew - SnappedTranslationLast;

      // Must be stored after both snaps; otherwise the next tick would measure against the wrong
      // base. EndTranslation resets both totals to zero between gestures.
      LastAccumulatedTranslation = AccumulatedTranslation;
      return SnappedTranslation;
    }


    public bool TranslateUVs( Vector2 translation ) {
      // UV drags move at one tenth of the mouse speed, so the accumulated, snapped total changes
      // more slowly.
      translation *= .1f;// constant damp
      // Negated so that the texture appears to follow the mouse, since moving UVs shifts the image
      // the opposite way.
      Vector3 SnappedUVTranslation = -UpdateSnappedTranslation( ref translation ); // negate resulting translation to give UV effect
      return ApplyOperationToSelection( SnappedUVTranslation, null,
        new ObjectOperationFunction( TranslateObjectUVs ),
        null );
    }

    //-------------------------
    // Generic Object operations

    protected bool RotateBlock( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData ) {
      Vector3 Pivot = new Vector3( delta.X, delta.Y, 0.0f );
      float Radians = delta.Z;

      // The Vector3 delta packs the pivot in X and Y and the angle in radians in Z. The rotation
      // is sandwiched between translations so that it turns about the pivot, not the origin.
      Matrix rot = Matrix.CreateTranslation( -Pivot ) * Matrix.CreateRotationZ( Radians ) * Matrix.CreateTranslation( Pivot );


      EditableCollisionBlock block = (EditableCollisionBlock)editObj;
      for( int i = 0; i < block.ControlPoints.Count; i++ ) {
        block.ControlPoints[i] = Vector3.Transform( block.ControlPoints[i], rot );
      }
      return block.UpdateBlock( block.bClosed );
    }

    protected bool ScaleBlock( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData ) {
      Vector3 Pivot = new Vector3( delta.X, delta.Y, 0.0f );
      float Scale = delta.Z;

      // The delta packs the pivot in X and Y and the uniform scale factor in Z.
      Matrix scale = Matrix.CreateTranslation( -Pivot ) * Matrix.CreateScale( Scale ) * Matrix.CreateTranslation( Pivot );

      EditableCollisionBlock block = (EditableCollisionBlock)editObj;
      for( int i = 0; i < block.ControlPoints.Count; i++ ) {
        block.ControlPoints[i] = Vector3.Transform( block.ControlPoints[i], scale );
      }

      return block.UpdateBlock( block.bClosed );
    }

    protected bool TransformBlock( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData ) {
      Matrix xForm = (Matrix)additionalData; //rot, scale, or flip matrix
      EditableCollisionBlock block = (EditableCollisionBlock)editObj;
      // A shared static buffer that only grows. Only the first ControlPoints.Count entries are
      // meaningful for the current block.
      if( null == tempArray ) {
        tempArray = new DynamicArray<Vector3>( block.ControlPoints.Count );
      }
      if( tempArray.Count < block.ControlPoints.Count ) {
        tempArray.Count = block.ControlPoints.Count;
      }
      for( int i = 0; i < block.ControlPoints.Count; i++ ) {
        tempArray[i] = block.ControlPoints[i];
        block.ControlPoints[i] = Vector3.Transform( block.ControlPoints[i], xForm );
      }
      bool bRes = block.UpdateBlock( block.bClosed );
      // If the transformed shape fails to rebuild, the saved points are restored and rebuilt. If
      // even that fails, an exception is thrown so the block is not left in a broken state.
      if( !bRes ) {
        for( int i = 0; i < block.ControlPoints.Count; i++ ) {
          block.ControlPoints[i] = tempArray[i];
        }
        if( !block.UpdateBlock( block.bClosed ) ) {
          throw new Exception();
        }
      }

      return bRes;
    }

    /// <summary>
    /// Param: Delta is irrelevant in this operation
    /// </summary>
    /// <param name="editObj"></param>
    /// <param name="objectSelectionIndex"></param>
    /// <param name="delta"></param>
    /// <param name="additionalData"></param>
    /// <returns></returns>
    protected bool UpdateScalingOperation( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData ) {
      Matrix ScaleMat = (Matrix)additionalData;
      Type Type = editObj.GetType();

      // compute new block state vertices based on scale
      if( typeof( EditableCollisionBlock ) == Type ) {
        return UpdateScalingOperation_Block( (EditableCollisionBlock)editObj, objectSelectionIndex, ScaleMat );
      } else if( typeof( EditableCollisionVertex ) == Type ) {
        return ApplyTransformOperation_Vertex( (EditableCollisionVertex)editObj, objectSelectionIndex, ScaleMat );
      }

      return false;
    }

    protected bool UpdateScalingOperation_Block( EditableCollisionBlock blockCurrent, int objectSelectionIndex, Matrix scaleMat ) {
      EditableCollisionBlock blockOriginal = (EditableCollisionBlock)CurrentTransactionState.GetInitialState( objectSelectionIndex );

      Matrix NewTransform = blockCurrent.TransformMatrix;
      // Conjugates the editor-space scale by the block transform. This expresses the scale in the
      // block's local space, where the control points live.
      Matrix NonUniformScaleParameter = NewTransform * scaleMat * Matrix.Invert( NewTransform );

      // scale the original transform by a non-uniform scale parameter
      for( int i = 0; i < blockOriginal.ControlPoints.Count; i++ ) {
        //Get points from unscaled original
        blockCurrent.ControlPoints[i] = Vector3.Transform( blockOriginal.ControlPoints[i], NonUniformScaleParameter );
      }

      bool bResult = true;
      try {
        bResult = blockCurrent.UpdateBlock( blockCurrent.bClosed );
      } catch {
        bResult = false;
      }

      // if update was successful, store off the total transform that has been applied so far. This will be used on the next iteration
      if( bResult ) {
        CurrentTransactionState.UpdateTransform( objectSelectionIndex, NonUniformScaleParameter );
      } else {
        System.Console.WriteLine( "Scaling Failure. Reverting to last known good state." );
        // On failure, re-applies the last transform that succeeded, starting again from the
        // original points. This recursion assumes the stored transform rebuilds without error.
        bool Success = UpdateScalingOperation_Block( blockCurrent, objectSelectionIndex, CurrentTransactionState.GetTransform( objectSelectionIndex ) );
      }

      return bResult;
    }

    protected bool UpdateUVScalingOperation( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData ) {
      Matrix ScaleMat = (Matrix)additionalData;
      Type Type = editObj.GetType();

      // compute new block state vertices based on scale
      if( typeof( EditableCollisionBlock ) == Type ) {
        return UpdateUVScalingOperation_Block( (EditableCollisionBlock)editObj, objectSelectionIndex, ScaleMat );
      }

      return false;
    }

    protected bool UpdateUVScalingOperation_Block( EditableCollisionBlock blockCurrent, int objectSelectionIndex, Matrix scaleMat ) {
      EditableCollisionBlock blockOriginal = (EditableCollisionBlock)CurrentTransactionState.GetInitialState( objectSelectionIndex );

      Matrix NewTransform = blockOriginal.Material.TextureTransform;
      // The UV scale is applied on top of the texture transform captured at the start of the
      // gesture, not the current one.
      blockCurrent.Material.TextureTransform = scaleMat * NewTransform;
      Matrix NonUniformScaleParameter = blockCurrent.Material.TextureTransform * Matrix.Invert( blockOriginal.Material.TextureTransform );

      bool bResult = true;
      try {
        bResult = blockCurrent.UpdateBlock( blockCurrent.bClosed ); // texture transform automatically applied to UVs
      } catch {
        bResult = false;
      }

      // if update was successful, store off the total transform that has been applied so far. This will be used on the next iteration
      if( bResult ) {
        CurrentTransactionState.UpdateTransform( objectSelectionIndex, NonUniformScaleParameter );
      } else {
        System.Console.WriteLine( "Scaling Failure. Reverting to last known good state." );
        Matrix UnappliedTransform = CurrentTransactionState.GetTransform( objectSelectionIndex );
        // Builds the matrix that, multiplied onto the original texture transform inside the
        // recursive call, gives back the last good transform.
        Matrix RevertMat = Matrix.Invert( blockCurrent.Material.TextureTransform ) * blockOriginal.Material.TextureTransform * UnappliedTransform;
        bool Success = UpdateUVScalingOperation_Block( blockCurrent, objectSelectionIndex, RevertMat );
      }

      return bResult;
    }

    /// <summary>
    /// Param: Matrix transformation to apply to geometry.  Note that this must be in Editor space (not local space).
    /// Call InvTransformMatrix to convert to local space for final data.
    /// </summary>
    /// <param name="editObj"></param>
    /// <param name="objectSelectionIndex"></param>
    /// <param name="delta"></param>
    /// <param name="additionalData"></param>
    /// <returns></returns>
    protected bool ApplyTransformOperation( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData ) {
      Matrix xForm = (Matrix)additionalData; //rot, scale, or flip matrix
      Type type = editObj.GetType();

      if( typeof( EditableCollisionBlock ) == type ) {
        EditableCollisionBlock block = (EditableCollisionBlock)editObj;
        return ApplyTransformOperation_Block( block, objectSelectionIndex, xForm );
      } else if( typeof( EditableCollisionVertex ) == type ) {
        EditableCollisionVertex vert = (EditableCollisionVertex)editObj;
        return ApplyTransformOperation_Vertex( vert, objectSelectionIndex, xForm );
      }
      return false;
    }

    /// <summary>
    /// Param: Matrix transformation to apply to textures.  Note that this must be in Editor space (not local space).
    /// </summary>
    /// <param name="editObj"></param>
    /// <param name="objectSelectionIndex"></param>
    /// <param name="delta"></param>
    /// <param name="additionalData"></param>
    /// <returns></returns>
    protected bool ApplyTransformToUVsOperation( EditableObject editObj, int objectSelectionIndex, Vector3 delta, object additionalData ) {
      Matrix xForm = (Matrix)additionalData; //rot, scale, or flip matrix
      Type type = editObj.GetType();

      if( typeof( EditableCollisionBlock ) == type ) {
        EditableCollisionBlock block = (EditableCollisionBlock)editObj;
        return ApplyUVTransformOperation_Block( block, objectSelectionIndex, xForm );
      }
      return false;
    }

    protected bool ApplyTransformOperation_Vertex( EditableCollisionVertex vertexCurrent, int objectSelectionIndex, Matrix xForm ) {
      EditableCollisionBlock owningBlock = vertexCurrent.GetOwningBlock();
      EditableCollisionVertex vertexOriginal = (EditableCollisionVertex)CurrentTransactionState.GetInitialState( objectSelectionIndex );

      // vertex location goes from local to world space
      Vector3 LocalLocation = vertexOriginal.Location;
      Vector3 WorldLocation = Vector3.Transform( LocalLocation, owningBlock.TransformMatrix );


      // apply transform matrix
      Vector3 TransformedLocation = Vector3.Transform( WorldLocation, xForm );

      return vertexCurrent.SetWorldLocation( TransformedLocation );
    }

    protected bool ApplyTransformOperation_Block( EditableCollisionBlock blockCurrent, int objectSelectionIndex, Matrix xForm ) {
      Matrix OriginalTransform = CurrentTransactionState.GetInitialTransform( objectSelectionIndex );
      // XNA matrices compose as row vectors, so Original * xForm applies xForm after the block's
      // original transform. The matrix is therefore in editor space.
      Matrix NewTransform = OriginalTransform * xForm;

      blockCurrent.SetTransform( NewTransform );
      CurrentTransactionState.UpdateTransform( objectSelectionIndex, NewTransform );

      return true;
    }

    protected bool ApplyUVTransformOperation_Block( EditableCollisionBlock blockCurrent, int objectSelectionIndex, Matrix xForm ) {
      EditableCollisionBlock blockOriginal = (EditableCollisionBlock)CurrentTransactionState.GetInitialState( objectSelectionIndex );
      Matrix OriginalTransform = blockOriginal.Material.TextureTransform;
      Matrix NewTransform = OriginalTransform * xForm;

      blockCurrent.Material.TextureTransform = NewTransform;
      blockCurrent.Update();
      CurrentTransactionState.UpdateTransform( objectSelectionIndex, NewTransform );

      return true;
    }

    protected bool AreAllSelectedObjectsBlocks( DynamicArray<EditableObject> editObjects, DynamicArray<EditableCollisionVertex> verts, Vector3 translation ) {
      foreach( EditableObject editObj in editObjects ) {
        if( editObj.GetType() != typeof( EditableCollisionBlock ) ) return false;
      }
      return true;
    }

    /// <summary>
    /// Capture orientation, scale 
    /// </summary>
    private void CaptureStateOfSelectedObjects() {
      CurrentTransactionState.BeginTransaction( SelectedObjects );
    }

    private void ClearCapturedObjectsState() {
      CurrentTransactionState.FinishTransaction( SelectedObjects );
    }

    public void BeginContinuousOperation() {
      CaptureStateOfSelectedObjects();
    }

    public void FinishContinuousOperation() {
      ClearCapturedObjectsState();
    }

    public bool UpdateScaling( Matrix scaleMat ) {
      ClearPotentialNextLine();

      return ApplyOperationToSelection( new Vector3(), null,
        new ObjectOperationFunction( UpdateScalingOperation ),
        scaleMat );
    }

    public bool UpdateUVScaling( Matrix scaleMat ) {
      ClearPotentialNextLine();

      //invert scale, lower scale is higher tiling
      scaleMat = Matrix.Invert( scaleMat );

      return ApplyOperationToSelection( new Vector3(), null,
        new ObjectOperationFunction( UpdateUVScalingOperation ),
        scaleMat );
    }

    public bool ApplyTransform( Matrix rotationMat ) {
      ClearPotentialNextLine();

      return ApplyOperationToSelection( new Vector3(), null,
        new ObjectOperationFunction( ApplyTransformOperation ),
        rotationMat );
    }

    public bool ApplyTransformToUVs( Matrix rotationMat ) {
      ClearPotentialNextLine();

      return ApplyOperationToSelection( new Vector3(), null,
        new ObjectOperationFunction( ApplyTransformToUVsOperation ),
        rotationMat );
    }

    public bool RotateSelection( Vector2 pivot, float radians ) {
      ClearPotentialNextLine();

      return ApplyOperationToSelection( new Vector3( pivot.X, pivot.Y, radians ),
        new ObjectOperationConditionFunction( AreAllSelectedObjectsBlocks ),
        new ObjectOperationFunction( RotateBlock ),
        null );
    }

    public bool ScaleSelection( Vector2 pivot, float scale ) {
      ClearPotentialNextLine();

      return ApplyOperationToSelection( new Vector3( pivot.X, pivot.Y, scale ),
        new ObjectOperationConditionFunction( AreAllSelectedObjectsBlocks ),
        new ObjectOperationFunction( ScaleBlock ),
        null );
    }

    public bool ScaleSelection_NonUniform( Vector2 pivot, float scale, Vector3 axis ) {
      ClearPotentialNextLine();

      //Create the scale matrix to be passd on to the scaling operation
      Vector3 ScaleVector = new Vector3( 1.0f, scale, 1.0f );
      Matrix ScaleMat = Matrix.CreateScale( ScaleVector );

      Vector3 LocalPivot = new Vector3( pivot, 0.0f );
      Vector3 TargetScalingAxis = axis;
      Vector3 UpVector = new Vector3( 0.0f, 0.0f, -1.0f );
      // Builds a frame at the pivot whose forward axis is the scaling axis. The Y-only scale is
      // then applied in that frame, so the block stretches along the given axis.
      Matrix WorldMat = Matrix.CreateWorld( LocalPivot, UpVector, TargetScalingAxis );

      Matrix FinalMatrix;
      MatrixHelpers.ApplyTransformInLocalSpace( ref WorldMat, ref ScaleMat, out FinalMatrix );

      return ApplyOperationToSelection( new Vector3(),
        new ObjectOperationConditionFunction( AreAllSelectedObjectsBlocks ),
        new ObjectOperationFunction( TransformBlock ),
        FinalMatrix );
    }

    /// <summary>
    /// Ends a continuous state operation
    /// </summary>
    public void EndTranslation() {
      AccumulatedTranslation = new Vector2();
      LastAccumulatedTranslation = new Vector2();
    }

    public ESelectionTarget GetSelectionTargetType() {
      return SelectionTargetType;
    }

    public void SetSelectionTargetType( ESelectionTarget selectionType ) {
      SelectionTargetType = selectionType;
      ConvertSelection();
    }

    public void ToggleSelectionTargetType() {
      // Cycles through the four targets and wraps from Edges to Blocks.
      SetSelectionTargetType( (ESelectionTarget)( ( (int)SelectionTargetType + 1 ) % Enum.GetValues( typeof( ESelectionTarget ) ).Length ) );
    }


    /// <summary>
    /// Attempt to paste a set of blocks from the Clipboard into the world 
    /// at the specified location, translating them to align with various
    /// snap points, etc...
    /// </summary>
    /// <param name="clipboard">clipboard object with valid data</param>
    /// <param name="location">location where the blocks are pasted</param>
    /// <returns></returns>
    public DynamicArray<EditableObject> PasteFromClipboard( Clipboard clipboard, Vector3 location ) {
      if( null == CurrentArena ) return new DynamicArray<EditableObject>();

      DynamicArray<EditableObject> rawData = new DynamicArray<EditableObject>();
      clipboard.GetContents( rawData );

      // remove nondrawing objects from list
      for( int i = 0; i < rawData.Count; i++ ) {
        // i-- re-checks the slot that Remove shifted into.
        if( !( rawData[i] is EditableCollisionBlock ) ) {
          rawData.Remove( i );
          i--;
        }
      }

      DynamicArray<EditableObject> newList = new DynamicArray<EditableObject>();
      foreach( EditableCollisionBlock blockOriginal in rawData ) {
        EditableCollisionBlock blockNew = new EditableCollisionBlock( CurrentArena );
        // copy object data into new object
        Transaction.CopyObject( typeof( EditableCollisionBlock ), blockOriginal, blockNew );

        blockNew.CreateVisual( CurrentArena.GetScene() );
        // Sprite components are stripped, so a paste does not copy the sprites linked to the
        // source.
        RemoveSpriteComponents( blockNew );

        // determine translation vector for new data
        float MinDistance = float.MaxValue;
        Vector3 Translate = new Vector3();
        for( int j = 0; j < blockNew.ControlPoints.Count; j++ ) {
          Vector3 Point = blockNew.ControlPoints[j];
          // Finds the smallest snap offset among the block's points. Adding it makes at least one
          // vertex land on the grid while the shape keeps its exact spacing.
          Vector3 TranslationDelta = SnapToGrid( Point ) - Point;
          float TranslationDeltaLengthSqrd = TranslationDelta.LengthSquared();
          if( TranslationDeltaLengthSqrd < MinDistance ) {
            MinDistance = TranslationDeltaLengthSqrd;
            Translate = TranslationDelta;
          }
        }
        // The copied points are moved by the snapped paste location, so pasted shapes stay aligned
        // to the grid.
        Vector3 SnappedLocation = SnapToGrid( location ) + Translate;
        for( int j = 0; j < blockNew.ControlPoints.Count; j++ ) {
          blockNew.ControlPoints[j] += SnappedLocation;
        }
        blockNew.UpdateVertexVisual();


        // Each pasted block gets a new collision block, so it never shares the one from the copied
        // source.
        if( null != blockNew.Block )
          blockNew.Block.Destroy( null );
        blockNew.Block = new Arena.CollisionBlock( CurrentArena.GetScene() );
        blockNew.UpdateBlock( blockNew.bClosed );
        CurrentArena.AddBlock( blockNew.Block );
        EditBlocks.Add( blockNew );
        newList.Add( blockNew );
      }

      //...then select these new objects
      SetSelectedObjects( newList.Data, newList.Count );

      return newList;
    }

    private void RemoveSpriteComponents( EditableCollisionBlock block ) {
      RemoveSpriteComponents( block.Components );
      RemoveSpriteComponents( block.Block.Components );
    }

    private void RemoveSpriteComponents( DynamicArray<ScriptableComponent> components ) {
      if( null == components ) return;
      for( int i = 0; i < components.Count; ++i ) {
        SpriteComponent sprite = components[i] as SpriteComponent;
        if( null != sprite ) {
          components.Remove( i );
          --i;
        }
      }
    }

    /// <summary>
    /// Respond to a creation of an object.
    /// </summary>
    /// <param name="obj"></param>
    public void NotifyCreated( EditableObject obj ) {
      Type type = obj.GetType();
      if( typeof( EditableCollisionBlock ) == type ) {
        EditableCollisionBlock block = (EditableCollisionBlock)obj;
        EditBlocks.Add( block );
      }
      this.bDirty = true;
    }

    /// <summary>
    /// Respond to a deletion of an object.
    /// </summary>
    /// <param name="obj"></param>
    public void NotifyDeleted( EditableObject obj ) {
      // Removed from the selection before anything else, so no stale reference remains selected.
      SelectedObjects.RemoveUniqueReference( obj );
      Type type = obj.GetType();
      if( typeof( EditableCollisionBlock ) == type ) {
        EditableCollisionBlock block = (EditableCollisionBlock)obj;
        // If the block being drawn is deleted, drawing stops.
        if( block == CurrentCreationBlock ) {
          CurrentCreationBlock = null;
        }
        EditBlocks.RemoveUniqueReference( block );
      }
      this.bDirty = true;
    }

    /// <summary>
    /// Respond to an update of an object.
    /// </summary>
    /// <param name="obj"></param>
    public void NotifyEdited( EditableObject obj ) {
      this.bDirty = true;
    }

    public bool IsDirty() {
      return this.bDirty;
    }

    public void AddDebugBlock() {
      // create crazy shape
      Vector3[] mesh = new Vector3[19];
      int verts = 0;
      mesh[verts++] = new Vector3( -.2f, .8f, 0 );
      mesh[verts++] = new Vector3( -1.4f, .8f, 0 );
      mesh[verts++] = new Vector3( -1.7f, .6f, 0 );
      mesh[verts++] = new Vector3( -1.8f, .4f, 0 );
      mesh[verts++] = new Vector3( -1.8f, -.3f, 0 );
      mesh[verts++] = new Vector3( -1.4f, -.7f, 0 );
      mesh[verts++] = new Vector3( .5f, -.9f, 0 );
      mesh[verts++] = new Vector3( 1.2f, -.9f, 0 );
      mesh[verts++] = new Vector3( 1.8f, -.8f, 0 );
      mesh[verts++] = new Vector3( 1.7f, -.6f, 0 );
      mesh[verts++] = new Vector3( 1.3f, -.7f, 0 );
      mesh[verts++] = new Vector3( .8f, -.8f, 0 );
      mesh[verts++] = new Vector3( .3f, -.7f, 0 );
      mesh[verts++] = new Vector3( -.1f, -.6f, 0 );
      mesh[verts++] = new Vector3( -.9f, -.5f, 0 );
      mesh[verts++] = new Vector3( -1.4f, -.3f, 0 );
      mesh[verts++] = new Vector3( -1.6f, .1f, 0 );
      mesh[verts++] = new Vector3( -1.5f, .6f, 0 );
      mesh[verts++] = new Vector3( -.3f, .7f, 0 );

      for( int i = 0; i < verts; i++ ) {
        AddPointToCurrentCreationBlock( new Vector2( mesh[i].X, mesh[i].Y ) );
      }
      CloseCurrentCreationBlock();
    }

    protected void ConvertSelectedEdgesToCurves() {
      DynamicArray<EditableCollisionEdge> Edges = new DynamicArray<EditableCollisionEdge>( SelectedObjects.Count );
      foreach( EditableObject editObj in SelectedObjects ) {
        if( typeof( EditableCollisionEdge ) == editObj.GetType() ) {
          EditableCollisionEdge IncomingEdge = (EditableCollisionEdge)editObj;
          Edges.Add( IncomingEdge );
        }
      }

      if( 0 == Edges.Count ) return;

      // Gather any abstract element that is selected.
      DynamicArray<EditableObject> Blocks = new DynamicArray<EditableObject>();
      foreach( EditableCollisionEdge edge in Edges ) {
        EditableCollisionBlock block = edge.GetOwningBlock();
        ArrayHelpers.AddUniqueReference( Blocks, block );
      }

      // determine if any existing curves cover this new curvature
      bool bOperationFailed = false;

      Transaction Transaction = new Transaction( ETransactionType.Edit );
      Transaction.BeginEdit( Blocks.Data, Blocks.Count );
      foreach( EditableCollisionEdge edge in Edges ) {
        EditableCollisionBlock block = edge.GetOwningBlock();
        MeshLineSegment NewSegment = new MeshLineSegment( edge.Start.GetVertexIndex(), edge.End.GetVertexIndex() );
        if( !IsAlreadyInCurve( NewSegment, block.Curves ) ) {
          block.Curves.Add( NewSegment );
        }
      }
      foreach( EditableCollisionBlock block in Blocks ) {
        MergeAdjacentIntervals( block.Curves );
      }
      foreach( EditableCollisionBlock block in Blocks ) {
        block.UpdateBlock( block.bClosed );
      }

      Transaction.FinishEdit( Blocks );
      UndoSystem.GetUndoSystem().AddTransaction( Transaction );

      if( bOperationFailed ) {
        UndoSystem.GetUndoSystem().Undo();
      } else {
        ClearSelectedObjects();
      }
    }

    protected bool IsAlreadyInCurve( MeshLineSegment edge, DynamicArray<MeshLineSegment> existingCurves ) {
      return !( -1 == GetCurveIndex( edge, existingCurves ) );
    }

    public static int GetCurveIndex( MeshLineSegment edge, DynamicArray<MeshLineSegment> existingCurves ) {
      if( null == existingCurves ) return -1;
      for( int i = 0; i < existingCurves.Count; ++i ) {
        MeshLineSegment OldSegment = existingCurves[i];
        // Curves are index ranges over the control points and may wrap past the end. Only the
        // edge's start index is tested. On a 6-point block, curve (5,1) covers edges that start at
        // 5 and 0. Curve (1,3) covers starts 1 and 2. A curve whose start equals its end matches
        // every edge.
        if( OldSegment.StartIndex < OldSegment.EndIndex ) {
          if( edge.StartIndex >= OldSegment.StartIndex && edge.StartIndex < OldSegment.EndIndex )
            return i;
        } else if( OldSegment.StartIndex > OldSegment.EndIndex ) {
          if( edge.StartIndex >= OldSegment.StartIndex || edge.StartIndex < OldSegment.EndIndex )
            return i;
        } else {
          return i;
        }
      }
      return -1;
    }

    protected int MergeAdjacentIntervals( DynamicArray<MeshLineSegment> intervals ) {
      return MergeAdjacentIntervals_Internal( intervals, false );
    }

    /// <summary>
    /// Sorts the ranges, then joins any range whose end equals the next range's start. The pair
    /// check wraps from the last range back to the first, so (4,0) and (0,2) become (4,2). After a
    /// merge, i-- re-tests the same slot against its new neighbour. The loop stops once only one
    /// range remains.
    /// </summary>
    protected int MergeAdjacentIntervals_Internal( DynamicArray<MeshLineSegment> intervals, bool bRecursed ) {
      Sort<MeshLineSegment>.QuickSort( intervals, new MeshLineSegmentComparer() );
      for( int i = 0; i < intervals.Count && intervals.Count > 1; i++ ) {
        int leftIdx = i;
        int rightIdx = ( i + 1 ) % intervals.Count;
        MeshLineSegment leftSegment = intervals[leftIdx];
        MeshLineSegment rightSegment = intervals[rightIdx];
        if( leftSegment.EndIndex == rightSegment.StartIndex ) {
          MeshLineSegment merged = new MeshLineSegment( leftSegment.StartIndex, rightSegment.EndIndex );
          intervals[i] = merged;
          intervals.Remove( rightIdx );
          i--;
        }
      }
      return intervals.Count;
    }

    protected void ConvertSelectedCurvesToEdges() {
      DynamicArray<EditableCollisionEdge> Edges = new DynamicArray<EditableCollisionEdge>( SelectedObjects.Count );
      foreach( EditableObject editObj in SelectedObjects ) {
        if( typeof( EditableCollisionEdge ) == editObj.GetType() ) {
          EditableCollisionEdge IncomingEdge = (EditableCollisionEdge)editObj;
          EditableCollisionBlock block = IncomingEdge.GetOwningBlock();
          if( IsAlreadyInCurve( new MeshLineSegment( IncomingEdge.Start.GetVertexIndex(), IncomingEdge.End.GetVertexIndex() ), block.Curves ) ) {
            Edges.Add( IncomingEdge );
          }
        }
      }

      if( 0 == Edges.Count ) return;

      // Gather any abstract element that is selected.
      DynamicArray<EditableObject> Blocks = new DynamicArray<EditableObject>();
      foreach( EditableCollisionEdge edge in Edges ) {
        EditableCollisionBlock block = edge.GetOwningBlock();
        ArrayHelpers.AddUniqueReference( Blocks, block );
      }

      // determine if any existing curves cover this new curvature
      bool bOperationFailed = false;

      Transaction Transaction = new Transaction( ETransactionType.Edit );
      Transaction.BeginEdit( Blocks.Data, Blocks.Count );
      foreach( EditableCollisionEdge edge in Edges ) {
        EditableCollisionBlock block = edge.GetOwningBlock();
        MeshLineSegment EdgeToRemove = new MeshLineSegment( edge.Start.GetVertexIndex(), edge.End.GetVertexIndex() );
        int curveIndex = GetCurveIndex( EdgeToRemove, block.Curves );
        if( -1 == curveIndex )
          continue;
        MeshLineSegment curve = block.Curves[curveIndex];
        // Removing one edge from a curve range: an exact match drops the range, a shared start or
        // end trims it, and any other overlap splits it in two. For example, removing edge (2,3)
        // from (1,4) leaves (1,2) and (3,4).
        if( curve == EdgeToRemove ) {
          block.Curves.Remove( curveIndex );
        } else if( curve.StartIndex == EdgeToRemove.StartIndex ) {
          block.Curves[curveIndex] = new MeshLineSegment( EdgeToRemove.EndIndex, curve.EndIndex );
        } else if( curve.EndIndex == EdgeToRemove.EndIndex ) {
          block.Curves[curveIndex] = new MeshLineSegment( curve.StartIndex, EdgeToRemove.StartIndex );
        } else {
          // split the two into three pieces
          block.Curves[curveIndex] = new MeshLineSegment( curve.StartIndex, EdgeToRemove.StartIndex );
          block.Curves.Insert( new MeshLineSegment( EdgeToRemove.EndIndex, curve.EndIndex ), curveIndex + 1 );
        }
      }
      foreach( EditableCollisionBlock block in Blocks ) {
        MergeAdjacentIntervals( block.Curves );
      }
      foreach( EditableCollisionBlock block in Blocks ) {
        block.UpdateBlock( block.bClosed );
      }

      Transaction.FinishEdit( Blocks );
      UndoSystem.GetUndoSystem().AddTransaction( Transaction );

      if( bOperationFailed ) {
        UndoSystem.GetUndoSystem().Undo();
      } else {
        ClearSelectedObjects();
      }
    }

    protected void BakeCurvesForSelectedBlocks() {
      DynamicArray<EditableObject> Blocks = new DynamicArray<EditableObject>();
      foreach( EditableObject editObj in SelectedObjects ) {
        EditableCollisionBlock block = (EditableCollisionBlock)editObj;
        if( null == block ) continue;
        if( !block.bClosed ) continue;
        if( null == block.Curves ) continue;
        if( block.Curves.Count <= 0 ) continue;
        Blocks.Add( editObj );
      }

      Transaction Transaction = new Transaction( ETransactionType.Edit );
      Transaction.BeginEdit( Blocks.Data, Blocks.Count );
      foreach( EditableObject editObj in Blocks ) {
        EditableCollisionBlock block = (EditableCollisionBlock)editObj;
        DynamicArray<Vector3> FinalVerts = block.GetFinalVerts();
        if( null == FinalVerts ) continue;
        if( FinalVerts.Count < 3 ) continue;
        block.ControlPoints = FinalVerts;
        block.Curves.Count = 0;
        block.Update();
      }
      Transaction.FinishEdit( Blocks );
      UndoSystem.GetUndoSystem().AddTransaction( Transaction );
    }

    protected void ConvertSelectedEdgesToBezierCurves() {
      DynamicArray<EditableCollisionEdge> Edges = new DynamicArray<EditableCollisionEdge>( SelectedObjects.Count );
      DynamicArray<Vector3> StartPoints = new DynamicArray<Vector3>( SelectedObjects.Count );
      foreach( EditableObject editObj in SelectedObjects ) {
        if( typeof( EditableCollisionEdge ) == editObj.GetType() ) {
          EditableCollisionEdge IncomingEdge = (EditableCollisionEdge)editObj;
          Edges.Add( IncomingEdge );
          StartPoints.Add( IncomingEdge.Start.Location );
        }
      }

      if( 0 == Edges.Count ) return;

      DynamicArray<EditableCollisionBlock> EditBlocks = new DynamicArray<EditableCollisionBlock>();

      // Gather any abstract element that is selected.
      DynamicArray<EditableObject> Blocks = new DynamicArray<EditableObject>();
      foreach( EditableCollisionEdge edge in Edges ) {
        EditableCollisionBlock block = edge.GetOwningBlock();
        EditBlocks.Add( block );
        ArrayHelpers.AddUniqueReference( Blocks, block );
      }

      Transaction BezierTransaction = new Transaction( ETransactionType.Edit );
      BezierTransaction.BeginEdit( Blocks.Data, Blocks.Count );


      // determine if any existing curves cover this new curvature
      bool bOperationFailed = false;
      for( int i = 0; i < StartPoints.Count; ++i ) {
        EditableCollisionBlock block = EditBlocks[i];

        DynamicArray<Vector3> locations = block.ControlPoints;
        int numLocs = block.ControlPoints.Count;
        int lastLoc = numLocs - 1;
        int minDistanceIndex = block.FindEdgeForStartingVertex( StartPoints[i] );

        int minDistanceIndex_Plus1 = ( minDistanceIndex + 1 ) % numLocs;
        // On an open block, an edge touching either end vertex has no neighbouring edge on one
        // side, so there is no pre-edge or post-edge to build tangents from.
        if( !block.bClosed && ( 0 == minDistanceIndex || 0 == minDistanceIndex_Plus1 || lastLoc == minDistanceIndex || lastLoc == minDistanceIndex_Plus1 ) ) {
          Console.WriteLine( "Could not convert edge to Bezier curve because it is at the end of an unclosed block" );
          continue;
        }
        LineSegment PreEdge = new LineSegment( locations[( minDistanceIndex - 1 + numLocs ) % numLocs], locations[minDistanceIndex] );
        LineSegment PostEdge = new LineSegment( locations[minDistanceIndex_Plus1], locations[( minDistanceIndex_Plus1 + 1 ) % numLocs] );

        // use index of connectivity to determine correct order of pre-edge and post-edge, ensuring that they are wound opposite each other
        bool bEdgesCounterWound = !( ( ( minDistanceIndex + 1 ) % numLocs ) == minDistanceIndex_Plus1 );
        if( bEdgesCounterWound ) {
          // swap line segments
          LineSegment temp = PreEdge;
          PreEdge = PostEdge;
          PostEdge = temp;
        }

        DynamicArray<Vector3> NewControlPoints = ComputeControlPoints( ref PreEdge, ref PostEdge, block );
        // A null result means the curve would collapse onto the post-edge start. This leaves the
        // method before the transaction is finished and recorded.
        if( null == NewControlPoints )
          return; // an invalid insertion would have occurred. do not continue

        BezierCurve Curve = new BezierCurve( NewControlPoints );

        // Splices the Bezier points into the control point list in place of the selected edge's
        // span. The insert pushes the old vertices right, and the two removals at endSpliceIdx
        // drop the original edge endpoints that now follow the curve. The second removal wraps
        // with modulo in case the first removal left that index at the end of the list.
        int startSpliceIdx = bEdgesCounterWound ? minDistanceIndex_Plus1 : minDistanceIndex;
        int endSpliceIdx = startSpliceIdx + Curve.CurvePoints.Count;

        block.ControlPoints.Insert( Curve.CurvePoints, startSpliceIdx );
        block.ControlPoints.Remove( endSpliceIdx );
        block.ControlPoints.Remove( endSpliceIdx % block.ControlPoints.Count );

        // If any block fails to rebuild, the recorded transaction is undone as a whole. Earlier
        // blocks in the same pass are rolled back with it.
        if( !block.UpdateBlock( block.bClosed ) ) {
          bOperationFailed = true;
          break;
        }
      }

      BezierTransaction.FinishEdit( Blocks );
      UndoSystem.GetUndoSystem().AddTransaction( BezierTransaction );

      if( bOperationFailed ) {
        UndoSystem.GetUndoSystem().Undo();
      } else {
        ClearSelectedObjects();
      }
    }

    private static DynamicArray<Vector3> ComputeControlPoints( ref LineSegment preEdge, ref LineSegment postEdge, EditableCollisionBlock block ) {
      DynamicArray<Vector3> ControlPoints = new DynamicArray<Vector3>( 3 );
      ControlPoints.Add( preEdge.End );

      Vector3 maxDelta = postEdge.Start - preEdge.End;
      float maxLength = maxDelta.Length();

      // Each tangent handle reaches at most half the shorter of the gap between the edges and the
      // neighbouring edge's length. For example, with a gap of 2 and a pre-edge of length 1, the
      // handle is 0.5 long.
      LineSegment halfPreEdge = new LineSegment( preEdge.End, preEdge.End + preEdge.Direction * .5f * Math.Min( maxLength, preEdge.Length ) );
      LineSegment halfPostEdge = new LineSegment( postEdge.Start, postEdge.Start - postEdge.Direction * .5f * Math.Min( maxLength, postEdge.Length ) );

      halfPreEdge = ClipToOtherEdges( halfPreEdge, block );
      halfPostEdge = ClipToOtherEdges( halfPostEdge, block );

      // compute intersection of lines to determine if a third control point is required
      float IA = LineSegmentCollision.GetIntersectValue2D( preEdge, postEdge );
      float IB = LineSegmentCollision.GetIntersectValue2D( postEdge, preEdge );
      // If the neighbouring edges, extended, cross each other within both segments, the crossing
      // point becomes a single middle control point, giving a quadratic curve. Otherwise the two
      // half-edge tangents give two middle points, which makes a cubic curve.
      bool bThirdControlPointRequired = IA > 0 && IA <= 1.0f && IB > 0 && IB <= 1.0f;

      if( bThirdControlPointRequired ) {
        Vector3 Intersection = preEdge.Start + ( preEdge.End - preEdge.Start ) * IA;
        // If the crossing sits on the post-edge start, the curve would be degenerate, so null is
        // returned.
        if( Vector3.Distance( postEdge.Start, Intersection ) < .000030517578f )
          return null;
        ControlPoints.Add( Intersection );
      } else {
        ControlPoints.Add( halfPreEdge.End );
        ControlPoints.Add( halfPostEdge.End );
      }
      ControlPoints.Add( postEdge.Start );

      return ControlPoints;
    }

    private static LineSegment ClipToOtherEdges( LineSegment edge, EditableCollisionBlock clipBlock ) {
      int rangeEnd = clipBlock.bClosed ? clipBlock.ControlPoints.Count : clipBlock.ControlPoints.Count - 1;
      int numPts = clipBlock.ControlPoints.Count;
      for( int i = 0; i < rangeEnd; ++i ) {
        LineSegment edgeToClipTo = new LineSegment( clipBlock.ControlPoints[i], clipBlock.ControlPoints[( i + 1 ) % numPts] );

        // compute intersection of lines to determine if a third control point is required
        float IA = LineSegmentCollision.GetIntersectValue2D( edge, edgeToClipTo );
        float IB = LineSegmentCollision.GetIntersectValue2D( edgeToClipTo, edge );
        bool bIntersectsEdgeA = IA >= 0 && IA <= 1.0f;
        bool bIntersectsEdgeBInclusive = IA > 0 && IA < 1.0f;
        bool bIntersectsEdgeB = IB >= 0 && IB <= 1.0f;
        bool bIntersectsEdgeAInclusive = IB > 0 && IB < 1.0f;
        // A strict interior hit on one segment combined with an inclusive hit on the other
        // shortens the handle to the crossing point. This keeps the Bezier handle from passing
        // through other edges of the block. Touching only at shared endpoints does not clip.
        if( bIntersectsEdgeA && bIntersectsEdgeAInclusive ) {
          edge.End = edge.Start + edge.Diff * IA; // clip the segment
        } else if( bIntersectsEdgeB && bIntersectsEdgeBInclusive ) {
          edge.End = edgeToClipTo.Start + edgeToClipTo.Diff * IB; // clip the segment
        }
      }
      return edge;
    }
    public bool SetTextureOnBlocks( string textureName, Vector2 worldPos ) {
      // find the object clicked on
      ESelectionTarget OldTargetType = SelectionTargetType;
      if( !( this.SelectionTargetType == ESelectionTarget.Blocks ) )
        this.SetSelectionTargetType( ESelectionTarget.Blocks );

      bool bReturnValue = false;

      EditableObject obj = GetFirstObjectAtLocation( worldPos );
      if( null != obj ) {
        EditableCollisionBlock clickedBlock = (EditableCollisionBlock)obj;
        // Clicking a block inside a multi-selection textures the whole selection. Clicking any
        // other block textures only that block.
        if( this.IsSelected( clickedBlock ) && this.SelectedObjects.Count > 1 ) {
          bReturnValue = SetTextureOnBlocks( SelectedObjects, textureName, worldPos );
        } else {
          bReturnValue = SetTextureOnBlock( clickedBlock, textureName, worldPos );
        }
      }
      // On success the target stays at Blocks, so the user is left in block mode after texturing.
      if( !bReturnValue ) {
        if( !( OldTargetType == ESelectionTarget.Blocks ) )
          this.SetSelectionTargetType( OldTargetType );
      }

      return bReturnValue;
    }
    private bool SetTextureOnBlock( EditableCollisionBlock block, string textureName, Vector2 worldPos ) {
      DynamicArray<EditableObject> objs = new DynamicArray<EditableObject>();
      objs.Add( block );
      return SetTextureOnBlocks( objs, textureName, worldPos );
    }

    private bool SetTextureOnBlocks( DynamicArray<EditableObject> objs, string textureName, Vector2 worldPos ) {
      //get rid of anything that isn't a block
      DynamicArray<EditableObject> blocks = new DynamicArray<EditableObject>();
      blocks.Add( objs );
      // Iterates backwards so that Remove(i) does not shift elements that have not been checked
      // yet.
      for( int i = blocks.Count - 1; i >= 0; i-- ) {
        if( !( blocks[i] is EditableCollisionBlock ) ) {
          blocks.Remove( i );
        }
      }

      Transaction t = new Transaction( ETransactionType.Edit );
      t.BeginEdit( blocks );

      foreach( EditableCollisionBlock block in blocks ) {
        Material material = block.Material.MainMaterial;
        // Each block gets its own Material copy, so changing the texture does not affect other
        // blocks that held the same Material instance.
        block.Material.MainMaterial = new Material();
        if( null != material )
          Transaction.CopyObject( typeof( Material ), material, block.Material.MainMaterial );
        block.Material.MainMaterial.SetTextureParameter( "SpriteTexture", textureName );
        if( block.ShaderName == null || block.ShaderName.Length < 1 )
          block.Material.MainMaterial.Technique = "OpaqueWrapUVTechnique";
        Microsoft.Xna.Framework.Graphics.Texture2D TextureResolved = GraphicsResourceManager<Microsoft.Xna.Framework.Graphics.Texture2D>.Get( textureName );

        // if the texture is valid and there is no existing block texture transform, then scale based on a reasonable number of pixels per unit.
        if( null != TextureResolved && block.Material.TextureTransform.Right.LengthSquared() == 0 ) {
          // Sizes the texture at 30 pixels per world unit. A 300x150 texture spans 10x5 units, so
          // the scale is (0.1, -0.2). The negative Y flips V so that the image appears upright.
          Vector2 TextureUnitDim = new Vector2( TextureResolved.Width, TextureResolved.Height ) / 30.0f;
          block.Material.TextureTransform = Matrix.CreateScale(
            new Vector3( 1.0f / TextureUnitDim.X, -1.0f / TextureUnitDim.Y, 1.0f ) );
        }
        block.ObjectColor = Color.White;
        block.Update();
      }

      t.FinishEdit( blocks );
      UndoSystem.GetUndoSystem().AddTransaction( t );
      return true;
    }

    // MENU ITEMS

    #region Menu Items
    public const string CurveEdgeStr = "Convert Edges to Curves";
    public const string UncurveEdgeStr = "Convert Curves to Edges";
    public const string BakeCurvesStr = "Bake Curves";

    public const string SnapVertsStr = "Snap Verts";

    public const string ConvertToInteriorStr = "Interior Design";

    public const string SetBlockDamageStr = "Set Damage Amount";

    public const string EnableCollisionStr = "Enable Collision";

    public const string DisableCollisionStr = "Disable Collision";
    public const string EditBlockPropertiesStr = "Edit Block properties";
    public const string AutoPopulateWithFoliageStr = "Auto-Populate Foliage";

    public const string RemoveMaterialStr = "Remove Materials/Images";

    public const string SetCenterString = "Set Pivot";

    public const string ComputePivotString = "Auto-Compute Pivots";

    public DynamicArray<ToolStripMenuItem> GetRightClickContextualOptions( Vector2 mouseWorldPos ) {
      // An empty selection gives no menu items.
      if( 0 == SelectedObjects.Count ) return new DynamicArray<ToolStripMenuItem>();
      DynamicArray<ToolStripMenuItem> items = new DynamicArray<ToolStripMenuItem>();

      items.Add( new ToolStripMenuItem( SnapVertsStr ) );
      items.Add( new ToolStripMenuItem( CollisionEditor.SetCenterString ) );
      items.Add( new ToolStripMenuItem( CollisionEditor.ComputePivotString ) );

      if( SelectionContainsAny( typeof( EditableCollisionEdge ) ) ) {
        items.Add( new ToolStripMenuItem( CurveEdgeStr ) );
        items.Add( new ToolStripMenuItem( UncurveEdgeStr ) );
        items.Add( new ToolStripMenuItem( AutoPopulateWithFoliageStr ) );
      }
      if( SelectionContainsAny( typeof( EditableCollisionBlock ) ) ) {
        bool bAllSelectionsAreValid = true;
        int Count = 0;
        bool bHasNonCollidable = false, bHasCollidable = false, bHasMaterial = false, bHasCurves = false;
        foreach( EditableObject editObj in SelectedObjects ) {
          if( typeof( EditableCollisionBlock ) == editObj.GetType() ) {
            ++Count;
            EditableCollisionBlock CurrentBlock = (EditableCollisionBlock)editObj;
            if( !CurrentBlock.bClosed )
              bAllSelectionsAreValid = false;
            if( 0 != ( CurrentBlock.Flags & Arena.CollisionBlock.EBlockFlags.Collision ) ) {
              bHasNonCollidable = true;
            } else {
              bHasCollidable = true;
            }
            if( CurrentBlock.bClosed && null != CurrentBlock.Curves && CurrentBlock.Curves.Count > 0 ) bHasCurves = true;
            // The remove-material item is added once, for the first block that has a material.
            if( !bHasMaterial && null != CurrentBlock.Material.MainMaterial ) {
              items.Add( new ToolStripMenuItem( RemoveMaterialStr ) );
              bHasMaterial = true;
            }
          }
        }
        // Block-wide options appear only when every selected block is closed.
        if( bAllSelectionsAreValid ) {
          items.Add( new ToolStripMenuItem( SetBlockDamageStr ) );
          items.Add( new ToolStripMenuItem( ConvertToInteriorStr ) );
          // Properties are offered only when the selection holds nothing but blocks.
          if( Count == SelectedObjects.Count )
            items.Add( new ToolStripMenuItem( EditBlockPropertiesStr ) );
          if( bHasNonCollidable ) {
            items.Add( new ToolStripMenuItem( DisableCollisionStr ) );
          }
          if( bHasCollidable ) {
            items.Add( new ToolStripMenuItem( EnableCollisionStr ) );
          }
          items.Add( new ToolStripMenuItem( AutoPopulateWithFoliageStr ) );
          if( bHasCurves )
            items.Add( new ToolStripMenuItem( BakeCurvesStr ) );

          if( 1 == Count ) {
            foreach( EditableObject editObj in SelectedObjects ) {
              if( typeof( EditableCollisionBlock ) == editObj.GetType() ) {
                EditableCollisionBlock block = (EditableCollisionBlock)editObj;
                ScriptableAction[] Actions = null;
                int Count2 = 0;
                if( null != block.Actions ) {
                  Actions = block.Actions.Data;
                  Count2 = block.Actions.Count;
                }
                Editor.AddScriptableActionMenuItems( items, block, Actions, Count2 );
                break;
              }
            }
          }
        }
      }
      return items;
    }

    public void OnRightClickOption( string option ) {
      switch( option ) {
        case CurveEdgeStr: ConvertSelectedEdgesToCurves(); break;
        case UncurveEdgeStr: ConvertSelectedCurvesToEdges(); break;
        case BakeCurvesStr: BakeCurvesForSelectedBlocks(); break;
        case SnapVertsStr: SnapAllVertsInSelectionToGrid(); break;
        case ComputePivotString: SetBlockPivotsToComputedCenters(); break;
        case SetCenterString: SetBlockPivotsToUserValue(); break;
        case ConvertToInteriorStr: ConvertSelectedBlocksToInteriors(); break;
        case SetBlockDamageStr: EditSelectedBlocksDamageData(); break;
        case EnableCollisionStr: SetCollisionForSelectedBlocks( true ); break;
        case DisableCollisionStr: SetCollisionForSelectedBlocks( false ); break;
        case EditBlockPropertiesStr: OpenCollisionLayersDialogForSelectedBlocks(); break;

        case AutoPopulateWithFoliageStr: Editor.GetEditor().AutoPopulateSelectedObjectsWithFoliage(); break;

        case RemoveMaterialStr: RemoveMaterialsFromSelectedBlocks(); break;
      }
    }

    public void SnapAllVertsInSelectionToGrid() {
      SelectionTargetType = ESelectionTarget.Points;
      ConvertSelection();
      BeginEditTransaction();
      bool OriginalSnapToGridOption = bSnapToGrid;
      // Forces snapping so that the command works even with grid snap turned off. The setting is
      // restored afterwards.
      bSnapToGrid = true; // snap verts requires snap to grid to be true
      foreach( EditableCollisionVertex VertexToSnap in SelectedObjects ) {
        EditableCollisionBlock EditableBlock = VertexToSnap.GetOwningBlock();
        Vector3 WorldLocation = VertexToSnap.GetWorldLocation();

        Vector3 SnappedLocation = SnapToGrid( WorldLocation );
        VertexToSnap.SetWorldLocation( SnappedLocation );
      }
      bSnapToGrid = OriginalSnapToGridOption;
      FinishEditTransaction();
    }

    public void SetBlockPivotsToComputedCenters() {
      BeginEditTransaction();
      foreach( EditableCollisionBlock Block in GetBlocksFromAllSelectedObjects() ) {
        Block.ReCenter();
      }
      FinishEditTransaction();
    }

    public void SetBlockPivotsToUserValue() {
      EditableVector3 Vec = new EditableVector3();
      Vec.Value = new Vector3();
      int Count = 0;
      foreach( EditableCollisionBlock Object in GetBlocksFromAllSelectedObjects() ) {
        if( 0 == Count )
          Vec.Value = Object.GetTransform().Translation;
        else
          Vec.Value = new Vector3();
      }
      ReflectionBasedEditingForm Form = new ReflectionBasedEditingForm();
      Form.Init( Vec, "", Vec.GetType() );
      Editor.CenterDialogOnCursor( Form );
      Form.Show();
      Form.FormClosed += new FormClosedEventHandler( OnSetPivotFormClosed );
    }

    void OnSetPivotFormClosed( object obj, FormClosedEventArgs args ) {
      ReflectionBasedEditingForm form = (ReflectionBasedEditingForm)obj;
      if( form.OKButton.DialogResult != DialogResult.OK && form.OKButton.DialogResult != DialogResult.Yes )
        return;
      EditableVector3 Vec = (EditableVector3)form.GetEditObjects()[0];
      Vector3 END = Vec.Value;
      Vec.Destroy();

      if( !MiscMath.IsFinite( END ) ) {
        return;
      }
      BeginEditTransaction();
      foreach( EditableCollisionBlock Block in GetBlocksFromAllSelectedObjects() ) {
        Block.SetPivot( Vec.Value );
        Block.UpdateBlock( Block.bClosed );
      }
      FinishEditTransaction();
    }

    public void ExtrudeCurrentCreationBlock( float extrusionDistance ) {
      if( CurrentCreationBlock == null || CurrentCreationBlock.bClosed || CurrentCreationBlock.ControlPoints.Count < 2 ) return;

      // A distance of zero means the default, which is the average edge length of the path drawn
      // so far.
      if( 0 == extrusionDistance ) {
        // determine default extrusion distance
        extrusionDistance = 1.0f * GetAverageEdgeLength( CurrentCreationBlock );
      }

      Transaction Transaction = new Transaction( ETransactionType.Edit );
      Transaction.BeginEdit( CurrentCreationBlock );

      bool bResult = true;

      Vector3 End = CurrentCreationBlock.ControlPoints[CurrentCreationBlock.ControlPoints.Count - 1];
      Vector3 Current;
      Vector3 Start = End;
      // Walks the points from last to first and appends offset copies. The new side therefore runs
      // back along the path and the block can close into a band.
      for( int i = CurrentCreationBlock.ControlPoints.Count - 1; i >= 0; --i ) {
        Current = Start;
        if( i > 0 ) {
          Start = CurrentCreationBlock.ControlPoints[i - 1];
        }

        Vector3 E0 = Current - End;
        float E0LengthSq = E0.LengthSquared();
        // Neighbour edges longer than one unit are reduced to unit length, so a long edge does not
        // dominate the bisector below. Edges shorter than one unit keep their length.
        if( E0LengthSq > 1.0f ) {
          E0 /= (float)Math.Sqrt( E0LengthSq );
        }

        Vector3 E1 = Start - Current;
        float E1LengthSq = E1.LengthSquared();
        if( E1LengthSq > 1.0f ) {
          E1 /= (float)Math.Sqrt( E1LengthSq );
        }

        // The perpendicular of the summed directions is offset from each vertex. The new side runs
        // roughly parallel to the drawn path at extrusionDistance.
        Vector3 PerpWinding = Vector3.Normalize( E0 + E1 );
        Vector3 Perp0 = new Vector3( -PerpWinding.Y, PerpWinding.X, 0 );
        Vector3 Displacement = Perp0 * extrusionDistance;
        Vector3 NewLoc = Current + Displacement;

        if( CurrentCreationBlock.WouldAddingPointCauseInvalidGeometry( NewLoc, false ) ) {
          bResult = false;
          break;
        }
        CurrentCreationBlock.AddPoint( NewLoc );
        End = Current;
      }

      if( bResult ) {
        try {
          bResult = CurrentCreationBlock.CloseBlock();
        } catch {
          System.Console.WriteLine( "Exception encountered when trying to close collision block" );
          CurrentCreationBlock.UpdateBlock( false );  // clean up open edges
          bResult = false;
        }
      }

      Transaction.FinishEdit( CurrentCreationBlock );
      UndoSystem.GetUndoSystem().AddTransaction( Transaction );

      if( bResult ) {
        SelectBlock( CurrentCreationBlock, ESelectionUpdate.Replace );
        CurrentCreationBlock = null;
      } else {
        // Any failure undoes the whole recorded extrusion, so the open block returns to its drawn
        // path.
        UndoSystem.GetUndoSystem().Undo();
      }
    }

    private float GetAverageEdgeLength( EditableCollisionBlock block ) {
      // With fewer than two points there are no edges, so the average is 0.
      if( block.ControlPoints.Count < 2 )
        return 0;
      float Sum = 0;
      Vector3 Last = block.ControlPoints[0];
      for( int i = 1; i < block.ControlPoints.Count; ++i ) {
        Vector3 Current = block.ControlPoints[i];
        float Dist = ( Current - Last ).Length();
        Sum += Dist;
        Last = Current;
      }
      // Averages over the Count-1 open edges. Points at 0, 1 and 3 give (1 + 2) / 2 = 1.5.
      float Avg = Sum / ( block.ControlPoints.Count - 1 );
      return Avg;
    }

    public void ConvertSelectedBlocksToInteriors() {
      BeginEditTransaction();
      foreach( EditableCollisionBlock block in SelectedObjects ) {
        ConvertBlockToInterior( block );
      }
      FinishEditTransaction();
    }

    public void ConvertBlockToInterior( EditableCollisionBlock block, float expansion = 1.0f ) {
      if( !block.bClosed )
        return;

      // check the "wind-ness" of each block and convert so that both are wound
      // the same way. This makes the algorithm easier
      DynamicArray<Vector3> cpv = block.ControlPoints;
      int cpvCount = cpv.Count;
      // Both point sets are forced counter-clockwise so that they can be walked in the same
      // direction.
      if( !CollisionHelpers.IsCounterClockwise( cpv.Data, cpv.Count ) ) {
        ArrayHelpers.Reverse( cpv );
      }

      CollisionMesh collisionMesh = block.Block.CollisionMesh;
      Vector3[] mesh = collisionMesh.Points;
      int meshCount = mesh.Length;
      if( !CollisionHelpers.IsCounterClockwise( mesh, meshCount ) ) {
        ArrayHelpers.Reverse( mesh );
      }

      // find far-left vertices in both meshes
      Vector3 startPt = new Vector3( float.MaxValue, 0, 0 );
      int meshStart = 0;
      // Finds the collision-mesh vertex with the smallest X. The padding frame is attached to the
      // block at this point.
      for( int i = 0; i < meshCount; i++ ) {
        if( mesh[i].X < startPt.X ) {
          startPt = mesh[i];
          meshStart = i;
        }
      }

      // align meshes at starting point so that all verts can 
      // be walked in parallel
      int cpvStart = -1;
      int meshStartOffset = -1;
      for( int i = 0; i < meshCount; i++ ) {
        int meshIdx = ( meshStart + i + meshCount ) % meshCount;
        for( int j = 0; j < cpvCount; j++ ) {
          float len = ( cpv[j] - mesh[meshIdx] ).LengthSquared();
          // Squared distance below 2.4e-7, about 0.0005 units, counts as the same point.
          if( len < 2.3841858e-07f ) {
            cpvStart = j;
            meshStartOffset = meshIdx;
            break;
          }
        }
        if( -1 != cpvStart ) {
          break;
        }
      }


      // insert original far-left point if not already aligned
      if( meshStartOffset != meshStart ) {
        // Inserts the far-left point into the control points when the first matching point found
        // is a different vertex.
        block.InsertPoint( startPt, cpvStart, true );
      }

      // create the new padded shape
      BoundingBox bbox = BoundingBox.CreateFromPoints( mesh );
      bbox.Min -= new Vector3( expansion, expansion, expansion );
      bbox.Max += new Vector3( expansion, expansion, expansion );

      int verts = 0;
      Vector3[] newMesh = new Vector3[7];
      // Seven points go out from the far-left point to an expanded bounding frame and back along a
      // thin slit. This turns the block into a hole cut into a surrounding solid. The slit is
      // expansion * .5 tall.
      newMesh[verts++] = startPt + new Vector3( -expansion, expansion * .5f, 0 );
      newMesh[verts++] = new Vector3( bbox.Min.X, bbox.Max.Y, 0 );
      newMesh[verts++] = new Vector3( bbox.Max.X, bbox.Max.Y, 0 );
      newMesh[verts++] = new Vector3( bbox.Max.X, bbox.Min.Y, 0 );
      newMesh[verts++] = new Vector3( bbox.Min.X, bbox.Min.Y, 0 );
      newMesh[verts++] = startPt + new Vector3( -expansion, 0, 0 );
      newMesh[verts++] = startPt;

      // The frame is spliced in right after the start vertex, so the outline leaves and re-enters
      // there.
      block.InsertPoints( newMesh, cpvStart + 1 );
    }
    public void EditSelectedBlocksDamageData() {
      BlockDamageDialog Dialog = new BlockDamageDialog();
      Dialog.Init( SelectedObjects, "", typeof( EditableCollisionBlock ) );
      Editor.CenterDialogOnCursor( Dialog );
      Dialog.Show();
    }
    public void SetCollisionForSelectedBlocks( bool bCollide ) {
      Transaction Transaction = new Transaction( ETransactionType.Edit );
      Transaction.BeginEdit( SelectedObjects );
      foreach( EditableObject editObj in this.SelectedObjects ) {
        if( typeof( EditableCollisionBlock ) != editObj.GetType() ) {
          continue;
        }
        EditableCollisionBlock Block = (EditableCollisionBlock)editObj;
        Arena.CollisionBlock.EBlockFlags OriginalFlags = Block.Flags;
        Block.Flags &= ~Arena.CollisionBlock.EBlockFlags.Collision;
        if( bCollide )
          Block.Flags |= Arena.CollisionBlock.EBlockFlags.Collision;
        if( OriginalFlags != Block.Flags ) {
          if( bCollide ) {
            Block.Highlight( Arena.CollisionBlock.CollidableColor );
            Block.RenderPasses |= RenderCamera.ERenderPass.Collision;
          } else {
            Block.Highlight( Arena.CollisionBlock.NonCollidableColor );
            Block.RenderPasses &= ~RenderCamera.ERenderPass.Collision;
          }
        }
        Block.Update();
      }
      Transaction.FinishEdit( SelectedObjects );
      UndoSystem.GetUndoSystem().AddTransaction( Transaction );
    }

    public void OpenCollisionLayersDialogForSelectedBlocks() {
      if( 0 == this.SelectedObjects.Count ) {
        MessageBox.Show( "No collision blocks are selected" );
        return;
      }
      var Form = new ReflectionBasedEditingForm();
      Form.Init( this.SelectedObjects, "", this.SelectedObjects[0].GetType() );
      Editor.CenterDialogOnCursor( Form );
      Form.Show();
    }

    public void RemoveMaterialsFromSelectedBlocks() {
      Transaction Transaction = new Transaction( ETransactionType.Edit );
      Transaction.BeginEdit( SelectedObjects );
      foreach( EditableObject editObj in this.SelectedObjects ) {
        if( typeof( EditableCollisionBlock ) != editObj.GetType() ) {
          continue;
        }
        EditableCollisionBlock block = (EditableCollisionBlock)editObj;
        block.Material.MainMaterial = null;
        block.Update();
      }
      Transaction.FinishEdit( SelectedObjects );
      UndoSystem.GetUndoSystem().AddTransaction( Transaction );
    }
    #endregion

  }
}
