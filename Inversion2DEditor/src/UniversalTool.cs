/*
 * Decides what a mouse press, hover or drag in an editor viewport will do, and then applies it to
 * the editor's selection or to collision geometry. UniversalToolInputHandler hit-tests the mouse
 * in a fixed priority order: widget arrow, widget centre, edge, the band just past an edge, then
 * the inside of a selected collision block. It looks up the action for that target in a table
 * keyed by the held modifier keys. UniversalTool runs that query on hover to set the cursor and
 * extrusion preview, and on mouse down to select and start an operation. It stores the chosen
 * action in CurrentAction, and each drag dispatches on that value until mouse up, click or
 * FinishOperation resets it. Hit-test objects that are not persistent are destroyed by whichever
 * method is done with them.
 */
using System;
using GameWork;
using GameWork.Graphics;
using GameWork.Input;
using Inversion2D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Windows.Forms;

namespace Inversion2DEditor
{
/// <summary>
/// Turns a mouse location plus modifier keys into an Action, using tables supplied by the caller;
/// CurrentAction is the only mutable state here, and UniversalTool owns its lifecycle.
/// </summary>
public class UniversalToolInputHandler
{
	/// <summary>
	/// AxisAligned takes Direction from a widget axis, either up front or from the first drag
	/// movement. None and Uniform scale through factor scaling and extrude with a zero Direction.
	/// Any other constraint on an edge target gets the edge's negated world normal.
	/// </summary>
	public enum EActionConstraint
	{
		None,
		Uniform,
		AxisAligned,
		EdgeAligned
	}
	/// <summary>
	/// Only Translate, Rotate, Scale and Extrude do anything during a drag; AddPoint is never
	/// stored as CurrentAction.
	/// </summary>
	public enum EActionType
	{
		None,
		Translate,
		Rotate,
		Scale,
		Extrude,
		AddPoint
	}
	public enum EInteractionTarget
	{
		PointOrEdge,		// the widget's centre
		Block,				// a widget arrow
		Edge,
		ExtrusionHandle,	// the area just past an edge
		RotationHandle		// the interior of a selected block
	}
	// Defines a specific reaction to a specific mouse action
	public struct Action
	{
		// Keys of the action tables: the same bits as KeyboardInput.EModifier.
		public enum EModifier
		{
			None = 0,
			Shift = 1,
			Ctrl = 2,
			Alt = 4
		}
		/// <summary>
		/// Pivot for rotation and scaling; PreprocessAction fills it in, so table entries need not
		/// set it.
		/// </summary>
		public Vector2 Origin;
		/// <summary>
		/// Constraint direction for drags; the zero vector means free movement, and any non-zero
		/// value is used as a projection axis.
		/// </summary>
		public Vector2 Direction;
		public EActionType ActionType;
		public EActionConstraint Constraint;
		public EAxis Axis;
		/// <summary>
		/// Target of the action; this may be a temporary object that must be destroyed when it is
		/// no longer needed.
		/// </summary>
		public EditableObject EditObject;
	}

	/// <summary>
	/// The action in progress between mouse down and mouse up. MouseDownAction sets it,
	/// DetermineActionAxis fills in Axis and Direction during a drag, and ClearTemporaries resets
	/// it to an empty action.
	/// </summary>
	public Action CurrentAction;

	/// <summary>
	/// Indexed directly by (int)EInteractionTarget, so the array needs a table for every target
	/// value; each table is keyed by the modifier bits as a uint.
	/// </summary>
	protected HashTableForStructs<Action>[] Actions; // one for each EInteractionTarget

	/// <summary>
	/// Differs from new Action() only in setting Axis to EAxis.Invalid instead of the enum's zero
	/// value.
	/// </summary>
	public static Action GetEmptyAction()
	{
		return new Action{ ActionType = EActionType.None, Constraint = EActionConstraint.None, Axis = EAxis.Invalid, EditObject = null };
	}

