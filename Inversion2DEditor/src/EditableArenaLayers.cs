/*
 * Exposes an arena's layer settings as an EditableObject so they can be edited through the
 * transaction system. Layers is marked editable and copy-transactable. Update writes it back to
 * the arena, Refresh reads the arena's value into it, and PostUndoRedo calls Update so a restored
 * value reaches the arena. The object is persistent but not selectable, and most members in its
 * not-supported region throw NotImplementedException.
 */
using System;
using Microsoft.Xna.Framework;

namespace Inversion2DEditor
{
    public class EditableArenaLayers : EditableObject
    {
        /// <summary>
        /// Layer data.
        /// </summary>
        private Inversion2D.Arena EditedArena;

        /// <summary>
        /// Layers for this arena.
        /// </summary>
        [GameWork.Editable( bCopyTransactable = true )]
        public Inversion2D.ArenaLayers Layers;

        // Stub functions that just use the EditableObject default dispatch. ////////////////////


        public EditableArenaLayers(Inversion2D.Arena arena)
            : base(true)
        {
            EditedArena = arena;
            Layers = arena.Layers;
        }
        /// <summary>
        /// Leaves EditedArena unset, though Update and Refresh dereference it; the parameterless
        /// form suits the Activator.CreateInstance call in TransactionState.BeginTransaction.
        /// </summary>
        public EditableArenaLayers()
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
            // Pushes the edited value into the arena; without this, changes made through the
            // editor would stay on this object only.
            EditedArena.Layers = Layers;
        }
        public override void Refresh()
        {
            // Pulls the arena's current value back, the reverse of Update.
            Layers = EditedArena.Layers;
        }

        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            Update();
        }

        #region PasteableEditorObject Interface (Not Supported)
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
        public override void SetColor(Microsoft.Xna.Framework.Color color)
        {
            throw new NotImplementedException();
        }
        public override Microsoft.Xna.Framework.Matrix GetTransform()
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
        public override bool Translate(Microsoft.Xna.Framework.Vector2 translation)
        {
            // The 2D overload defers to the base class instead of throwing like the 3D one.
            return base.Translate(translation);
        }

        public override bool Translate(Microsoft.Xna.Framework.Vector3 translation)
        {
            throw new NotImplementedException();
        }
        #endregion
    }

}
