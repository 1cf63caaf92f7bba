/*
 * Keeps a rectangle widget fitted around the editor's current selection and turns left-button
 * drags on its handles into corner scaling, edge scaling or rotation of that selection. On enable
 * and on every draw, UpdateBoundingBox takes the transform of the first collision block or
 * animating sprite in the selection, maps each selected point into that transform's local frame
 * and sizes the widget to the min and max of those points. A mouse down on a handle begins an
 * operation, records the handle and its opposite anchor point and opens a continuous editor
 * operation. Drags are routed by handle range to MultiTransform helpers that use the transform
 * captured at operation start, and a left-button release closes both operations.
 */
using System.Windows.Forms;
using GameWork;
using GameWork.Input;
using Microsoft.Xna.Framework;
using Inversion2D;
using GameWork.Graphics;

namespace Inversion2DEditor
{
public class FreeTransformTool:EditorViewportTool
{
	/// <summary>
	/// Handle grabbed at mouse down; it is reset to None on mouse up, click and hover, and while it
	/// is None MouseDragAction does nothing.
	/// </summary>
	private FreeTransformWidget.EClickableElement DragElement = FreeTransformWidget.EClickableElement.None;
	/// <summary>
	/// World-space anchor opposite the grabbed handle, set once per mouse down by SetDragOrigin and
	/// used as the pivot for edge scaling and rotation.
	/// </summary>
	private Vector2 DragOrigin = new Vector2();

	/// <summary>
	/// The widget starts with zero vectors; its real rectangle comes from UpdateBoundingBox.
	/// </summary>
	public FreeTransformTool(float size)
		: base(new FreeTransformWidget(new Vector2(), new Vector2(), new Vector2(), 1, new Color(250, 250, 0, 255)))
	{
		bAcceptClickingOnLevelObject = true;
	}

public override void SetInLocalSpace(bool bLocal)
{
	base.SetInLocalSpace(bLocal);
}
	public override void Enable(EditorViewportControl viewport)
	{
		// The box is refitted before the widget is shown, so it does not appear with the rectangle
		// left from an earlier selection.
		UpdateBoundingBox(viewport);
		((FreeTransformWidget)Widget).SetVisibility(true);
		base.Enable(viewport);
	}

	public override void Disable(EditorViewportControl viewport)
	{
		((FreeTransformWidget)Widget).SetVisibility(false);
		base.Disable(viewport);
	}

	public override bool IsOperating()
	{
		return bOperating;
	}

	public override void FinishOperation(EditorViewportControl viewport)
	{
		// Only an active operation closes the editor's continuous operation, pairing with
		// BeginContinuousOperation in MouseDownAction; the pressed flag and bOperating are cleared
		// in every case.
		if (IsOperating())
		{
			viewport.GetEditor().FinishContinuousOperation();
			base.FinishOperation(viewport);
		}
		((FreeTransformWidget)Widget).bPressed = false;
		bOperating = false;
	}

	public override void Draw(EditorViewportControl viewport)
	{
		// Refitted every frame so the rectangle follows selection changes and the edits made by a
		// drag.
		UpdateBoundingBox(viewport);
		((FreeTransformWidget)Widget).Draw(viewport);
	}

