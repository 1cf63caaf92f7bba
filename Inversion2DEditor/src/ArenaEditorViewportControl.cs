/*
 * Implements the arena editor's viewport control, turning Windows Forms keyboard, mouse and wheel
 * input into selection, block drawing, box selection, camera panning and zooming. The constructor
 * registers hotkeys that map to the action methods near the end of the class. SetScene fills the
 * Tools array, indexed by edit mode, and SetPivotVisibilityBaseOnEditMode makes the active mode's
 * tool CurrentTool, which sees most input before the default handling. A press, drag and release
 * share a set of flags and drag anchors that ResetMouseClickState clears once no button is held.
 * Each Draw pass rebuilds the background grid to cover the visible world area, with the spacing
 * SetGridSizeStep derives from the zoom.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using GameWork.Input;
using GameWork.Graphics;
using Keys = System.Windows.Forms.Keys;
using Color = Microsoft.Xna.Framework.Color;
using Graphics = Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using GameWork;
using Inversion2D;


namespace Inversion2DEditor
{
	public class ArenaEditorViewportControl : EditorViewportControl
	{
		/// <summary>
		/// Collision editor taken from the Editor in UseEditor. Draw, SetScene, the grid code and
		/// the mouse handlers use it without null checks, so UseEditor must run before any drawing
		/// or input.
		/// </summary>
		public CollisionEditor CollEd;
		/// <summary>
		/// Render proxy holding the grid lines. BuildGrid creates it on demand and refills it every
		/// frame while bShowGrid is set. UpdateGrid destroys it when the grid is hidden and
		/// recreates it when the arena's scene changes, and OnClose destroys it.
		/// </summary>
		PolygonListControlProxy GridProxy = null;
		/// <summary>
		/// Holds one closed four-point polygon drawn as the box-selection rectangle.
		/// FinishBoxSelect empties its polygon list rather than destroying it.
		/// </summary>
		PolygonListControlProxy SelectionBoxProxy= null;
		/// <summary>
		/// Tools receive DefaultWidgetScale / zoom as their size, so a widget keeps the same screen
		/// size as the zoom changes. For example, zoom 0.5 gives a world size of 0.25.
		/// </summary>
		private const float DefaultWidgetScale = 0.125f;
		/// <summary>
		/// Positive infinity in both components means no drag anchor has been taken yet.
		/// OnMouseMove stores the first moved position here, and ResetMouseClickState puts the
		/// sentinel back.
		/// </summary>
		Vector2 DragStartScreenPos = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
		/// <summary>
		/// World-space drag anchor. It is one corner of the box selection and the first point of a
		/// block drawn by dragging.
		/// </summary>
		Vector2 DragStartWorldPos = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
		private float BaseGridSize = 1.0f;
		/// <summary>
		/// Step 0 gives BaseGridSize. ComputeGridSize grows positive steps linearly and halves the
		/// size for each negative step.
		/// </summary>
		private int GridSizeStep = 0;
		private bool bShowGrid = true;
		/// <summary>
		/// Buttons held since the last press. OnMouseUp clears the released button's bit, and the
		/// whole click state resets once no bits remain.
		/// </summary>
		private MouseButtons DraggingButtons = MouseButtons.None;
		/// <summary>
		/// Becomes true once a held-button move passes the drag threshold. From then on OnMouseMove
		/// applies deltas instead of testing the threshold again.
		/// </summary>
		private bool bDraggedLastFrame = false;
		private bool bBoxSelecting = false;
		/// <summary>
		/// Set when the press has already acted, for example by selecting, moving the pivot or box
		/// selecting. The click and mouse-up handlers then skip their own default actions.
		/// </summary>
		private bool bMouseActionPerformed = false;
		/// <summary>
		/// Marks that a drag opened an edit transaction, either by translating or by drawing a
		/// block, so mouse up finishes it.
		/// </summary>
		private bool bMouseDragEditPerformed = false;
		/// <summary>
		/// True when the press hit an object. On mouse up this makes the handler pick the next
		/// object at that spot instead of clearing the selection.
		/// </summary>
		private bool bObjectClicked = false;
		/// <summary>
		/// Previous drag sample. Moves take the difference from it to pan, translate and drive tool
		/// drags.
		/// </summary>
		private Vector2 LastDragMouseScreenPos;
		private Vector2 LastDragMouseWorldPos;
		private ContextMenuStrip contextMenuStrip1;
		private System.ComponentModel.IContainer components;
		private ContextMenuStrip RightClickMenu;

		/// <summary>
		/// Slot i holds the tool for edit mode (int)i. Slots that SetScene does not fill stay null,
		/// so every loop over the array checks for null.
		/// </summary>
		private EditorViewportTool[] Tools = new EditorViewportTool[9];
		/// <summary>
		/// May be null, for example in modes whose slot is empty. When it is set, input goes to it
		/// first, and the default behavior runs only when it declines.
		/// </summary>
		public EditorViewportTool CurrentTool = null;

		/// <summary>
		/// When set, SetCurrentToolTransform orients the tool to the selection instead of the world
		/// axes.
		/// </summary>
		public bool bToolInLocalSpace { get; private set; } = false;

		/// <summary>
		/// Each binding pairs a key combination with an action method of the shared (keys, buttons,
		/// position) signature and a description string.
		/// </summary>
		public ArenaEditorViewportControl() : base("ArenaEditorViewportControl")
		{
			// Set up utility hotkeys
			HotKeys.Add(new HotKeyBinding(Keys.Tab, MouseButtons.None, ToggleEditModeAction, "Toggle Edit Mode"));
			HotKeys.Add(new HotKeyBinding(Keys.Space, MouseButtons.None, CloseCurrentCreationBlockAction, "Close Current Block"));
			HotKeys.Add(new HotKeyBinding(Keys.G, MouseButtons.None, ToggleSnapToGrid, "Toggle Grid Snap"));
			// Shift+G changes only visibility. Plain G toggles snapping and also forces the grid
			// visible when snapping turns on.
			HotKeys.Add(new HotKeyBinding(Keys.G|Keys.Shift, MouseButtons.None, ToggleGridVisibility, "Toggle Grid Visibility"));
			HotKeys.Add(new HotKeyBinding(Keys.Escape, MouseButtons.None, DeselectAction, "Deselect"));
			// Backspace and Delete run the same deletion.
			HotKeys.Add(new HotKeyBinding(Keys.Back, MouseButtons.None, DeleteCurrentAction, "Delete"));
			HotKeys.Add(new HotKeyBinding(Keys.Delete, MouseButtons.None, DeleteCurrentAction, "Delete"));
			// Undo and redo first finish a tool that is mid-operation and then step the shared
			// undo system.
			HotKeys.Add(new HotKeyBinding(Keys.Z|Keys.Control, MouseButtons.None, UndoAction, "Undo"));
			HotKeys.Add(new HotKeyBinding(Keys.Y|Keys.Control, MouseButtons.None, RedoAction, "Redo"));
			HotKeys.Add(new HotKeyBinding(Keys.C|Keys.Control, MouseButtons.None, CopyAction, "Copy"));
			HotKeys.Add(new HotKeyBinding(Keys.V|Keys.Control, MouseButtons.None, PasteAction, "Paste"));
			HotKeys.Add(new HotKeyBinding(Keys.LButton|Keys.ShiftKey|Keys.Space|Keys.Control, MouseButtons.None, Clipboard1Action, "Use Clipboard 1"));
			HotKeys.Add(new HotKeyBinding(Keys.RButton|Keys.ShiftKey|Keys.Space|Keys.Control, MouseButtons.None, Clipboard2Action, "Use Clipboard 2"));
			HotKeys.Add(new HotKeyBinding(Keys.LButton|Keys.RButton|Keys.ShiftKey|Keys.Space|Keys.Control, MouseButtons.None, Clipboard3Action, "Use Clipboard 3"));
			// The numbered clipboard actions select zero-based slots: 1, 2 and 3 set indices 0, 1
			// and 2, which Copy and Paste then use.
			HotKeys.Add(new HotKeyBinding(Keys.NumPad1|Keys.Control, MouseButtons.None, Clipboard1Action, "Use Clipboard 1"));
			HotKeys.Add(new HotKeyBinding(Keys.NumPad2|Keys.Control, MouseButtons.None, Clipboard2Action, "Use Clipboard 2"));
			HotKeys.Add(new HotKeyBinding(Keys.NumPad3|Keys.Control, MouseButtons.None, Clipboard3Action, "Use Clipboard 3"));
			// Add and Subtract move the grid step by one. SetGridSizeStep may raise the step
			// further so the spacing stays at or above the zoom-dependent minimum.
			HotKeys.Add(new HotKeyBinding(Keys.Add, MouseButtons.None, GridSizeIncreaseAction, "Increase Grid Size"));
			HotKeys.Add(new HotKeyBinding(Keys.Subtract, MouseButtons.None, GridSizeDecreaseAction, "Decrease Grid Size"));
			// All four digit keys share SetSelectionTypeAction, which derives the selection target
			// from the key's offset from D1. These bindings must therefore stay on consecutive
			// keys from D1 to D4.
			HotKeys.Add(new HotKeyBinding(Keys.D1, MouseButtons.None, SetSelectionTypeAction, "Edit Blocks"));
			HotKeys.Add(new HotKeyBinding(Keys.D2, MouseButtons.None, SetSelectionTypeAction, "Edit Elements (Points + Edges)"));
			HotKeys.Add(new HotKeyBinding(Keys.D3, MouseButtons.None, SetSelectionTypeAction, "Edit Points"));
			HotKeys.Add(new HotKeyBinding(Keys.D4, MouseButtons.None, SetSelectionTypeAction, "Edit Edges"));
			// Every mode key goes through SetEditMode, which finishes the open transaction, resets
			// the press state and swaps CurrentTool.
			HotKeys.Add(new HotKeyBinding(Keys.D, MouseButtons.None, SetDrawEditModeAction, "Draw Mode"));
			HotKeys.Add(new HotKeyBinding(Keys.T, MouseButtons.None, SetTranslateEditModeAction, "Translate Mode"));
			HotKeys.Add(new HotKeyBinding(Keys.R, MouseButtons.None, SetRotateEditModeAction, "Rotate Mode"));
			HotKeys.Add(new HotKeyBinding(Keys.S, MouseButtons.None, SetScaleEditModeAction, "Scale Mode"));
			HotKeys.Add(new HotKeyBinding(Keys.K, MouseButtons.None, SetCuttingEditModeAction, "Cutting Mode"));
			HotKeys.Add(new HotKeyBinding(Keys.F, MouseButtons.None, SetFreeTransformEditModeAction, "Free Transform Mode"));
			HotKeys.Add(new HotKeyBinding(Keys.A, MouseButtons.None, SetUniversalToolAEditModeAction, "Universal Tool Mode A"));
			HotKeys.Add(new HotKeyBinding(Keys.B, MouseButtons.None, SetUniversalToolBEditModeAction, "Universal Tool Mode B"));
			HotKeys.Add(new HotKeyBinding(Keys.E, MouseButtons.None, ExtrudeClosedShapeAction, "Extrude creation block into closed shape"));
			HotKeys.Add(new HotKeyBinding(Keys.L, MouseButtons.None, ToggleToolSpaceAction, "Toggle World<->Local for Current Tool"));

			HotKeys.Add(new HotKeyBinding(Keys.I, MouseButtons.None, ToggleEditTargetAction, "Toggle Image Editing"));
		}

		/// <summary>
		/// Runs the base close, then destroys both render proxies and disables every tool that has
		/// been created.
		/// </summary>
		public override void OnClose()
		{
			base.OnClose();

			// Destroy render proxies
			if(null != GridProxy) GridProxy.Destroy();
			if(null != SelectionBoxProxy) SelectionBoxProxy.Destroy();

			// Disable all tools
			for (int toolIndex = 0; toolIndex < (int)Editor.EEditMode.Count; ++toolIndex)
			{
				EditorViewportTool tool = Tools[toolIndex];
				if (null != tool)
				{
					tool.Disable(this);
				}
			}
		}

		/// <summary>
		/// A true return from the tool consumes the key, so the base ProcessCmdKey, and with it the
		/// hotkey handling, never sees it.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if(null != CurrentTool && CurrentTool.ProcessCmdKey(this, ref msg, keyData)) return true;
			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// Binds this control to an editor and shows the current arena's scene, or none. It then
		/// reapplies the stored grid step so CollEd.GridSize fits this camera's zoom.
		/// </summary>
		public void UseEditor(Editor editor)
		{
			this.Editor = editor;
			CollEd = editor.CollEd;

			bool bNoArenaSelected = CollEd == null || null == CollEd.GetCurrentArena();
			if(bNoArenaSelected)
			{
				SetScene(null);
			}
			else
			{
				SetScene(CollEd.GetCurrentArena().GetScene());
			}

			SetGridSizeStep(GridSizeStep);
		}

		/// <summary>
		/// Recreates the tools every time a scene is set. The widget-based tools are sized from the
		/// camera zoom, and zoom 0.1 is assumed when there is no camera, giving 0.125 / 0.1 = 1.25.
		/// </summary>
		public override void SetScene(Scene scene)
		{
			base.SetScene(scene);

			float zoom = (null != Camera) ? Camera.Data.GetZoom() : .1f;
			float widgetScale = DefaultWidgetScale / zoom;
			Tools[(int)Editor.EEditMode.Rotate] = new RotateTool(widgetScale);
			Tools[(int)Editor.EEditMode.Scale] = new ScaleTool(widgetScale);
			Tools[(int)Editor.EEditMode.Scrotate] = new ScrotateTool(widgetScale);
			Tools[(int)Editor.EEditMode.FreeTransform] = new FreeTransformTool(1.0f);
			Tools[(int)Editor.EEditMode.Cutting] = new CuttingTool();

			// Adds the two universal tools, for modes A and B, built from modifier-to-action
			// tables.
			SetUpUniversalTools();

			// With no arena, every tool is disabled and CurrentTool keeps its old value. Otherwise
			// all tools are enabled first, and SetPivotVisibilityBaseOnEditMode then disables all
			// but the active mode's tool and places and orients it.
			Arena ActiveArena = CollEd.GetCurrentArena();
			if(null == ActiveArena)
			{
				foreach (EditorViewportTool tool in Tools)
				{
					if (null != tool) tool.Disable(this);
				}
			}
			else
			{
				foreach (EditorViewportTool tool in Tools)
				{
					if (null != tool) tool.Enable(this);
				}

				// Initialize with current edit mode
				Inversion2DEditor.Editor.EEditMode currentEditMode = Editor.GetEditor().GetEditMode();
				SetPivotVisibilityBaseOnEditMode(currentEditMode);
				SetCurrentToolTransform(currentEditMode);
			}
		}

		/// <summary>
		/// Per frame: rebuild the grid, refresh CollEd's preview segment, let the tool draw its
		/// widgets, then let the base draw the scene, so all updates land in the same frame.
		/// </summary>
		protected override void Draw()
		{
			UpdateGrid();
			CollEd.UpdatePotentialCollisionLineSegment();

			if(null != CurrentTool)
			{
				CurrentTool.Draw(this);
			}

			base.Draw();
		}

		/// <summary>
		/// With a tool present, the tool's FinishOperation replaces the editor's transaction
		/// finish. Editor.FinishEditTransaction is called directly only when there is no tool.
		/// </summary>
		private void FinishTransaction()
		{
            if (CurrentTool != null)
            {
                CurrentTool.FinishOperation(this);
            }
            else
            {
                Editor.FinishEditTransaction();
            }
		}

		/// <summary>
		/// Resets the cursor, picks CurrentTool for the editor's current mode, and recomputes its
		/// pivot location and orientation from the selection.
		/// </summary>
		public void RefreshTool()
		{
			Cursor = Editor.GetDefaultCursor();
			Editor.EEditMode currentEditMode = Editor.GetEditor().GetEditMode();
			SetPivotVisibilityBaseOnEditMode(currentEditMode);
			SetCurrentToolTransform(currentEditMode);
		}

		/// <summary>
		/// Builds two modifier-to-action layouts, one table per interaction target in each, and
		/// wraps each layout in a UniversalTool for modes A and B. emptyAction is a single struct
		/// variable reused between Set calls. ActionType and Constraint carry over from earlier
		/// assignments until reassigned, so each binding depends on the lines above it, and
		/// reordering them changes what a key combination does.
		/// </summary>
		private void SetUpUniversalTools()
		{
			// One table per EInteractionTarget value, indexed by the enum's int value. The targets
			// therefore need values from zero up to one less than their count.
			int numSupportedInteractions = Enum.GetNames(typeof(UniversalToolInputHandler.EInteractionTarget)).Length;
			HashTableForStructs<UniversalToolInputHandler.Action>[] MouseDownModifiersToActions = new HashTableForStructs<UniversalToolInputHandler.Action>[numSupportedInteractions];
			HashTableForStructs<UniversalToolInputHandler.Action>[] MouseSkewModifiersToActions = new HashTableForStructs<UniversalToolInputHandler.Action>[numSupportedInteractions];
			for (int interactionIndex = 0; interactionIndex < numSupportedInteractions; ++interactionIndex)
			{
				// Each table is keyed by a uint bitmask of EModifier flags, so Ctrl|Shift is a
				// distinct entry from either flag alone.
				MouseDownModifiersToActions[interactionIndex] = new HashTableForStructs<UniversalToolInputHandler.Action>(4);
				MouseSkewModifiersToActions[interactionIndex] = new HashTableForStructs<UniversalToolInputHandler.Action>(4);
			}

			// Set up template for translation & basic scaling
			UniversalToolInputHandler.Action emptyAction = UniversalToolInputHandler.GetEmptyAction();
			emptyAction.ActionType = UniversalToolInputHandler.EActionType.Translate;
			// Layout A: a plain press on a point or edge translates without a constraint, and on a
			// block it translates axis-aligned.
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.PointOrEdge].Set((uint)UniversalToolInputHandler.Action.EModifier.None, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.AxisAligned;
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Block].Set((uint)UniversalToolInputHandler.Action.EModifier.None, ref emptyAction);

			// Add modifiers for edge-specific interactions
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.EdgeAligned;
			// ActionType is still Translate here, so Ctrl+Shift on an edge translates along the
			// edge.
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.Ctrl|(uint)UniversalToolInputHandler.Action.EModifier.Shift, ref emptyAction);
			// On an edge, no modifier scales along the edge, Shift scales uniformly and Alt scales
			// axis-aligned.
			emptyAction.ActionType = UniversalToolInputHandler.EActionType.Scale;
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.EdgeAligned;
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.None, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.Uniform;
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.Shift, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.AxisAligned;
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.Alt, ref emptyAction);
			// On the extrusion handle, no modifier extrudes along the edge, Shift extrudes without
			// a constraint and Alt extrudes axis-aligned.
			emptyAction.ActionType = UniversalToolInputHandler.EActionType.Extrude;
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.EdgeAligned;
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.ExtrusionHandle].Set((uint)UniversalToolInputHandler.Action.EModifier.None, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.None;
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.ExtrusionHandle].Set((uint)UniversalToolInputHandler.Action.EModifier.Shift, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.AxisAligned;
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.ExtrusionHandle].Set((uint)UniversalToolInputHandler.Action.EModifier.Alt, ref emptyAction);
			// A plain press on the rotation handle rotates without a constraint.
			emptyAction.ActionType = UniversalToolInputHandler.EActionType.Rotate;
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.None;
			MouseDownModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.RotationHandle].Set((uint)UniversalToolInputHandler.Action.EModifier.None, ref emptyAction);

			// Assign tool
			UniversalToolInputHandler input = new UniversalToolInputHandler(MouseDownModifiersToActions);
			Tools[(int)Editor.EEditMode.UniversalToolA] = new UniversalTool(input, 1.0f);

			// Set up the alternate modifier layout
			emptyAction = UniversalToolInputHandler.GetEmptyAction();
			emptyAction.ActionType = UniversalToolInputHandler.EActionType.Translate;
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.PointOrEdge].Set((uint)UniversalToolInputHandler.Action.EModifier.None, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.AxisAligned;
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Block].Set((uint)UniversalToolInputHandler.Action.EModifier.None, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.EdgeAligned;
			// In layout B a plain edge press translates along the edge instead of scaling. Shift
			// on an edge scales along the edge.
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.None, ref emptyAction);
			emptyAction.ActionType = UniversalToolInputHandler.EActionType.Scale;
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.EdgeAligned;
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.Shift, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.Uniform;
			// Shift on a point or edge scales uniformly, and Shift on a block scales axis-aligned.
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.PointOrEdge].Set((uint)UniversalToolInputHandler.Action.EModifier.Shift, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.AxisAligned;
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Block].Set((uint)UniversalToolInputHandler.Action.EModifier.Shift, ref emptyAction);
			emptyAction.ActionType = UniversalToolInputHandler.EActionType.Extrude;
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.EdgeAligned;
			// On an edge, Alt extrudes along the edge, Shift+Alt extrudes without a constraint,
			// Ctrl+Alt extrudes axis-aligned, and Ctrl+Shift+Alt rotates.
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.Alt, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.None;
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.Shift|(uint)UniversalToolInputHandler.Action.EModifier.Alt, ref emptyAction);
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.AxisAligned;
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.Ctrl|(uint)UniversalToolInputHandler.Action.EModifier.Alt, ref emptyAction);
			emptyAction.ActionType = UniversalToolInputHandler.EActionType.Rotate;
			emptyAction.Constraint = UniversalToolInputHandler.EActionConstraint.None;
			MouseSkewModifiersToActions[(int)UniversalToolInputHandler.EInteractionTarget.Edge].Set((uint)UniversalToolInputHandler.Action.EModifier.Ctrl|(uint)UniversalToolInputHandler.Action.EModifier.Shift|(uint)UniversalToolInputHandler.Action.EModifier.Alt, ref emptyAction);

			// Assign tool
			UniversalToolInputHandler altInput = new UniversalToolInputHandler(MouseSkewModifiersToActions);
			Tools[(int)Editor.EEditMode.UniversalToolB] = new UniversalTool(altInput, 1.0f);
		}

		/// <summary>
		/// Makes the tool in the slot matching editMode the CurrentTool and enables it, and
		/// disables every other tool. When that slot is empty, CurrentTool becomes null. SetScene
		/// leaves the Draw and Translate slots empty.
		/// </summary>
		private void SetPivotVisibilityBaseOnEditMode(Editor.EEditMode editMode)
		{
			for (int toolIndex = 0; toolIndex < (int)Editor.EEditMode.Count; ++toolIndex)
			{
				EditorViewportTool tool = Tools[toolIndex];
				if ((int)editMode == toolIndex)
				{
					CurrentTool = tool;
					if (null != tool) tool.Enable(this);
				}
				else if(null != tool)
				{
					tool.Disable(this);
				}
			}
		}

		/// <summary>
		/// Moves the pivot to the selection and passes the local-space flag to the tool. It then
		/// orients the tool: in local space or Rotate mode it uses a block frame, otherwise the
		/// identity.
		/// </summary>
		private void SetCurrentToolTransform(Editor.EEditMode editMode)
		{
			if(null != CurrentTool)
			{
				SetPivotLocationBasedOnSelectedObjects();
				CurrentTool.SetInLocalSpace(bToolInLocalSpace);
				if(bToolInLocalSpace || Inversion2DEditor.Editor.EEditMode.Rotate == editMode)
				{
					if(false == SetPivotOrientationBasedOnFirstSelectedBlock())
					{
						// This is a nested fallback: the identity is used only when neither a
						// block nor any selected object supplies an orientation.
						if(false == SetPivotOrientationBasedOnFirstSelectedGeneralObject())
						CurrentTool.SetOrientation(Matrix.Identity);
					}
				}
				else
				{
					CurrentTool.SetOrientation(Matrix.Identity);
				}
			}
		}

		/// <summary>
		/// Places the pivot at a weighted average of the selection. Each block adds its
		/// control-point centroid, taken to world space and weighted by its point count. Other
		/// objects add their translation with weight one, and vertices and edges add nothing.
		/// Example: a four-point block centred at (2,0) and one object at (7,0) give (4·2 + 7) / 5
		/// = (3,0).
		/// </summary>
		public void SetPivotLocationBasedOnSelectedObjects()
		{
			if(null == CurrentTool) return;

			Vector3 AverageWorldPos = new Vector3();
			int NumReductionObjects = 0;
			foreach(EditableObject obj in Editor.GetSelectedObjects())
			{
				var ObjType = obj.GetType();
				// This is an exact type match, so a subclass of EditableCollisionBlock falls to
				// the branch below and counts as a single object.
				if(obj.GetType() == typeof(EditableCollisionBlock))
				{
					EditableCollisionBlock CollBlock = (EditableCollisionBlock)obj;

					// Add all points
					Vector3 CenterPos = new Vector3();
					foreach(Vector3 ControlPoint in CollBlock.ControlPoints)
					{
						CenterPos += ControlPoint;
					}
					float NumPoints = CollBlock.ControlPoints.Count;
					// Averaging in block-local space and transforming once gives the same point as
					// averaging the transformed points, because the transform is affine.
					CenterPos *= 1.0f / NumPoints;
					CenterPos = Vector3.Transform(CenterPos, CollBlock.TransformMatrix);
					AverageWorldPos += CenterPos * NumPoints;
					NumReductionObjects += CollBlock.ControlPoints.Count;
				}
				else if(	false == TypeHelpers.TypeCanCastTo( ObjType, typeof(EditableCollisionVertex) )
							&& false == TypeHelpers.TypeCanCastTo( ObjType, typeof(EditableCollisionEdge) ) )
				{
					AverageWorldPos += obj.GetTransform().Translation;
					++NumReductionObjects;
				}
			}

			if(NumReductionObjects > 0)
			{
				AverageWorldPos *= 1.0f / NumReductionObjects;

				// Place tool at averaged pos
				CurrentTool.SetLocation(new Vector2(AverageWorldPos.X, AverageWorldPos.Y));
			}
			else if(0 == CollEd.SelectedObjects.Count)
			{
				Vector3 SnappedCameraPos = CollEd.SnapToGrid(-Camera.Data.GetTranslation());
				CurrentTool.SetLocation(new Vector2(SnappedCameraPos.X, SnappedCameraPos.Y));
			}
		}

		/// <summary>
		/// Returns false when there is no tool or no selection, so the caller can fall back.
		/// Otherwise the first selected object's full transform becomes the orientation.
		/// </summary>
		bool SetPivotOrientationBasedOnFirstSelectedGeneralObject()
		{
			if(null == CurrentTool) return false;
			
			DynamicArray<EditableObject> selectedObjects = Editor.GetSelectedObjects();
			if(0 == selectedObjects.Count) return false;

			CurrentTool.SetOrientation(selectedObjects[0].GetTransform());
			return true;
		}

		/// <summary>
		/// Chooses a block to align the tool to and reports whether it found one. The loop does not
		/// break, so when several blocks are selected, the last one in CollEd.SelectedObjects is
		/// used.
		/// </summary>
		bool SetPivotOrientationBasedOnFirstSelectedBlock()
		{
			if(null == CurrentTool) return false;

			EditableCollisionBlock ReferenceBlock = null;

			// Search for an actual block first
			foreach(EditableObject obj in CollEd.SelectedObjects)
			{
				if(obj.GetType() == typeof(EditableCollisionBlock))
				{
					ReferenceBlock = (EditableCollisionBlock)obj;
				}
			}

			// Set reference to block that owns selected point, if there is one
			if(null == ReferenceBlock)
			{
				int NumCollVerts = 0;
				foreach(EditableObject obj in CollEd.SelectedObjects)
				{
					if(obj.GetType() == typeof(EditableCollisionVertex))
					{
						++NumCollVerts;
					}
				}

				// Requires every selected object to be a vertex. NumCollVerts > 0 also rules out
				// an empty selection, so the cast of element 0 holds. A mix of vertices and other
				// types gives no reference block.
				if(NumCollVerts > 0 && NumCollVerts == CollEd.SelectedObjects.Count)
				{
					EditableCollisionVertex ReferencePoint = (EditableCollisionVertex)CollEd.SelectedObjects[0];
					ReferenceBlock = ReferencePoint.GetOwningBlock();
				}
			}

			// We have a good reference, align to it
			if(null != ReferenceBlock)
			{
				CurrentTool.SetOrientation(ReferenceBlock.TransformMatrix);
				return true;
			}
			else return false;
		}

		/// <summary>
		/// Stores the step, then raises it one at a time until ComputeGridSize reaches BaseGridSize
		/// / (zoom · 25). Example: at zoom 0.1 the minimum is 0.4. Step −2 gives 0.25, so the step
		/// rises to −1, giving 0.5, which is kept and written to CollEd.GridSize.
		/// </summary>
		public void SetGridSizeStep(int step)
		{
			GridSizeStep = step;

			float MinimumGridSize = BaseGridSize / (Camera.Data.GetZoom() * 25.0f);
			float prospectiveSize = 0;
			// The step only rises in this loop. Zooming back in therefore does not shrink the
			// spacing again.
			while(true)
			{
				prospectiveSize = ComputeGridSize();
				if(prospectiveSize >= MinimumGridSize) break;
				
				// Adjust step size to be bigger 
				++GridSizeStep;
			}

			CollEd.GridSize = ComputeGridSize();

			// This is an exact type check, so only a parent whose type is exactly ViewportForm is
			// told that the grid size changed.
			if(Parent.GetType() == typeof(ViewportForm))
			{
				ViewportForm parentForm = (ViewportForm)Parent;
				parentForm.OnGridSizeChanged();
			}
		}

		/// <summary>
		/// Non-negative steps grow linearly: step 0 gives 1× the base and step 3 gives 4×. Negative
		/// steps halve each time: step −1 gives 0.5× and step −3 gives 0.125×.
		/// </summary>
		public float ComputeGridSize()
		{
			if( GridSizeStep >= 0 )
			{
				return BaseGridSize * (1.0f + (float)GridSizeStep);
			}
			else return BaseGridSize * (float)System.Math.Pow(2, GridSizeStep);
		}


		/// <summary>
		/// Flips snapping, and forces the grid visible when snapping turns on. Turning snapping off
		/// leaves visibility as it was.
		/// </summary>
		public void ToggleGrid()
		{
			// Toggle between both
			CollEd.bSnapToGrid = !CollEd.bSnapToGrid;
			bShowGrid = bShowGrid || CollEd.bSnapToGrid;
		}

		/// <summary>
		/// Called from Draw every frame and does nothing without an arena. While the grid is shown
		/// the lines are rebuilt, and when it is hidden the proxy is destroyed so no stale lines
		/// remain.
		/// </summary>
		public void UpdateGrid()
		{
			if(null != CollEd.GetCurrentArena())
			{
				if(bShowGrid)
				{
					// If scene is differs from bacground scene and should be shown, respawn it
					if(null != GridProxy && GridProxy.GetScene() != CollEd.GetCurrentArena().GetScene())
					{
						CreateGridProxy();
					}

					BuildGrid();
				}
				else
				{
					// Otherwise delete it, if it exists
					if(null != GridProxy)
					{
						GridProxy.Destroy();
						GridProxy = null;
					}
				}
			}
		}

		/// <summary>
		/// Any previous proxy is destroyed first, so only one grid proxy exists at a time.
		/// </summary>
		void CreateGridProxy()
		{
			// Delete old one, if we have it
			if(null != GridProxy) GridProxy.Destroy();
			GridProxy = new PolygonListControlProxy(CollEd.GetCurrentArena().GetScene(), "Arena Editor Viewport Grid ");
			GridProxy.RenderFlags.Layer = 255;
		}

		/// <summary>
		/// Finds the visible world area by transforming the corners (−1,−1) and (1,1) through the
		/// inverse view-projection of a separate CameraData. That CameraData's projection is
		/// rebuilt for the current viewport size. Lines are then emitted outward from the origin in
		/// four directions, so that the grid always lines up with world zero.
		/// </summary>
		protected void BuildGrid()
		{
			// Set up camera-relative values
			CameraData CamData = new CameraData();
			CamData.Set(ref Camera.Data);
			CamData.UpdateProjectionMatrix(new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height));
			Matrix InvMat = Matrix.Invert(CamData.GetViewProjectionMatrix());
			Vector3 TopLeft3 = Vector3.Transform(new Vector3(-1.0f, -1.0f, 0.0f), InvMat);
			Vector3 BottomRight3 = Vector3.Transform(new Vector3(1.0f, 1.0f, 0.0f), InvMat);
			Vector2 TopLeft = new Vector2(TopLeft3.X, TopLeft3.Y);
			Vector2 BottomRight = new Vector2(BottomRight3.X, BottomRight3.Y);
			// For a perspective camera, both corners are scaled by the absolute Z translation of
			// the view matrix.
			if(false == CamData.bOrthoProjection)
			{
				float CameraZ = System.Math.Abs(CamData.ViewMatrix.Translation.Z);
				TopLeft *= CameraZ;
				BottomRight *= CameraZ;
			}

			// Accidentally deleted proxy, fix it!
			if(null == GridProxy)
				CreateGridProxy();

			// Setting Count to zero reuses the proxy, and every line is added again this frame.
			GridProxy.Polygons.Count = 0;
			GridProxy.Transform = Matrix.CreateTranslation(0.0f, 0.0f, 0.0f);

			float GridSize = CollEd.GridSize;
			const float Top = 1.0f;
			RenderPolygon GridLine;
			Color BackgroundColor = this.BackgroundColor;
			// The Lerp factor Top = 1.0 returns DarkY itself, so both origin axes are drawn in
			// plain DarkGreen.
			Color DarkY = Color.DarkGreen;

			// Draw origin
			GridLine = new RenderPolygon(2);
			GridLine.DefaultVertexColor = Color.Lerp(BackgroundColor, DarkY, Top);
			GridLine.AddPoint(new Vector2(0.0f, TopLeft.Y));
			GridLine.AddPoint(new Vector2(0.0f, BottomRight.Y));
			GridProxy.Polygons.Add(GridLine);
			GridLine = new RenderPolygon(2);
			GridLine.DefaultVertexColor = Color.Lerp(BackgroundColor, DarkY, Top);
			GridLine.AddPoint(new Vector2(TopLeft.X, 0.0f));
			GridLine.AddPoint(new Vector2(BottomRight.X, 0.0f));
			GridProxy.Polygons.Add(GridLine);

			// Regular lines blend 15% toward black and every fifth line blends 30%. step counts
			// from 1 at the first line off an axis, so lines at ±5, ±10, … grid units take the
			// stronger shade.
			float[] Strengths = new float[2]{0.15f, 0.3f};
			int StrongStep = 5, step = 1;
			// The half-cell slack on the bound keeps a line that lies on the view edge, even when
			// accumulated float error puts x slightly beyond that edge.
			for(float x = GridSize; x <= BottomRight.X + GridSize * 0.5f; x += GridSize)
			{
				GridLine = new RenderPolygon(2);
				GridLine.DefaultVertexColor = Color.Lerp(BackgroundColor, Color.Black, Strengths[step % StrongStep == 0 ? 1 : 0]);
				GridLine.AddPoint(new Vector2(x, TopLeft.Y));
				GridLine.AddPoint(new Vector2(x, BottomRight.Y));
				GridProxy.Polygons.Add(GridLine);
				++step;
			}

			step = 1;
			// The mirror loop for negative X starts at −GridSize, because x = 0 is already drawn
			// as an origin axis.
			for(float x = -GridSize; x >= TopLeft.X - GridSize * 0.5f; x -= GridSize)
			{
				GridLine = new RenderPolygon(2);
				GridLine.DefaultVertexColor = Color.Lerp(BackgroundColor, Color.Black, Strengths[step % StrongStep == 0 ? 1 : 0]);
				GridLine.AddPoint(new Vector2(x, TopLeft.Y));
				GridLine.AddPoint(new Vector2(x, BottomRight.Y));
				GridProxy.Polygons.Add(GridLine);
				++step;
			}

			step = 1;
			for(float y = GridSize; y <= BottomRight.Y + GridSize * 0.5f; y += GridSize)
			{
				GridLine = new RenderPolygon(2);
				GridLine.DefaultVertexColor = Color.Lerp(BackgroundColor, Color.Black, Strengths[step % StrongStep == 0 ? 1 : 0]);
				GridLine.AddPoint(new Vector2(TopLeft.X, y));
				GridLine.AddPoint(new Vector2(BottomRight.X, y));
				GridProxy.Polygons.Add(GridLine);
				++step;
			}

			step = 1;
			for(float y = -GridSize; y >= TopLeft.Y - GridSize * 0.5f; y -= GridSize)
			{
				GridLine = new RenderPolygon(2);
				GridLine.DefaultVertexColor = Color.Lerp(BackgroundColor, Color.Black, Strengths[step % StrongStep == 0 ? 1 : 0]);
				GridLine.AddPoint(new Vector2(TopLeft.X, y));
				GridLine.AddPoint(new Vector2(BottomRight.X, y));
				GridProxy.Polygons.Add(GridLine);
				++step;
			}
		}

		/// <summary>
		/// Keeps one rectangle polygon in SelectionBoxProxy. The proxy is recreated when the
		/// arena's scene has changed, and the polygon's corners move to the given bounds.
		/// </summary>
		public void DrawBoxSelectionWidget(Vector2 topLeft, Vector2 bottomRight, Color color)
		{
			if(null != SelectionBoxProxy && SelectionBoxProxy.GetScene() != CollEd.GetCurrentArena().GetScene())
			{
				SelectionBoxProxy.Destroy();
				SelectionBoxProxy = null;
			}

			if(null == SelectionBoxProxy)
			{
				SelectionBoxProxy = new PolygonListControlProxy(CollEd.GetCurrentArena().GetScene(), "SelectionBox");
			}

			// Allocate a Selection Box polygon if we don't have one
			RenderPolygon poly;
			if(0 == SelectionBoxProxy.Polygons.Count)
			{
				poly = new RenderPolygon(4); 
				poly.AddPoint(new Vector2()); poly.AddPoint(new Vector2()); poly.AddPoint(new Vector2()); poly.AddPoint(new Vector2()); // Add padding so SetPoint works
				poly.bClosed = true;
				SelectionBoxProxy.Polygons.Add(poly);
			}

			poly = SelectionBoxProxy.Polygons[0];
			// Corners go around the rectangle in order: topLeft, (right, top), bottomRight, (left,
			// bottom). The closed outline therefore does not cross itself.
			poly.SetPoint(0, topLeft);
			poly.SetPoint(1, new Vector2(bottomRight.X, topLeft.Y));
			poly.SetPoint(2, bottomRight);
			poly.SetPoint(3, new Vector2(topLeft.X, bottomRight.Y));
			poly.ApplyVertexColor(color);
		}

		/// <summary>
		/// These modes accept click-to-add-point drawing in DefaultMouseClick.
		/// </summary>
		protected bool EditModeAllowsDrawing(Editor.EEditMode editMode)
		{
			return (Inversion2DEditor.Editor.EEditMode.Draw == editMode
				   || Inversion2DEditor.Editor.EEditMode.UniversalToolB == editMode
				   || Inversion2DEditor.Editor.EEditMode.UniversalToolA == editMode);
		}

        /// <summary>
        /// A left click with no modifiers adds a point at the mouse. A right click cancels the
        /// block under construction, or opens the context menu when no block is being created.
        /// </summary>
        protected void ProcessMouseClick_DrawMode(MouseEventArgs e)
		{
			// Don't process multiple times
			if(bMouseActionPerformed) return;

			Vector2 mouseScreenPos = GetMousePos();
			Vector2 mouseWorldPos = ConvertScreenPosToWorldPos(mouseScreenPos);
			switch(e.Button)
			{
				case MouseButtons.Left:
				{
					int iModifiers = (int)KeyboardInput.GetModifiers();
					if((int)KeyboardInput.EModifier.None == iModifiers ) AddPointToCurrentCreationBlock(mouseWorldPos);
				}
				break;
				case MouseButtons.Right:
				{
					if(CollEd.IsUserActivelyCreatingBlock())    CollEd.CancelCurrentCreationBlock();
                    else DisplayRightClickMenuIfContextualOptionsAvailable(mouseScreenPos, mouseWorldPos);
                }
				break;
			}
		}

		/// <summary>
		/// Compares the cursor with the drag anchor in Point units. A move of 4 or more on either
		/// axis counts as a drag: (3,4) is a drag and (3,3) is not. It returns false while the
		/// anchor is still the infinity sentinel.
		/// </summary>
		private bool IsMouseDragged()
		{
			bool mouseDragged = false;
			if(false == float.IsInfinity(DragStartScreenPos.X) && false == float.IsInfinity(DragStartScreenPos.Y))
			{
				Size dragStartMousePos = new Size(ConvertMousePosToCursorScreenPoint(DragStartScreenPos));
				System.Drawing.Point diffFromDragStart = GetMousePosAsPoint() - dragStartMousePos;
				mouseDragged = Math.Abs(diffFromDragStart.X) >= 4 || Math.Abs(diffFromDragStart.Y) >= 4;
			}
			return mouseDragged;
		}

		/// <summary>
		/// The tool sees the click first and ends processing by returning true. Otherwise, unless
		/// the press already acted, drawing modes use draw-mode click handling, and other modes
		/// respond only to a right click with the context menu.
		/// </summary>
		protected void DefaultMouseClick(MouseEventArgs e)
		{
			Vector2 mouseScreenPos = GetMousePos();
			Vector2 mouseWorldPos = ConvertScreenPosToWorldPos(mouseScreenPos);

			if(null != CurrentTool && CurrentTool.ProcessMouseClick(this, mouseScreenPos, mouseWorldPos, e.Button)) return;

			if(bMouseActionPerformed) return;

			Editor.EEditMode editMode = Editor.GetEditor().GetEditMode();
			if(EditModeAllowsDrawing(editMode))
			{
				ProcessMouseClick_DrawMode(e);
			}
			else if(MouseButtons.Right == e.Button)
			{
				DisplayRightClickMenuIfContextualOptionsAvailable(mouseScreenPos, mouseWorldPos);
			}
		}

        /// <summary>
        /// Windows Forms raises MouseClick before MouseUp, so this press's flags, drag anchor and
        /// box-selection state are still set when this runs.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
			base.OnMouseClick(e);

			// If we're dragging, we don't do any click processing
			if(IsMouseDragged()) return;

			// If we're in the middle of a box selection, don't process clicks
			if(IsBoxSelecting()) return;

			Editor.EEditMode editMode = Editor.GetEditor().GetEditMode();
			
			switch(editMode)
			{
				// Draw mode uses its own click handling only when no tool is set. Every other mode
				// goes through DefaultMouseClick.
				case Inversion2DEditor.Editor.EEditMode.Draw:
				{
					// Only use draw mode behavior if no tool exists (for now)
					if(null == CurrentTool) ProcessMouseClick_DrawMode(e);
				}
				break;

				default:
				{
					DefaultMouseClick(e);
				}
				break;
			}
        }

		/// <summary>
		/// Only Ctrl with the left button acts. It first tries to insert a point on a segment of
		/// the block under construction. Failing that, it replaces the selection with the object
		/// under the mouse and destroys that object afterward if it is not persistent.
		/// </summary>
		protected void ProcessMouseDown_DrawMode(MouseEventArgs e)
		{
            Vector2 mouseScreenPos = GetMousePos();
			Vector2 mouseWorldPos = ConvertScreenPosToWorldPos(mouseScreenPos);
			int iModifiers = (int)KeyboardInput.GetModifiers();
			bool bModifiersAllowingInsertPoint = (0 != ((int)KeyboardInput.EModifier.Control & iModifiers));

			if(MouseButtons.Left == e.Button)
			{
				if(bModifiersAllowingInsertPoint)
				{
					if(CollEd.AttemptToInsertPointOnLineInCurrentCreationBlock(mouseWorldPos))
					{
						RefreshButtons();
						bObjectClicked = true;
						bMouseActionPerformed = true;
					}
					else
				    {
						EditableObject objAtLocation = CollEd.SelectObjectAtLocation(mouseWorldPos, ESelectionUpdate.Replace);
						if(null != objAtLocation)
						{
							if(false == Editor.IsSelected(objAtLocation)) bObjectClicked = true;

							// Destroy this one if we need to
							if(false == objAtLocation.IsPersistent()) objAtLocation.Destroy();
							bMouseActionPerformed = true;
						}
						
					}
				}
			}
		}

		/// <summary>
		/// Assumes the parent is a ViewportForm; the cast throws InvalidCastException for any other
		/// parent.
		/// </summary>
		void RefreshButtons()
		{
			ViewportForm form = (ViewportForm)Parent;
			form.RefreshButtons();
		}

		/// <summary>
		/// Passes null as the object, together with the current screen and world positions and the
		/// pressed button.
		/// </summary>
		private void DefaultMouseDown(MouseEventArgs e)
		{
			Vector2 mouseScreenPos = GetMousePos();
			Vector2 mouseWorldPos = ConvertScreenPosToWorldPos(mouseScreenPos);

			DefaultMouseDown(null, mouseScreenPos, mouseWorldPos, e.Button);
		}

		/// <summary>
		/// Attempts to select the target object or the first object at the target location, if no object is provided
		/// </summary>
		/// <param name="obj">Object to select, or null to use the first object at the mouse location</param>
		/// <param name="mouseScreenPos">Mouse's screen position for this mouse event</param>
		/// <param name="mouseWorldPos">Mouse's world position for this mouse event</param>
		/// <param name="buttons">Mouse buttons active for this mouse event</param>
		/// <param name="modifiers">Keyboard modifiers active for this mouse event</param>
		/// <returns>True if the selection was changed</returns>
		private bool TrySelectObject(EditableObject obj, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, KeyboardInput.EModifier modifiers)
		{
			// When this method fetches the object itself, a non-persistent result is destroyed
			// after use. An object supplied by the caller is left alone.
			bool bDestroyObjectOnCompletion = false;
			if(null == obj)
			{
				obj = Editor.GetFirstObjectAtLocation(mouseWorldPos);
				bDestroyObjectOnCompletion = true;
			}

			bObjectClicked = null != obj;
			if(bObjectClicked)
            {
				bool bDidSelect = false;
				// No selection change happens while a block is being created, although
				// bObjectClicked is still set for mouse up.
				if (false == GetEditor().CollEd.IsUserActivelyCreatingBlock())
				{
					bDidSelect = SelectObject(obj, modifiers);
				}

				if (bDestroyObjectOnCompletion && null != obj && false == obj.IsPersistent())
				{
					obj.Destroy();
				}

				return bDidSelect;
			}

			return false;
		}

		/// <summary>
		/// Shift adds, Alt toggles (remove if selected, otherwise add), and no modifier replaces
		/// the selection when the object is not already selected. An Add on an already selected
		/// object returns false and changes nothing, so clicking one member of a multi-selection
		/// keeps the whole set. Any other update also refreshes the tool's pivot and orientation.
		/// </summary>
		private bool SelectObject(EditableObject obj, KeyboardInput.EModifier modifiers)
        {
			bool bAppendSelection = 0 != ((int)modifiers & (int)KeyboardInput.EModifier.Alt);
			bool bAddSelection = 0 != ((int)modifiers & (int)KeyboardInput.EModifier.Shift);
			bool bToggleObjectSelection = 0 != ((int)modifiers & (int)KeyboardInput.EModifier.Control);
			bool bIsObjectSelected = Editor.IsSelected(obj);

			ESelectionUpdate SelectionType = ESelectionUpdate.Add;
			if(bAddSelection)
			{
				SelectionType = ESelectionUpdate.Add;
			}
			else if(bAppendSelection)
			{
				SelectionType = bIsObjectSelected ? ESelectionUpdate.Remove : ESelectionUpdate.Add;
			}
			else if(false == bIsObjectSelected)		// Default behavior is to replace the selection if object not already selected
			{
				SelectionType = ESelectionUpdate.Replace;
			}

			// If an already selected object got "re-added", do nothing
			if(bIsObjectSelected && ESelectionUpdate.Add == SelectionType)
			{
				return false;
			}
			else
			{
				Editor.SelectObject(obj, SelectionType);
				SetCurrentToolTransform(Editor.GetEditMode());
				return true;
			}
        }

		/// <summary>
		/// Only a tool that reports UsesPivot lets a Ctrl press relocate its pivot.
		/// </summary>
		private bool IsPivotMovementAllowed()
		{
			return null != CurrentTool && CurrentTool.UsesPivot();
		}

		/// <summary>
		/// Without a tool, selection is blocked only in Draw mode, when Ctrl is held for point
		/// insertion or a block is being created. With a tool, the tool decides.
		/// </summary>
		private bool IsDefaultMouseSelectionAllowed(Editor.EEditMode editMode, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, KeyboardInput.EModifier modifiers)
		{
			if(null == CurrentTool)
			{
				bool bAddPointModifier = 0 != ((int)modifiers & (int)KeyboardInput.EModifier.Control);
				if((int)Inversion2DEditor.Editor.EEditMode.Draw == (int)editMode && (bAddPointModifier || Editor.CollEd.IsUserActivelyCreatingBlock())) return false;
				else return true;
			}
			else return CurrentTool.IsDefaultMouseSelectionAllowed(this, mouseScreenPos, mouseWorldPos, buttons, modifiers);
		}

		/// <summary>
		/// True only for a tool that forbids select-and-drag. A successful selection then ends the
		/// press before the tool receives it.
		/// </summary>
		private bool DoesObjectSelectionPrecludeOtherActions()
		{
			if(null == CurrentTool) return false;
			else return false == CurrentTool.IsSelectAndDragAllowed();
		}

        protected override void OnMouseDown(MouseEventArgs e)
        {
			base.OnMouseDown(e);

			// Focus, so that we can receive key inputs
			Focus();

            // After the press logic, the selection highlight is reapplied, because the press may
            // have changed the selection.
            MouseDown_Internal(e);

			SetColorOnSelectedObjects();
        }

		/// <summary>
		/// Order of precedence: a pivot move with Ctrl, then left-button selection, then the tool's
		/// press handling, or Draw mode's own handling when there is no tool.
		/// </summary>
		protected void MouseDown_Internal(MouseEventArgs e)
		{
			// The held buttons are replaced with this press's button rather than combined with it.
			DraggingButtons = e.Button;
			KeyboardInput.EModifier modifiers = KeyboardInput.GetModifiers();
            Vector2 mouseScreenPos = GetMousePos();
            Vector2 mouseWorldPos = ConvertScreenPosToWorldPos(mouseScreenPos);
            Editor.EEditMode editMode = Editor.GetEditor().GetEditMode();

			// This is an exact match with Control alone, so Ctrl+Shift and other combinations fall
			// through to selection.
			if(IsPivotMovementAllowed() && (int)KeyboardInput.EModifier.Control == (int)modifiers)
			{
				CurrentTool.SetLocation(CollEd.SnapToGrid(mouseWorldPos));
				bMouseActionPerformed = true;
				return;
			}

			if(MouseButtons.Left == e.Button && IsDefaultMouseSelectionAllowed(editMode, mouseScreenPos, mouseWorldPos, e.Button, modifiers))
			{
				if(TrySelectObject(null, mouseScreenPos, mouseWorldPos, e.Button, modifiers))
				{
					bMouseActionPerformed = true;
					if(DoesObjectSelectionPrecludeOtherActions()) return;
				}
			}
		
			if(null != CurrentTool)
			{
				if(CurrentTool.ProcessMouseDown(this, mouseScreenPos, mouseWorldPos, e.Button)) bMouseActionPerformed = true;
			}
			else
			{
				switch(editMode)
				{
					case Inversion2DEditor.Editor.EEditMode.Draw:
					{
						ProcessMouseDown_DrawMode(e);
					}
					break;
				}
			}
		}

		/// <summary>
		/// Applies CollEd's selected color to every selected object. It runs after each press, move
		/// and release so the highlight follows selection changes.
		/// </summary>
		void SetColorOnSelectedObjects()
		{
			Editor editor = GetEditor();
			DynamicArray<EditableObject> SelectedObjects = editor.GetSelectedObjects();
			foreach(EditableObject obj in SelectedObjects)
			{
				obj.Highlight(editor.CollEd.SelectedColor);
			}
		}

		/// <summary>
		/// Every release first ends CollEd's translation. The tool then gets the release, and if it
		/// declines, the default branches are tried in order. They finish a drag edit's
		/// transaction, finish a box selection, clear the selection on an empty plain click, or
		/// pick the next object under the mouse.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			// First, perform any mouse up behavior in parent classes
			base.OnMouseUp(e);

			Vector2 mouseScreenPos = GetMousePos();
			Vector2 mouseWorldPos = ConvertScreenPosToWorldPos(mouseScreenPos);
            KeyboardInput.EModifier modifiers = KeyboardInput.GetModifiers();
			Editor.EEditMode editMode = Editor.GetEditor().GetEditMode();

			CollEd.EndTranslation();

			bool bRunDefaultBehavior = true;
			if(null != CurrentTool)
			{
				if(CurrentTool.ProcessMouseUp(this, mouseScreenPos, mouseWorldPos, e.Button))
				{
					bRunDefaultBehavior = false;
				}
			}

			if(bRunDefaultBehavior)
			{
				// End edit transaction if one was started
				if(bMouseDragEditPerformed)
				{
					FinishTransaction();
				}
				else if(IsBoxSelecting())
				{
					FinishBoxSelect();
				}
				else if(false == bMouseActionPerformed && false == bObjectClicked && false == bDraggedLastFrame)
				{
					if(MouseButtons.Left == e.Button && (KeyboardInput.EModifier.None) == modifiers)
					{
						Editor.ClearSelectedObjects();
					}
				}
				else if(bObjectClicked && false == bMouseActionPerformed && MouseButtons.Left == DraggingButtons)
				{
					// Only allow it in default editor mode
					if(IsDefaultMouseSelectionAllowed(editMode, mouseScreenPos, mouseWorldPos, e.Button, modifiers))
					{
						EditableObject objAtLocation = Editor.GetNextObjectAtLocation(mouseWorldPos);
						if(null != objAtLocation)
						{
							SelectObject(objAtLocation, modifiers);

							// Destroy this one if we need to
							if(false == objAtLocation.IsPersistent()) objAtLocation.Destroy();
						}
					}
				}
			}

			// Only the released button's bit is cleared. The press state resets once no buttons
			// remain.
			DraggingButtons &= ~e.Button;
			if(MouseButtons.None == DraggingButtons)
				ResetMouseClickState();

			SetColorOnSelectedObjects();
		}

		/// <summary>
		/// Returns every per-press flag and both drag anchors to their idle values. bBoxSelecting
		/// is left alone, so OnMouseUp can finish the box first.
		/// </summary>
		void ResetMouseClickState()
		{
			bObjectClicked = false;
			DraggingButtons = MouseButtons.None;
			bDraggedLastFrame = false;
			bMouseActionPerformed = false;
			bMouseDragEditPerformed = false;
			DragStartScreenPos = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
			DragStartWorldPos = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
		}

		

        /// <summary>
        /// CollEd receives the world mouse position on every move. While a button is held, the
        /// first phase takes the anchor and waits for the threshold, then starts a block draw, a
        /// translate transaction or a box selection. The second phase applies each move's delta:
        /// right or middle pans, and left goes to the tool or to the default updates. With no
        /// button held, the drag flag clears and the tool gets a hover.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
			base.OnMouseMove(e);
            Vector2 mouseScreenPos = GetMousePos();
            Vector2 mouseWorldPos = ConvertScreenPosToWorldPos(mouseScreenPos);
			CollEd.SetMousePos(mouseWorldPos);

			Editor.EEditMode editMode = Editor.GetEditor().GetEditMode();
			// A box selection may start only outside Draw mode, when the tool (if any) allows it,
			// and when the press has not already acted.
			bool bCanReshape = Editor.EEditMode.Draw != editMode && (null == CurrentTool || CurrentTool.IsBoxSelectingAllowed()) && false == bMouseActionPerformed;
			bool bRightDrag = 0 != (DraggingButtons & (MouseButtons.Right | MouseButtons.Middle));
			bool bLeftDrag = 0 != (DraggingButtons & (MouseButtons.Left));
			if(bLeftDrag | bRightDrag)
			{
				if(false == bDraggedLastFrame)
				{
					Vector2 screenMousePosDelta = mouseScreenPos - LastDragMouseScreenPos;
					Vector2 mouseWorldDelta = ConvertDeltaPosToWorldDelta(screenMousePosDelta);
					// The first moved sample after a press becomes the drag anchor, and the
					// threshold is tested from the next move onward.
					if (float.PositiveInfinity == DragStartScreenPos.X)
					{
						DragStartScreenPos = mouseScreenPos;
						DragStartWorldPos = mouseWorldPos;
					}
					else if (Vector2.Distance(DragStartScreenPos, mouseScreenPos) > 4.0f / Math.Min(ClientSize.Width, ClientSize.Height))
					{
						LastDragMouseScreenPos = mouseScreenPos;
						LastDragMouseWorldPos = mouseWorldPos;
						bDraggedLastFrame = true;

						// Just update new line if we're drawing lines
						if(Editor.EEditMode.Draw == editMode && bLeftDrag)
						{
							// Finish previous transaction
							FinishTransaction();

							// Starts a block at this point if none is being created, selects the
							// creation block, then calls UpdateBlockDrawing with the anchor, which
							// opens a transaction if none is open.
							if(false == Editor.CollEd.IsUserActivelyCreatingBlock()) Editor.CollEd.AddPointToCurrentCreationBlock(mouseWorldPos);
							Editor.SelectObject(Editor.CollEd.GetCurrentCreationBlock(), ESelectionUpdate.Replace);
							UpdateBlockDrawing(DragStartWorldPos);
						}

						// If tool is active, do nothing
						bool bToolActive = null != CurrentTool && CurrentTool.IsOperating();
						if(false == bToolActive)
						{
							// Opens one edit transaction when a left drag starts on an object in
							// Translate mode and none is open. Later moves translate the
							// selection, and mouse up finishes the transaction because
							// bMouseDragEditPerformed is set.
							if(Editor.EEditMode.Translate == editMode && bObjectClicked && false != bLeftDrag && null == CollEd.GetCurrentTransaction())
							{
								Editor.BeginEditTransaction();
								bMouseDragEditPerformed = true;
							}
							else if(bCanReshape && bLeftDrag)
							{
								UpdateBoxSelection(mouseScreenPos);
							}
						}
					}
				}
				else
				{
					Vector2 screenMousePosDelta = mouseScreenPos - LastDragMouseScreenPos;
					Vector2 mouseWorldDelta = ConvertDeltaPosToWorldDelta(screenMousePosDelta);

					bool shouldUpdateLastWorldPosition = true;
					if(bRightDrag)
					{
						// The screen delta is converted at the current zoom, so the pan moves the
						// camera by world units.
						Camera.Data.SetTranslation(Camera.Data.GetTranslation() + new Vector3(mouseWorldDelta, 0.0f));
					}
					else if(bLeftDrag)
					{
						bool bShouldRunDefaultBehavior = true;
						if(null != CurrentTool)
						{
							if(CurrentTool.ProcessMouseDrag(this, mouseScreenPos, mouseWorldPos, e.Button, DragStartScreenPos, screenMousePosDelta, DragStartWorldPos, mouseWorldDelta))
							{
								bShouldRunDefaultBehavior = false;
							}
						}

						if(bShouldRunDefaultBehavior)
						{
							// An ongoing box selection takes priority over translating or drawing,
							// whatever the mode.
							if(IsBoxSelecting())
							{
								UpdateBoxSelection(mouseScreenPos);
							}
							else if(Editor.EEditMode.Translate == editMode)
							{
								Editor.TranslateSelection(mouseWorldDelta);
							}
							else if(Editor.EEditMode.Draw == editMode)
							{
								UpdateBlockDrawing(mouseWorldPos);
							}
						}
					}

					if(shouldUpdateLastWorldPosition)
					{
						// Moving the previous sample forward every move keeps the deltas
						// incremental, so each event applies only the movement since the last one.
						LastDragMouseScreenPos = mouseScreenPos;
						LastDragMouseWorldPos = mouseWorldPos;
					}
				}
			}
			else
			{
				// Clear dragging state
				bDraggedLastFrame = false;

				// Hover is forwarded only when the event reports no buttons.
				if(null != CurrentTool && MouseButtons.None == e.Button)
                {
                    CurrentTool.ProcessMouseHover(this, mouseScreenPos, mouseWorldPos);
                }
            }

			SetColorOnSelectedObjects();
			Editor.UpdateSelectedImagesBoxes();
		}

		/// <summary>
		/// Gives the tool a hover with fresh positions, so tools receive hovers both here and on
		/// moves with no button held.
		/// </summary>
		protected override void OnMouseHover(EventArgs e)
		{
            if(null != CurrentTool)
            {
				Vector2 mouseScreenPos = GetMousePos();
				Vector2 mouseWorldPos = ConvertScreenPosToWorldPos(mouseScreenPos);
                CurrentTool.ProcessMouseHover(this, mouseScreenPos, mouseWorldPos);
            }
		}

		/// <summary>
		/// Ends any open transaction and clears the press state, so the next press starts from idle
		/// values.
		/// </summary>
		protected override void OnLostFocus(EventArgs e)
		{
			FinishTransaction();
			ResetMouseClickState();
		}

        /// <summary>
        /// Only the sign of Delta counts, so each event is one step: zoom is multiplied or divided
        /// by 1.1, for example 0.5 becomes 0.55 or about 0.4545. Only zooming out recomputes the
        /// grid step, because a lower zoom raises the minimum spacing and the step may need to
        /// grow.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
			const float offsetRate = 1.1f;
			bool bZoomIn = e.Delta > 0;
			float CurrentZoom = Camera.Data.GetZoom();
			Vector2 Dimensions = new Vector2(Width, Height);
			if(bZoomIn)
			{
				Camera.Data.SetZoom(CurrentZoom * offsetRate, Dimensions);
			}
			else
			{
				Camera.Data.SetZoom(CurrentZoom * (1.0f / offsetRate), Dimensions);
				SetGridSizeStep(GridSizeStep); // Only update grid size on zoom out
			}

			OnZoom();
        }

		/// <summary>
		/// A double click closes the block under construction before the base handler runs.
		/// </summary>
		protected override void OnDoubleClick(EventArgs e)
		{
			CloseCurrentCreationBlock();
			base.OnDoubleClick(e);
		}

		/// <summary>
		/// Resizes the current tool's widget to DefaultWidgetScale / zoom. It also refreshes the
		/// marker size of every block and vertex in the undo system, matched by exact type.
		/// </summary>
		void OnZoom()
		{
			if(null != CurrentTool)
			{
				CurrentTool.SetSize(DefaultWidgetScale / Camera.Data.GetZoom());
			}

			foreach(System.Collections.DictionaryEntry undoableObject in UndoSystem.GetUndoSystem())
			{
				var UndType = undoableObject.Value.GetType();
				if(typeof(EditableCollisionBlock) == UndType)
				{
					((EditableCollisionBlock)undoableObject.Value).RefreshVertexSize();
				}
				else if(typeof(EditableCollisionVertex) == UndType)
				{
					((EditableCollisionVertex)undoableObject.Value).RefreshSize();
				}
			}
		}

		/// <summary>
		/// world = screen / zoom + camera origin (x, y). Example: zoom 2, origin (10,5) and screen
		/// (4,−2) give (12,4). The Y axis is not flipped.
		/// </summary>
		public Vector2 ConvertScreenPosToWorldPos(Vector2 screenPos)
		{
			// Set up world position
			Vector2 worldPos = screenPos / Camera.Data.GetZoom();
			Vector3 CamOrigin = Camera.Data.GetOrigin();
			worldPos += new Vector2(CamOrigin.X, CamOrigin.Y);
			return worldPos;
		}

		/// <summary>
		/// Same scaling but without the origin, because the origin cancels out in a difference of
		/// two positions.
		/// </summary>
		protected Vector2 ConvertDeltaPosToWorldDelta(Vector2 screenPos)
		{
			// Set up world position
			Vector2 worldPos = screenPos / Camera.Data.GetZoom();
			return worldPos;
		}

		/// <summary>
		/// Only X decides which end becomes topLeft, and Y keeps the order the drag produced. Each
		/// call redraws the box and reselects by it. It also marks the press as acted, so the click
		/// and mouse-up handlers skip their default selection changes.
		/// </summary>
		protected void UpdateBoxSelection(Vector2 mouseScreenPos)
		{
			// Update box selection bounds & draw it
			bBoxSelecting = true;
			Vector2 worldEndPoint = ConvertScreenPosToWorldPos(mouseScreenPos);
			Vector2 worldTopLeft, worldBottomRight;
			if(DragStartWorldPos.X < worldEndPoint.X)
			{
				worldTopLeft = DragStartWorldPos;
				worldBottomRight = worldEndPoint;
			}
			else
			{
				worldTopLeft = worldEndPoint;
				worldBottomRight = DragStartWorldPos;
			}
			DrawBoxSelectionWidget(worldTopLeft, worldBottomRight, Color.Red);
			Editor.BoxSelectObjects(worldTopLeft, worldBottomRight);

			bMouseActionPerformed = true;
		}

		protected bool IsBoxSelecting()
		{
			return bBoxSelecting;
		}

		/// <summary>
		/// Clears the flag and empties the box's polygon list. DrawBoxSelectionWidget adds the
		/// polygon again next time because it checks for an empty list.
		/// </summary>
		protected void FinishBoxSelect()
		{
			bBoxSelecting = false;
			if(null != SelectionBoxProxy)
			{
				SelectionBoxProxy.Polygons.Count = 0;
			}
		}

		/// <summary>
		/// Hides any earlier menu, asks the editor for options at the world position, and shows a
		/// new menu at the cursor only when options exist. All items share one handler, which
		/// passes the item's Text back to the editor, so option texts identify the action.
		/// </summary>
		protected void DisplayRightClickMenuIfContextualOptionsAvailable(Vector2 mouseScreenPos, Vector2 mouseWorldPos)
		{
			// Hide any pre-existing menu
			if(null != RightClickMenu)
			{
				RightClickMenu.Hide();
			}

			DynamicArray<ToolStripMenuItem> MenuOptions = GetEditorRightClickContextualOptions(mouseWorldPos);
			if(null == MenuOptions || 0 == MenuOptions.Count) return;
			RightClickMenu = new ContextMenuStrip();
			EventHandler handleIt = new EventHandler(RightClickMenu_Click);
			foreach(ToolStripMenuItem item in MenuOptions)
			{
				item.Click += handleIt;
				RightClickMenu.Items.Add(item);
			}
			RightClickMenu.Show(ContextMenuStrip.MousePosition);
		}

		protected DynamicArray<ToolStripMenuItem> GetEditorRightClickContextualOptions(Vector2 mouseWorldPos)
		{
			return Editor.GetRightClickContextualOptions(mouseWorldPos);
		}

		protected void RightClickMenu_Click(object sender, EventArgs args)
		{
			// ToolStripMenuItem derives from ToolStripDropDownItem, so the items added above pass
			// this cast.
			ToolStripDropDownItem pressedOption = (ToolStripDropDownItem)sender;
			Editor.OnRightClickOption(pressedOption.Text);
		}

		protected void AddPointToCurrentCreationBlock(Vector2 point)
		{
			CollEd.AddPointToCurrentCreationBlock(point);
		}

		/// <summary>
		/// Makes sure a creation block exists, seeded with the drag anchor, and opens a transaction
		/// if none is open. It then forwards the mouse position and flags the drag edit so mouse up
		/// finishes the transaction.
		/// </summary>
		protected void UpdateBlockDrawing(Vector2 mouseWorldPos)
		{
			if(false == CollEd.IsUserActivelyCreatingBlock())
			{
				CollEd.AddPointToCurrentCreationBlock(DragStartWorldPos);
			}

			// Emplace undo/redo-able block if it doesn't exist
			if(false == Editor.IsTransacting()) Editor.BeginEditTransaction();
			CollEd.UpdateBlockDrawing(mouseWorldPos);
			bMouseDragEditPerformed = true;
		}

		/// <summary>
		/// When a block is closed, the pivot is re-centred on the selection.
		/// </summary>
		protected bool CloseCurrentCreationBlock()
		{
			bool newBlockClosed = CollEd.CloseCurrentCreationBlock();
			if(newBlockClosed)
			{
				SetPivotLocationBasedOnSelectedObjects();
			}

			return newBlockClosed;
		}

		public void ToggleEditModeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			ToggleEditMode();
		}

		public void ToggleEditMode()
		{
			Editor.GetEditor().ToggleEditMode();
			OnEditModeChanged();
		}

		public void ToggleEditTargetAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			ToggleEditTarget();
		}

		public void ToggleEditTarget()
		{
			Editor.GetEditor().ToggleEditTarget();
			OnEditTargetChanged();
		}

		public void ToggleToolSpaceAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			ToggleToolSpace();
		}

		/// <summary>
		/// The tool is updated only when one exists and is not mid-operation. A tool caught
		/// mid-operation picks up the new flag at its next RefreshTool, through
		/// SetCurrentToolTransform.
		/// </summary>
		public void ToggleToolSpace()
		{
			// Just toggle local space if we don't have a current tool
			bToolInLocalSpace = !bToolInLocalSpace;

			if(null == CurrentTool || CurrentTool.IsOperating()) return;

			// Set current tool to local transformation space
			CurrentTool.SetInLocalSpace(bToolInLocalSpace);

			// Refresh tool
			RefreshTool();
		}

		/// <summary>
		/// This goes to the editor directly, even when a tool is current, unlike FinishTransaction.
		/// </summary>
		public void CloseCurrentCreationBlockAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			// Finish edit transaction but don't destroy selected block
			Editor.FinishEditTransaction();

			// Actually close block
			CloseCurrentCreationBlock();
		}

		protected void DeleteCurrent()
		{
			Editor.DeleteCurrent();
		}

		/// <summary>
		/// Escape both stops block creation and empties the selection.
		/// </summary>
		public void DeselectAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			CollEd.StopCreatingBlock();
			Editor.ClearSelectedObjects();
		}

		public void DeleteCurrentAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			DeleteCurrent();
		}

		/// <summary>
		/// A tool that is mid-operation is finished first, so the undo system steps back from a
		/// closed state.
		/// </summary>
		public void UndoAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
            if (null != CurrentTool && CurrentTool.IsOperating())
            {
                CurrentTool.FinishOperation(this);
            }
            UndoSystem.GetUndoSystem().Undo();
		}

		public void RedoAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			if(null != CurrentTool && CurrentTool.IsOperating())
			{
				CurrentTool.FinishOperation(this);
			}
			UndoSystem.GetUndoSystem().Redo();
		}

		public void CopyAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			GetEditor().CopyToClipboard(Editor.GetClipboardIndex());
		}
		public void PasteAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			// Paste is given the camera origin as its position rather than the mouse position.
			GetEditor().PasteFromClipboard(Editor.GetClipboardIndex(), Camera.Data.GetOrigin());
		}

		public void Clipboard1Action(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			Editor.SetClipboardIndex(0);
		}
		public void Clipboard2Action(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			Editor.SetClipboardIndex(1);
		}
		public void Clipboard3Action(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			Editor.SetClipboardIndex(2);
		}
		public void GridSizeIncreaseAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			SetGridSizeStep(GridSizeStep + 1);
		}
		public void GridSizeDecreaseAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			SetGridSizeStep(GridSizeStep - 1);
		}

		public void SetSelectionTypeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			// The offset from D1 gives the target: D1 → 0, D2 → 1, D3 → 2, D4 → 3. keys must be
			// the bare digit key, and ESelectionTarget's order must match the bindings.
			CollisionEditor.ESelectionTarget newSelection = (CollisionEditor.ESelectionTarget)((int)keys - (int)Keys.D1);
			CollEd.SetSelectionTargetType(newSelection);
			RefreshButtons();
		}
		public void SetDrawEditModeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			SetEditMode(Editor.EEditMode.Draw);
		}
		public void SetTranslateEditModeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			SetEditMode(Editor.EEditMode.Translate);
		}
		public void SetRotateEditModeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			SetEditMode(Editor.EEditMode.Rotate);
		}
		public void SetScaleEditModeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			SetEditMode(Editor.EEditMode.Scale);
		}
		public void SetCuttingEditModeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			SetEditMode(Editor.EEditMode.Cutting);
		}

        public void SetFreeTransformEditModeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
        {
            SetEditMode(Editor.EEditMode.FreeTransform);
        }
		public void SetUniversalToolAEditModeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			SetEditMode(Editor.EEditMode.UniversalToolA);
		}

		public void SetUniversalToolBEditModeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			SetEditMode(Editor.EEditMode.UniversalToolB);
		}
		protected void ExtrudeClosedShapeAction(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			CollEd.ExtrudeCurrentCreationBlock(0.0f);
		}

		/// <summary>
		/// Same effect as ToggleGrid: snapping flips, and turning it on also shows the grid.
		/// </summary>
		public void ToggleSnapToGrid(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			CollEd.bSnapToGrid = !CollEd.bSnapToGrid;
			bShowGrid |= CollEd.bSnapToGrid;
		}

		/// <summary>
		/// Changes visibility only, so snapping can stay on while the grid is hidden.
		/// </summary>
		public void ToggleGridVisibility(Keys keys, MouseButtons mouseButtons, Vector2 MousePos)
		{
			bShowGrid = !bShowGrid;
		}

		private void SetEditMode(Editor.EEditMode editMode)
		{
			Editor.GetEditor().SetEditMode(editMode);
			OnEditModeChanged();
		}

		/// <summary>
		/// Finishing the transaction before RefreshTool swaps CurrentTool means the open operation
		/// is closed by the outgoing tool. The press state is reset in between so no flags leak
		/// into the new mode.
		/// </summary>
		private void OnEditModeChanged()
		{
			Cursor = Editor.GetDefaultCursor();

			FinishTransaction();
			ResetMouseClickState();
			RefreshTool();

			if(Parent.GetType() == typeof(ViewportForm))
			{
				ViewportForm parentForm = (ViewportForm)Parent;
				parentForm.OnEditModeChanged();

			}
			RefreshButtons();
		}

		private void SetEditTarget(Editor.EEditTarget editTarget)
		{
			Editor.GetEditor().SetEditTarget(editTarget);
			OnEditTargetChanged();
		}

		/// <summary>
		/// Runs the same sequence as OnEditModeChanged but tells the parent that the edit target
		/// changed.
		/// </summary>
		private void OnEditTargetChanged()
		{
			Cursor = Editor.GetDefaultCursor();

			FinishTransaction();
			ResetMouseClickState();
			RefreshTool();

			if(Parent.GetType() == typeof(ViewportForm))
			{
				ViewportForm parentForm = (ViewportForm)Parent;
				parentForm.OnEditTargetChanged();

			}
			RefreshButtons();
		}

		public bool IsTransformationInLocalSpace()
		{
			return bToolInLocalSpace;
		}


		/// <summary>
		/// Public and writable. ToggleCameraProjectionType keeps Camera.Data.bOrthoProjection as
		/// its inverse, but a direct write leaves the camera unchanged.
		/// </summary>
		public bool bIsUsingPerspectiveCamera = false;

		/// <summary>
		/// After the projection flag flips, SetZoom is called with the unchanged zoom and the
		/// control's size, the same call the wheel uses.
		/// </summary>
		public void ToggleCameraProjectionType()
		{
			// Toggle camera behavior
			bIsUsingPerspectiveCamera = !bIsUsingPerspectiveCamera;
			Camera.Data.bOrthoProjection = !bIsUsingPerspectiveCamera;
			Vector2 Dimensions = new Vector2(Width, Height);
			Camera.Data.SetZoom(Camera.Data.GetZoom(), Dimensions);

			// Refresh button display values
			RefreshButtons();
		}

		public bool IsUsingPerspectiveCamera()
		{
			return bIsUsingPerspectiveCamera;
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.ResumeLayout(false);

		}

		#endregion
    }
}