	/// <summary>
	/// Keeps the caller's array reference, so later edits to those tables take effect here.
	/// </summary>
	public UniversalToolInputHandler( HashTableForStructs<Action>[] actions )
	{
		Actions = actions;
	}

	/// <summary>
	/// The first target that matches wins, so an arrow lying over an edge takes the arrow's action.
	/// Every return path yields an action whose EditObject is either null or the hit object, and
	/// the hit object is attached only when the action type is not None.
	/// </summary>
	public Action GetPotentialMouseAction( EditorViewportControl viewport, ArrowWidget widget, Vector2 mouseScreenPos, Vector2 mouseWorldPos )
	{
		// Determine what we will be interacting with based on mouse position, and then 
		// use input modifiers to determine what exactly the mouse input will do.

		Editor ed = viewport.GetEditor();
		CollisionEditor CollEd = ed.CollEd;
		var modifiers = KeyboardInput.GetModifiers();

		// check if mouse is on the arrow, we know what we will be dealing with then.
		var axis = widget.GetAxisAtLocation( mouseWorldPos );
		// Only an arrow hit fills Axis, which PreprocessAction later turns into a Direction for
		// AxisAligned actions.
		if( axis != EAxis.Invalid )
		{
			var action = GetMouseAction( null, Actions[(int)EInteractionTarget.Block], modifiers );
			action.Axis = axis;
			return action;
		}
		else  if( Vector2.Distance( widget.GetLocation(), mouseWorldPos ) < widget.GetSize() ) // check the widget itself.
		{
			// Tests a disc of radius GetSize around the widget location; it runs only when no
			// arrow was hit.
			return GetMouseAction( null, Actions[(int)EInteractionTarget.PointOrEdge], modifiers );
		}

		// check if mouse is over an edge
		var edge = CollEd.GetEdgeAtLocation( mouseWorldPos );
		// This first edge test uses GetEdgeAtLocation's default tolerance, so the wider extrusion
		// band below only applies when the mouse is not directly on an edge.
		if( edge != null )
		{
			return GetMouseAction( edge, Actions[(int)EInteractionTarget.Edge], modifiers );
		}

		// The band scales inversely with the zoom factor: EdgeThickness 2 at zoom factor 4 gives
		// thickness 0.5 and minimumDistance 1.5 world units.
		float normFactor = CollEd.GetZoomFactor();
		float thickness = CollEd.EdgeThickness / normFactor;
		float minimumDistance = thickness * 3.0f;
		edge = CollEd.GetEdgeAtLocation( mouseWorldPos, thickness, minimumDistance );
		if( edge != null )
		{
			return GetMouseAction( edge, Actions[(int)EInteractionTarget.ExtrusionHandle], modifiers );
		}

		// Check if mouse is over a selected geometry polygon
		var selections = ed.GetSelectedObjects();
		// Only objects whose exact type is EditableCollisionBlock count, because GetType is
		// compared for equality, so subclasses are skipped.
		foreach( var sel in selections )
		{
			if( sel.GetType() == typeof(EditableCollisionBlock) )
			{
				var block = (EditableCollisionBlock)sel;
				// Blocks with no CollisionMesh are skipped, and the point is tested on the z = 0
				// plane.
				if( null != block.Block.CollisionMesh && block.Block.CollisionMesh.ContainsPoint( new Vector3( mouseWorldPos, 0.0f ) ) )
					return GetMouseAction( block, Actions[(int)EInteractionTarget.RotationHandle], modifiers );
			}
		}

		// ActionType None is the enum's first value, so a default Action means "no action"; its
		// Axis is the zero value of EAxis, not Invalid.
		return new Action();
	}