	private void UpdateBoundingBox(EditorViewportControl viewport)
	{
		// The first block or sprite in the selection sets the box orientation, and every later
		// object is measured in that frame. Vertices and edges never set it, so a selection
		// holding only those keeps the previous Transform.
		bool bFoundTransform = false;
		DynamicArray<EditableObject> selectedObjects = viewport.GetEditor().GetSelectedObjects();
		// Extremes start inverted so the first point sets both corners; if no point is added they
		// stay at these values and are reset below.
		Vector2 minPoint = new Vector2(float.MaxValue, float.MaxValue);
		Vector2 maxPoint = new Vector2(float.MinValue, float.MinValue);

		//Determine bounding box vertices of our selection
		for(int i = 0; i < selectedObjects.Count; ++i)
		{
			EditableObject editableObject = selectedObjects[i];
			System.Type type = editableObject.GetType();
			if(typeof(EditableCollisionBlock) == type)
			{
				EditableCollisionBlock block = (EditableCollisionBlock)editableObject;

				if( !bFoundTransform )
				{
					SetTransform(block.TransformMatrix);
					bFoundTransform = true;
				}

				for(int point = 0; point < block.ControlPoints.Count; ++point)
				{
					// Control points are block-local, so they are taken to world space here, and
					// UpdateBoundingBoxForPoint then maps them into the box frame.
					Vector2 vertLocation = new Vector2(block.ControlPoints[point].X, block.ControlPoints[point].Y);
					vertLocation = Vector2.Transform(vertLocation, block.TransformMatrix);

					UpdateBoundingBoxForPoint(ref minPoint, ref maxPoint, vertLocation);
				}
			}
			else if(typeof(EditableCollisionVertex) == type)
			{
				EditableCollisionVertex vert = (EditableCollisionVertex) editableObject;
				// A vertex adds one point: its owning block's control point at its index, in world
				// space.
				EditableCollisionBlock owningBlock = vert.GetOwningBlock();
				int index = vert.GetVertexIndex();

				Vector2 vertLoc = new Vector2(owningBlock.ControlPoints[index].X, owningBlock.ControlPoints[index].Y);
				vertLoc = Vector2.Transform(vertLoc, owningBlock.TransformMatrix);

				UpdateBoundingBoxForPoint(ref minPoint, ref maxPoint, vertLoc);
			}
			else if(typeof(EditableCollisionEdge) == type)
			{
				EditableCollisionEdge edge = (EditableCollisionEdge) editableObject;

				// An edge adds both of its endpoints, each looked up through its own owning block.
				EditableCollisionVertex vert = edge.Start;
				EditableCollisionBlock owningBlock = vert.GetOwningBlock();
				int index = vert.GetVertexIndex();
				Vector2 vertLoc = new Vector2(owningBlock.ControlPoints[index].X, owningBlock.ControlPoints[index].Y);
				vertLoc = Vector2.Transform(vertLoc, owningBlock.TransformMatrix);

				UpdateBoundingBoxForPoint(ref minPoint, ref maxPoint, vertLoc);

				vert = edge.End;
				owningBlock = vert.GetOwningBlock();
				index = vert.GetVertexIndex();
				vertLoc = new Vector2(owningBlock.ControlPoints[index].X, owningBlock.ControlPoints[index].Y);
				vertLoc = Vector2.Transform(vertLoc, owningBlock.TransformMatrix);

				UpdateBoundingBoxForPoint(ref minPoint, ref maxPoint, vertLoc);
			}
			else if(typeof(EditableSprite2DAnimating) == type)
			{
				EditableSprite2DAnimating sprite = (EditableSprite2DAnimating)editableObject;
				if( !bFoundTransform )
				{
					SetTransform(sprite.TransformMatrix);
					bFoundTransform = true;
				}

				Sprite2DAnimating spriteData = sprite.Sprite;

				// The sprite is measured as a unit square centred on its local origin, with
				// corners at plus or minus 0.5 on each axis, taken through the sprite's transform.
				Vector2 topLeft = Vector2.Transform(new Vector2(+0.5f, +0.5f), sprite.TransformMatrix);
				UpdateBoundingBoxForPoint(ref minPoint, ref maxPoint, topLeft);

				Vector2 topRight = Vector2.Transform(new Vector2(+0.5f, -0.5f), sprite.TransformMatrix);
				UpdateBoundingBoxForPoint(ref minPoint, ref maxPoint, topRight);

				Vector2 bottomRight = Vector2.Transform(new Vector2(-0.5f, -0.5f), sprite.TransformMatrix);
				UpdateBoundingBoxForPoint(ref minPoint, ref maxPoint, bottomRight);

				Vector2 bottomLeft = Vector2.Transform(new Vector2(-0.5f, +0.5f), sprite.TransformMatrix);
				UpdateBoundingBoxForPoint(ref minPoint, ref maxPoint, bottomLeft);
			}
		}

		//Adjust our bounding box extremes
		if(float.MaxValue == minPoint.X)
		{
			minPoint = new Vector2();
		}
		if(float.MinValue == maxPoint.X)
		{
			maxPoint = new Vector2();
		}


		//Refresh our widget
		((FreeTransformWidget)Widget).SetRectangle(minPoint, maxPoint);
		((FreeTransformWidget)Widget).SetVisibility(minPoint.X < float.MaxValue);
	}

