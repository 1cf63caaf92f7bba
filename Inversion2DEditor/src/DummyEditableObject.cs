/*
 * An EditableObject that holds no state and does nothing. Translate, Transform and SetTransform
 * all return false, GetTransform always gives the identity matrix, and colour and highlight calls
 * are empty; the object is neither persistent nor selectable. Its parameterless constructor fits
 * the Activator.CreateInstance call that TransactionState.BeginTransaction uses to make snapshot
 * copies.
 */
namespace Inversion2DEditor
{
    public class DummyEditableObject : EditableObject
    {
        public DummyEditableObject()
            : base(true)
        {
        }

        #region Overrides
        /// <summary>
        /// Nothing is stored, so undo and redo need no follow-up.
        /// </summary>
        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
        }

        public override bool Translate(Microsoft.Xna.Framework.Vector3 translation)
        {
            return false;
        }
        public override bool Transform(Microsoft.Xna.Framework.Matrix transform)
        {
            return false;
        }
        public override bool SetTransform(Microsoft.Xna.Framework.Matrix transform)
        {
            return false;
        }
        public override Microsoft.Xna.Framework.Matrix GetTransform()
        {
            return Microsoft.Xna.Framework.Matrix.Identity;
        }
        public override void SetColor(Microsoft.Xna.Framework.Color color)
        {
        }
        public override void Highlight(Microsoft.Xna.Framework.Color color)
        {
        }
        public override void Unhighlight()
        {
        }
        public override bool IsPersistent()
        {
            return false;
        }
        public override bool IsSelectable()
        {
            return false;
        }
        public override void Refresh()
        {
        } 
        #endregion
    }
}
