/*
 * Keeps the editor's undo history as a linear list of transactions with a cursor, plus two
 * lookups: guid to live editable object, and object type to the editor that owns it.
 * AddTransaction drops any redo tail, appends, trims the oldest entries beyond MaxTransactions and
 * moves the cursor to the end. Undo applies the inverse of the transaction at the cursor and steps
 * back; Redo steps forward and reapplies it. Create and delete replays either rebuild objects from
 * stored snapshots under their recorded guids or destroy live ones. Edits copy a before or after
 * snapshot into the live object and then restore editor selections.
 */
using System;
using GameWork;
using Microsoft.Xna.Framework;
using System.Collections;
using System.Collections.Generic;
using Inversion2D;
using GameWork.Types;
using GameWork.Graphics;
using XNAFont = Microsoft.Xna.Framework.Graphics.SpriteFont;

namespace Inversion2DEditor
{
    // #---------------------------------
    public class UndoSystem : IEnumerable
    {
        /// <summary> Global singleton undo system </summary>
        private static UndoSystem GUndoSystem = null;

        // #-----------------------------
        public int MaxTransactions = 100;

        // #-----------------------------
        private Hashtable EditableObjectsMap = new Hashtable();

        // #-----------------------------
        private DynamicArray<Transaction> Transactions = new DynamicArray<Transaction>();
		
		// #-----------------------------
        private int CurrentTransactionIndex = -1;

        // #-----------------------------
        private Hashtable ObjectTypeToEditorMap = new Hashtable();

        // #-----------------------------
        private UndoSystem()
        {
        }

        // #-----------------------------
        public void RegisterEditor(IEditor editor, Type[] types)
        {
            for (int i = 0; i < types.Length; ++i)
            {
                RegisterEditor(editor, types[i]);
            }
        }

        // #-----------------------------
        public void RegisterEditor(IEditor editor, Type type)
        {            
            // Hashtable.Add throws when the type is already mapped; lookups that fall back to base
            // types happen later, in GetEditorForType.
            ObjectTypeToEditorMap.Add(type, editor);
        }

        // #-----------------------------
        public void UnregisterEditor(IEditor editor)
        {
            // Matching keys are gathered first and removed afterwards, because removing from a
            // Hashtable while enumerating it invalidates the enumerator.
            DynamicArray<Type> objectTypes = new DynamicArray<Type>();

            IDictionaryEnumerator enumerator = ObjectTypeToEditorMap.GetEnumerator();            
            while (enumerator.MoveNext())
            {
                DictionaryEntry entry = (DictionaryEntry)enumerator.Current;
                // Reference comparison, since entry.Value is typed object.
                if (editor == entry.Value)
                {
                    objectTypes.Add((Type)entry.Key);
                }
            }

            foreach (Type objType in objectTypes)
            {
                ObjectTypeToEditorMap.Remove(objType);
            }
        }

        // #-----------------------------
        public void UnregisterEditor(IEditor editor, Type type)
        {
            object oldEditor = ObjectTypeToEditorMap[type];
            // Removes the mapping for the type whichever editor it points to.
            ObjectTypeToEditorMap.Remove(type);
        }

        // #-----------------------------
        public EditableObject GetObject(Guid guid)
        {
            // Returns null for an unregistered guid, as the Hashtable indexer does for missing
            // keys.
            return (EditableObject)EditableObjectsMap[guid];
        }

        // #-----------------------------
        public void Undo()
        {            
            // The cursor is the index of the last applied transaction; -1 means there is nothing
            // left to undo.
            if (CurrentTransactionIndex < 0)
                return;

            Console.WriteLine("Undo " + CurrentTransactionIndex + " => " + (CurrentTransactionIndex - 1));
            Transaction tranny = Transactions[CurrentTransactionIndex];

            // Each type is reversed by its opposite: a create is undone by deleting the objects by
            // guid, a delete by recreating them from snapshots, and an edit by copying back the
            // before-state.
            switch (tranny.TransactionType)
            {
                case ETransactionType.Create:
                    DeleteObjects(tranny.ObjectGuids);
                    break;
                case ETransactionType.Delete:
                    CreateObjects(tranny);
                    break;
                case ETransactionType.Edit:
                    ReverseEdit(tranny);
                    break;
            }

            // The cursor moves back only after the transaction has been reversed.
            --CurrentTransactionIndex;
        }

