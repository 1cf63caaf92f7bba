using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;

namespace GameWork
{
	public static class StringHelpers
	{
		private const int StringBuilderDefaultCapacity = 256;

		/// <summary>
		/// The pool starts with capacity 10240, and initialization fills every slot with a builder.
		/// </summary>
		private static DynamicArray<StringBuilder> Builders = new DynamicArray<StringBuilder>(10240);
		private static bool bStringBuildersInitialized = false;

		private static Mutex SbMutex = new Mutex();

		/// <summary>
		/// Takes a pooled builder and clears it. When the pool is empty it creates a new builder
		/// instead, so borrowing never blocks waiting for a return.
		/// </summary>
		public static StringBuilder BorrowStringBuilder()
		{
			if (!bStringBuildersInitialized)
				InitializeStringBuilders();

			SbMutex.WaitOne();
			StringBuilder sb;
			if (Builders.Count == 0)
			{
				sb = new StringBuilder(StringBuilderDefaultCapacity);
			}
			else
			{
				sb = Builders.Last();
				Builders.Remove(Builders.Count - 1);
				sb.Clear();
			}
			SbMutex.ReleaseMutex();

			return sb;
		}

		public static StringBuilder BorrowStringBuilder(string str)
		{
			StringBuilder sb = BorrowStringBuilder();
			sb.Append(str);
			return sb;
		}

		/// <summary>
		/// Nothing checks for duplicates, so returning the same builder twice puts it in the pool
		/// twice.
		/// </summary>
		public static void ReturnStringBuilder(StringBuilder builder)
		{
			SbMutex.WaitOne();
			Builders.Add(builder);
			SbMutex.ReleaseMutex();
		}

		/// <summary>
		/// Rather than being based on powers of 2, this will always come up with a
		/// base-10 answer.
		/// </summary>
		public static void AppendFloat(StringBuilder target, float val, int decimalPlaces)
		{
			AppendDouble(target, val, decimalPlaces);
		}

		/// <summary>
		/// Appends val rounded to at most decimalPlaces digits after the point, without culture
		/// formatting. For example, 2.5 with 2 places gives "2.5", and 3.0 with 2 places gives
		/// "3.0".
		/// </summary>
		public static void AppendDouble(StringBuilder target, double val, int decimalPlaces)
		{
			// Special cases
			if (!MiscMath.IsFinite(val))
				throw new Exception("Attempting to append non-finite number to string");

			if (val < 0.0)
			{
				target.Append('-');
			}

			val = Math.Abs(val);

			int numDecimalPlaces = 0;
			// Scales val up until the fraction disappears or the digit limit is reached. The count
			// becomes the position of the decimal point.
			while (numDecimalPlaces < decimalPlaces && (val - Math.Floor(val)) != 0.0)
			{
				numDecimalPlaces++;
				val *= 10.0;
			}

			// We had a value but it didn't have any decimal places, just increase the digits
			if (decimalPlaces > 0 && numDecimalPlaces == 0)
			{
				numDecimalPlaces = 1;
				val *= 10.0;
			}
				

			// The scaled value must fit in an int, so large values or many decimal places can
			// overflow.
			int intVal = (int)Math.Round(val);
			// Calculate the number of decimal places that didn't get turned into digits
			// We always keep one digit no matter what
			bool bZeroInDecimalPlace = intVal < (int)Math.Pow(10.0, numDecimalPlaces);
			int numDigits = 1;
			for (int i = 10; intVal >= i; i *= 10)
			{
				numDigits++;
			}

			if (bZeroInDecimalPlace && decimalPlaces > 0)
				numDigits = numDecimalPlaces + 1;

			for (int i = numDigits; i > 0; i--)
			{
				// Calculate the divisor
				int divisor = 1;
				for (int j = 0; j < i; ++j)
					divisor *= 10;

				int val2 = intVal % divisor;
				val2 = (val2 * 10) / divisor;

				// Append a period if he hit the right digit
				if (i == numDecimalPlaces)
					target.Append('.');

				target.Append((char)('0' + val2));
			}
		}

		public static void AppendVector(StringBuilder target, string name, Vector2 val, int decimals)
		{
			if (target.Length > 0)
				target.Append(',');
			target.Append(name);
			target.Append(":{");
			AppendFloat(target, val.X, decimals);
			target.Append(',');
			AppendFloat(target, val.Y, decimals);
			target.Append('}');
		}

		public static void AppendVector(StringBuilder target, string name, Vector3 val, int decimals)
		{
			if (target.Length > 0)
				target.Append(',');
			target.Append(name);
			target.Append(":{");
			AppendFloat(target, val.X, decimals);
			target.Append(',');
			AppendFloat(target, val.Y, decimals);
			target.Append(',');
			AppendFloat(target, val.Z, decimals);
			target.Append('}');
		}

