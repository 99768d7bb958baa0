/*
 * Exposes a native array of gp_Lin2d items through a header read at raw offsets: lower bound at 4,
 * length at 8, data pointer at 12 and a flag byte at 16. Bound queries and bound shifts work on
 * the header directly, while Resize and SetValue go through Module1. Value copies one item out,
 * and the enumerators receive the current bounds. Each native access is followed by GC.KeepAlive,
 * so cleanup cannot run in the middle of a read.
 */
namespace TELVIBEX.Occt
{
	public sealed partial class TColgp_Array1OfLin2d : Lin2dArrayBase, IGpLin2dList
	{
		/// <summary>
		/// Item theIndex of the data block whose address the header keeps at 12 (items follow one
		/// another from the lower bound at 4). No range check is made.
		/// The item is copied into a new native block of its own, so the wrapper does not point into
		/// this collection.
		/// </summary>
		public unsafe gp_Lin2d Value(int theIndex)
		{
		    byte* __header = (byte*)_NativeInstance;
		    // With lower bound 1 and theIndex 3, the item starts 32 * (3 - 1) = 64 bytes past the
		    // data pointer.
		    byte* __item = (byte*)*(uint*)(__header + 12) + 32 * (theIndex - *(int*)(__header + 4));
		    // The block size matches the 32-byte item stride; its address reaches gp_Lin2d as an
		    // IntPtr.
		    var __copy = (global::gp_Lin2d*)Module1.@new(32u);
		    Buffer.MemoryCopy(__item, __copy, 32, 32);
		    GC.KeepAlive(this);
		    return new gp_Lin2d((IntPtr)__copy);
		}

		/// <summary>
		/// Passes false, so cleanup of this wrapper never runs DeleteInstance.
		/// </summary>
		public unsafe TColgp_Array1OfLin2d(Lin2dArrayData* nativeInstance) : base(nativeInstance, false)
		{
			
		}
		
		public unsafe TColgp_Array1OfLin2d(Lin2dArrayData* nativeInstance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
		{
			
		}
		
		/// <summary>
		/// Returns null once cleanup has run.
		/// </summary>
		public unsafe Lin2dArrayData* NativeInstance { get { return _NativeInstance; } }
		
		public unsafe int Size()
		{
			// Offset 8 holds the element count; Length and IsEmpty read the same field.
			int __ret = *(int*)((System.IntPtr)_NativeInstance + 8);
			
			System.GC.KeepAlive(this);
			
			return __ret;
		}
		
		public unsafe int Length()
		{
			int __ret = *(int*)((System.IntPtr)_NativeInstance + 8);
			
			System.GC.KeepAlive(this);
			
			return __ret;
		}
		
		[return : System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool IsEmpty()
		{
			bool __ret = *(int*)((System.IntPtr)_NativeInstance + 8) == 0;
			
			System.GC.KeepAlive(this);
			
			return __ret;
		}
		
		public unsafe int Lower()
		{
			int __ret = *(int*)((System.IntPtr)_NativeInstance + 4);
			
			System.GC.KeepAlive(this);
			
			return __ret;
		}
		
		public unsafe int Upper()
		{
			var __this = _NativeInstance;
			// Lower 1 and length 5 give 5; an empty array with lower 1 gives 0, one below Lower.
			int __ret = *(int*)((System.IntPtr)__this + 4) + *(int*)((System.IntPtr)__this + 8) - 1;
			
			System.GC.KeepAlive(this);
			
			return __ret;
		}
		
		public unsafe void SetValue(int theIndex, TELVIBEX.Occt.gp_Lin2d theItem)
		{
			Module1.SetValue(_NativeInstance, theIndex, theItem.NativeInstance);
			
			System.GC.KeepAlive(this);
		}
		
		/// <summary>
		/// Length stays the same, so Upper moves too: changing lower from 1 to 3 with length 5
		/// makes Upper 7.
		/// </summary>
		public unsafe void UpdateLowerBound(int theLower)
		{
			*(int*)((System.IntPtr)_NativeInstance + 4) = theLower;
			
			System.GC.KeepAlive(this);
		}
		
		public unsafe void UpdateUpperBound(int theUpper)
		{
			// Moves the lower bound so the range ends at theUpper with the same length: length 5
			// and theUpper 10 set lower to 6.
			var __this = _NativeInstance;
			*(int*)((System.IntPtr)__this + 4) = theUpper - *(int*)((System.IntPtr)__this + 8) + 1;
			
			System.GC.KeepAlive(this);
		}
		
		public unsafe void Resize(int theLower, int theUpper, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool theToCopyData)
		{
			Module1.Resize(_NativeInstance, theLower, theUpper, theToCopyData);
			
			System.GC.KeepAlive(this);
		}
		
		[return : System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool IsDeletable()
		{
			// Any nonzero byte at offset 16 reads as true.
			bool __ret = *(byte*)((System.IntPtr)_NativeInstance + 16) != 0;
			
			System.GC.KeepAlive(this);
			
			return __ret;
		}
		
		public unsafe System.Collections.Generic.IEnumerator<TELVIBEX.Occt.gp_Lin2d> GetEnumerator()
		{
			var __this = _NativeInstance;
			// Both bounds are read now and passed as values to the enumerator.
			var __idx = *(int*)((System.IntPtr)__this + 4);
			var __to = Upper();
			
			System.GC.KeepAlive(this);
			
			return new Lin2dEnumerator(this, __idx, __to);
		}
		
		public unsafe System.Collections.IEnumerator GetEnumerator2()
		{
			var __this = _NativeInstance;
			var __idx = *(int*)((System.IntPtr)__this + 4);
			var __to = Upper();
			
			System.GC.KeepAlive(this);
			
			return new Lin2dEnumerator(this, __idx, __to);
		}
		
		/// <summary>
		/// Non-generic enumeration goes through GetEnumerator2, which builds the same enumerator.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator2();
		}
	}
}