	/// <summary>
	/// The exact modifier combination is tried first, then the unmodified entry, then an empty
	/// action. For example, with Shift+Ctrl held (bits 3) and entries only for 1 and 0, the entry
	/// for 0 is used. Because the result is held in a local struct, the changes made here and by
	/// callers never alter the stored table entries.
	/// </summary>
	private Action GetMouseAction( EditableObject interactionObject, HashTableForStructs<Action> actions, KeyboardInput.EModifier modifiers )
	{
		Action action = new Action();
		if( actions.HasKey( (uint)modifiers ) ) 
			action = actions.Find((uint)modifiers);
		else if( actions.HasKey( 0 ) ) 
			action = actions.Find(0);
		if( null != interactionObject )
		{
			// If the action is None, nobody will use the hit object, so a temporary one is
			// destroyed here instead of being returned.
			if( EActionType.None != action.ActionType ) 
				action.EditObject = interactionObject;
			else if( false == interactionObject.IsPersistent() ) 
				interactionObject.Destroy();
		}
		return action;
	}
}

/// <summary>
/// A viewport tool built on an ArrowWidget. It reuses the handler's action tables for every mouse
/// event and keeps one optional line-shaped preview for extrusion.
/// </summary>
public class UniversalTool : EditorViewportTool
{
	/// <summary>
	/// The world-space distance an edge is pushed out when extrusion starts; the hover preview is
	/// drawn at the same offset.
	/// </summary>
	public float ExtrusionAmount = 0.2f;

	private UniversalToolInputHandler InputHandler; 
	/// <summary>
	/// Created lazily by UpdateExtrusionIndicator and usually only hidden. Only
	/// DestroyTemporaryVisuals destroys it and sets it back to null.
	/// </summary>
	private PolygonListControlProxy ExtrusionIndicator;
	private Color ExtrusionIndicatorColor = new Color(30, 100, 0, 225);

	/// <summary>
	/// The widget starts at the world origin with the given size.
	/// </summary>
	public UniversalTool( UniversalToolInputHandler inputHandler, float size ) : base( new ArrowWidget( new Vector2(), size ) )
	{
		InputHandler = inputHandler;
	}