		/// <summary>
		/// Writes the digits from the most significant down. For example, 305 gives a divisor of
		/// 1000, and the digits come out as 3, then 0, then 5.
		/// </summary>
		public static void AppendInt(StringBuilder target, int val)
		{
			// Find largest divisor
			long divisor = 10;
			if (val < 0)
				target.Append('-');

			val = Math.Abs(val);

			// Finds the smallest power of ten that is greater than val. Zero keeps 10 and prints
			// "0".
			for (; val >= divisor; divisor *= 10)
			{}

			while (divisor > 1)
			{
				long n = val % divisor;
				divisor /= 10;
				n /= divisor;
				target.Append((char)('0' + n));
			}
		}

		public static string FormatDateForFilename(DateTime dateTime)
		{
			return dateTime.ToString(CultureInfo.InvariantCulture).Replace('/', '-').Replace(':', '-');
		}
		#region String comparisons
		/// <summary>
		/// Returns the index of the first occurrence of searchStr in str, ignoring case
		/// </summary>
		/// <param name="str">String to search</param>
		/// <param name="searchStr">Search string</param>
		/// <returns>Index of the first occurrence of searchStr in str, ignoring case, or -1 if not found</returns>
		public static int IndexOfIgnoreCase(string str, string searchStr)
		{
			int searchIndex = 0; // Represents how far we've searched in the search string
			
			for (int sourceIndex = 0; sourceIndex < str.Length; sourceIndex++)
			{
				// If the characters match, increment our search index, otherwise restart after the previous match start
				if (Char.ToLower(str[sourceIndex], CultureInfo.InvariantCulture) ==
					Char.ToLower(searchStr[searchIndex], CultureInfo.InvariantCulture))
				{
					searchIndex++;
				}
				else
				{
					// Steps back to the character just after the start of the partial match. The
					// loop's ++ then advances, so overlapping matches are still found.
					sourceIndex -= searchIndex;
					searchIndex = 0;
				}

				// We searched the entire search string
				if (searchIndex == searchStr.Length)
				{
					// sourceIndex points at the last matched character, so the match starts
					// searchStr.Length - 1 before it.
					return ((sourceIndex+1) - searchStr.Length);
				}
			}

			return -1;
		}