        // #-----------------------------
        public void Redo()
        {            
            // The cursor first moves to the transaction to reapply and is clamped back when it
            // runs past the end. Example: with 3 transactions and the cursor at 2, it becomes 3,
            // returns to 2, and nothing is done.
            ++CurrentTransactionIndex;

            if (CurrentTransactionIndex >= Transactions.Count)
            {
                CurrentTransactionIndex = Transactions.Count - 1;
                return;
            }

            Console.WriteLine("Redo " + (CurrentTransactionIndex - 1) + " => " + CurrentTransactionIndex);

            Transaction tranny = Transactions[CurrentTransactionIndex];

            // Replays the transaction forwards: objects are recreated, deleted again, or given the
            // after-state.
            switch (tranny.TransactionType)
            {
                case ETransactionType.Create:
                    CreateObjects(tranny);
                    break;
                case ETransactionType.Delete:
                    DeleteObjects(tranny.ObjectGuids);
                    break;
                case ETransactionType.Edit:
                    ApplyEdit(tranny);
                    break;
            }
        }

        // #-----------------------------
        public void AddTransaction(Transaction tranny)
        {            
            // Transactions after the cursor, the undone ones, are discarded. Example: 5
            // transactions with the cursor at 2 after two undos leaves 3, and the new one becomes
            // index 3.
            while (Transactions.Count > CurrentTransactionIndex + 1 )
            {
                Transactions.Remove(Transactions.Count - 1);
            }

            Transactions.Add(tranny);
            

            // The oldest entries are removed from the front so that at most MaxTransactions, 100
            // by default, are kept.
            while (Transactions.Count > MaxTransactions)
            {
                Transactions.Remove(0);
            }

            // Editors are told each affected object changed; MarkDirty only finds editors
            // registered for the object's exact type.
            foreach (EditableObject affObject in tranny.AffectedObjects)
            {
                MarkDirty(affObject);
            }

            // The cursor is set from the final count, so it points at the new transaction even
            // after front trimming.
            CurrentTransactionIndex = Transactions.Count - 1;
        }

        // #-----------------------------
        public void RegisterObject(EditableObject obj)
        {
            // Keys are guids; registering a guid that is already in the map throws.
            EditableObjectsMap.Add(obj.GetEditingGuid(), obj);
        }

        // #-----------------------------
        public void UnregisterObject(EditableObject obj)
        {
            // Removes by the object's current guid, so this must run before the guid changes, as
            // SetEditingGuid does.
            EditableObjectsMap.Remove(obj.GetEditingGuid());
        }

        // #-----------------------------
        public void UnregisterObject(Guid editingGuid)
        {
            EditableObjectsMap.Remove(editingGuid);
        }

        // #-----------------------------
        public static UndoSystem GetUndoSystem()
        {
            // Created lazily on first use; the private constructor keeps this the only instance.
            if (null == GUndoSystem) GUndoSystem = new UndoSystem();
            return GUndoSystem;
        }

        // #-----------------------------
        public void Clear()
        {            
            // Only the history is dropped; registered objects and editor mappings stay.
            Transactions = new DynamicArray<Transaction>();
            CurrentTransactionIndex = -1;
        }

        // #-----------------------------
        private void CreateObjects(Transaction tranny)
        {
            DynamicArray<IEditor> AffectedEditors = new DynamicArray<IEditor>();

            EditableObject[] objects = new EditableObject[tranny.AffectedObjects.Length];

            // Create affected objects
            for (int i = 0; i < tranny.AffectedObjects.Length; ++i)
            {
                // Each snapshot is rebuilt as a new instance under its recorded guid, so later
                // transactions that refer to that guid find it again.
                objects[i] = CreateObject(tranny, i, true);                                       

                EditableObject affObj = tranny.AffectedObjects[i];
                Type type = affObj.GetType();
                IEditor editorForObj = GetEditorForType(type);
                ArrayHelpers.AddUniqueReference(AffectedEditors, editorForObj);
            }            

            // Select affected objects
            for (int i = 0; i < AffectedEditors.Count; ++i)
            {
                // Each affected editor receives the full list of recreated objects as its
                // selection, including objects owned by other editors.
                AffectedEditors[i].SetSelectedObjects(objects);
            }
        }