	/// <summary>
	/// Returns true when the tool has nothing to do at this spot. Otherwise it returns true only if
	/// the editor reports an object at the location, so default selection still works on objects
	/// under an active handle.
	/// </summary>
	public override bool IsDefaultMouseSelectionAllowed(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, KeyboardInput.EModifier modifiers)
	{
		var action = InputHandler.GetPotentialMouseAction( viewport, (ArrowWidget)Widget, mouseScreenPos, mouseWorldPos );
		if( UniversalToolInputHandler.EActionType.None == action.ActionType ) return true;
		if( null != action.EditObject && action.EditObject.IsPersistent() == false ) action.EditObject.Destroy();

		// Query editor, is there an object at the mouse location? use that if so.
		var obj = Editor.GetEditor().GetFirstObjectAtLocation( mouseWorldPos );
		if( null != obj ) 
		{
			if( false == obj.IsPersistent() ) obj.Destroy();
			return true;
		}
		return false;
	}
	public override bool ProcessMouseDown( EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons )
	{
		Editor ed = viewport.GetEditor();
		// No new operation starts while a transaction is open or a block is being drawn.
		if( ed.IsTransacting() || ed.CollEd.IsUserActivelyCreatingBlock() ) return false;

		// This action is hit-tested before any point insertion below. MouseDownAction runs the
		// query again, so the action it stores reflects the geometry after insertion.
		var action = InputHandler.GetPotentialMouseAction( viewport, (ArrowWidget)Widget, mouseScreenPos, mouseWorldPos );
		bool bSpecialOperationOccurred = false;
		KeyboardInput.EModifier modifiers = KeyboardInput.GetModifiers();
		// The check requires exactly Control, so Ctrl+Shift or Ctrl+Alt do not insert a point.
		if( MouseButtons.Left == buttons && KeyboardInput.EModifier.Control == modifiers )
		{
			// "pinch" the tool area on an edge with ctrl-click to create geometry
			var edge = ed.CollEd.GetEdgeAtLocation(mouseWorldPos);
			if( null != edge )
			{
				bSpecialOperationOccurred = true;
				viewport.GetEditor().CollEd.AttemptToInsertPointOnLineInCurrentCreationBlock( mouseWorldPos );
				if( false == edge.IsPersistent() ) edge.Destroy();
				// continue with mouseDown, as if the insertion didn't happen. So we can do a click and drag operation of some kind after inserting the new point.
			}
		}

		// do a mouse select unless a point was just inserted.
		if(!bSpecialOperationOccurred)
		{
			// EditObject may be null here, for example when the widget was hit.
			viewport.DefaultMouseDown( action.EditObject, mouseScreenPos, mouseWorldPos, buttons );
		}

		if( action.ActionType != UniversalToolInputHandler.EActionType.None )
		{
			// The object from this early query is dropped; MouseDownAction builds its own action
			// and object.
			if( action.EditObject != null && action.EditObject.IsPersistent() == false ) action.EditObject.Destroy();
			// BeginOperation runs before MouseDownAction, and bOperating is set only after
			// CurrentAction has been stored.
			BeginOperation( viewport, mouseScreenPos, mouseWorldPos );
			MouseDownAction( viewport, mouseScreenPos, mouseWorldPos, buttons );
			bOperating = true;
			return true;
		}

		return false;
	}
	/// <summary>
	/// Scale and Rotate open a continuous operation on the editor, which FinishOperation closes.
	/// Extrude changes the geometry right away, and other temporary targets are destroyed because
	/// the drag handlers do not read them.
	/// </summary>
	public override void MouseDownAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
	{
		var action = InputHandler.GetPotentialMouseAction( viewport, (ArrowWidget)Widget, mouseScreenPos, mouseWorldPos );
		if( action.ActionType == UniversalToolInputHandler.EActionType.None )
		{
			// the tool doesn't support any actions in this mode/situation
			return;
		}

		PreprocessAction( ref action, viewport, mouseWorldPos );
		if( action.ActionType == UniversalToolInputHandler.EActionType.Scale || action.ActionType == UniversalToolInputHandler.EActionType.Rotate ) viewport.GetEditor().BeginContinuousOperation();

		if( action.ActionType == UniversalToolInputHandler.EActionType.Extrude )
		{
			BeginExtrusion( ref action );
		}
		else if( null != action.EditObject && false == action.EditObject.IsPersistent() )
		{
			action.EditObject.Destroy();
			action.EditObject = null;
		}

		// AddPoint and None leave CurrentAction as it was, which after ClearTemporaries is an
		// empty action, so the drag does nothing.
		if( action.ActionType != UniversalToolInputHandler.EActionType.AddPoint && action.ActionType != UniversalToolInputHandler.EActionType.None )
			InputHandler.CurrentAction = action; // not necessary for some actions
	}
	/// <summary>
	/// Pushes two new points out from the hit edge and switches the action to the edge they form.
	/// For example, an edge from (0,0) to (1,0) with local normal (0,1) and ExtrusionAmount 0.2
	/// gets new points (0,-0.2) and (1,-0.2).
	/// </summary>
	public void BeginExtrusion( ref UniversalToolInputHandler.Action action )
	{
		EditableCollisionEdge edge = (EditableCollisionEdge)action.EditObject;

		// grab a few things that will be dirty after the extrusion happens
		int outerEdgeIndex = edge.End.GetVertexIndex();
		Vector3 start = edge.Start.GetLocalLocation();
		Vector3 end = edge.End.GetLocalLocation();
		Vector3 norm = -edge.GetLocalNormal();
		var block = edge.GetOwningBlock();

		start += norm * ExtrusionAmount;
		end += norm * ExtrusionAmount;
		// Both points are inserted at the same index with end first, so start lands at
		// outerEdgeIndex and end right after it, which are the indices the new edge object below
		// uses.
		block.InsertPoint( end, outerEdgeIndex, true );
		block.InsertPoint( start, outerEdgeIndex, true );

		// unconstrained and uniform extrusions move freely.
		if( UniversalToolInputHandler.EActionConstraint.None == action.Constraint || action.Constraint == UniversalToolInputHandler.EActionConstraint.Uniform )
			action.Direction = new Vector2();

		if( false == edge.IsPersistent() ) 
			edge.Destroy();
		// The drag now moves this new pair of points instead of the original edge.
		action.EditObject = new EditableCollisionEdge( true, block, outerEdgeIndex, outerEdgeIndex + 1 );

		// The real geometry now shows the extrusion, so the preview is hidden.
		HideExtrusionIndicator();
	}

