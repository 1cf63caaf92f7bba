/*
 * Scales the editor selection using an arrow widget. Hovering picks the axis under the cursor, and
 * a press stores it as the drag axis and opens a continuous editor operation. Each drag then
 * builds a scale matrix about the widget origin and passes it to the editor through UpdateScaling.
 * An Invalid drag axis means uniform scaling by distance from the widget centre;
 * StartUniformScaling sets that mode directly instead of going through a press. FinishOperation
 * closes the continuous operation and clears the drag axis.
 */
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2DEditor
{
    public class ScaleTool : EditorViewportTool
    {
        public ArrowWidget ScaleWidget;

        //--------------------------------------------------------------------------------------
        public ScaleTool(float size) : base(new ArrowWidget(new Vector2(), size))
        {
            // HACK HACK: set this to true
            // This is needed because the rotate tool will be drawn over the change shape tool, also i dont see a reason to ever *not* use this
            // (its only nonpublic, not nonvirtual for now in case you need to modify the behavior in a derived class, but i dont see why).
            bAcceptClickingOnLevelObject = true;

            // Widget is the ArrowWidget passed to the base constructor, so this cast always
            // succeeds; ScaleWidget is the typed handle the rest of the class uses.
            ScaleWidget = (ArrowWidget)Widget;
        }

        //////////////////////////////////////////////////////////////////////////
        public override void SetInLocalSpace(bool bLocal)
        {
            base.SetInLocalSpace(bLocal);

            // Reset our transformation to be plain scaling again
            if(bLocal)
            {
                // Each row's length is that axis's scale whatever the rotation; e.g. a Right row
                // of (0, 2, 0) from a 90-degree turn with scale 2 has length 2 and is rewritten as
                // (2, 0, 0). Rotation is dropped and the translation row is left unchanged.
                Vector3 scaleVector = new Vector3(Transform.Right.Length(), Transform.Up.Length(), Transform.Forward.Length());

                Transform.Right   = (  new Vector3(1.0f, 0.0f, 0.0f) * scaleVector.X  );
                Transform.Up      = (  new Vector3(0.0f, 1.0f, 0.0f) * scaleVector.Y  );
                Transform.Forward = (  new Vector3(0.0f, 0.0f, 1.0f) * scaleVector.Z  );
            }
        }

        //////////////////////////////////////////////////////////////////////////
        public void StartUniformScaling(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            // Invalid makes MouseDragAction take the uniform branch; it is set before the
            // operation starts so no axis left from an earlier press is used by the first drag.
            ScaleWidget.SetDragAxis(EAxis.Invalid);

            BeginOperation(viewport, mouseScreenPos, mouseWorldPos);
            viewport.GetEditor().BeginContinuousOperation();
            bOperating = true;
        }

        //--------------------------------------------------------------------------------------
        public override void FinishOperation(EditorViewportControl viewport)
        {
            viewport.GetEditor().FinishContinuousOperation();
            // Cleared after the continuous operation ends so that a later uniform drag does not
            // inherit this axis.
            ScaleWidget.SetDragAxis(EAxis.Invalid);

            base.FinishOperation(viewport);
        }

        //////////////////////////////////////////////////////////////////////////
        public override bool ProcessMouseHover(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            EAxis hovering = ScaleWidget.GetAxisAtLocation(mouseWorldPos);
            ScaleWidget.SetHoverAxis(hovering);
            return hovering != EAxis.Invalid;
        }

        //////////////////////////////////////////////////////////////////////////
        public override bool AcceptMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // Any mouse button is accepted here, whereas RotateTool only accepts the left button.
            return  ScaleWidget.GetAxisAtLocation(mouseWorldPos) != EAxis.Invalid  ||
                    DefaultAcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons);
        }

        //--------------------------------------------------------------------------------------
        public override void MouseDownAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // If the press was accepted only through DefaultAcceptMouseDown, no axis is under the
            // mouse, so the axis stored here is Invalid and the drag scales uniformly.
            ScaleWidget.SetDragAxis(ScaleWidget.GetAxisAtLocation(mouseWorldPos));
            viewport.GetEditor().BeginContinuousOperation();
        }

        //////////////////////////////////////////////////////////////////////////
        public override void MouseUpAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
        }

        //////////////////////////////////////////////////////////////////////////
        public override void MouseClickAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
        }

        //////////////////////////////////////////////////////////////////////////
        public override void MouseHoverAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            ScaleWidget.SetHoverAxis( ScaleWidget.GetAxisAtLocation(mouseWorldPos) );
        }

        //////////////////////////////////////////////////////////////////////////
        public override void MouseDragAction(EditorViewportControl viewport,
                                             Vector2 mouseScreenPos, Vector2 mouseWorldPos,
                                             MouseButtons buttons,
                                             Vector2 dragStartScreenPos, Vector2 dragDeltaScreen,
                                             Vector2 dragStartWorldPos, Vector2 dragDeltaWorld)
        {
            Matrix widgetTransform = ScaleWidget.GetTransform();
            Matrix invWidgetTransform = ScaleWidget.GetInvTransform();
            EAxis dragAxis = ScaleWidget.GetDragAxis();
            Vector2 widgetLocation = ScaleWidget.GetLocation();

            // A factor of 1 is kept when the projected drag start is too close to the centre to
            // divide by, so the selection is left unchanged.
            float scale = 1.0f;
            Vector3 vScaleVector = new Vector3(0);

            if(dragAxis == EAxis.Invalid)
            {
                float startDistance     = (dragStartWorldPos - widgetLocation).Length();
                float endDistance       = (mouseWorldPos - widgetLocation).Length();

                // This is the ratio of distances from the widget centre, always measured from the
                // drag start, so it is the total factor since the press rather than a step. For
                // example, a start 2 units away and a mouse now 3 units away give 1.5. The 0.001
                // floor avoids dividing by zero when the press landed on the centre.
                scale = endDistance / Math.Max(startDistance, 0.001f);
                vScaleVector = new Vector3(scale);
            }
            else
            {
                Vector2 axisVector;
                if(dragAxis == EAxis.X_Axis)
                {
                    axisVector = new Vector2(widgetTransform.Right.X, widgetTransform.Right.Y);
                }
                else
                {
                    axisVector = new Vector2(widgetTransform.Up.X, widgetTransform.Up.Y);
                }

                //project the start and end onto the world axis (project position delta in world space onto widget axis)
                float startPointProjected   = Vector2.Dot(dragStartWorldPos - widgetLocation, axisVector);
                // Both points are projected onto the same axis row, so that row's length cancels
                // out of the ratio. Dragging past the centre to the other side gives a negative
                // factor, which mirrors the selection.
                float endPointProjected     = Vector2.Dot(mouseWorldPos - widgetLocation, axisVector);

                //scale is end / start, but must check for zero start to avoid NaNs
                if( Math.Abs(startPointProjected) > 0.001f )
                    scale = endPointProjected / startPointProjected;

                if(dragAxis == EAxis.X_Axis)
                    vScaleVector = new Vector3(scale, 1.0f, 1.0f);
                else if(dragAxis == EAxis.Y_Axis)
                    vScaleVector = new Vector3(1.0f, scale, 1.0f);
            }

            //Create a matrix scaled on the new and concat
            Matrix scaleMat = Matrix.CreateScale(vScaleVector);

            // See note in RotateTool::MouseDrag about how to validate and perform the transform
            Matrix newTransform = invWidgetTransform * scaleMat * widgetTransform;
            // With XNA's row-vector order, the product moves points into widget space, scales them
            // along the widget axes and moves them back, so scaling happens about the widget
            // origin.
            viewport.GetEditor().UpdateScaling(newTransform);
        }
    }
}
