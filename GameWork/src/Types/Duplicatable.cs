/*
 * Copies objects by reflection, honoring per-type IDuplicatable overrides and attributes that skip
 * a type or field or keep a field pointing at the original. Duplicate dispatches: null passes
 * through, IDuplicatable objects copy themselves, arrays go to DuplicateArray, strings are shared,
 * and any other object is rebuilt field by field, recursing into non-elementary fields only on a
 * deep copy.
 */
using System;
using System.Reflection;

namespace GameWork.Types
{
	// Attribute indicating that the marked field should be considered an external reference and not surveyed by
	// the currently executing serializer
	[AttributeUsage( System.AttributeTargets.Field )]
	public class ExternalReferenceAttribute : System.Attribute
	{
		/// <summary>
		/// On an array field, true means a deep copy gets a new array whose elements stay shared;
		/// false shares the whole array.
		/// </summary>
		public bool bInternalArray;

		public ExternalReferenceAttribute()
		{
		}
	}

	[AttributeUsage( AttributeTargets.Class | AttributeTargets.Field )]
	public class NonDuplicatableAttribute : System.Attribute
	{
		public NonDuplicatableAttribute()
		{
		}
	}

	public static class Duplicator
	{
		public static object Duplicate( object source, bool bDeepCopy, bool bForceDefaultDuplication = false )
		{
			return Duplicate( source, null, bDeepCopy, bForceDefaultDuplication );
		}


		public static object Duplicate( object source, FieldInfo sourceFieldInfo, bool bDeepCopy, bool bForceDefaultDuplication = false )
		{
			if( null == source )
			{
				return null;
			}

			// Setting bForceDefaultDuplication bypasses the type's own Duplicate and uses the
			// reflective copy below.
			if( !bForceDefaultDuplication )
			{
				IDuplicatable duplicatorSource = source as IDuplicatable;
				if( duplicatorSource != null )
				{
					return duplicatorSource.Duplicate();
				}
			}

			Type t = source.GetType();
			object[] markers = t.GetCustomAttributes( typeof( NonDuplicatableAttribute ), true );
			// A type marked NonDuplicatable yields null, so any field holding it in a copy ends up
			// null.
			if( markers.Length > 0 )
			{
				return null;
			}

			if( IsArrayType( t ) )
			{
				// A top-level array (no field info) is copied, while an array field is shared on a
				// shallow copy.
				if( bDeepCopy || null==sourceFieldInfo )
				{
					return DuplicateArray( source, sourceFieldInfo, bDeepCopy );
				}
				else
				{
					return source;
				}
			}

			if( source is string )
			{
				return source;
			}

			// The true argument permits a non-public parameterless constructor; fields are then
			// overwritten from the source.
			object newObject = Activator.CreateInstance( t, true );

			FieldInfo[] fields = t.GetFields( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy );
			foreach( FieldInfo fi in fields )
			{
				markers = fi.GetCustomAttributes( typeof( NonDuplicatableAttribute ), true );
				// Fields marked NonDuplicatable keep whatever the constructor assigned.
				if( markers.Length > 0 )
				{
					continue;
				}

				object val = fi.GetValue( source );

				if( TypeHelpers.IsElementaryType( fi.FieldType ) && !fi.FieldType.IsByRef )
				{
					fi.SetValue( newObject, fi.GetValue( source ) );
				}
				else
				{
					object duplicateVal;

					bool bFieldTypeIsDynamicArray = IsArrayType( fi.FieldType );

					bool bMarkedAsExternalReference = false;
					markers = fi.GetCustomAttributes( typeof( ExternalReferenceAttribute ), true );
					if( markers.Length > 0 )
					{
						ExternalReferenceAttribute extRef = (ExternalReferenceAttribute)markers[0];
						// Example: an ExternalReference array field with bInternalArray true is
						// not treated as external here, so a deep copy reaches DuplicateArray,
						// which copies the array but not its elements.
						bMarkedAsExternalReference = !bFieldTypeIsDynamicArray || !extRef.bInternalArray;
					}

					if( !bDeepCopy || typeof( string ) == fi.FieldType || bMarkedAsExternalReference )
					{
						duplicateVal = val;
					}
					else
					{
						// Passing the field lets DuplicateArray read its ExternalReference
						// attribute.
						duplicateVal = Duplicate( val, fi, true );
					}

					fi.SetValue( newObject, duplicateVal );
				}
			}

			return newObject;
		}

		private static bool IsArrayType( Type t )
		{
			return t.IsArray || TypeHelpers.TypeCanCastTo( t, typeof( DynamicArrayBase ) );
		}


		public static object DuplicateArray( object source, bool bDeepCopy )
		{
			return DuplicateArray( source, null, bDeepCopy );
		}


		public static object DuplicateArray( object source, FieldInfo fi, bool bDeepCopy )
		{
			if( null == source )
			{
				return null;
			}

			object dupe;
			bool bCopyElement;
			object[] markers = null != fi ? fi.GetCustomAttributes( typeof( ExternalReferenceAttribute ), true ) : null;
			if( null != markers && markers.Length > 0 )
			{
				ExternalReferenceAttribute marker = (ExternalReferenceAttribute)markers[0];
				if( !marker.bInternalArray )
				{
					// don't duplicate the array reference indicated by this external reference
					return source;
				}
				bCopyElement = false;
			}
			else
			{
				// Without a marker, elements are duplicated recursively only on a deep copy.
				bCopyElement = bDeepCopy;
			}

			Type t = source.GetType();
			if( t.IsArray )
			{
				Array sourceArray = (Array)source;
				int count = sourceArray.GetLength( 0 );
				dupe = Array.CreateInstance( t.GetElementType(), count );
				Array duplicateArray = (Array)dupe;
				for( int i = 0; i < count; i++ )
				{
					object arrayElement = sourceArray.GetValue( i );
					object elementValue;
					if( bCopyElement )
					{
						elementValue = Duplicate( arrayElement, true );
					}
					else
					{
						elementValue = arrayElement;
					}
					duplicateArray.SetValue( elementValue, i );
				}
			}
			else
			{
				DynamicArrayBase dynSource = (DynamicArrayBase)source;
				int count = dynSource.GetCount();
				dupe = System.Activator.CreateInstance( t );
				DynamicArrayBase duplicateArray = (DynamicArrayBase)dupe;
				// The copy is sized to the source count before any element is written.
				duplicateArray.SetCount( dynSource.GetCount() );
				for( int i = 0; i < count; i++ )
				{
					object arrayElement = dynSource.GetValue( i );
					object elementValue;
					if( bCopyElement )
					{
						elementValue = Duplicate( arrayElement, true );
					}
					else
					{
						elementValue = arrayElement;
					}
					duplicateArray.SetValue( elementValue, i );
				}
			}

			return dupe;
		}
	}
}
