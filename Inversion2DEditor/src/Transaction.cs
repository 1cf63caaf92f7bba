/*
 * Records one undoable editor action as reflected copies of the objects it touched. An edit is
 * captured in two steps: BeginEdit copies each object into ObjectsBeforeTransaction and records
 * its editing Guid, and FinishEdit later copies the same objects into AffectedObjects. Create and
 * Delete take a single copy into AffectedObjects together with the Guids. A copy is a fresh
 * instance of the runtime type with every Transactable member copied; members whose attribute sets
 * bCopyTransactable are cloned deeply, and others have their value assigned directly.
 * SetSelectedObjects also saves the selection, as Guids for persistent objects and as copies for
 * the rest.
 */
using GameWork;
using GameWork.Types;
using System;
using System.Collections;
using System.Reflection;
using GameWork.Serialization;
using System.Collections.Generic;

namespace Inversion2DEditor
{
	#region Transaction
	public class Transaction
	{
		// public members
		public readonly ETransactionType TransactionType;
		/// <summary>
		/// Set in UTC at construction.
		/// </summary>
		public readonly DateTime TimeStamp;
		// State of game objects after transaction
		public EditableObject[] AffectedObjects;
        // State of game objects before transaction
		public EditableObject[] ObjectsBeforeTransaction;
		public Guid[] ObjectGuids;
		public Guid[] SelectedPeristentObjects;
		public EditableObject[] SelectedNonPeristentObjects;
		/// <summary>
		/// Both snapshot arrays start null; which ones get filled depends on the methods called
		/// afterwards.
		/// </summary>
		public Transaction(ETransactionType type)
		{
			TransactionType = type;
			TimeStamp = DateTime.UtcNow;
			AffectedObjects = null;
			ObjectsBeforeTransaction = null;
		}

		/// <summary>
		/// Begins transcaction for a single editable object.
		/// </summary>
		/// <param name="obj">Object to transact.</param>
		public void BeginEdit(EditableObject obj)
		{
			ObjectsBeforeTransaction = new EditableObject[1];
			BeginEditPrivate(obj, 0);
			ObjectGuids = new Guid[1];
			ObjectGuids[0] = obj.GetEditingGuid();
		}
		/// <summary>
		/// Begins transcaction for a group of editable objects.
		/// </summary>
		/// <param name="preEditObjects">List of objects to transact.</param>
		public void BeginEdit(EditableObject[] preEditObjects, int count)
		{
			// Only the first count entries are read, so the array may be longer than count.
			ObjectsBeforeTransaction = new EditableObject[count];
			ObjectGuids = new Guid[count];
			for (int i = 0; i < count; i++)
			{
				BeginEditPrivate(preEditObjects[i], i);
                ObjectGuids[i] = preEditObjects[i].GetEditingGuid();
			}
		}
		/// <summary>
		/// Passes the backing array with Count, so spare capacity is ignored.
		/// </summary>
		public void BeginEdit(DynamicArray<EditableObject> preEditObjects)
		{
			BeginEdit(preEditObjects.Data, preEditObjects.Count);
		}
		/// <summary>
		/// Ends transaction for a single editable object.
		/// </summary>
		/// <param name="obj">Transaction end object.</param>
		public void FinishEdit(EditableObject obj)
		{
			// Only the after-state is copied here. ObjectGuids keeps the values recorded by
			// BeginEdit.
			AffectedObjects = new EditableObject[1];
			FinishEditPrivate(obj, 0);
		}
		/// <summary>
		/// Ends transaction for a group of editable objects.
		/// </summary>
		/// <param name="postEditObjects">List of editable objects.</param>
		public void FinishEdit(EditableObject[] postEditObjects, int count)
		{
			AffectedObjects = new EditableObject[count];
			for (int i = 0; i < count; i++)
			{
				FinishEditPrivate(postEditObjects[i], i);
			}
		}
		public void FinishEdit(DynamicArray<EditableObject> preEditObjects)
		{
			FinishEdit(preEditObjects.Data, preEditObjects.Count);
		}
		/// <summary>
		/// Both arrays are sized for the whole selection, filled through separate counters, then
		/// shrunk to the used length. For example, a selection of 5 with 3 persistent objects ends
		/// with 3 Guids and 2 copies.
		/// </summary>
		public void SetSelectedObjects(DynamicArray<EditableObject> selectedObjects)
		{
			// count persistent and nonpersistent objects
			SelectedPeristentObjects = new Guid[selectedObjects.Count];
			SelectedNonPeristentObjects = new EditableObject[selectedObjects.Count];
			int numPersistentObjects = 0;
			int numNonPersistentObjects = 0;

			// copy persistent and nonpersistent objects
			for (int i = 0; i < selectedObjects.Count; i++)
			{
				EditableObject obj = selectedObjects[i];
				if( obj.IsPersistent() )
				{
					SelectedPeristentObjects[numPersistentObjects++] = obj.GetEditingGuid();
				}
				else
				{
					EditableObject nonPersistentObject = selectedObjects[i];
					Type type = nonPersistentObject.GetType();
					SelectedNonPeristentObjects[numNonPersistentObjects] = (EditableObject)Activator.CreateInstance(type);
					CopyObject(type, nonPersistentObject, SelectedNonPeristentObjects[numNonPersistentObjects]);
					numNonPersistentObjects++;
				}
			}

			System.Array.Resize<Guid>(ref SelectedPeristentObjects, numPersistentObjects);
			System.Array.Resize<EditableObject>(ref SelectedNonPeristentObjects, numNonPersistentObjects);
		}

