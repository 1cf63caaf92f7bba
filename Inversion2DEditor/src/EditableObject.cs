/*
 * Defines the base contract for editor objects and ties each one to the global undo system through
 * a guid. An object whose guid is not Guid.Empty is registered in the undo system's guid map. The
 * constructor, SetEditingGuid, Recreate and Destroy keep that registration in step with the guid.
 * Cloning builds a blank instance through its parameterless constructor and then copies the
 * template into it with Recreate. Subclasses supply the transform, color, highlight, persistence
 * and selection behaviour.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace Inversion2DEditor
{
    /// <summary> Base of editable objects. </summary>
    public abstract class EditableObject
    {        
        /// <summary> Unique ID to allow editing. </summary>
        private Guid EditingGuid;        

        /// <summary> Constructor </summary>
        public EditableObject( bool bCreateGuid )
        {
            // With bCreateGuid the object registers under a fresh guid at once; without it the
            // guid stays Guid.Empty and nothing is registered, which leaves room for Recreate or
            // SetEditingGuid to assign one later.
            if( bCreateGuid )
            {
                EditingGuid = GetNewGuid();
                UndoSystem.GetUndoSystem().RegisterObject(this);            
            }
            else
            {
                EditingGuid = Guid.Empty;
            }
        }        
        // #---------------------------------
        public static EditableObject Clone(EditableObject template, bool bNewGuid)
        {
            // Activator.CreateInstance needs a public parameterless constructor on the concrete
            // type.
            EditableObject Instance = (EditableObject)Activator.CreateInstance(template.GetType());
            // With bNewGuid the clone gets a fresh guid from the instance's GetNewGuid; otherwise
            // it reuses the template's guid. Since Recreate registers that guid, the template must
            // no longer be registered under it, or the map's Add throws.
            Instance.Recreate(template, (bNewGuid) ? Instance.GetNewGuid() : template.GetEditingGuid(), true);
            return Instance;
        }        

        // #---------------------------------
        public virtual void Update()
        {
        }

        // #---------------------------------
        public Guid GetEditingGuid()
        {
            return EditingGuid;
        }

        // #---------------------------------
        public void SetEditingGuid(Guid newGuid)
        {
            // The old guid is unregistered before the change and the new one registered after it,
            // so the map key matches the current guid; Guid.Empty is never registered.
            if (Guid.Empty != EditingGuid)
            {
                UndoSystem.GetUndoSystem().UnregisterObject(this);
            }

            EditingGuid = newGuid;

            if (Guid.Empty != EditingGuid)
            {
                UndoSystem.GetUndoSystem().RegisterObject(this);
            }
        }

        // #---------------------------------
        public virtual Guid GetNewGuid()
        {
            // Virtual so a subclass can supply its own guids; Clone uses this for new guids.
            return Guid.NewGuid();
        }

        // #---------------------------------
        public virtual void Destroy()
        {
            // Only unregisters the guid; subclasses add their own cleanup around this call.
            if (Guid.Empty != EditingGuid)
            {
                UndoSystem.GetUndoSystem().UnregisterObject(this);
            }
        }

        // #---------------------------------
        public static void DestroyNonPersistentObjects(EditableObject[] objects, int count)
        {            
            // Only the first count entries are visited, so count must not exceed the array length;
            // persistent objects are left untouched.
            for (int i = 0; i < count; ++i)
            {
                if (!objects[i].IsPersistent())
                    objects[i].Destroy();
            }
        }

        // #---------------------------------
        public virtual void OnDelete()
        {
            // Removes the object from the editor's selection; the undo system's DeleteObjects
            // calls this before Destroy.
            Editor editor = Editor.GetEditor();
            if( editor.IsSelected(this) )
                editor.SelectObject(this, ESelectionUpdate.Remove);
        }

        // #---------------------------------
        public virtual void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            Type thisType = GetType();
            // State is copied from the template first and the guid is assigned afterwards, so the
            // passed guid is the final value whatever the copy does.
            Transaction.CopyObject( thisType, template, this );
            EditingGuid = guid;

            // Registering adds the guid to the map; a guid that is already present makes the
            // Hashtable Add throw.
            if(bRegisterWithUndoSystem)
                UndoSystem.GetUndoSystem().RegisterObject(this);
        }

        // #---------------------------------
        public virtual void PreUndoRedo(object editor, ETransactionType transactionType)
        {
        }

        // #---------------------------------
        public abstract void PostUndoRedo(object editor, ETransactionType transactionType);

        // #---------------------------------
        public abstract bool Translate(Vector3 translation);

        // #---------------------------------
        public virtual bool Translate(Vector2 translation)
        {
            // Promotes the 2D offset to z = 0 and defers to the 3D overload.
            return Translate(new Vector3(translation, 0.0f));
        }

        // #---------------------------------
        public abstract bool Transform(Matrix transform);

        // #---------------------------------
        public abstract bool SetTransform(Matrix transform);

        // #---------------------------------
        public abstract Matrix GetTransform();

        /// <summary> Bounds used for picking and clipboard framing; by default the point at the object's translation. </summary>
        public virtual BoundingBox GetBoundingBox()
        {
            Vector3 location = GetTransform().Translation;
            return new BoundingBox(location, location);
        }

        // #---------------------------------
        public abstract void SetColor(Color color);

        // #---------------------------------
        public abstract void Highlight(Color color);

        // #---------------------------------
        public abstract void Unhighlight();

        // #---------------------------------
        public abstract bool IsPersistent();

        // #---------------------------------
        public abstract bool IsSelectable();

        // #---------------------------------
        public abstract void Refresh();

        // #---------------------------------
        public virtual bool Equals(EditableObject obj)
        {
            // Equality is by guid alone, so two unregistered objects, both with Guid.Empty,
            // compare equal.
            return (obj.GetEditingGuid() == GetEditingGuid());
        }
    }
}