	/// <summary>
	/// Resolves Direction and Origin from the action's constraint and target before the action is
	/// stored. An AxisAligned action with an Invalid axis keeps its table Direction; if that is
	/// zero, DetermineActionAxis picks an axis on the first drag.
	/// </summary>
	private void PreprocessAction(ref UniversalToolInputHandler.Action action, EditorViewportControl viewport, Vector2 mouseWorldPos)
	{
		if (action.Constraint == UniversalToolInputHandler.EActionConstraint.AxisAligned)
		{
			if (EAxis.Invalid != action.Axis) action.Direction = Widget.GetAxisVector2D(action.Axis);
		}
		else if (null != action.EditObject && action.EditObject.GetType() == typeof(EditableCollisionEdge))
		{
			EditableCollisionEdge edge = (EditableCollisionEdge)action.EditObject;
			Vector3 edgeNorm = -edge.GetWorldNormal();
			action.Direction = new Vector2(edgeNorm.X, edgeNorm.Y);
		}
		action.Origin = Widget.GetLocation();

		// Some special pre-processing is needed for scaling
		if (action.ActionType == UniversalToolInputHandler.EActionType.Scale && action.Constraint != UniversalToolInputHandler.EActionConstraint.AxisAligned)
		{
			// For scaling that is not axis aligned, the pivot becomes the selected point that lies
			// farthest along -Direction.
			action.Origin = viewport.GetEditor().GetSelectedPointOfMaxProjection(-action.Direction);
		}
	}

	/// <summary>
	/// Destroys a temporary target held by CurrentAction, resets the action, and hides the preview
	/// without destroying it.
	/// </summary>
	private void ClearTemporaries()
	{
		if (null != InputHandler.CurrentAction.EditObject && false == InputHandler.CurrentAction.EditObject.IsPersistent()) InputHandler.CurrentAction.EditObject.Destroy();
		InputHandler.CurrentAction = new UniversalToolInputHandler.Action();
		HideExtrusionIndicator();
	}

