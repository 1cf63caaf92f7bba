/*
 * Combines a ScaleTool, a RotateTool and a yellow uniform-scale ring into one manipulator that has
 * no widget of its own. Each mouse event goes first to the scaler, then the rotator, then the
 * ring, and only then to plain selection dragging, which moves the selection and the tool
 * together. RefreshTransform gives all three parts this tool's Transform. In local space, a drag
 * handled by a part copies that part's transform back, so the other parts follow. bOperating
 * latches true while any part operates, and only FinishOperation or a handled mouse-up clears it.
 */
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2DEditor
{
    public class ScrotateTool : EditorViewportTool
    {
        //--------------------------------------------------------------------------------------
        private ScaleTool Scaler;
        private RotateTool Rotator;
        private CircleWidget UniformScaleWidget;

        //--------------------------------------------------------------------------------------
        public ScrotateTool(float size) : base(null)
        {
            // Only the composite accepts clicks on level objects; both parts are created below
            // with this turned off.
            bAcceptClickingOnLevelObject = true;
            Scaler = new ScaleTool(size);
            Scaler.bAcceptClickingOnLevelObject = false;
            Rotator = new RotateTool(size);
            Rotator.bAcceptClickingOnLevelObject = false;
            // The two angle ranges meet at PI/2 and together span 0 to 2PI, so the rotate ring and
            // the uniform-scale ring divide one circle between them.
            Rotator.SetAngles((float)(Math.PI / 2.0f), (float)(Math.PI * 2.0f));
            UniformScaleWidget = new CircleWidget(new Vector2(), size, 0.7f, 0.15f, new Color(250, 250, 0, 255));
            UniformScaleWidget.MinAngle = 0.0f;
            UniformScaleWidget.MaxAngle = (float)(Math.PI / 2.0f);
        }

        //////////////////////////////////////////////////////////////////////////
        public override void SetInLocalSpace(bool bLocal)
        {
            base.SetInLocalSpace(bLocal);
            Scaler.SetInLocalSpace(bLocal);
            Rotator.SetInLocalSpace(bLocal);
        }

        //--------------------------------------------------------------------------------------
        public override void Enable(EditorViewportControl viewport)
        {
            Scaler.Enable(viewport);
            Rotator.Enable(viewport);
            UniformScaleWidget.SetVisibility(true);
            base.Enable(viewport);
        }

        //--------------------------------------------------------------------------------------
        public override void Disable(EditorViewportControl viewport)
        {
            Scaler.Disable(viewport);
            Rotator.Disable(viewport);
            UniformScaleWidget.SetVisibility(false);
            base.Disable(viewport);
        }

        //////////////////////////////////////////////////////////////////////////
        public override bool IsOperating()
        {
            // This latches: once either part reports operating, it stays true after that part
            // stops, until FinishOperation or ProcessMouseUp clears it.
            bOperating = bOperating || Scaler.IsOperating() || Rotator.IsOperating();
            return bOperating;
        }

        //--------------------------------------------------------------------------------------
        public override void FinishOperation(EditorViewportControl viewport)
        {
            if(Scaler.IsOperating())
                Scaler.FinishOperation(viewport);
            if(Rotator.IsOperating())
                Rotator.FinishOperation(viewport);

            // Because IsOperating latches, this is true whenever a part was operating, so the base
            // operation is finished too; bOperating is cleared only afterwards.
            if(IsOperating())
                base.FinishOperation(viewport);
            UniformScaleWidget.bPressed = false;
            bOperating = false;
        }

        //////////////////////////////////////////////////////////////////////////
        public override void Draw(EditorViewportControl viewport)
        {
            // There is no widget of its own to draw, so drawing is left entirely to the parts.
            Scaler.Draw(viewport);
            Rotator.Draw(viewport);
            UniformScaleWidget.Draw(viewport);
        }

        //--------------------------------------------------------------------------------------
        protected override void RefreshTransform()
        {
            base.RefreshTransform();
            // Giving every part the same Transform keeps their widgets aligned; the ring takes it
            // by reference.
            Scaler.SetTransform(Transform);
            Rotator.SetTransform(Transform);
            UniformScaleWidget.SetTransform(ref Transform);
        }

        //////////////////////////////////////////////////////////////////////////
        public override bool ProcessMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // The order sets priority where hit areas overlap: scaler arrows, then the rotate
            // ring, then the uniform ring, then a plain click.
            if( Scaler.ProcessMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons) )
            {
                bOperating = true;
                return true;
            }
            if( Rotator.ProcessMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons) )
            {
                bOperating = true;
                return true;
            }
            if( UniformScaleWidget.IsPointInRing(mouseWorldPos) )
            {
                // The scaler never received this press, so its uniform mode is started directly.
                // Later drags then reach Scaler.ProcessMouseDrag with an Invalid drag axis.
                Scaler.StartUniformScaling(viewport, mouseScreenPos, mouseWorldPos);
                UniformScaleWidget.bPressed = true;
                UniformScaleWidget.bHovering = false;
                bOperating = true;
                return true;
            }
            if( DefaultAcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons) )
            {
                // MouseDownAction is empty in this class; the drag that follows is handled at the
                // end of ProcessMouseDrag while bOperating is set.
                BeginOperation(viewport, mouseScreenPos, mouseWorldPos);
                MouseDownAction(viewport, mouseScreenPos, mouseWorldPos, buttons);
                return true;
            }
            return false;
        }

        //////////////////////////////////////////////////////////////////////////
        public override bool ProcessMouseUp(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // The rotator is asked first here. A release handled by the scaler also ends a
            // uniform-scale press, so the ring's pressed state is cleared there.
            if( Rotator.ProcessMouseUp(viewport, mouseScreenPos, mouseWorldPos, buttons) )
            {
                bOperating = false;
                return true;
            }
            if( Scaler.ProcessMouseUp(viewport, mouseScreenPos, mouseWorldPos, buttons) )
            {
                UniformScaleWidget.bPressed = false;
                bOperating = false;
                return true;
            }

            // ok, we didnt stop operating yet... use default method
            if(IsOperating())
            {
                // Only a release that includes the left button ends an operation that neither part
                // handled.
                if(((int)MouseButtons.Left & (int)buttons) == (int)MouseButtons.Left)
                {
                    FinishOperation(viewport);
                    return true;
                }
            }
            return false;
        }

        //////////////////////////////////////////////////////////////////////////
        public override bool ProcessMouseHover(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            // All hover flags are cleared first, so at most one part is highlighted after the
            // checks below, which follow the same priority as presses.
            Scaler.ScaleWidget.SetHoverAxis(EAxis.Invalid);
            UniformScaleWidget.bHovering = false;
            Rotator.RotateWidget.bHovering = false;

            if( Scaler.ProcessMouseHover(viewport, mouseScreenPos, mouseWorldPos) )
                return true;
            if( Rotator.ProcessMouseHover(viewport, mouseScreenPos, mouseWorldPos) )
                return true;
            if( UniformScaleWidget.IsPointInRing(mouseWorldPos) )
            {
                UniformScaleWidget.bHovering = true;
                return true;
            }
            return false;
        }

        //////////////////////////////////////////////////////////////////////////
        public override bool ProcessMouseDrag(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, Vector2 dragStartScreenPos, Vector2 dragDeltaScreen, Vector2 dragStartWorldPos, Vector2 dragDeltaWorld)
        {
            if( Scaler.ProcessMouseDrag(viewport, mouseScreenPos, mouseWorldPos, buttons, dragStartScreenPos, dragDeltaScreen, dragStartWorldPos, dragDeltaWorld) )
            {
                // If they chose local space, then get our transform from the scaler (Scaler's transform determines our transform if this tool is operating in local space)
                if(bLocalSpace)
                {
                    // In local space, the scaler's transform becomes this tool's, and
                    // RefreshTransform passes it on to the rotator and the ring so they scale with
                    // the selection.
                    Transform = Scaler.GetTransform();
                    RefreshTransform();
                }
                return true;
            }
            if( Rotator.ProcessMouseDrag(viewport, mouseScreenPos, mouseWorldPos, buttons, dragStartScreenPos, dragDeltaScreen, dragStartWorldPos, dragDeltaWorld) )
            {
                // If they chose local space, then get our transform from the rotator (Rotator's transform determines our transform if this tool is operating in local space)
                if(bLocalSpace)
                {
                    // As with the scaler, the rotator's transform, advanced by its Rotate calls,
                    // is copied back and shared with the other parts.
                    Transform = Rotator.GetTransform();
                    RefreshTransform();
                }
                return true;
            }

            if (bOperating)
            {
                // A drag outside every widget moves the selection by the world-space delta and
                // moves the tool by the same amount so it stays over the selection. False is
                // returned even in this case.
                viewport.GetEditor().TranslateSelection(dragDeltaWorld);
                SetLocation(GetLocation() + dragDeltaWorld);
            }
            return false;
        }

        public override bool AcceptMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // A press is accepted if any part or plain selection would take it, checked in the
            // same order as ProcessMouseDown.
            return  Scaler.AcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons) ||
                    Rotator.AcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons) ||
                    UniformScaleWidget.IsPointInRing(mouseWorldPos) ||
                    DefaultAcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons);
        }

        //////////////////////////////////////////////////////////////////////////
        // Dont need to use these
        public override void MouseDownAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        { }
        public override void MouseUpAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        { }
        public override void MouseClickAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        { }
        public override void MouseHoverAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        { }
        public override void MouseDragAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, Vector2 dragStartScreenPos, Vector2 dragDeltaScreen, Vector2 dragStartWorldPos, Vector2 dragDeltaWorld)
        { }
    }
}
