/*
 * Reads or writes object graphs as XML through reflection, and the constructor fixes the
 * direction. Serialize is the entry point in both modes. Reading walks tags and matches child
 * element names, ignoring case, to fields and properties, recursing through Read, ReadArray,
 * SerializeItem and SerializeEnum. Writing emits a type tag per object and a member tag per field
 * through Write, WriteField and WriteArray. A stack of flags shared by all of these tells each
 * step whether its caller already handled the enclosing tag. The call order is construct,
 * Serialize, PostLoad when reading, then Close, which releases the reflection mutex the
 * constructor took.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Globalization;

using Microsoft.Xna.Framework;

namespace GameWork.Serialization
{
	public class XmlSerializer : DataSerializer
	{
		/// <summary>
		/// The stream parsed in read mode or written in write mode; the constructor rejects null.
		/// </summary>
		public readonly Stream DataStream;

		/// <summary>
		/// Set once by the constructor; every read/write method branches on it, and
		/// IsReadable/IsWriteable report it.
		/// </summary>
		public readonly bool bRead;
		private Xml.XmlParser Parser;
		private Xml.XmlWriter Writer;
		/// <summary>
		/// Top value true means the caller has already read or written the enclosing tag, so the
		/// current item handles only its content. Each method that pushes also pops before
		/// returning.
		/// </summary>
		private Stack<bool> bDontReadWriteTags;
		/// <summary>
		/// The member WriteField is writing; WriteArray peeks it to repeat that member's tag
		/// between elements.
		/// </summary>
		private Stack<MemberInfo> SerializingMemberStack;
		/// <summary>
		/// Write mode only: one tab per nesting level, added and removed by Write.
		/// </summary>
		private string Indentation;

		/// <summary>
		/// IDiskSerializable objects recorded while reading, in completion order, so nested objects
		/// come before the objects holding them; PostLoad walks this list.
		/// </summary>
		private DynamicArray<IDiskSerializable> DependentLoadObjects = new DynamicArray<IDiskSerializable>(0);
		private bool bPostLoaded;
		private bool bLoadedDependencies;

		/// <summary>
		/// Set by Close; the finalizer and PostLoad check it.
		/// </summary>
		private bool bClosed;

		public XmlSerializer(Stream stream, bool read)
		{
			if (stream == null)
			{
				throw new Exception("cannot create an XmlSerializer with a null stream");
			}
			// Held until Close releases it, so every serializer must be closed.
			TypeHelpers.WaitPS4ReflectionMutex();
			DataStream = stream;
			bRead = read;
			bDontReadWriteTags = new Stack<bool>();
			SerializingMemberStack = new Stack<MemberInfo>();
			// False at the outermost level so the root object reads or writes its own type tag.
			bDontReadWriteTags.Push(false);
			if (bRead)
			{
				Parser = new Xml.XmlParser(DataStream);
			}
			else
			{
				Indentation = "";
				Writer = new Xml.XmlWriter(DataStream);
				// Writes a header tag named ?xml; Read skips a first tag with that name.
				Writer.WriteOpeningTag("?xml");
				Writer.WriteString("\n");
			}
		}

		public void Close()
		{
			TypeHelpers.ReleasePS4ReflectionMutex();
			bClosed = true;
		}

		~XmlSerializer()
		{
			// Throws when Close was never called, so a missed Close surfaces at finalization.
			if (!bClosed)
			{
				throw new EntryPointNotFoundException("XmlSerializer not closed before finalization");
			}
		}

		protected override object SerializeObjectFields(object obj, bool bSerializeReferences, Type objType)
		{
			// Visits public and non-public instance fields, each through SerializeField, so
			// NonSerializable members are skipped.
			FieldInfo[] fields = objType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			for (int f = 0; f < fields.Length; f++)
			{
				FieldInfo fi = fields[f];
				SerializeField(obj, bSerializeReferences, fi);
			}
			return obj;
		}

		public override object Serialize(object obj, bool bSerializeReferences)
		{
			if (bRead)
			{
				// Read may return a different instance than obj, such as one of a derived type
				// named by the tag, so the returned value must be used.
				obj = Read(obj, bSerializeReferences, null);

				// remember any dependencies, which will need to be loaded
				if (obj != null && null != obj.GetType().GetInterface("IDiskSerializable"))
				{
					// Added only after Read returns, so anything nested inside obj was recorded
					// before it.
					DependentLoadObjects.Add((IDiskSerializable)obj);
				}

				return obj;
			}
			else
			{
				// we need to do the pre and post save before any recursion into nested objects happens
				IDiskSerializable diskSerializableObj = null;
				if (obj != null && null != obj.GetType().GetInterface("IDiskSerializable"))
				{
					diskSerializableObj = (IDiskSerializable)obj;
					diskSerializableObj.PreSave();
				}

				obj = Write(obj, bSerializeReferences);

				if (diskSerializableObj != null)
				{
					diskSerializableObj.PostSave();
				}

				return obj;
			}
		}

		/// <summary>
		/// Fills obj or a new instance from the next element. With valStr null and the top flag
		/// false it parses the element's opening tag to learn the type; otherwise the caller has
		/// consumed that tag and obj must be non-null, as its type is then the only source of
		/// objType. Returns null when no tag is left.
		/// </summary>
		public object Read(object obj, bool bSerializeReferences, string valStr)
		{
			Type objType = null;
			// at this time, the caller  may already have an instance of the object to fill in
			if (obj != null)
			{
				objType = obj.GetType();
			}
			bool atEndOfTag = true;
			Xml.XmlTag tag = new Xml.XmlTag();
			if (valStr == null && !bDontReadWriteTags.Peek())
			{
				atEndOfTag |= Parser.ParseNextTag(ref tag);
				// The ?xml header written by the constructor is skipped so the root element
				// follows.
				if (tag.Name != null && tag.Name.ToLower(CultureInfo.InvariantCulture) == "?xml")
				{
					atEndOfTag |= Parser.ParseNextTag(ref tag);
				}

				if ((tag.Name == null))
				{
					return null;
				}

				bool bIsArray = false;
				Type arrayType = null;
				string objTypeName = tag.Name;

				// Two array name forms: ArrayOfInt32 gives element type Int32 from the text after
				// the 7-character prefix, and Int32[] gives Int32 from the text before the
				// brackets; a name starting with [] is not taken as an array.
				bIsArray = objTypeName.StartsWith("ArrayOf");
				if (bIsArray)
				{
					arrayType = TypeHelpers.FindType(objTypeName.Substring(7));
				}
				else
				{
					int matchPos = objTypeName.IndexOf("[]");
					if (matchPos > 0)
					{
						bIsArray = true;
						arrayType = TypeHelpers.FindType(objTypeName.Substring(0, matchPos));
					}
				}

				if (bIsArray)
				{
					// The zero-length array only carries the type; ReadArray builds the filled
					// array. It replaces obj when obj is null or IsA accepts it for obj's type.
					System.Array arrayInstance = System.Array.CreateInstance(arrayType, 0);
					Type arrayInstanceType = arrayInstance.GetType();
					if (obj == null || TypeHelpers.IsA(arrayInstance, objType))
					{
						objType = arrayInstanceType;
						obj = arrayInstance;
					}
				}
				else
				{
					Type realObjType = TypeHelpers.FindType(objTypeName);
					if (null == objType)
					{
						// The log names the file when the stream is a FileStream.
						if (null == realObjType)
						{
							string fileName = "unknown";
							FileStream fileStream = DataStream as FileStream;
							if (fileStream != null)
							{
								fileName = fileStream.Name;
							}
							Logger.LogFailure("XmlSerializer for file '" + fileName + "' could not find type: " + objTypeName, false);
						}
						// the caller did not have an instance to use. Create an instance
						objType = realObjType;
					}
					else if (realObjType != objType && TypeHelpers.TypeCanCastTo(realObjType, objType))
					{
						// When TypeCanCastTo accepts the tag's type for the caller's type, such as
						// a derived class, a fresh instance of the tag's type replaces the
						// caller's instance and its values.
						objType = realObjType;
						obj = Activator.CreateInstance(objType);
					}
				}
			}
			if (objType.IsArray)
			{
				// The top flag tells ReadArray whether this array sits in a member tag that its
				// caller handled.
				obj = ReadArray((System.Array)obj, bSerializeReferences, bDontReadWriteTags.Peek());
				return obj;
			}

			if (obj == null)
			{
				obj = Activator.CreateInstance(objType);
			}

			// Base asset values are copied first, so member elements read below override them.
			if (tag.HasProperty("base"))
			{
				CopyDataFromBaseObject(tag, obj);
			}

			// Fields are added before properties, so when a field and a property share a name
			// ignoring case, the field wins because the loop below stops at the first match.
			FieldInfo[] fields = objType.GetFields(SerializationBindingFlags);
			PropertyInfo[] properties = objType.GetProperties();
			// we will iterate until we hit a close tag that matches the name we started with
			DynamicArray<MemberInfo> serializingMembers = new DynamicArray<MemberInfo>(fields.Length + properties.Length);
			serializingMembers.Add(fields);
			serializingMembers.Add(properties);
			// Array members already seen in this element: the first tag for a member starts a new
			// array and each later tag with that name appends to it, matching WriteArray's one tag
			// per element.
			HashSet<MemberInfo> readArrayMembers = new HashSet<MemberInfo>();
			// Members read only their content; this loop reads their tags.
			bDontReadWriteTags.Push(true);
			Xml.XmlTag closeTag = new Xml.XmlTag();
			atEndOfTag |= Parser.ParseNextTag(ref closeTag);
			// Each pass handles one child element; the loop ends on this element's closing tag,
			// which is consumed here.
			while (!closeTag.bClosingTag)
			{
				bool bParsedIntoArrayValues = false;

				string name = closeTag.Name.ToLower(CultureInfo.InvariantCulture);
				for (int m = 0; m < serializingMembers.Count; ++m)
				{
					if (serializingMembers[m].Name.ToLower(CultureInfo.InvariantCulture) == name)
					{
						Type itemType = null;

						// we are about to serialize a field that matches the tag that's there
						MemberInfo mmm = serializingMembers[m];
						if (mmm is System.Reflection.FieldInfo)
						{
							itemType = ((System.Reflection.FieldInfo)mmm).FieldType;

						}
						else
						{
							itemType = ((System.Reflection.PropertyInfo)mmm).PropertyType;
						}

						// A class attribute replaces the element type of an array member and the
						// member type otherwise.
						Type arrayElementTypeOverride = itemType.HasElementType ? itemType.GetElementType() : null;
						if (closeTag.HasProperty("class"))
						{
							// An explicit class type on the element can override the type that would be guessed or inferred otherwise
							Type overrideType = TypeHelpers.FindType(closeTag.GetProperty("class"));
							if (itemType.HasElementType)
							{
								arrayElementTypeOverride = overrideType;
							}
							else
							{
								itemType = overrideType;
							}
						}

						if (itemType.IsEnum)
						{
							System.Enum enumVal = null;
							// With the top flag true, SerializeEnum reads only the text; the
							// closing tag is checked below.
							enumVal = SerializeEnum(enumVal, itemType);
							DataSerializer.SetMemberValue(mmm, obj, enumVal);
							break;
						}
						else if (IsElementaryType(itemType))
						{
							// Reads only the value's text; the closing tag is checked below.
							SerializeField(obj, bSerializeReferences, mmm);
							break;
						}
						else
						{
							object itemObj = null;
							if (itemType.IsArray)
							{
								// created here to know the type of elements in the array; elements already read
								// for this member are kept, the member's prior value is not
								itemObj = readArrayMembers.Add((MemberInfo)mmm) ? null : DataSerializer.GetMemberValue(mmm, obj);

								if (itemObj == null)
								{
									// Uses the class override when given, else the declared
									// element type.
									itemObj = System.Array.CreateInstance(arrayElementTypeOverride, 0);
								}
							}
							else
							{
								if (itemType.IsValueType)
								{
									// do this to get the existing struct
									itemObj = DataSerializer.GetMemberValue(mmm, obj);
								}
								if (itemObj == null)
								{
									itemObj = Activator.CreateInstance(itemType);
								}
							}

							if (closeTag.HasProperty("base"))
							{
								CopyDataFromBaseObject(closeTag, itemObj);
							}

							// Serialize calls Read with this instance while the top flag is true,
							// so Read parses no new tag and returns after consuming this member's
							// closing tag; for arrays ReadArray consumes it.
							itemObj = Serialize(itemObj, bSerializeReferences);

							DataSerializer.SetMemberValue(mmm, obj, itemObj);
							// Tells the check below that the closing tag is already consumed.
							bParsedIntoArrayValues = true;
							break;
						}
					}
				}

				// Enum and elementary members, and elements naming no member, still have their
				// closing tag pending; the next tag must close the same name or an exception is
				// thrown.
				if (!bParsedIntoArrayValues)
				{
					Xml.XmlTag endTag = new Xml.XmlTag();
					atEndOfTag |= Parser.ParseNextTag(ref endTag);
					if (endTag.Name.ToLower(CultureInfo.InvariantCulture) != name)
					{
						throw new Exception("Mismatch in XML tags: " + endTag.Name + " != " + name);
					}
				}

				atEndOfTag |= Parser.ParseNextTag(ref closeTag);
			}

			bDontReadWriteTags.Pop();
			return obj;
		}

		/// <summary>
		/// Loads the GameAsset at the path in the tag's base attribute and copies its serializable
		/// fields into fieldVal, which must pass IsA for the asset's type.
		/// </summary>
		private void CopyDataFromBaseObject(Xml.XmlTag tag, object fieldVal)
		{
			string assetPath = tag.GetProperty("base");

			GameAsset asset = AssetLoader.LoadAsset<GameAsset>(assetPath);

			this.CopySerializableFields(asset, fieldVal);
		}

		/// <summary>
		/// Reads one occurrence of an array and returns a new array of obj's elements followed by
		/// what was read. Inline text yields exactly one element; otherwise each child element
		/// becomes one element until the closing tag. Example: obj holds 2 ints and the text is 7,
		/// so the buffer has 3 slots and the result is the two old values then 7.
		/// </summary>
		private object ReadArray(System.Array obj, bool bSerializeReferences, bool bMember)
		{
			Type objType = obj.GetType();
			Type elementType = objType.GetElementType();
			int numLoadedElements = obj.Length;
			System.Array newObj = null;
			if (obj.Length > 0)
			{
				// One spare slot after the existing elements for the next one.
				newObj = System.Array.CreateInstance(elementType, numLoadedElements + 1);
				System.Array.Copy(obj, newObj, obj.Length);
			}
			else
			{
				// initial buffer size
				newObj = System.Array.CreateInstance(elementType, 3);
				numLoadedElements = 0;
			}

			// Elements read only their content; this method parses their tags.
			bDontReadWriteTags.Push(true);


			// Consumes the text before the next tag, which chooses between the inline and nested
			// forms.
			string valStr = this.Parser.ReadUntilTag().Trim();

			// Text right after the opening tag means one inline value. When bMember is true, the
			// member's tag holds one element even with empty text, unless its closing tag follows at
			// once: then the array is empty, though an empty string is still one element.
			bool bPrimitiveMembersOnLine = valStr.Length > 0 || (bMember && (typeof(string) == elementType || !this.Parser.AtClosingTag()));

			if (bPrimitiveMembersOnLine)
			{
				bool parsedClosingTag = false;
				System.Object tempElement = null;
				if (elementType.IsEnum)
				{
					tempElement = SerializeEnum((System.Enum)tempElement, elementType, valStr);
				}
				else if (IsElementaryType(elementType))
				{
					tempElement = SerializeItem(tempElement, elementType, valStr);
				}
				else
				{
					tempElement = Activator.CreateInstance(elementType);
					// valStr is non-null, so Read parses no opening tag and reads members up to
					// the closing tag itself.
					tempElement = Read(tempElement, bSerializeReferences, valStr);

					// remember any dependencies, which will need to be loaded
					if (tempElement != null && null != tempElement.GetType().GetInterface("IDiskSerializable"))
					{
						DependentLoadObjects.Add((IDiskSerializable)tempElement);
					}
					parsedClosingTag = true;
				}

				newObj.SetValue(tempElement, numLoadedElements);
				++numLoadedElements;

				// Enum and elementary values leave the closing tag to consume here.
				if (!parsedClosingTag)
				{
					Xml.XmlTag closeTag = new Xml.XmlTag();
					bool atEndTag = this.Parser.ParseNextTag(ref closeTag);
				}
				// primitive members are all read. It could be an empty array, so we don't assert here
			}
			else
			{
				Xml.XmlTag closeTag = new Xml.XmlTag();
				bool atEndTag = this.Parser.ParseNextTag(ref closeTag);
				// Each pass starts with an element's opening tag already parsed into closeTag.
				while (!closeTag.bClosingTag)
				{
					bool parsedClosingTag = false;
					Object tempElement = null;
					if (elementType.IsEnum)
					{
						tempElement = SerializeEnum((System.Enum)tempElement, elementType);
					}
					else if (IsElementaryType(elementType))
					{
						tempElement = SerializeItem(tempElement, elementType);
					}
					else
					{
						tempElement = Activator.CreateInstance(elementType);
						tempElement = Read(tempElement, bSerializeReferences, null);
						parsedClosingTag = true;
					}

					newObj.SetValue(tempElement, numLoadedElements);
					++numLoadedElements;

					// Doubles when full: the starting 3 slots become 6 once the third element is
					// stored, then 12 after the sixth.
					if (numLoadedElements >= newObj.Length)
					{
						System.Array resizedObj = System.Array.CreateInstance(elementType, newObj.Length * 2);
						System.Array.Copy(newObj, resizedObj, newObj.Length);
						newObj = resizedObj;
					}

					// all Non-primitive must read their own ending tag with the code above for continuations of the while loop
					if (!parsedClosingTag)
					{
						// Consumes the element's closing tag for enum and elementary values; Read
						// already consumed it for objects.
						atEndTag |= this.Parser.ParseNextTag(ref closeTag);
					}

					// Parses the next element's opening tag or the array's closing tag, which ends
					// the loop.
					atEndTag |= this.Parser.ParseNextTag(ref closeTag);

				}
			}
			bDontReadWriteTags.Pop();

			// Trims the buffer to the count read, so 4 elements in a 6-slot buffer give a length-4
			// array.
			System.Array retObj = System.Array.CreateInstance(elementType, numLoadedElements);
			System.Array.Copy(newObj, retObj, numLoadedElements);
			return retObj;
		}

		/// <summary>
		/// Writes obj's type-name tags unless the top flag says the caller owns the enclosing tag,
		/// with the content one tab deeper: arrays through WriteArray, other objects field by
		/// field. Only public and non-public instance fields are written, not properties.
		/// </summary>
		public object Write(object obj, bool bSerializeReferences)
		{
			Type objType = obj.GetType();
			string objTypeName = objType.Name;

			if (!bDontReadWriteTags.Peek())
			{
				Writer.WriteString(Indentation);
				Writer.WriteOpeningTag(objTypeName);
				Writer.WriteString("\n");
			}
			Indentation += "\t";

			if (objType.IsArray)
			{
				WriteArray((System.Array)obj, bSerializeReferences);
			} else
			{
				FieldInfo[] fields = objType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				// Each field writes its own member tag.
				bDontReadWriteTags.Push(false);
				for (int f = 0; f < fields.Length; f++)
				{
					FieldInfo fi = fields[f];
					SerializeField(obj, bSerializeReferences, fi);
				}
				bDontReadWriteTags.Pop();
			}
			
			// Drops the tab added above before the closing tag.
			Indentation = Indentation.Remove(Indentation.Length - 1, 1);
			if (!bDontReadWriteTags.Peek())
			{
				Writer.WriteString(Indentation);
				Writer.WriteClosingTag(objTypeName);
				Writer.WriteString("\n");
			}
			return obj;
		}

		/// <summary>
		/// Writes elements with no tag of their own. Inside a member, the member's closing and
		/// opening tags go between elements, so int[] Values holding 1 and 2 becomes two Values
		/// elements holding 1 and 2, which Read appends back into one array. With no member on the
		/// stack, elements follow each other with no separator.
		/// </summary>
		private object WriteArray(System.Array obj, bool bSerializeReferences)
		{

			Type objType = obj.GetType();
			Type elementType = objType.GetElementType();
			bool bElementType = TypeHelpers.IsElementaryType(elementType);

			if (!bElementType) {
				// Object elements start on a new line under the member's opening tag.
				Writer.WriteString("\n");
			}

			string arrayMemberName = SerializingMemberStack.Count > 0 ? SerializingMemberStack.Peek().Name : null;

			for (int i = 0; i < obj.Length; i++)
			{
				Object element = obj.GetValue(i);
				if (elementType.IsEnum)
				{
					SerializeEnum((System.Enum)element, elementType);
				}
				else if (IsElementaryType(elementType))
				{
					SerializeItem(element, elementType);
				}
				else
				{
					// A null entry is written as a new element, as Read fills it on load.
					Serialize(element ?? Activator.CreateInstance(elementType), bSerializeReferences);
				}
				// Not after the last element; WriteField writes the final closing tag.
				if (i < obj.Length - 1 && arrayMemberName != null)
				{
					if (!bElementType)
					{
						Writer.WriteString(Indentation);
					}
					Writer.WriteClosingTag(arrayMemberName);
					Writer.WriteString("\n");
					Writer.WriteString(Indentation);
					Writer.WriteOpeningTag(arrayMemberName);
					if (!bElementType)
					{
						Writer.WriteString("\n");
					}
				}
			}

			return obj;
		}

		/// <summary>
		/// Reading uses ReadArray's member-tag form; a null array in write mode writes nothing,
		/// leaving the member tag empty.
		/// </summary>
		protected override object SerializeNativeArray(object obj, bool bSerializeReferences, Type ObjType)
		{
			if (bRead)
			{
				return ReadArray((System.Array)obj, bSerializeReferences, true);
			} else
			{
				if (obj != null)
				{
					return WriteArray((System.Array)obj, bSerializeReferences);
				}
				return obj;
			}
		}

		/// <summary>
		/// NonSerializable members are skipped in both directions; in write mode a null obj writes
		/// nothing.
		/// </summary>
		protected override void SerializeField(object obj, bool bSerializeReferences, MemberInfo mi)
		{
			if (Attribute.GetCustomAttribute(mi, typeof(NonSerializableAttribute)) != null)
			{
				return;
			}
			if (bRead)
			{
				base.SerializeField(obj, bSerializeReferences, mi);
			}
			else
			{
				if (obj != null)
				{
					WriteField(obj, bSerializeReferences, mi);
				}
			}
		}

		/// <summary>
		/// Wraps a member's value in tags named after the member, keeping the top flag true while
		/// the value is written so it emits only content, and the member on the stack so WriteArray
		/// can repeat its tag.
		/// </summary>
		private void WriteField(object obj, bool bSerializeReferences, MemberInfo mi)
		{
			Type objType = obj.GetType();
			if (!bDontReadWriteTags.Peek())
			{
				Writer.WriteString(Indentation);
				Writer.WriteOpeningTag(mi.Name);
			}
			SerializingMemberStack.Push(mi);

			bDontReadWriteTags.Push(true);
			base.SerializeField(obj, bSerializeReferences, mi);
			bDontReadWriteTags.Pop();

			SerializingMemberStack.Pop();
			// Elementary values, and arrays of them, stay on the opening tag's line, so
			// indentation goes before the closing tag only for nested content.
			if (!bDontReadWriteTags.Peek())
			{
				Type memberType = null;
				object mmm = mi;
				if (mmm is System.Reflection.FieldInfo)
				{
					memberType = ((System.Reflection.FieldInfo)mmm).FieldType;
				}
				else
				{
					memberType = ((System.Reflection.PropertyInfo)mmm).PropertyType;
				}
				if (memberType.IsArray)
				{
					memberType = memberType.GetElementType();
				}
				if (!IsElementaryType(memberType))
				{
					Writer.WriteString(Indentation);
				}
				Writer.WriteClosingTag(mi.Name);
				Writer.WriteString("\n");
			}
		}

		public override System.Enum SerializeEnum(System.Enum enumVal, Type enumType)
		{
			return this.SerializeEnum(enumVal, enumType, null);
		}

		/// <summary>
		/// Reads or writes an enum as one of its member names. Reading matches the trimmed text
		/// against member names ignoring case; with no match, enumVal is returned as passed. A
		/// given valStr is text ReadArray already read, so no text is read here.
		/// </summary>
		protected System.Enum SerializeEnum(System.Enum enumVal, Type enumType, string valStr)
		{
			bool atEndOfTag = true;

			// An enum's public static fields are its members.
			FieldInfo[] fields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);

			if (bRead)
			{
				// We may pass in our own value if we are reading an array and happen to do a primitive member
				// decleration on the same line as the opening tag
				bool bReadValue = (null == valStr);

				if (bReadValue)
				{
					if (!this.bDontReadWriteTags.Peek())
					{
						Xml.XmlTag tag = new Xml.XmlTag();

						atEndOfTag |= this.Parser.ParseNextTag(ref tag);
					}

					string valString = this.Parser.ReadUntilTag();

					valStr = valString.Trim();
				}

				string valStrLower = valStr.ToLower(CultureInfo.InvariantCulture);
				for (int f = 0; f < fields.Length; f++)
				{
					FieldInfo fi = fields[f];
					if (fi.Name.ToLower(CultureInfo.InvariantCulture) == valStrLower)
					{
						enumVal = (System.Enum)fields[f].GetValue(enumVal);
						break;
					}
				}
				if (!bDontReadWriteTags.Peek())
				{
					Xml.XmlTag tag = new Xml.XmlTag();
					atEndOfTag |= Parser.ParseNextTag(ref tag);
				}
			}
			else
			{
				if (!bDontReadWriteTags.Peek())
				{
					Writer.WriteString(Indentation);
					Writer.WriteOpeningTag(enumType.Name);
				}
				int index = 0;
				string valName = enumVal.ToString();
				// If no member name matches, for example a combination of flags, index reaches
				// fields.Length and the value's own text is written instead.
				for (index = 0; index < fields.Length; ++index)
				{
					if (valName == fields[index].Name)
					{
						break;
					}
				}
				string name = index < fields.Length ? fields[index].Name : valName;
				Writer.WriteString(name);
				if (!bDontReadWriteTags.Peek())
				{
					Writer.WriteString(Indentation);
					Writer.WriteClosingTag(enumType.Name);
				}
			}
			return enumVal;
		}

		/// <summary>
		/// Types passing this are read as plain text inside a tag; others, such as sbyte or
		/// decimal, take Read's object or array path.
		/// </summary>
		public override bool IsElementaryType(Type type)
		{
			return (
					type.IsEnum
					|| typeof(bool) == type
					|| typeof(byte) == type
					|| typeof(char) == type
					|| typeof(Int16) == type
					|| typeof(UInt16) == type

					|| typeof(Int32) == type
					|| typeof(UInt32) == type
					|| typeof(Int64) == type
					|| typeof(UInt64) == type

					|| typeof(float) == type
					|| typeof(double) == type

					|| typeof(string) == type
					);
		}

		private object SerializeItem(object val, Type type)
		{
			return SerializeItem(val, type, null);
		}

		/// <summary>
		/// Reads or writes one elementary value as text. Reading parses the trimmed text with the
		/// invariant culture, so 1.5 reads the same under any locale; char takes the first
		/// character and bool accepts True or false in any case. Text that fails to parse throws
		/// from the Parse call. Writing emits only the text; tags come from WriteField.
		/// </summary>
		private object SerializeItem(object val, Type type, string valStr)
		{
			if (bRead)
			{
				bool atEndOfTag = true;

				// We may pass in our own value if we are reading an array and happen to do a primitive member
				// decleration on the same line as the opening tag
				bool bReadValue = (null == valStr);

				// A given valStr means the text was already read by ReadArray.
				if (bReadValue)
				{
					if (!this.bDontReadWriteTags.Peek())
					{
						Xml.XmlTag tag = new Xml.XmlTag();

						atEndOfTag |= this.Parser.ParseNextTag(ref tag);
					}

					string valString = this.Parser.ReadUntilTag();

					valStr = valString.Trim();
				}

				string valStrLower = valStr.ToLower(CultureInfo.InvariantCulture);
				if (typeof(UInt64) == type)
				{
					val = UInt64.Parse(valStr, CultureInfo.InvariantCulture);
				}
				else if (typeof(UInt32) == type)
				{
					val = uint.Parse(valStr, CultureInfo.InvariantCulture);
				}
				else if (typeof(UInt16) == type)
				{
					val = UInt16.Parse(valStr, CultureInfo.InvariantCulture);
				}
				else if (typeof(byte) == type)
				{
					val = byte.Parse(valStr, CultureInfo.InvariantCulture);
				}
				else if (typeof(Int64) == type)
				{
					val = Int64.Parse(valStr, CultureInfo.InvariantCulture);
				}
				else if (typeof(Int32) == type)
				{
					val = int.Parse(valStr, CultureInfo.InvariantCulture);
				}
				else if (typeof(Int16) == type)
				{
					val = Int16.Parse(valStr, CultureInfo.InvariantCulture);
				}
				else if (typeof(char) == type)
				{
					val = valStr[0];
				}
				else if (typeof(bool) == type)
				{
					val = bool.Parse(valStr);
				}
				else if (typeof(double) == type)
				{
					val = double.Parse(valStr, CultureInfo.InvariantCulture);
				}
				else if (typeof(float) == type)
				{
					val = float.Parse(valStr, CultureInfo.InvariantCulture);
				}
				else if (typeof(string) == type)
				{
					val = valStr;
				}
				// The closing tag is parsed only when this call also parsed the opening tag.
				if (!bDontReadWriteTags.Peek())
				{
					Xml.XmlTag tag = new Xml.XmlTag();
					atEndOfTag |= Parser.ParseNextTag(ref tag);
				}
			}
			else
			{
				// Invariant culture keeps the text parseable by the reading branch.
				Writer.WriteString(Convert.ToString(val, CultureInfo.InvariantCulture));
			}

			return val;
		}

		/// <summary>
		/// Each primitive overload boxes the value through SerializeItem and unboxes the result.
		/// </summary>
		public override bool Serialize(bool val)
		{
			return (bool)SerializeItem(val, typeof(Boolean));
		}
		public override Byte Serialize(Byte val)
		{
			return (Byte)SerializeItem(val, typeof(Byte));
		}
		public override Char Serialize(Char val)
		{
			return (Char)SerializeItem(val, typeof(Char));
		}
		public override Int16 Serialize(Int16 val)
		{
			return (Int16)SerializeItem(val, typeof(Int16));
		}
		public override UInt16 Serialize(UInt16 val)
		{
			return (UInt16)SerializeItem(val, typeof(UInt16));
		}
		public override Int32 Serialize(Int32 val)
		{
			return (Int32)SerializeItem(val, typeof(Int32));
		}
		public override UInt32 Serialize(UInt32 val)
		{
			return (UInt32)SerializeItem(val, typeof(UInt32));
		}
		public override Int64 Serialize(Int64 val)
		{
			return (Int64)SerializeItem(val, typeof(Int64));
		}
		public override UInt64 Serialize(UInt64 val)
		{
			return (UInt64)SerializeItem(val, typeof(UInt64));
		}
		public override float Serialize(float val)
		{
			return (float)SerializeItem(val, typeof(float));
		}
		public override Double Serialize(Double val)
		{
			return (Double)SerializeItem(val, typeof(Double));
		}
		/// <summary>
		/// Vector, quaternion and matrix values take the object path without references, so they
		/// are handled field by field.
		/// </summary>
		public override Vector2 Serialize(Vector2 val)
		{
			return (Vector2)Serialize((object)val, false);
		}
		public override Vector3 Serialize(Vector3 val)
		{
			return (Vector3)Serialize((object)val, false);
		}
		public override Vector4 Serialize(Vector4 val)
		{
			return (Vector4)Serialize((object)val, false);
		}
		public override Quaternion Serialize(Quaternion val)
		{
			return (Quaternion)Serialize((object)val, false);
		}
		public override Matrix Serialize(Matrix val)
		{
			return (Matrix)Serialize((object)val, false);
		}
		public override string Serialize(string val)
		{
			return (string)SerializeItem(val, typeof(String));
		}

		public override bool IsWriteable()
		{
			return !bRead;
		}
		public override bool IsReadable()
		{
			return bRead;
		}

		/// <summary>
		/// Copies each field under SerializationBindingFlags and each public property of source's
		/// type into dest. dest must pass IsA for that type, else the failure is logged and thrown.
		/// </summary>
		protected void CopySerializableFields(object source, object dest)
		{
			Type desiredType = source.GetType();
			if (!TypeHelpers.IsA(dest, desiredType))
			{
				// wrong destination type
				string error = "Tried to copy fields from " + desiredType.Name + " to " + dest.GetType().Name + ". Dest type must equal or be derived from source type";
				Logger.LogFailure(error, false);
				throw new Exception(error);
			}
			FieldInfo[] fields = desiredType.GetFields(SerializationBindingFlags);
			PropertyInfo[] properties = desiredType.GetProperties();
			DynamicArray<MemberInfo> serializingMembers = new DynamicArray<MemberInfo>(fields.Length + properties.Length);
			serializingMembers.Add(fields);
			serializingMembers.Add(properties);

			foreach (MemberInfo mi in serializingMembers)
			{
				// don't copy the name between two game assets, which does not make sense. This is used when we are copying the fields of the base game asset from another game asset
				if (!mi.DeclaringType.Name.Equals("GameAsset"))
				{
					DataSerializer.SetMemberValue(mi, dest, DataSerializer.GetMemberValue(mi, source));
				}
			}
		}

		/// <summary>
		/// Must run before Close, which it checks. Every recorded object gets LoadDependencies
		/// before any gets PostLoad, so each PostLoad runs after all dependencies are loaded.
		/// </summary>
		public void PostLoad()
		{
			if (bClosed)
			{
				throw new EntryPointNotFoundException("Calling XmlSerializer.PostLoad when it's already closed");
			}
			LoadDependencies();
			PostLoadObjects();
		}

		private void LoadDependencies()
		{
			for (int i = 0; i < DependentLoadObjects.Count; ++i)
			{
				IDiskSerializable obj = DependentLoadObjects[i];
				obj.LoadDependencies();
			}
			bLoadedDependencies = true;
		}

		private void PostLoadObjects()
		{
			for (int i = 0; i < DependentLoadObjects.Count; ++i)
			{
				IDiskSerializable obj = DependentLoadObjects[i];
				obj.PostLoad();
			}
			bPostLoaded = true;
		}
	}
}