	public override void MouseUpAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
	{
		viewport.Cursor = viewport.GetEditor().GetDefaultCursor();
		ClearTemporaries();
	}
	public override void MouseClickAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
	{
		viewport.Cursor = viewport.GetEditor().GetDefaultCursor();
		ClearTemporaries();
	}
	/// <summary>
	/// The hit test runs twice here, once in AcceptMouseDown and again in MouseHoverAction.
	/// </summary>
	public override bool ProcessMouseHover( EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos )
	{
		// Hovering is treated like a left click, so it reacts to the same things a click would.
		if( AcceptMouseDown( viewport, mouseScreenPos, mouseWorldPos, MouseButtons.Left) )
		{
			MouseHoverAction( viewport, mouseScreenPos, mouseWorldPos );
			return true; // consume mouse
		}
		else
		{
			viewport.Cursor = viewport.GetEditor().GetDefaultCursor();
			ClearTemporaries();
		}
		return false; // don't consume outside of interacting cases
	}
	/// <summary>
	/// AddPoint and None fall through to the default cursor.
	/// </summary>
	public override void MouseHoverAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
	{
		var ed = viewport.GetEditor();
		var action = InputHandler.GetPotentialMouseAction( viewport, (ArrowWidget)Widget, mouseScreenPos, mouseWorldPos );
		if( UniversalToolInputHandler.EActionType.Translate == action.ActionType )
		{
			viewport.Cursor = ed.GetTranslationCursor();
		}
		else if( UniversalToolInputHandler.EActionType.Rotate == action.ActionType )
		{
			viewport.Cursor = ed.GetRotationCursor();
		}
		else if( UniversalToolInputHandler.EActionType.Scale == action.ActionType )
		{
			viewport.Cursor = ed.GetScalingCursor();
		}
		else if( UniversalToolInputHandler.EActionType.Extrude == action.ActionType )
		{
			viewport.Cursor = ed.GetExtrusionCursor();
		}
		else
		{
			viewport.Cursor = ed.GetDefaultCursor();
		}
		// The indicator reads the edge's positions, so it has to be updated before a temporary
		// edge is destroyed.
		UpdateExtrusionIndicator( viewport, ref action );
		if( null != action.EditObject && action.EditObject.IsPersistent() == false ) action.EditObject.Destroy();
	}

	/// <summary>
	/// Dispatches on the stored CurrentAction, not a fresh hit test, so the action stays fixed
	/// while the mouse leaves its original target.
	/// </summary>
	public override void MouseDragAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, 
																	MouseButtons buttons, Vector2 dragStartScreenPos, Vector2 dragDeltaScreen, Vector2 dragStartWorldPos, Vector2 dragDeltaWorld)
	{
		// handle different types of drag

		var ed = viewport.GetEditor();

		switch( InputHandler.CurrentAction.ActionType )
		{
			case UniversalToolInputHandler.EActionType.Translate:
				HandleMouseDragTranslate( ed, dragDeltaWorld );
				break;
			case UniversalToolInputHandler.EActionType.Rotate:
				HandleMouseDragRotate( ed, mouseWorldPos, dragStartWorldPos );
				break;
			case UniversalToolInputHandler.EActionType.Scale:
				HandleMouseDragScale( ed, mouseWorldPos, dragStartWorldPos );
				break;
			case UniversalToolInputHandler.EActionType.Extrude:
				HandleMouseDragExtrude( ed, dragDeltaWorld );
				break;
			case UniversalToolInputHandler.EActionType.AddPoint: // nothing yet
				break;
			case UniversalToolInputHandler.EActionType.None: // nothing 
				break;
		}
	}

	/// <summary>
	/// With a non-zero Direction, motion is its projection onto Direction: axis (1,0) and delta
	/// (3,2) give (3,0). A Direction that is not unit length scales the motion by its squared
	/// length. The widget moves by the same amount as the selection.
	/// </summary>
	private void HandleMouseDragTranslate( Editor ed, Vector2 dragDeltaWorld )
	{
		Vector2 motion = dragDeltaWorld; // move freely unless move on a single axis.
		Vector2 axis = InputHandler.CurrentAction.Direction;
		if (axis != new Vector2())
		{
			motion = axis * Vector2.Dot(axis, dragDeltaWorld);
		}
		ed.TranslateSelection(motion); // move all editable objects
		SetLocation(GetLocation() + motion);	 // update the tool itself
	}