		/// <summary>
		/// Keeps the created object's state at call time plus its Guid; ObjectsBeforeTransaction
		/// stays null.
		/// </summary>
		public void Create(EditableObject createdObject)
		{
			AffectedObjects = new EditableObject[1];
			Type objType = createdObject.GetType();
			EditableObject objCopy = (EditableObject)Activator.CreateInstance(objType);
			CopyObject(objType, createdObject, objCopy);
			AffectedObjects[0] = objCopy;
			ObjectGuids = new Guid[1];
			ObjectGuids[0] = createdObject.GetEditingGuid();
		}
		public void Create(EditableObject[] createdObjects, int count)
		{
			AffectedObjects = new EditableObject[count];
            ObjectGuids = new Guid[count];
			for (int i = 0; i < count; i++)
			{
				Type type = createdObjects[i].GetType();
				EditableObject objCopy = (EditableObject)Activator.CreateInstance(type);
				CopyObject(type, createdObjects[i], objCopy);
				AffectedObjects[i] = objCopy;
                ObjectGuids[i] = createdObjects[i].GetEditingGuid();
			}
		}
		
		/// <summary>
		/// The copy holds the object's state at call time, together with its Guid.
		/// </summary>
		public void Delete(EditableObject objectToDelete)
		{
			AffectedObjects = new EditableObject[1];
			Type objType = objectToDelete.GetType();
			EditableObject objCopy = (EditableObject)Activator.CreateInstance(objType);
			CopyObject(objType, objectToDelete, objCopy);
			AffectedObjects[0] = objCopy;
			ObjectGuids = new Guid[1];
			ObjectGuids[0] = objectToDelete.GetEditingGuid();
		}
		public void Delete(EditableObject[] objectsToDelete, int count)
		{
			AffectedObjects = new EditableObject[count];
            ObjectGuids = new Guid[count];
			for (int i = 0; i < count; i++)
			{
				Type type = objectsToDelete[i].GetType();
				EditableObject objCopy = (EditableObject)Activator.CreateInstance(type);
				CopyObject(type, objectsToDelete[i], objCopy);
				AffectedObjects[i] = objCopy;
                ObjectGuids[i] = objectsToDelete[i].GetEditingGuid();
			}
		}

		#region Private Methods
		/// <summary>
		/// Activator.CreateInstance needs a public parameterless constructor on every transacted
		/// type. The new instance receives only transactable members, and every other member keeps
		/// its default.
		/// </summary>
		private void BeginEditPrivate(EditableObject obj, int i)
		{
			Type type = obj.GetType();
			ObjectsBeforeTransaction[i] = (EditableObject)Activator.CreateInstance(type);
			CopyObject(type, obj, ObjectsBeforeTransaction[i]);
		}
		private void FinishEditPrivate(EditableObject obj, int i)
		{
			Type type = obj.GetType();
			AffectedObjects[i] = (EditableObject)Activator.CreateInstance(type);
			CopyObject(type, obj, AffectedObjects[i]);
		}
		#endregion

		#region Static Methods
		/// <summary>
		/// Fields are gathered one class at a time up the base chain with DeclaredOnly, because a
		/// single GetFields call on a derived type does not return private fields declared in its
		/// bases. Properties come from one query on the type itself. GetCustomAttribute also
		/// matches attributes derived from TransactableAttribute.
		/// </summary>
		public static DynamicArray<MemberInfo> GetTransactableFields(Type objType)
		{
			DynamicArray<MemberInfo> result = new DynamicArray<MemberInfo>();

			for (Type declaringType = objType; null != declaringType; declaringType = declaringType.BaseType)
			{
				FieldInfo[] fields = declaringType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				for (int i = 0; i < fields.Length; i++)
				{
					if (null != Attribute.GetCustomAttribute(fields[i], typeof(TransactableAttribute)))
						result.Add(fields[i]);
				}
			}
			PropertyInfo[] properties = objType.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
			for (int i = 0; i < properties.Length; i++)
			{
				if (null != Attribute.GetCustomAttribute(properties[i], typeof(TransactableAttribute)))
					result.Add(properties[i]);
			}
			return result;
		}
        /// <summary>
        /// Members are looked up on objType, so passing a base type copies only the members of that
        /// type and its bases.
        /// </summary>
        public static void CopyObject(Type objType, object srcObject, object dstObject)
        {
            DynamicArray<MemberInfo> transactableFields = GetTransactableFields(objType);
            foreach (MemberInfo member in transactableFields)
                CopyField(member, srcObject, dstObject);
        }
		/// <summary>
		/// Dispatches on the declared member type: DynamicArray subclasses and ArrayList are
		/// rebuilt element by element, and everything else is copied as a single value.
		/// </summary>
		public static void CopyField(MemberInfo member, object srcObject, object dstObject)
		{
			Type memberType = GetMemberType(member);
			if( memberType.IsSubclassOf(typeof(DynamicArrayBase)) )
			{
				CopyDynamicArrayField(member, srcObject, dstObject);
			}
			else if (typeof(ArrayList) == memberType)
			{
				CopyArrayListField(member, srcObject, dstObject);
			}
			else
			{
				CopyNonArrayField(member, srcObject, dstObject);
			}
		}

