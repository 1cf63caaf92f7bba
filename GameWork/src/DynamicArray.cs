namespace GameWork
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	
	public class DynamicArray<T> : DynamicArrayBase, ICollection
	{
		// Fixed size array of data
		// Must be at least as big an any info generated from data
		[CopyTransactable]
		protected T[]	data;
		
		// Actual size of data stored in array
		// No data past this size should have reference by external classes
		protected int	count;
		
		public DynamicArray()
		{
		}
		
		public DynamicArray( int capacity )
		{
			this.Capacity = capacity;
		}
		
		
		public T[] Data
		{
			get
			{
				return data;
			}
		}
		
		// Probably not a good idea to use this function generally
		public int  Count
		{
			set
			{
				if ( value > Capacity )
				{
					// Indicies beyond the end of dynamic array are defined to reference NULL objects
					// Auto create more memory to cover this
					Capacity = DetermineSlack(value);	
				}
				else if ( (value < count) && 	!typeof(T).IsValueType)
				{
					// Need to zero out objects with references that are truncated
					for ( int i = count-1; i >= value; i-- )
						data.SetValue(null, i);
				}
				
				count = value;
			}
			
			get
			{
				return count;
			}
		}
		
		
		public int Capacity
		{
			set
			{
				int oldCapacity = this.Capacity;
				if (oldCapacity != value)
				{
					T[] temp = new T[value];
					if (oldCapacity > 0)
					{
						// Only min(old, new) items survive, so shrinking below Count drops the
						// tail and the next lines clamp Count to match.
						Array.Copy(this.data, temp, Math.Min(oldCapacity, value));
					}
					this.data = temp;	
					// Bound Count to max capacity value						
					if ( value < this.count )
						this.count = value;
				}
			}
			
			get
			{
				return (data == null) ? 0 : data.Length;
			}	
		}
		
		// So the user can make sure array is at least x big without specifing
		// how big array actually is.
		public int Slack
		{
			set
			{
				Capacity = Count + value;
			}
			
			get
			{
				return ((data == null) ? 0 : data.Length) - count;
			}
		}
		
		int DetermineSlack(int count)
		{
			return count + count/4 + 1;
		}
		
		public T this[ int index ]
		{
			get
			{
				return data[index];
			}
			set
			{
				data[index] = value;
			}
		}
		
		public T Last()
		{
			return data[count-1];
		}
		
		public T PopLast()
		{
			T var = data[count-1];
			// The item is read first because lowering Count clears that slot for reference types.
			Count--;
			return var;
		}
		
		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}
		public object SyncRoot
		{
			get
			{
				return null;
			}
		}
		
		public void CopyTo(Array array, int index)
		{
			// Trimming first makes Data's length equal Count, so spare slots are not copied; this
			// reallocates the backing array.
			this.Trim();
			if ( this.data != null )
				this.Data.CopyTo(array, index);
		}
		
		
		public void BoundCapacity(int lowCapacity, int highCapacity)
		{
			int trueCap = Capacity;
			if ( trueCap < lowCapacity )
				this.Capacity = lowCapacity;
			else if ( trueCap > highCapacity )
				this.Capacity = highCapacity;
		}
		
		
		// ---------- Begin helper functions for "collection" classes ------------
		// To more closely match Translation/RotationSystem interface so easier
		// to switch between data structures w/o semantic changes in code.
		
		public int Add( T val ) 
		{
			// Count grows first because it may replace the array; writing into data before that
			// could hit the old array or go out of range.
			this.Count += 1;

			data[count-1] = val;
			// Returns the new Count, not the index of the added item.
			return count;
		}	
		
		public int Insert( T val, int index )
		{
			this.Count += 1;

			// Shifts from the end backwards so no item is overwritten before it is moved.
			for ( int i=count-1; i>index; --i )
				data[i] = data[i-1];
			
			data[index] = val;
			return count;					
		}
		
		public void Swap( int a, int b )
		{
			T temp = data[a];
			data[a] = data[b];
			data[b] = temp;
		}
		
		
		void CheckAutoTrim()
		{
		}
		
		public void Remove( int index )
		{
			for ( int i=index+1; i<Count; ++i )
				data[i-1] = data[i];
			
			count--;
			
			data.SetValue( null, count );
			CheckAutoTrim();
		}
		
		// Warning: Operation changes oder of array elements
		public void RemoveNoOrder( int index )
		{
			data[index] = data[count-1];
			data.SetValue( null, count-1 );
			count--;
			CheckAutoTrim();					
		}

		public void Remove( int index, int num )
		{
			for ( int i=index+num; i<count; i++ )
				data[i-num] = data[i]; 
			
			count -= num;
			
			// Perhaps a bit slow to go through entire array should
			// require doesn't really chagne    .
			for ( int i=count, endIndex=Capacity; i<endIndex; ++i )
				data.SetValue(null, i);
			
			CheckAutoTrim();
		}
			
		// Warning: Operation changes oder of array elements
		public void RemoveNoOrder( int index, int num )
		{
			int endIndex = index + num;
			int toAssign = index;
			int toSelect = count-Math.Min(num,count-endIndex);
			// Fills the gap with items from the tail: count 10, index 2, num 3 moves items 7, 8
			// and 9 into slots 2, 3 and 4.
			for ( int i=Math.Min(num,count-endIndex); i>0; --i )
			{
				data[toAssign] = data[toSelect];
				toAssign++;
				toSelect++;
			}
			for ( ; toAssign<endIndex; ++toAssign )
				data.SetValue( null, toAssign );
			
			count -= num;
			CheckAutoTrim();	
		}
	
		public void Remove( int[] indices )
		{
			if ( indices.Length == 0 )
				return;

			// Shift data to front
			int a = 1;
			int b = indices[0];
			int srcIndex = indices[0]+1;
			while ( a < indices.Length && srcIndex == indices[a] )
			{
				++srcIndex;
				++a;
			}
			
			while ( srcIndex < count )
			{
				data[b] = data[srcIndex];
				++b;
				++srcIndex;
				while ( a < indices.Length && srcIndex == indices[a] )
				{
					++srcIndex;
					++a;
				}		
			}
			
			count -= indices.Length;
			
			CheckAutoTrim();
		}	
		
		// Warning: Operation changes oder of array elements
		public void RemoveNoOrder( int[] indices )
		{
			if ( indices.Length == 0 )
				return;
			
			// Indices must be ascending; working from the highest down keeps each lower index
			// pointing at its original item.
			for ( int i=indices.Length-1; i>=0; --i )
			{
				int index = indices[i];
				data[index] = data[count-1];
				data.SetValue( null, count-1 );
				count--;
			}
			
			CheckAutoTrim();
		}

		public void Add( T[] vals )
		{
			if ( vals == null )
				return;
			
			if ( this.data == null )
				this.data = new T[vals.Length];
			
			if ( Capacity < Count + vals.Length )
				Capacity += vals.Length;
			
			Array.Copy(vals, 0, this.data, count, vals.Length);
	
			this.count += vals.Length;
		}
		
		// Selection is inclusive for start and end
		public void Add( T[] vals, int start, int end )
		{
			if ( vals == null )
				return;
			
			// Start and end are inclusive: start 2 and end 5 give 4 items.
			int resultCount = end-start+1;
			
			if ( this.data == null )
				this.data = new T[resultCount];
			
			if ( Capacity < Count + resultCount )
				Capacity += resultCount;
			
			Array.Copy(vals, start, this.data, count, resultCount);

			this.count += resultCount;
		}
		
		
		
		public void Add( DynamicArray<T> vals )
		{
			if ( vals == null || vals.Count == 0 )
				return;
			
			if ( this.data == null )
				this.data = new T[vals.Count];
			
			if ( Capacity < Count + vals.Count )
				Capacity += vals.Count;
			
			Array.Copy(vals.Data, 0, this.data, count, vals.Count);
	
			this.count += vals.Count;
		}
		
		// Selection is inclusive for start and end
		public void Add( DynamicArray<T> vals, int start, int end )
		{
			this.Add( vals.Data, start, end );
		}
		
		public int Insert( T[] vals, int index )
		{
			int toWrite = vals.Length;
			
			this.Count += toWrite;
			
			// Stops at index + toWrite so that only items after the insertion block are shifted.
			for ( int i=count-1, eIndex = index + toWrite-1; 
				  i > eIndex;
				  --i )
			{
				data[i] = data[i-toWrite];
			}
			
			for ( int i=0; i<toWrite; ++i )
				data[index+i] = vals[i];
				
			return count;
		}	
		
	 	public int Insert( DynamicArray<T> vals, int index )
		{
			int toWrite = vals.Count;
			
			this.Count += toWrite;
			
			for ( int i=count-1, eIndex = index + toWrite-1; 
				  i > eIndex;
				  --i )
			{
				data[i] = data[i-toWrite];
			}
			
			for ( int i=0; i<toWrite; ++i )
				data[index+i] = vals[i];
				
			return count;
		}	
			
		public void Trim()
		{
			this.Capacity = Count;
		}
		
		public void TrimLoose()
		{
			// Trims only when spare room is large: 10 items need a capacity of at least 24.
			if ( Capacity >= count*2+4 )
				Capacity = count;
		}
		
		public void Swap( DynamicArray<T> other )
		{
			// Exchanges the backing arrays and counts; no items are copied.
			T[] tData = data;
			int tCount = count;
			
			data = other.data;
			count = other.count;
			
			other.data = tData;
			other.count = tCount;
		}
		
		public override int GetCount()
		{
			return Count;
		}	
		
		public override void SetCount( int size )
		{
			Count = size;
		}	
		
		public override void SetCapacity( int size )
		{
			Capacity = size;
		}
			
		public override object GetValue( int index )
		{
			return this[index];
		}
			
		public override void SetValue( object obj, int index )
		{
			this[index] = (T)obj;
		}
		
		public override Type GetElementType()
		{
			return typeof(T);
		}
		
		public IEnumerator GetEnumerator()
		{
			return new EnumeratorForDynamicArray<T>(this);
		}
	}
	
}