		/// <param name="length">Number of charactesr to test (starting at index 0)</param>
		public static bool AreStringsEqualIgnoreCase(string a, string b, int length = int.MaxValue)
		{
			if (String.IsNullOrEmpty(a))
			{
				if (String.IsNullOrEmpty(b))
					return true;
				return false;
			}
			else if (String.IsNullOrEmpty(b))
			{
				return false;
			}

			if (Math.Min(a.Length, length) != Math.Min(b.Length, length))
				return false;

			int checkLength = Math.Min(a.Length, length);
			for (int i = 0; i < checkLength; i++)
			{
				if (Char.ToLower(a[i], CultureInfo.InvariantCulture) != Char.ToLower(b[i], CultureInfo.InvariantCulture))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Ignores slash direction when comparing
		/// </summary>
		/// <param name="length">Number of charactesr to test (starting at index 0)</param>
		public static bool AreStringsWindowsPathEqual(string a, string b, int length = int.MaxValue)
		{
			if (String.IsNullOrEmpty(a))
			{
				if (String.IsNullOrEmpty(b))
					return true;
				return false;
			}
			else if (String.IsNullOrEmpty(b))
			{
				return false;
			}

			if (Math.Min(a.Length, length) != Math.Min(b.Length, length))
				return false;

			int checkLength = Math.Min(a.Length, length);
			for (int i = 0; i < checkLength; i++)
			{
				Char aChar = a[i];
				Char bChar = b[i];

				if (Char.ToLower(aChar, CultureInfo.InvariantCulture) != Char.ToLower(bChar, CultureInfo.InvariantCulture))
				{
					// Any forward or back slash matches either kind of slash. Other differing
					// characters fail.
					if (aChar == '/' || aChar == '\\')
					{
						switch (bChar)
						{
							case '/': continue;
							case '\\': continue;
						}
					}
					return false;
				}
			}
			return true;
		}

		/// <param name="length">Number of charactesr to test (starting at index 0)</param>
		public static bool AreStringsEqual(StringBuilder builder, string str, int length = int.MaxValue)
		{
			if (String.IsNullOrEmpty(str))
			{
				if (builder == null || builder.Length == 0)
					return true;
				return false;
			}
			else if (builder == null)
			{
				return false;
			}

			if (Math.Min(builder.Length, length) != Math.Min(str.Length, length))
				return false;

			int checkLength = Math.Min(builder.Length, length);
			for (int i = 0; i < checkLength; i++)
			{
				if (builder[i] != str[i])
				{
					return false;
				}
			}
			return true;
		}

		public static bool AreStringsEqualIgnoreCase(StringBuilder builder, string str)
		{
			if (String.IsNullOrEmpty(str))
			{
				if (builder == null || builder.Length == 0)
					return true;
				return false;
			}
			else if (builder == null)
			{
				return false;
			}

			if (builder.Length != str.Length)
				return false;

			int length = builder.Length;
			for (int i = 0; i < length; i++)
			{
				if (Char.ToLower(builder[i], CultureInfo.InvariantCulture) != Char.ToLower(str[i], CultureInfo.InvariantCulture))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the index into the StringBuilder of the first occurrence of searchChar
		/// </summary>
		/// <param name="searchCh">Character to search for</param>
		/// <param name="builder">StringBuilder containing char</param>
		/// <param name="searchStart">Index into StringBuilder to start the search</param>
		/// <returns>Index of the first instance of searchChar or -1 if not found</returns>
		public static int IndexOf(char searchCh, StringBuilder builder, int searchStart)
		{
			for (int index = searchStart; index < builder.Length; index++)
			{
				char ch = builder[index];

				// Found search char?
				if (ch == searchCh)
				{
					return index;
				}
			}

			// Not found
			return -1;
		}

		/// <summary>
		/// Returns the first occurrence of any char in searchChars.
		/// </summary>
		/// <param name="searchChars">Array of chars to search for</param>
		/// <param name="builder">StringBuilder containing searchChars</param>
		/// <param name="searchStart">Index into StringBuilder to start looking for searchChars</param>
		/// <returns>-1 if no char found.</returns>
		public static int IndexOfAny(char[] searchChars, StringBuilder builder, int searchStart)
		{
			for (int index = searchStart; index < builder.Length; index++)
			{
				char ch = builder[index];

				// See if this char matches any of the searchChars
				for (int searchIndex = 0; searchIndex < searchChars.Length; searchIndex++)
				{
					if (ch == searchChars[searchIndex])
					{
						return index;
					}
				}
			}

			// Didn't find any
			return -1;
		}

		/// <summary>
		/// Returns the first occurrence of any char in searchChars.
		/// </summary>
		/// <param name="searchChars">String containing chars to search for</param>
		/// <param name="builder">StringBuilder containing searchChars</param>
		/// <param name="searchStart">Index into StringBuilder to start looking for searchChars</param>
		/// <returns>-1 if no char found.</returns>
		public static int IndexOfAny(string searchChars, StringBuilder builder, int searchStart)
		{
			for (int index = searchStart; index < builder.Length; index++)
			{
				char ch = builder[index];

				// See if this char matches any of the searchChars
				for (int searchIndex = 0; searchIndex < searchChars.Length; searchIndex++)
				{
					if (ch == searchChars[searchIndex])
					{
						return index;
					}
				}
			}

			// Didn't find any
			return -1;
		}
		#endregion

		/// <summary>
		/// Duplicates are found only between srcA and srcB, ignoring case. Duplicates already
		/// inside srcA are kept, and so are duplicates among items of srcB.
		/// </summary>
		public static string[] CombineStringArrays(string[] srcA, string[] srcB)
		{
			// Combine strings into srcA.  Make sure unique by checking if duplicate first.
			DynamicArray<string> combined = new DynamicArray<string>();
			combined.Add(srcA);

			for (int i = 0; i < srcB.Length; i++)
			{
				// Check for duplicates
				bool bDuplicate = false;
				for (int j = 0; j < srcA.Length; j++)
				{
					if (AreStringsEqualIgnoreCase(srcA[j], srcB[i]))
					{
						bDuplicate = true;
						break;
					}
				}

				// If not duplicate, add to destination
				if (!bDuplicate)
				{
					combined.Add(srcB[i]);
				}
			}
			combined.Trim();

			return combined.Data;
		}

		/// <summary>
		/// Tops the pool up to its capacity, so this can be called again after builders have been
		/// lost.
		/// </summary>
		public static void InitializeStringBuilders()
		{
			SbMutex.WaitOne();
			for (int i = Builders.Count; i < Builders.Capacity; i++)
			{
				Builders.Add(new StringBuilder(StringBuilderDefaultCapacity));
			}
			bStringBuildersInitialized = true;
			SbMutex.ReleaseMutex();
		}
	}

}
