namespace Inversion2DEditor
{
    /// <summary>
    /// Holds a copy of each edited object's starting state, plus its last valid transform, while an
    /// edit is in progress.
    /// </summary>
    public class TransactionState
    {
        /// <summary>
        /// States to manage for each transaction object, so in-progress transactions are not
        /// constructed with skewed values.
        /// </summary>
        public TransactionObjectState[] CurrentTransactionStates;

        /// <summary>
        /// Test whether or not a transaction is in progress.
        /// </summary>
        public bool IsActive()
        {
            // Non-null only between BeginTransaction and FinishTransaction.
            return (null != CurrentTransactionStates);
        }
        /// <summary>
        /// Initialize the transaction state blocks.
        /// </summary>
        public void BeginTransaction(GameWork.DynamicArray<EditableObject> transactionObjects)
        {
            CurrentTransactionStates = new TransactionObjectState[transactionObjects.Count];
            for (int i = 0; i < transactionObjects.Count; i++)
            {
                EditableObject obj = transactionObjects[i];
                System.Type objType = obj.GetType();
                // Each edited type needs a public parameterless constructor, or Activator throws.
                CurrentTransactionStates[i].InitialState = (EditableObject)System.Activator.CreateInstance(objType);
                Transaction.CopyObject(objType, obj, CurrentTransactionStates[i].InitialState);
            }
        }

        /// <summary>
        /// Finish the current transaction.
        /// </summary>
        public void FinishTransaction(EditableObject[] transactionObjects, int count)
        {
            // The objects passed in are ignored; finishing only drops the saved states.
            CurrentTransactionStates = null;
        }
        /// <summary>
        /// Finish the current transaction.
        /// </summary>
        public void FinishTransaction(GameWork.DynamicArray<EditableObject> transactionObjects)
        {
            FinishTransaction(transactionObjects.Data, transactionObjects.Count);
        }

        /// <summary>
        /// The index is the object's position in the list given to BeginTransaction; calling this
        /// with no active transaction throws.
        /// </summary>
        public void UpdateTransform(int objectIndex, Microsoft.Xna.Framework.Matrix transform)
        {
            CurrentTransactionStates[objectIndex].LastValidTransform = transform;
        }
        public Microsoft.Xna.Framework.Matrix GetTransform(int objectIndex)
        {
            return CurrentTransactionStates[objectIndex].LastValidTransform;
        }
        public Microsoft.Xna.Framework.Matrix GetInitialTransform(int objectIndex)
        {
            return CurrentTransactionStates[objectIndex].InitialState.GetTransform();
        }
        public EditableObject GetInitialState(int objectIndex)
        {
            return CurrentTransactionStates[objectIndex].InitialState;
        }
    }
}