		/// <summary>
		/// Only fields and properties are handled; any other member kind throws.
		/// </summary>
		private static Type GetMemberType(MemberInfo member)
		{
			FieldInfo field = member as FieldInfo;
			if (null != field) return field.FieldType;
			PropertyInfo property = member as PropertyInfo;
			if (null != property ) return property.PropertyType;
			throw new NotImplementedException("Unsupposed member type in GetMemberType");
		}
		private static void CopyNonArrayField(MemberInfo member, object srcObject, object dstObject)
		{
			object srcValue = DataSerializer.GetMemberValue(member, srcObject);
			object dstValue = TransactNonArrayField(member, srcValue);
			DataSerializer.SetMemberValue(member, dstObject, dstValue);
		}
		/// <summary>
		/// Null stays null. Without bCopyTransactable the same value is returned, so a reference
		/// type ends up shared by both objects. With it, a string goes through Clone, and any other
		/// type gets a new instance, with non-public constructors allowed, filled by a recursive
		/// CopyObject of its own transactable members.
		/// </summary>
		private static object TransactNonArrayField(MemberInfo member, object srcValue)
		{
			object dstValue = srcValue;
			if (null != srcValue)
			{
                TransactableAttribute transactable = (TransactableAttribute)Attribute.GetCustomAttribute(member, typeof(TransactableAttribute));
				if (transactable.bCopyTransactable)
				{
					Type type = srcValue.GetType();
					if (typeof(string) == type)
					{
                        dstValue = ((string)srcValue).Clone();
					}
					else
					{
						dstValue = Activator.CreateInstance(type, true);
						CopyObject(srcValue.GetType(), srcValue, dstValue);
					}
				}
			}
			return dstValue;
		}
		/// <summary>
		/// A null array stays null. Otherwise a new array of the declared type is sized to the
		/// source count, and each element is copied under the member's attribute rules. For
		/// example, a 3-element source yields a new 3-element array whose elements are shared or
		/// deep-copied according to bCopyTransactable.
		/// </summary>
		private static void CopyDynamicArrayField(MemberInfo member, object srcObject, object dstObject)
		{
			Type memberType = GetMemberType(member);
			DynamicArrayBase srcArray = (DynamicArrayBase)DataSerializer.GetMemberValue(member, srcObject);
			if (null == srcArray)
			{
				DataSerializer.SetMemberValue(member, dstObject, null);
			}
			else
			{
				DynamicArrayBase dstArray = (DynamicArrayBase)Activator.CreateInstance(memberType);
				int elementCount = srcArray.GetCount();
				dstArray.SetCapacity(elementCount);
				dstArray.SetCount(elementCount);
				for (int i = 0; i < elementCount; i++)
				{
					object srcElement = srcArray.GetValue(i);
					object dstElement = TransactNonArrayField(member, srcElement);
					dstArray.SetValue(dstElement, i);
				}
				DataSerializer.SetMemberValue(member, dstObject, dstArray);
			}
		}
		/// <summary>
		/// The same element-wise copy for ArrayList, with capacity preset to the source count
		/// before the elements are added.
		/// </summary>
		private static void CopyArrayListField(MemberInfo member, object srcObject, object dstObject)
		{
			Type memberType = GetMemberType(member);
			ArrayList dstArray = (ArrayList)Activator.CreateInstance(memberType);
			ArrayList srcArray = (ArrayList)DataSerializer.GetMemberValue(member, srcObject);
			dstArray.Capacity = srcArray.Count;
			for (int i = 0; i < srcArray.Count; i++)
			{
				object srcElement = srcArray[i];
				object dstElement = TransactNonArrayField(member, srcElement);
				dstArray.Add(dstElement);
			}
			DataSerializer.SetMemberValue(member, dstObject, dstArray);
		}
		#endregion
	}
	#endregion Transaction
}