        // #-----------------------------
        private EditableObject CreateObject(Transaction tranny, int i, bool bCopyData)
        {
            EditableObject affObj = tranny.AffectedObjects[i];
            Type type = affObj.GetType();
            IEditor editorForObj = GetEditorForType(type);

            // The concrete type needs a public parameterless constructor.
            EditableObject Instance = (EditableObject)Activator.CreateInstance(type);
            // With data, Recreate copies the snapshot and registers the guid, then PostUndoRedo
            // lets the object rebuild after a create. Without data, only the guid is set and
            // registered, and the caller copies the state in.
            if (bCopyData)
            {
                Instance.Recreate(affObj, tranny.ObjectGuids[i], true);
                Instance.PostUndoRedo(editorForObj, ETransactionType.Create);
            }
            else
            {         
                Instance.SetEditingGuid(tranny.ObjectGuids[i]);
            }            

            editorForObj.NotifyCreated(Instance);
            return Instance;            
        }

        // #-----------------------------
        private void DeleteObjects(Guid[] objectGuids)
        {
            DynamicArray<IEditor> AffectedEditors = new DynamicArray<IEditor>();

            // Delete affected objects
            for (int i = 0; i < objectGuids.Length; ++i)
            {
                // Each guid must be registered, since the live object is found through the map.
                EditableObject obj = (EditableObject)EditableObjectsMap[objectGuids[i]];

                // OnDelete removes the object from the selection before Destroy unregisters its
                // guid; the editor is notified afterwards, using the destroyed object's type.
                obj.OnDelete();
                obj.Destroy();

                Type type = obj.GetType();
                IEditor editorForObj = GetEditorForType(type);
                editorForObj.NotifyDeleted(obj);
                ArrayHelpers.AddUniqueReference(AffectedEditors, editorForObj);
            }
        }
        
        // #-----------------------------
        private void ApplyEdit(Transaction tranny)
        {
            // Redo copies in the stored after-state snapshots.
            ApplyEdit(tranny, tranny.AffectedObjects);
        }
        
        // #-----------------------------
        private void ReverseEdit(Transaction tranny)
        {
            // Undo copies in the stored before-state snapshots; both arrays are indexed like
            // ObjectGuids and AffectedObjects.
            ApplyEdit(tranny, tranny.ObjectsBeforeTransaction);
        }

        // #-----------------------------
        private void ApplyEdit(Transaction tranny, EditableObject[] sourceObjects)
        {
            DynamicArray<IEditor> AffectedEditors = GetAffectedEditors(tranny);

            // Selections are cleared first and rebuilt at the end from the transaction's recorded
            // selection.
            ClearEditorsSelections(AffectedEditors);

            EditableObject[] objects = new EditableObject[tranny.AffectedObjects.Length];
                                    
            for (int i = 0; i < tranny.AffectedObjects.Length; ++i)
            {
                // Persistent objects come from the guid map; non-persistent ones are built fresh
                // under their guid for this copy.
                EditableObject obj = GetEditObject(tranny, i);
                Type type = obj.GetType();
                IEditor editorForObj = GetEditorForType(obj.GetType());
                // PreUndoRedo, the field copy and PostUndoRedo run in this order for each object,
                // so it can prepare for the overwrite and then react to the new state.
                obj.PreUndoRedo(editorForObj, ETransactionType.Edit);
                Transaction.CopyObject(obj.GetType(), sourceObjects[i], obj);
                obj.PostUndoRedo(editorForObj, ETransactionType.Edit);
                objects[i] = obj;
                MarkDirty(objects[i]);
            }

            // Non-persistent objects exist only for the copy and are destroyed again, which
            // unregisters their guids; they remain in objects and can still be selected below.
            foreach (EditableObject obj in objects)
            {
                if (!obj.IsPersistent())
                {
                    obj.Destroy();
                }
            }

            // If the transaction recorded selected non-persistent objects, the selection is those
            // plus the persistent guids; otherwise the edited objects stand in for them.
            if(null != tranny.SelectedNonPeristentObjects && 0 != tranny.SelectedNonPeristentObjects.Length)
            {
                SetEditorsSelections(AffectedEditors, tranny.SelectedPeristentObjects, tranny.SelectedNonPeristentObjects);
            }
            else
            {
                SetEditorsSelections(AffectedEditors, tranny.SelectedPeristentObjects, objects);
            }
        }

        // #-----------------------------
        private DynamicArray<IEditor> GetAffectedEditors(Transaction tranny)
        {
            DynamicArray<IEditor> AffectedEditors = new DynamicArray<IEditor>();

            for (int i = 0; i < tranny.AffectedObjects.Length; ++i)
            {
                EditableObject affObj = tranny.AffectedObjects[i];
                Type type = affObj.GetType();
                ArrayHelpers.AddUniqueReference(AffectedEditors, GetEditorForType(type));                                
            }

            return AffectedEditors;
        }

