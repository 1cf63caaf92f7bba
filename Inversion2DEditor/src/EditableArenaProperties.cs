/*
 * Exposes an arena's properties as a persistent, non-selectable editable object so the editor's
 * property and undo machinery can change them. The constructor takes the arena's Properties value.
 * Update writes the field back onto the arena, and Refresh reads it in again. PostUndoRedo calls
 * Update, so a value restored by undo or redo reaches the arena. Most transform and color members
 * throw NotImplementedException, highlighting does nothing, and the Vector2 Translate defers to
 * the base class.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;
using Inversion2D;

namespace Inversion2DEditor
{
    public class EditableArenaProperties : EditableObject
    {
        #region members
        private Arena EditedArena;
        /// <summary>
        /// The editor changes this field, not the arena directly, so edits reach the arena only
        /// when Update runs.
        /// </summary>
        [Editable(bCopyTransactable = true)]
        public ArenaProperties Properties;
        #endregion

        #region IEditableObject implementation
        public EditableArenaProperties(Arena arena)
            : base(true)
        {
            EditedArena = arena;
            Properties = arena.Properties;
        }

        /// <summary>
        /// Leaves EditedArena and Properties unset. Update and Refresh both read EditedArena, so it
        /// must be assigned before either runs.
        /// </summary>
        public EditableArenaProperties()
            : base(true)
        {
        }
        public override bool IsPersistent()
        {
            return true;
        }
        public override bool IsSelectable()
        {
            return false;
        }
        public override void Update()
        {
            base.Update();

            // The base update runs first, then the edited value is copied onto the arena, the
            // reverse of Refresh.
            EditedArena.Properties = Properties;
        }
        public override void Refresh()
        {
            Properties = EditedArena.Properties;
        }
        #endregion

        #region IUndoRedoable implementation
        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            Update();   // Write changes out to model
        }
        #endregion

        #region IEditable implementation
        public override bool Equals(EditableObject obj)
        {
            throw new NotImplementedException();
        }
        public override void Highlight(Color color)
        {
        }
        public override void Unhighlight()
        {
        }
        public override void SetColor(Color color)
        {
            throw new NotImplementedException();
        }
        public override Matrix GetTransform()
        {
            throw new NotImplementedException();
        }
        public override bool SetTransform(Matrix transform)
        {
            throw new NotImplementedException();
        }
        public override bool Transform(Matrix transform)
        {
            throw new NotImplementedException();
        }
        public override bool Translate(Vector2 translation)
        {
            return base.Translate(translation);
        }
        public override bool Translate(Vector3 translation)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
