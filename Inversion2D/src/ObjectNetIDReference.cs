/*
 * Holds a reference to a scripted object as its network ID and looks the object up through
 * GameStateObject on every read, with an ID of 0 or less meaning null. Equality compares IDs when
 * both sides are references, and otherwise compares the looked-up object.
 */
using GameWork;
using Microsoft.Xna.Framework;
using System;

namespace Inversion2D
{
	public struct ObjectNetIDReference
	{
		public int NetID;

		public ScriptableObject Object
		{
			get
			{
				if (NetID <= 0)
				{
					return null;
				}

				return (ScriptableObject)GameStateObject.GetObject((short)NetID);
			}
			set
			{
				// Casting to object makes this a plain reference check, so no user-defined == is
				// called.
				if ((object)value == null)
				{
					NetID = 0;
					return;
				}

				NetID = value.NetID;
			}
		}

		public static implicit operator ObjectNetIDReference(ScriptableObject obj)
		{
			return new ObjectNetIDReference {
				Object = obj
			};
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj is ObjectNetIDReference)
			{
				return NetID == ((ObjectNetIDReference)obj).NetID;
			}

			// An unset reference equals null: for example, NetID 0 gives a null Object, so
			// Equals(null) returns true.
			return Object == obj;
		}

		/// <summary>
		/// All four operators delegate to Equals, so they compare the looked-up object, whichever
		/// side it is on.
		/// </summary>
		public static bool operator ==(ObjectNetIDReference objRef, ScriptableObject obj)
		{
			return objRef.Equals(obj);
		}

		public static bool operator !=(ObjectNetIDReference objRef, ScriptableObject obj)
		{
			return !objRef.Equals(obj);
		}

		public static bool operator ==(ScriptableObject obj, ObjectNetIDReference objRef)
		{
			return objRef.Equals(obj);
		}

		public static bool operator !=(ScriptableObject obj, ObjectNetIDReference objRef)
		{
			return !objRef.Equals(obj);
		}
	}
}
