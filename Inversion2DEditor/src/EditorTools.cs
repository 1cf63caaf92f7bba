/*
 * Defines the mouse-driven tool model for editor viewports. Callers feed mouse events to a tool's
 * Process methods, which first ask an Accept method and call the matching Action only if it
 * agrees. An accepted press opens an operation: the tool snapshots its transform and the editor
 * begins an edit transaction. The matching release runs the release action and closes that
 * transaction, so drags in between fall inside it. Each tool keeps a transform with a cached
 * inverse and pushes it to an optional pivot widget. ObjectSelectionTool skips the transaction
 * steps and instead picks one object of a given type, storing it in a receiving control's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;
using GameWork.Input;
using GameWork.Graphics;


namespace Inversion2DEditor
{
    /// <summary>
    /// Base for viewport tools. Subclasses supply the press test and the Action handlers, while the
    /// Process methods fix the order Accept, Begin, Action, Finish. bOperating records whether a
    /// press has been accepted and not yet released.
    /// </summary>
    public abstract class EditorViewportTool
    {
        /// <summary>
        /// Current tool transform. Every setter below rewrites it and then calls RefreshTransform,
        /// which keeps InvTransform its inverse and hands it to the widget.
        /// </summary>
        protected Matrix Transform;
        protected Matrix InvTransform;
        /// <summary>
        /// Snapshot of Transform and InvTransform taken by CaptureState when an operation starts,
        /// so drag handlers can work from the starting pose. ReleaseState resets both to identity.
        /// </summary>
        protected Matrix TransformAtOperationStart;
        protected Matrix InvTransformAtOperationStart;
        /// <summary>
        /// Optional. A null widget makes UsesPivot false and turns the widget calls in Enable,
        /// Disable, Draw and RefreshTransform into no-ops.
        /// </summary>
        protected PivotWidget Widget;

        /// <summary>
        /// Read only by DefaultAcceptMouseDown. When false, that helper refuses every press; when
        /// true, bActionRequiresObjectAlreadySelected decides whether the object under the cursor
        /// must already be selected.
        /// </summary>
        public bool bAcceptClickingOnLevelObject;
        public bool bActionRequiresObjectAlreadySelected = true;
        public bool bLocalSpace;

        /// <summary>
        /// Set by an accepted press and cleared by FinishOperation or by a refused release.
        /// AcceptMouseUp, AcceptMouseClick and ProcessMouseDrag all gate on it.
        /// </summary>
        protected bool bOperating;

        //-------------------------------------
        // abstract functions

        public abstract void MouseDownAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons);
        public abstract void MouseUpAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons);
        public abstract void MouseClickAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons);
        public abstract void MouseHoverAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos);
        public abstract void MouseDragAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, Vector2 dragStartScreenPos, Vector2 dragDeltaScreen, Vector2 dragStartWorldPos, Vector2 dragDeltaWorld);
        public abstract bool AcceptMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons);

        //-------------------------------------
        // public methods

        public EditorViewportTool(PivotWidget widget)
        {
            Widget = widget;
            bOperating = false;

            // start with an identify transform
            Transform = Matrix.Identity;
            InvTransform = Matrix.Identity;
        }

        public virtual void SetInLocalSpace(bool bLocal)
        {
            bLocalSpace = bLocal;
        }

        public bool IsInLocalSpace()
        {
            return bLocalSpace;
        }

        public virtual void Enable(EditorViewportControl viewport)
        {
            // Clears any start snapshot left from an earlier operation before the widget is
            // attached to the viewport's scene and shown.
            ReleaseState(viewport);
            bOperating = false;

            if (null != Widget)
            {
                Widget.SetScene(viewport.GetScene());
                Widget.SetVisibility(true);
            }
        }

        public virtual void Disable(EditorViewportControl viewport)
        {
            // Closing an operation still in progress ends its edit transaction, so switching tools
            // mid-drag does not leave a transaction open.
            if (IsOperating())
                FinishOperation(viewport);

            if (null != Widget)
            {
                Widget.DestroyVisuals();
                Widget.SetVisibility(false);
            }
        }

        public virtual void Draw(EditorViewportControl viewport)
        {
            if (null != Widget)
            {
                Widget.Draw(viewport);
            }
        }

        public virtual bool IsOperating()
        {
            return bOperating;
        }

        public virtual bool IsBoxSelectingAllowed()
        {
            return true;
        }

        public virtual bool UsesPivot()
        {
            return null != Widget;
        }

        public virtual bool IsDefaultMouseSelectionAllowed(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, KeyboardInput.EModifier modifiers)
        {
            return true;
        }

        public virtual bool IsSelectAndDragAllowed()
        {
            return true;
        }

        protected virtual void RefreshTransform()
        {
            // Recomputed on every change, so InvTransform matches Transform after any setter.
            Matrix.Invert(ref Transform, out InvTransform);
            if (null != Widget)
                Widget.SetTransform(ref Transform);
        }

        public void SetLocation(Vector2 location)
        {
            // Only the translation row is replaced, so rotation and scale are kept; Z is set to 0.
            Vector3 transformedLocation = new Vector3(location, 0);
            Transform.Translation = transformedLocation;
            RefreshTransform();
        }

        public void SetSize(float size)
        {
            // unlike the changing orientation, changing size must transform
            //  on both local and world space coordinates
            float originalSize = Transform.Right.Length();
            // The length of the Right axis is taken as the current size, and all three axes are
            // scaled by the same ratio, so unequal axis lengths keep their proportions. For
            // example, a Right length of 2 and a size of 6 give a ratio of 3, so an Up of length 4
            // becomes 12.
            float sizeRatio = size / originalSize;
            Transform.Right *= sizeRatio;
            Transform.Up *= sizeRatio;
            Transform.Forward *= sizeRatio;
            RefreshTransform();
        }

        public void Rotate(float angle)
        {
            // Builds a rotation of angle radians about Z and combines it into Transform through
            // the helper, then refreshes the inverse and the widget.
            Matrix r = Matrix.CreateRotationZ(angle);
            MatrixHelpers.ApplyTransformCenteredAroundOrigin(ref Transform, ref r);
            RefreshTransform();
        }

        public void SetOrientation(Matrix orientation)
        {
            // Per-axis lengths are kept and only directions are taken from orientation, whose own
            // scale and translation are ignored. For example, with Right of length 2, an
            // orientation Right of (0,3,0) yields (0,2,0). The translation of Transform is
            // untouched.
            Vector3 size = new Vector3(Transform.Right.Length(), Transform.Up.Length(), Transform.Forward.Length());
            Transform.Right = Vector3.Normalize(orientation.Right) * size.X;
            Transform.Up = Vector3.Normalize(orientation.Up) * size.Y;
            Transform.Forward = Vector3.Normalize(orientation.Forward) * size.Z;
            RefreshTransform();
        }

        public void SetTransform(Matrix transform)
        {
            Transform = transform;
            RefreshTransform();
        }

        public Matrix GetTransform()
        {
            return Transform;
        }

        public Vector2 GetLocation()
        {
            // Drops the Z component.
            Vector3 t = Transform.Translation;
            return new Vector2(t.X, t.Y);
        }

        //------------------------------
        // event processing methods

        // return: the (windows forms) message was handled locally
        // returning true will stop the message from being sent to
        //   its default handling routine
        public virtual bool ProcessCmdKey(EditorViewportControl viewport, ref System.Windows.Forms.Message msg, Keys keyData)
        {
            return false;
        }

        public virtual bool ProcessMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // The snapshot and edit transaction are opened before MouseDownAction runs, so the
            // action sees the starting transform and its edits fall inside the transaction.
            if (AcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, buttons))
            {
                BeginOperation(viewport, mouseScreenPos, mouseWorldPos);
                MouseDownAction(viewport, mouseScreenPos, mouseWorldPos, buttons);
                // Set here as well as in BeginOperation because ObjectSelectionTool overrides
                // BeginOperation without setting the flag.
                bOperating = true;
                return true;
            }

            return false;
        }

        public virtual bool ProcessMouseUp(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // With the default AcceptMouseUp, this passes only after an accepted press.
            // FinishOperation then resets the snapshot, closes the transaction and clears
            // bOperating.
            if (AcceptMouseUp(viewport, mouseScreenPos, mouseWorldPos, buttons))
            {
                MouseUpAction(viewport, mouseScreenPos, mouseWorldPos, buttons);
                FinishOperation(viewport);
                
                return true;
            }
            else
            {
                // A refused release still clears the flag, so later drags and clicks are not
                // routed to the tool.
                bOperating = false;
                return false;
            }
        }

        public virtual bool ProcessMouseClick(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // By default, a click reaches MouseClickAction only while an operation is open.
            if (AcceptMouseClick(viewport, mouseScreenPos, mouseWorldPos, buttons))
            {
                MouseClickAction(viewport, mouseScreenPos, mouseWorldPos, buttons);
                return true;
            }

            return false;
        }

        public virtual bool ProcessMouseHover(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            // Hover reuses the press test with a left button, that is, whether a left press here
            // would be accepted. Only then does the tool's hover action run; otherwise the
            // editor's default cursor is restored.
            if (AcceptMouseDown(viewport, mouseScreenPos, mouseWorldPos, MouseButtons.Left))
            {
                MouseHoverAction(viewport, mouseScreenPos, mouseWorldPos);
                return true;
            }
            else
            {
                viewport.Cursor = viewport.GetEditor().GetDefaultCursor();
                return false;
            }
        }

        public virtual bool ProcessMouseDrag(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, Vector2 dragStartScreenPos, Vector2 dragDeltaScreen, Vector2 dragStartWorldPos, Vector2 dragDeltaWorld)
        {
            // Drags are delivered only between an accepted press and its release. The drag start
            // and deltas come from the caller in both screen and world space.
            if (IsOperating())
            {
                MouseDragAction(viewport, mouseScreenPos, mouseWorldPos, buttons, dragStartScreenPos, dragDeltaScreen, dragStartWorldPos, dragDeltaWorld);
                return true;
            }

            return false;
        }

        //-------------------------------------
        // protected methods

        protected bool DefaultAcceptMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // Helper that subclasses can use as their AcceptMouseDown. With clicking on objects
            // disabled, every press is refused without a lookup.
            if (!bAcceptClickingOnLevelObject)
                return false;

            Editor editor = viewport.GetEditor();
            bool bAccept = false;

            // Example: with bActionRequiresObjectAlreadySelected true (the default), a press on an
            // unselected object is refused and a press on a selected one is accepted. With it
            // false, any object under the cursor is accepted. Empty space is refused either way.
            EditableObject clickedObject = editor.GetFirstObjectAtLocation(mouseWorldPos);
            if (null != clickedObject)
            {
                if (viewport.GetEditor().IsSelected(clickedObject) || !bActionRequiresObjectAlreadySelected)
                    bAccept = true;
                    
                // The hit object is destroyed when it reports itself non-persistent; acceptance
                // has already been decided, so the result does not depend on the object surviving.
                if (!clickedObject.IsPersistent())
                    clickedObject.Destroy();
            }

            return bAccept;
        }

        public virtual bool AcceptMouseUp(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // Default: accept a release only if a press opened an operation.
            return IsOperating();
        }

        public virtual bool AcceptMouseClick(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            return IsOperating();
        }

        //-------------------------------------
        // protected methods

        protected virtual void BeginOperation(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            // The snapshot is taken first, then the editor transaction is begun.
            CaptureState(viewport, mouseScreenPos, mouseWorldPos);
            viewport.GetEditor().BeginEditTransaction();

            bOperating = true;
        }

        public virtual void FinishOperation(EditorViewportControl viewport)
        {
            // ReleaseState is called with null here, so overrides must not rely on the viewport
            // argument when an operation ends.
            ReleaseState(null);
            viewport.GetEditor().FinishEditTransaction();
            bOperating = false;
        }

        protected virtual void CaptureState(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            // The base snapshot covers only the tool transform; overrides can record additional
            // state.
            TransformAtOperationStart = Transform;
            InvTransformAtOperationStart = InvTransform;
        }

        protected virtual void ReleaseState(EditorViewportControl viewport)
        {
            TransformAtOperationStart = Matrix.Identity;
            InvTransformAtOperationStart = Matrix.Identity;
        }

    }


    /// <summary>
    /// Picks one object whose type can be cast to ObjectType and reports it through Receiver.Tag. A
    /// press is accepted on such an object, and the release must land on the same object. Then the
    /// pick is written into the Tag, highlighted, and the following hover calls count down the
    /// highlight before the arena viewport refreshes its tool.
    /// </summary>
    public class ObjectSelectionTool : EditorViewportTool
    {
        public Type ObjectType;
        public Control Receiver;
        /// <summary>
        /// The pending pick between press and release, and the highlighted pick afterwards.
        /// </summary>
        private EditableObject SelectedObject;
        private Color SelectionColor = Color.Green;
        /// <summary>
        /// 0 while a pick is pending or none exists. It is set to 1 when a pick is confirmed and
        /// then advanced by each hover call.
        /// </summary>
        private int NumHighlightTicksPassed;
        private int HighlightTickDuration = 15;  // ticks to keep the picked object highlighted

        /// <summary>
        /// No widget is passed, so this tool has no pivot and UsesPivot is false.
        /// </summary>
        public ObjectSelectionTool(Type type, Control receiver) : base(null)
        {
            ObjectType = type;
            Receiver = receiver;
        }

        //-------------------------------
        // virtual methods

        // keep it false to allow for the default mouse selection of main editor types
        public virtual bool IsMouseDownSelectionAllowed(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, KeyboardInput.EModifier modifiers)
        {
            return false;
        }
        

        //-------------------------------
        // overridden methods

        private void ClearSelectedObject()
        {
            // The tick count is reset even when nothing is held, returning the tool to its waiting
            // state.
            NumHighlightTicksPassed = 0;
            if (null == SelectedObject) return;

            // A non-persistent pick is destroyed as it is dropped.
            if (!SelectedObject.IsPersistent())
                SelectedObject.Destroy();
            SelectedObject = null;
        }

        public override void MouseDownAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // The object under the cursor is kept only if its type can be cast to ObjectType; any
            // other non-persistent hit is destroyed.
            EditableObject obj = viewport.GetEditor().GetFirstObjectAtLocation(mouseWorldPos);
            if (null != obj && TypeHelpers.TypeCanCastTo(obj.GetType(), ObjectType))
            {
                SelectedObject = obj;
                NumHighlightTicksPassed = 0;
            }
            else if (null != obj && !obj.IsPersistent())
                obj.Destroy();
        }

        public override void MouseUpAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            viewport.Cursor = Editor.GetEditor().GetDefaultCursor();

            // There is nothing to confirm without a pending pick. A nonzero tick count means a
            // pick is already in its highlight phase, so further releases are ignored until that
            // phase ends.
            if (null == SelectedObject || 0 != NumHighlightTicksPassed)
                return;

            EditableObject objectUnderMouse = viewport.GetEditor().GetFirstObjectAtLocation(mouseWorldPos);
            // Releasing over a different object or over empty space cancels the pick.
            if (objectUnderMouse != SelectedObject)
            {
                ClearSelectedObject();
                return;
            }

            // Receiver.Tag must already hold a KeyValuePair<Type, Object>, or the unboxing cast
            // throws. The key is kept and only the value is replaced with the picked object.
            KeyValuePair<Type, Object> tag = (KeyValuePair<Type, Object>)Receiver.Tag;
            Receiver.Tag = new KeyValuePair<Type, Object>(tag.Key, SelectedObject);
            SelectedObject.Highlight(SelectionColor);
            // Starts the highlight countdown that MouseHoverAction advances.
            NumHighlightTicksPassed = 1;
        }

        public override void MouseClickAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
        }

        public override void MouseHoverAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            // Shows the translation cursor while hovering with no confirmed pick; during the
            // highlight phase the default cursor is shown instead.
            viewport.Cursor = Editor.GetEditor().GetTranslationCursor();

            if (null == SelectedObject || 0 == NumHighlightTicksPassed) return;
            viewport.Cursor = Editor.GetEditor().GetDefaultCursor();

            // keep the level object highlighted if towards the beginning
            if (++NumHighlightTicksPassed < HighlightTickDuration)
                return;

            // Worked count: the tick is 1 after confirmation and each hover adds one, so the 14th
            // hover call brings it to 15 and reaches this point. The highlight is then set back to
            // the editor's selection colour or removed, depending on whether the object is
            // selected.
            Editor editor = viewport.GetEditor();
            if (editor.IsSelected(SelectedObject))
                SelectedObject.Highlight(editor.CollEd.SelectedColor);
            else
                SelectedObject.Unhighlight();
            
            // ClearSelectedObject may destroy a non-persistent pick, so it runs after the
            // highlight is restored.
            ClearSelectedObject();

            // This cast requires the viewport to be an ArenaEditorViewportControl; any other
            // viewport type throws here.
            ArenaEditorViewportControl arenaViewport = (ArenaEditorViewportControl)viewport;
            arenaViewport.RefreshTool();
        }

        public override void MouseDragAction(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons, Vector2 dragStartScreenPos, Vector2 dragDeltaScreen, Vector2 dragStartWorldPos, Vector2 dragDeltaWorld)
        {
        }

        public override bool AcceptMouseDown(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos, MouseButtons buttons)
        {
            // Every press is accepted while a pick is pending or highlighted.
            if (null != SelectedObject)
                return true;

            EditableObject obj = viewport.GetEditor().GetFirstObjectAtLocation(mouseWorldPos);
            if (null != obj)
            {
                bool isSameType = TypeHelpers.TypeCanCastTo(obj.GetType(), ObjectType);
                // The type check is taken before a non-persistent hit is destroyed.
                if (!obj.IsPersistent())
                    obj.Destroy();

                return isSameType;
            }

            return false;
        }

        /// <summary>
        /// Together with the empty FinishOperation below, no edit transaction is opened or closed.
        /// The operating flag set by ProcessMouseDown is not cleared by a release either.
        /// </summary>
        protected override void BeginOperation(EditorViewportControl viewport, Vector2 mouseScreenPos, Vector2 mouseWorldPos)
        {
            // don't need to do any of the transaction stuff here
        }

        // don't need to do any of the transaction stuff here
        public override void FinishOperation(EditorViewportControl viewport)
        {
        }
    }
}
