using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2DEditor
{
    public class RotateTool : EditorViewportTool
    {
        //--------------------------------------------------------------------------------------
        public CircleWidget RotateWidget;
        private float LastRotationAngle;

        //--------------------------------------------------------------------------------------
        public RotateTool(float size) : base( new CircleWidget(new Vector2(), size, 0.7f, 0.1f, new Color(0, 140, 0, 255)) )
        {
            // HACK HACK: set this to true
            // This is needed because the rotate tool will be drawn over the change shape tool, also i dont see a reason to ever *not* use this
            // (its only nonpublic, not nonvirtual for now in case you need to modify the behavior in a derived class, but i dont see why).
            bAcceptClickingOnLevelObject = true;
            bActionRequiresObjectAlreadySelected = false;
            RotateWidget = (CircleWidget)Widget;
        }

        //--------------------------------------------------------------------------------------
        public void SetAngles(float min, float max)
        {
            RotateWidget.MinAngle = min;
            RotateWidget.MaxAngle = max;
        }

        //--------------------------------------------------------------------------------------
        public override void Enable(EditorViewportControl viewport)
        {
            base.Enable(viewport);
            LastRotationAngle = 0;
        }

        //--------------------------------------------------------------------------------------
        public override void FinishOperation(EditorViewportControl viewport)
        {
            RotateWidget.bPressed = false;
            viewport.GetEditor().FinishContinuousOperation();
            base.FinishOperation(viewport);
        }

        //--------------------------------------------------------------------------------------
        public override bool ProcessMouseHover(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            if(RotateWidget.IsPointInRing(mouseWorldPos))
            {
                RotateWidget.bHovering = true;
                return true;
            }
            RotateWidget.bHovering = false;
            return false;
        }

        //--------------------------------------------------------------------------------------
        public override bool AcceptMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // Only a lone left button starts a rotation; a chord including other buttons is
            // refused.
            return  (MouseButtons.Left == buttons) &&
                    (RotateWidget.IsPointInRing(mouseWorldPos) || DefaultAcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons));
        }

        //--------------------------------------------------------------------------------------
        public override void MouseDownAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            LastRotationAngle = 0;
            RotateWidget.bPressed = true;
            RotateWidget.bHovering = false;

            viewport.GetEditor().BeginContinuousOperation();
        }

        //--------------------------------------------------------------------------------------
        public override void MouseUpAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            //Left button is released
            if(((int)MouseButtons.Left & (int)buttons) == (int)MouseButtons.Left)
                RotateWidget.bPressed = false;
        }

        //--------------------------------------------------------------------------------------
        public override void MouseClickAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
        }

        //--------------------------------------------------------------------------------------
        public override void MouseHoverAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            RotateWidget.bHovering = false;
            if(RotateWidget.IsPointInRing(mouseWorldPos))
                RotateWidget.bHovering = true;
        }

        //--------------------------------------------------------------------------------------
        public override void MouseDragAction(EditorViewportControl viewport,
                                             Vector2 mouseScreenPos, Vector2 mouseWorldPos,
                                             MouseButtons buttons,
                                             Vector2 dragStartScreenPos, Vector2 dragDeltaScreen,
                                             Vector2 dragStartWorldPos, Vector2 dragDeltaWorld)
        {
            Vector2 widgetLocation = Widget.GetLocation();
            Matrix widgetTransform = Widget.GetTransform();

            // For the rotate widget, the arc from the start pos to the mouse pos should be intersected with the center to determine the rotation angle
            Vector2 startVector     = dragStartWorldPos - widgetLocation;
            double startAngle       = Math.Atan2(startVector.Y, startVector.X);
            Vector2 mouseVector     = mouseWorldPos - widgetLocation;
            double mouseAngle       = Math.Atan2(mouseVector.Y, mouseVector.X);
            // The angle is measured from where the drag started, not from the last frame, so each
            // drag event applies the full rotation from the start.
            float rotAngle          = (float)(mouseAngle - startAngle);

            //Create a matrix rotated on the new and concat
            // This is how we get a matrix which rotates around the location of our widget's local origin
            Matrix newTransform = Matrix.Invert(widgetTransform) * Matrix.CreateRotationZ(rotAngle) * widgetTransform;
            // Will return false if moving the object with this transform would cause it to intersect itself
            if(viewport.GetEditor().ApplyTransform(newTransform))
            {
                if (bLocalSpace)
                {
                    // Add our new rotation to our previous rotation
                    Rotate(rotAngle - LastRotationAngle);
                }
                // This is updated only when the editor accepts the transform, so a refused frame's
                // angle is included in the next accepted delta.
                LastRotationAngle = rotAngle;
            }
        }
    }
}