	private void UpdateBoundingBoxForPoint(ref Vector2 bottomLeft, ref Vector2 topRight, Vector2 point)
	{
		// InvTransform takes the world point into the box frame. With an identity transform,
		// points (1,2) and (3,-1) give bottomLeft (1,-1) and topRight (3,2).
		point = Vector2.Transform(point, InvTransform);

		bottomLeft.X = System.Math.Min(bottomLeft.X, point.X);
		bottomLeft.Y = System.Math.Min(bottomLeft.Y, point.Y);

		topRight.X = System.Math.Max(topRight.X, point.X);
		topRight.Y = System.Math.Max(topRight.Y, point.Y);
	}

	protected override void RefreshTransform()
	{
		// After the base refresh, the widget gets the same Transform, so its drawing and hit
		// testing use the frame the box was built in.
		base.RefreshTransform();
		((FreeTransformWidget)Widget).SetTransform(ref Transform);
	}

	public override bool ProcessMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
	{
		// BeginOperation runs before MouseDownAction, which then records the handle and opens the
		// editor's continuous operation.
		if(AcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons))
		{
			BeginOperation(viewport, mouseScreenPos, mouseWorldPos);
			MouseDownAction(viewport, mouseScreenPos, mouseWorldPos, buttons);
			return true;
		}
		return false;
	}

