/*
 * Three-way comparers for built-in types that return -1, 0 or 1 from direct relational tests, so
 * the result never overflows for extreme values.
 */
using System;

namespace GameWork.Types
{
	public struct IntComparer : TypeComparer<int, int>
	{
		public int Compare( int a, int b )
		{
			if( a < b )
			{
				return -1;
			}

			if( a > b )
			{
				return 1;
			}

			return 0;
		}
	}


	public struct UIntComparer : TypeComparer<uint, uint>
	{
		public int Compare( uint a, uint b )
		{
			if( a < b )
			{
				return -1;
			}

			if( a > b )
			{
				return 1;
			}

			return 0;
		}
	}

	public struct LongComparer : TypeComparer<long, long>
	{
		public int Compare( long a, long b )
		{
			if( a < b )
			{
				return -1;
			}

			if( a > b )
			{
				return 1;
			}

			return 0;
		}
	}

	public struct ULongComparer : TypeComparer<ulong, ulong>
	{
		public int Compare( ulong a, ulong b )
		{
			if( a < b )
			{
				return -1;
			}

			if( a > b )
			{
				return 1;
			}

			return 0;
		}
	}

	public struct ShortComparer : TypeComparer<short, short>
	{
		public int Compare( short a, short b )
		{
			if( a < b )
			{
				return -1;
			}

			if( a > b )
			{
				return 1;
			}

			return 0;
		}
	}

	public struct FloatComparer : TypeComparer<float, float>
	{
		public int Compare( float a, float b )
		{
			// Equality is tested first; a NaN on either side is neither equal nor greater, so it
			// returns -1 in both argument orders.
			if( a == b )
			{
				return 0;
			}

			if( a > b )
			{
				return 1;
			}

			return -1;
		}
	}

	public struct StringComparer : TypeComparer<string, string>
	{
		public int Compare( string a, string b )
		{
			// Uses culture-sensitive string ordering; a null b returns 1, and a null a throws.
			return a.CompareTo( b );
		}
	}
}