	/// <summary>
	/// Rotates about Origin by the angle swept from the drag start to the current mouse position:
	/// start (1,0) and mouse (0,1) around (0,0) give +π/2. A sweep across ±π, say from 170° to
	/// -170°, gives -340°, which is the same rotation as +20°.
	/// </summary>
	private void HandleMouseDragRotate( Editor ed, Vector2 mouseWorldPos, Vector2 dragStartWorldPos )
	{
		Vector2 origin = InputHandler.CurrentAction.Origin;
		Vector3 origin3 = new Vector3( origin, 0.0f );
		Vector2 toDragStart = dragStartWorldPos - origin;
		double oldAngle = Math.Atan2( toDragStart.Y, toDragStart.X );
		Vector2 toMouseNow = mouseWorldPos - origin;
		double newAngle = Math.Atan2( toMouseNow.Y, toMouseNow.X );
		float angleDelta = (float)(newAngle - oldAngle);
		Matrix toOriginTransform = Matrix.CreateTranslation(-origin3);
		Matrix rotateTransform = Matrix.CreateRotationZ(angleDelta);
		Matrix toDestinationTransform = Matrix.CreateTranslation(origin3);
		// With XNA's row-vector order this translates to the origin first, then rotates, then
		// translates back.
		Matrix transform = toOriginTransform * rotateTransform * toDestinationTransform;
		ed.ApplyTransform( transform );
	}
	/// <summary>
	/// None and Uniform compute scale factors from the start-of-operation transforms. Other
	/// constraints scale along Direction only: origin (0,0), dir (1,0), start (2,0) and mouse (4,0)
	/// give 4/2.001 ≈ 1.999. The 0.001 prevents division by zero when the drag starts at the
	/// origin's projection, and dragging past the origin gives a negative factor.
	/// </summary>
	private void HandleMouseDragScale( Editor ed, Vector2 mouseWorldPos, Vector2 dragStartWorldPos )
	{
		DetermineActionAxis( mouseWorldPos, dragStartWorldPos );
		Vector2 origin = InputHandler.CurrentAction.Origin;
		Vector2 dir = InputHandler.CurrentAction.Direction;
		if( UniversalToolInputHandler.EActionConstraint.None == InputHandler.CurrentAction.Constraint || 
			UniversalToolInputHandler.EActionConstraint.Uniform == InputHandler.CurrentAction.Constraint )
		{
			Vector2 factors = MultiTransform.GetMouseDragScaleFactors(origin, dragStartWorldPos, mouseWorldPos, true, InvTransformAtOperationStart, TransformAtOperationStart );
			MultiTransform.ScaleSelection( ed, factors, origin, Matrix.Identity, Matrix.Identity );
		}
		else
		{
			// project size in direction, just transform in that direction.
			var distNow = Vector2.Dot(mouseWorldPos-origin, dir);
			var distBefore = Vector2.Dot(dragStartWorldPos-origin, dir);
			var factor = distNow / (distBefore+0.001f);
			MultiTransform.ScaleSelection( ed, dir, factor, origin, Matrix.Identity, Matrix.Identity );
		}
	}
	/// <summary>
	/// Runs only for AxisAligned actions that have no Direction yet. It picks the axis with the
	/// largest absolute dot product against the drag, so axis vectors (1,0) and (0,1) with a drag
	/// of (1,3) choose the second. Once Direction is set, the axis stays fixed for the rest of the
	/// drag; a zero-length drag leaves Axis unchanged.
	/// </summary>
	private void DetermineActionAxis( Vector2 mouseWorldPos, Vector2 dragStartWorldPos )
	{
		if( UniversalToolInputHandler.EActionConstraint.AxisAligned == InputHandler.CurrentAction.Constraint &&
			InputHandler.CurrentAction.Direction == new Vector2() )
		{
			float currentMax = 0.0f;
			for( EAxis axis = 0; axis <= EAxis.Y_Axis; axis++ )
			{
				float dot = Math.Abs( Vector2.Dot( Widget.GetAxisVector2D( axis ), mouseWorldPos - dragStartWorldPos ) );
				if( dot > currentMax )
				{
					InputHandler.CurrentAction.Axis = axis;
					currentMax = dot;
				}
			}
			InputHandler.CurrentAction.Direction = Widget.GetAxisVector2D( InputHandler.CurrentAction.Axis );
		}
	}
	private void HandleMouseDragExtrude( Editor ed, Vector2 dragDeltaWorld )
	{
		// Passing the delta as the position and zero as the start means the delta alone decides
		// the axis.
		DetermineActionAxis(dragDeltaWorld, new Vector2());

		Vector2 motion = dragDeltaWorld; // move freely unless move on a single axis.
		Vector2 axis = InputHandler.CurrentAction.Direction;
		if (axis != new Vector2())
		{
			motion = axis * Vector2.Dot(axis, dragDeltaWorld);
		}

		// This is the edge created in BeginExtrusion, so only the newly inserted points move.
		EditableCollisionEdge edge = (EditableCollisionEdge)InputHandler.CurrentAction.EditObject;
		edge.Translate(motion);
	}