	public override bool IsDefaultMouseSelectionAllowed(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, KeyboardInput.EModifier modifiers)
	{
		// Default selection is allowed only when the click misses every handle, so grabbing a
		// handle leaves the selection unchanged.
		return !AcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons);
	}

	public override bool ProcessMouseUp(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
	{
		// Only a release that includes the left button ends a drag; FinishOperation runs before
		// MouseUpAction resets the handle and cursor.
		if(IsOperating() && (buttons & MouseButtons.Left) == MouseButtons.Left)
		{
			FinishOperation(viewport);
			MouseUpAction(viewport, mouseScreenPos, mouseWorldPos, buttons);
			return true;
		}
		return false;
	}

	public override bool AcceptMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
	{
		FreeTransformWidget.EClickableElement element = ((FreeTransformWidget)Widget).GetElementAtLocation(mouseWorldPos);
		// The button test is an equality, so a left press combined with any other button is
		// rejected.
		return element != FreeTransformWidget.EClickableElement.None && buttons == MouseButtons.Left;
	}

	public override void MouseDownAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
	{
		DragElement = ((FreeTransformWidget)Widget).GetElementAtLocation(mouseWorldPos);
		SetDragOrigin(DragElement);
		SetMouseCursorForElement(viewport, DragElement);
		viewport.GetEditor().BeginContinuousOperation();
	}

	public override void MouseUpAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
	{
		DragElement = FreeTransformWidget.EClickableElement.None;
		viewport.Cursor = viewport.GetEditor().GetDefaultCursor();
	}

	/// <summary>
	/// Each anchor is the point opposite the handle: corner or rotator i anchors at corner (i+2)%4,
	/// and edge i at corner (i+3)%4, so Edge0 uses corner 3 and Edge1 uses corner 0. None leaves
	/// DragOrigin unchanged.
	/// </summary>
	private void SetDragOrigin(FreeTransformWidget.EClickableElement element)
	{
		FreeTransformWidget widget = ((FreeTransformWidget)Widget);

		switch (element)
		{
		case FreeTransformWidget.EClickableElement.Corner0:
		case FreeTransformWidget.EClickableElement.CornerRotator0:
			DragOrigin = widget.GetCornerLocation(2);
			break;
		case FreeTransformWidget.EClickableElement.Corner1:
		case FreeTransformWidget.EClickableElement.CornerRotator1:
			DragOrigin = widget.GetCornerLocation(3);
			break;
		case FreeTransformWidget.EClickableElement.Corner2:
		case FreeTransformWidget.EClickableElement.CornerRotator2:
			DragOrigin = widget.GetCornerLocation(0);
			break;
		case FreeTransformWidget.EClickableElement.Corner3:
		case FreeTransformWidget.EClickableElement.CornerRotator3:
			DragOrigin = widget.GetCornerLocation(1);
			break;
		case FreeTransformWidget.EClickableElement.Edge0:
			DragOrigin = widget.GetCornerLocation(3);
			break;
		case FreeTransformWidget.EClickableElement.Edge1:
			DragOrigin = widget.GetCornerLocation(0);
			break;
		case FreeTransformWidget.EClickableElement.Edge2:
			DragOrigin = widget.GetCornerLocation(1);
			break;
		case FreeTransformWidget.EClickableElement.Edge3:
			DragOrigin = widget.GetCornerLocation(2);
			break;
		}
	}

	private void SetMouseCursorForElement(EditorViewportControl viewport, FreeTransformWidget.EClickableElement element)
	{
		Editor editor = viewport.GetEditor();
		// The range tests depend on each group of four enum values being contiguous; any value
		// outside the groups and None gets the cross cursor.
		if (element >= FreeTransformWidget.EClickableElement.Corner0 && element <= FreeTransformWidget.EClickableElement.Corner3)
		{
			viewport.Cursor = editor.GetScalingCursor();
		}
		else if (element >= FreeTransformWidget.EClickableElement.CornerRotator0 && element <= FreeTransformWidget.EClickableElement.CornerRotator3)
		{
			viewport.Cursor = editor.GetRotationCursor();
		}
		else if (element >= FreeTransformWidget.EClickableElement.Edge0 && element <= FreeTransformWidget.EClickableElement.Edge3)
		{
			viewport.Cursor = editor.GetTranslationCursor();
		}
		else if (element == FreeTransformWidget.EClickableElement.None)
		{
			viewport.Cursor = editor.GetDefaultCursor();
		}
		else
		{
			viewport.Cursor = Cursors.Cross;
		}
	}

	public override void MouseClickAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
	{
		DragElement = FreeTransformWidget.EClickableElement.None;
	}

	public override void MouseHoverAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
	{
		// During a drag, hovering changes nothing, so the mode and cursor set at mouse down stay.
		if(IsOperating())
		{
			return;
		}

		Editor editor = viewport.GetEditor();
		if(editor.GetEditMode() != Editor.EEditMode.FreeTransform)
		{
			editor.SetEditMode(Editor.EEditMode.FreeTransform);
		}

		DragElement = FreeTransformWidget.EClickableElement.None;

		FreeTransformWidget.EClickableElement element = ((FreeTransformWidget)Widget).GetElementAtLocation(mouseWorldPos);

		SetMouseCursorForElement(viewport, element);
	}

	public override void MouseDragAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons,
		Vector2 dragStartScreenPos, Vector2 dragDeltaScreen, Vector2 dragStartWorldPos, Vector2 dragDeltaWorld)
	{
		// Dispatch by enum range; None, or any value outside the three groups, does nothing.
		if( DragElement >= FreeTransformWidget.EClickableElement.Corner0 && DragElement <= FreeTransformWidget.EClickableElement.Corner3 )
		{
			DragCorner(DragElement, viewport, buttons, dragStartWorldPos, mouseWorldPos);
		}
		else if( DragElement >= FreeTransformWidget.EClickableElement.Edge0 && DragElement <= FreeTransformWidget.EClickableElement.Edge3 )
		{
			DragEdge(DragElement, viewport, buttons, dragStartWorldPos, mouseWorldPos);
		}
		else if( DragElement >= FreeTransformWidget.EClickableElement.CornerRotator0 && DragElement <= FreeTransformWidget.EClickableElement.CornerRotator3 )
		{
			RotateCorner(DragElement, viewport, buttons, dragStartWorldPos, mouseWorldPos);
		}
	}

	private void DragCorner(FreeTransformWidget.EClickableElement corner, EditorViewportControl viewport, MouseButtons buttons,
		Vector2 dragStartWorldPos, Vector2 mouseWorldPos)
	{
		// The corner index comes from the enum offset and scaling pivots on the opposite corner,
		// so Corner1 scales about corner 3. Holding Shift asks for uniform factors.
		int cornerID = (int)DragElement - (int)FreeTransformWidget.EClickableElement.Corner0;
		Vector2 scalingOffset = ((FreeTransformWidget)Widget).GetCornerLocation((cornerID + 2) % 4);

		Vector2 scaleFactors = MultiTransform.GetMouseDragScaleFactors(scalingOffset, dragStartWorldPos, mouseWorldPos, ShouldDoUniformScaling(), InvTransformAtOperationStart, TransformAtOperationStart);
		MultiTransform.ScaleSelection(viewport.GetEditor(), scaleFactors, scalingOffset, InvTransformAtOperationStart, TransformAtOperationStart);
	}

	private void DragEdge(FreeTransformWidget.EClickableElement corner, EditorViewportControl viewport, MouseButtons buttons,
		Vector2 dragStartWorldPos, Vector2 mouseWorldPos)
	{
		int edgeID = (int)DragElement - (int)FreeTransformWidget.EClickableElement.Edge0;
		// Edge direction per index: 0 gives (0,-1), 1 gives (1,0), 2 gives (0,1), 3 gives (-1,0).
		// For edgeID 2, neg is -1, X is (2%2)*-1 = 0 and Y is (3%2)*1 = 1.
		float neg = (edgeID < 2) ? 1.0f : -1.0f;
		Vector2 dir = new Vector2((edgeID%2)*neg, ((edgeID+1)%2)*-neg);
		ScaleSelection_Directional(viewport, dir, dragStartWorldPos, mouseWorldPos);
	}

	private void RotateCorner(FreeTransformWidget.EClickableElement corner, EditorViewportControl viewport, MouseButtons buttons,
		Vector2 dragStartWorldPos, Vector2 mouseWorldPos)
	{
		// Rotation pivots on DragOrigin, the corner opposite the grabbed rotator.
		MultiTransform.RotateSelection(viewport, DragOrigin, dragStartWorldPos, mouseWorldPos, InvTransformAtOperationStart, TransformAtOperationStart);
	}

	private bool ShouldDoUniformScaling()
	{
		KeyboardInput.EModifier modifiers = KeyboardInput.GetModifiers();
		// Modifiers are read on every drag step, so pressing or releasing Shift mid-drag switches
		// scaling mode at once.
		bool bDoUniformScaling = (modifiers & KeyboardInput.EModifier.Shift) != 0;
		return bDoUniformScaling;
	}

	public void ScaleSelection_Directional(EditorViewportControl viewport, Vector2 dir, Vector2 dragStartWorldPos, Vector2 mouseWorldPos)
	{
		// Non-uniform factors about DragOrigin, measured from the drag start using the transforms
		// captured at operation start.
		Vector2 scaleFactor = MultiTransform.GetMouseDragScaleFactors(DragOrigin, dragStartWorldPos, mouseWorldPos, false, InvTransformAtOperationStart, TransformAtOperationStart);
		// Multiplying by dir keeps only the axis of the grabbed edge, and the absolute values drop
		// the sign that dir adds. Factors (1.3,0.8) with dir (0,-1) give (0,-0.8), then (0,0.8).
		Vector2 finalScale = scaleFactor * dir;

		finalScale.X = System.Math.Abs(finalScale.X);
		finalScale.Y = System.Math.Abs(finalScale.Y);

		// A zero component, whether from the masked axis or a real zero factor, becomes 1 so that
		// axis is left unscaled. (0,0.8) becomes (1,0.8), scaling Y alone.
		if(finalScale.X == 0)
		{
			finalScale.X = 1;
		}
		if(finalScale.Y == 0)
		{
			finalScale.Y = 1;
		}

		MultiTransform.ScaleSelection(viewport.GetEditor(), finalScale, DragOrigin, InvTransformAtOperationStart, TransformAtOperationStart);
	}
}

}
