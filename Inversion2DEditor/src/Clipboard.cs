using GameWork;
using GameWork.Types;

namespace Inversion2DEditor
{
/// <summary>
/// Manages the copy of objects. In order to support copy between multiple editors, this class MUST be serializable.
/// </summary>
public abstract class Clipboard
{

/// <summary>
/// Performs any work necessary after the copy has finished. This needs to be a separate function so contents of the clipboard can be set multiple times
/// (ie, if multiple objects were pasted, we don't want to return to the original state multiple times).
/// </summary>
public abstract void PostCopy();

/// <summary>
/// Holds the duplicates made by CopyItem. SetContents and Destroy destroy them through
/// DestroyObject.
/// </summary>
protected DynamicArray<EditableObject> Contents = new DynamicArray<EditableObject>();
/// <summary>
/// Matched by exact runtime type in SetContents, so a subclass of a listed type is not copied
/// unless it is listed itself.
/// </summary>
public DynamicArray<System.Type> SupportedTypes = new DynamicArray<System.Type>();

/// <summary>
/// Performs a copy on the item specified
/// </summary>
/// <param name="obj"></param>
protected abstract void CopyItem(EditableObject obj);
protected void AddSupportedType(System.Type t)
{
	// Types that do not derive from EditableObject are silently ignored, not reported.
	if( !t.IsSubclassOf( typeof(EditableObject) ) )
	{
		//not supported!
	}
	else
	{
		// Adding the same type twice leaves a single entry.
		ArrayHelpers.AddUniqueReference<System.Type>(SupportedTypes, t);
	}
}

/// <summary>
/// Gets a copy of the current EditableObject's in the clipboard. This can be used for duplicating the most recently copied items.
/// </summary>
/// <param name="outContents">List of EditableObjects that are currently copied onto the clipboard. These are COPIES, they are not the same instances as whatever</param>
public virtual void GetContents(DynamicArray<EditableObject> outContents)
{
	// Resetting Count first means the caller's previous entries are dropped. Capacity is only ever
	// grown.
	outContents.Count = 0;
	if (outContents.Capacity < Contents.Count)
	{
		outContents.Capacity = Contents.Count;
	}

	foreach (EditableObject editableObject in Contents)
	{
		outContents.Add(editableObject);
	}
}

/// <summary>
/// Sets the contents of the clipboard, usually after a copy/paste. The clipboard keeps a copy of each EditableObject.
/// </summary>
/// <param name="newContents">List of EditableObjects to set this clipboard's contents to</param>
public virtual void SetContents(DynamicArray<EditableObject> newContents)
{
	// The old duplicates belong to the clipboard, so they are destroyed before being forgotten.
	foreach (EditableObject editableObject in Contents)
	{
		DestroyObject(editableObject);
	}
	Contents.Count = 0;

	foreach (EditableObject obj in newContents)
	{
		// Objects whose exact type is not in SupportedTypes are skipped without error.
		System.Type newObjType = obj.GetType();
		bool bSupported = false;
		foreach (System.Type supportedType in SupportedTypes)
		{
			if (supportedType == newObjType)
			{
				bSupported = true;
				break;
			}
		}
		if (bSupported)
		{
			CopyItem(obj); //fills in Contents
		}
	}

	// Runs once per SetContents call, after every item has been copied.
	PostCopy();
}

/// <summary>
/// Destroys this clipboard and all of its owned resources. Should be called the Clipboard is no longer needed.
/// </summary>
public virtual void Destroy()
{
	foreach (EditableObject editableObject in Contents)
	{
		DestroyObject(editableObject);
	}
	// Setting capacity to zero releases the storage of both lists. The clipboard should not be
	// used after this.
	Contents.Capacity = 0;
	SupportedTypes.Capacity = 0;
}

/// <summary>
/// Destroys the duplicated object. Usually, this just calls delete, but for more complex editables, a custom step may be needed.
/// </summary>
/// <param name="obj">Item to destroy</param>
protected virtual void DestroyObject(EditableObject obj)
{
	obj.Destroy();
}

/// <summary>
/// Empties the clipboard, freeing all references to the contained Editables.
/// </summary>
/// <param name="removables"> Optional. When not null, receives all of the objects in the clipboard.</param>
public virtual void Empty(DynamicArray<EditableObject> removables)
{
	Contents.Count = 0;
}


};

}