	/// <summary>
	/// Accepts the press whenever any action applies at this spot, and destroys the temporary hit
	/// object because only the yes or no answer is needed.
	/// </summary>
	public override bool AcceptMouseDown( EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons )
	{
		var action = InputHandler.GetPotentialMouseAction( viewport, (ArrowWidget)Widget, mouseScreenPos, mouseWorldPos );
		bool bMouseInteraction = false == (UniversalToolInputHandler.EActionType.None == action.ActionType);
		if( action.EditObject != null && action.EditObject.IsPersistent() == false ) action.EditObject.Destroy();
		return bMouseInteraction;
	}

	public override void FinishOperation( EditorViewportControl viewport )
	{
		// This runs for every action type, including ones that never began a continuous operation.
		viewport.GetEditor().FinishContinuousOperation();
		ClearTemporaries();
		base.FinishOperation(viewport);
	}
	/// <summary>
	/// Unlike HideExtrusionIndicator, this destroys the preview, so the next hover builds a new
	/// one.
	/// </summary>
	public override void Disable( EditorViewportControl viewport )
	{
		base.Disable( viewport );
		DestroyTemporaryVisuals();
	}

	private void DestroyTemporaryVisuals()
	{
		if( null != ExtrusionIndicator )
		{
			ExtrusionIndicator.bVisible = false;
			ExtrusionIndicator.Destroy();
			ExtrusionIndicator = null;
		}
	}
	private void HideExtrusionIndicator()
	{
		if( null != ExtrusionIndicator ) ExtrusionIndicator.bVisible = false;
	}
	/// <summary>
	/// Draws a one-segment preview of where BeginExtrusion would put the new edge, offset by
	/// -ExtrusionAmount along the world normal. The proxy is created in the scene of the first
	/// viewport that needs it and is reused afterwards.
	/// </summary>
	private void UpdateExtrusionIndicator( EditorViewportControl viewport, ref UniversalToolInputHandler.Action action )
	{
		if( UniversalToolInputHandler.EActionType.Extrude != action.ActionType ) 
		{
			HideExtrusionIndicator(); 
			return;
		}

		EditableCollisionEdge edge = (EditableCollisionEdge)action.EditObject;

		Vector3 norm = edge.GetWorldNormal();
		Vector3 start = edge.Start.GetWorldLocation() + norm * -ExtrusionAmount;
		Vector3 end = edge.End.GetWorldLocation() + norm * -ExtrusionAmount;

		if( null == ExtrusionIndicator ) 
		{
			ExtrusionIndicator = new PolygonListControlProxy( viewport.GetScene(), "ExtrusionIndicator" );
			ExtrusionIndicator.Polygons.Add( new RenderPolygon(2) );
		}

		ExtrusionIndicator.SetColor( ExtrusionIndicatorColor );
		ExtrusionIndicator.Polygons[0].ClearVertices();
		// Capacity is reset on every update so the polygon always holds exactly the two endpoints.
		ExtrusionIndicator.Polygons[0].Capacity = 2;
		ExtrusionIndicator.Polygons[0].AddPoint( start ); 
		ExtrusionIndicator.Polygons[0].AddPoint( end );
		ExtrusionIndicator.bVisible = true;
	}
}
}