        // #-----------------------------
        private void ClearEditorsSelections(DynamicArray<IEditor> AffectedEditors)
        {
            foreach (IEditor editor in AffectedEditors)
            {
                editor.ClearSelectedObjects();
            }
        }

        // #-----------------------------
        private void SetEditorsSelections(DynamicArray<IEditor> affectedEditors, Guid[] objectGuids, EditableObject[] objects)
        {
            // The combined array holds the objects first, then the guid lookups.
            int numObjs = objectGuids != null ? objectGuids.Length : 0;
            numObjs += objects != null ? objects.Length : 0;
            EditableObject[] actualObjs = new EditableObject[numObjs];

            int j = 0;
            if (null != objects)
            {
                foreach (EditableObject editObj in objects)
                {
                    // Some editable objects do not exist yet since they aren't resurrected
                    // from the dead until undo/redo time.
                    if (editObj.IsPersistent())
                    {
                        // Persistent entries may be snapshots, so the live instance with the same
                        // guid is used in their place.
                        actualObjs[j] = GetObject(editObj.GetEditingGuid());
                    }
                    else
                    {
                        actualObjs[j] = editObj;
                    }
                    ++j;
                }
            }

            if (null != objectGuids)
            {
                foreach (Guid guid in objectGuids)
                {
                    // Each guid must resolve to a registered object, because IsSelectable is
                    // called on every entry below.
                    actualObjs[j] = GetObject(guid);
                    ++j;
                }
            }

            // Figure out how many of these are selectable
            int numSelectableObjs = 0;

            // Two passes: count the selectable entries to size the array, then fill it in order.
            for (int i = 0; i < actualObjs.Length; ++i)
            {                
                if (actualObjs[i].IsSelectable())
                    ++numSelectableObjs;
            }

            EditableObject[] finalSelectableObjects = new EditableObject[numSelectableObjs];

            j = 0;
            for (int i = 0; i < actualObjs.Length; ++i)
            {
                if(actualObjs[i].IsSelectable())
                    finalSelectableObjects[j++] = actualObjs[i];
            }
                                    
            foreach (IEditor editor in affectedEditors)
            {               
                // Every affected editor gets the same filtered list.
                editor.SetSelectedObjects(finalSelectableObjects);                
            }
        }

        // #-----------------------------
        private EditableObject GetEditObject(Transaction tranny, int i)
        {
            // Persistent objects are looked up live by the guid stored at the same index.
            if (tranny.AffectedObjects[i].IsPersistent())
            {
                return (EditableObject)EditableObjectsMap[tranny.ObjectGuids[i]];
            }
            else
            {
                // For a non-persistent object, null is returned when its guid is already
                // registered; otherwise a new instance is registered under that guid without
                // copying any data.
                if (EditableObjectsMap.ContainsKey(tranny.ObjectGuids[i]))
                {
                    return null;
                }
                else
                    return CreateObject(tranny, i, false);
            }
        }
        
        // #-----------------------------
        public IEditor GetEditorForType(Type t)
        {
            IEditor editor = (IEditor)ObjectTypeToEditorMap[t];
            // Walks up the base types until a registered one is found, so a type inherits its
            // ancestor's editor. Some type in the chain must be registered, because a null type
            // key makes the Hashtable throw.
            while (null == editor)
            {
                t = t.BaseType;
                editor = (IEditor)ObjectTypeToEditorMap[t];
            }
            return editor;
        }

        // #-----------------------------
        private IEditor GetEditorForObject(EditableObject editObject)
        {
            // Matches the exact type only, with no walk up the base types, so it may return null.
            return (IEditor)ObjectTypeToEditorMap[editObject.GetType()];
        }

        // #-----------------------------
        private void MarkDirty(EditableObject editObj)
        {
            IEditor editor = GetEditorForObject(editObj);
            // Objects whose exact type has no editor are skipped without notice.
            if (null == editor) return;
            editor.NotifyEdited(editObj);
        }

        // #-----------------------------
        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            // Enumerates the registered objects as DictionaryEntry pairs of guid and object, not
            // the transactions.
            return EditableObjectsMap.GetEnumerator();
        }
        #endregion
    }
}
