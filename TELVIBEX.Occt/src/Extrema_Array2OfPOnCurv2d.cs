using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wraps a native two-dimensional array. Rows are at offset 24, columns at 32, the lower row at
    /// 20 and the lower column at 28. The flat lower bound, length and deletable flag are at 4, 8
    /// and 16.
    /// </summary>
    public unsafe sealed partial class Extrema_Array2OfPOnCurv2d : NativeArray2Curve2dBase
    {
        /// <summary>
        /// Unsafe Native Pointer to a Extrema_Array2OfPOnCurv2d
        /// </summary>
        public BszIndexBounds* NativeInstance
        {
            get { return _NativeInstance; }
        }
        
        /// <summary>
        /// Initializes a Extrema_Array2OfPOnCurv2d referencing a native Extrema_Array2OfPOnCurv2d it does not own
        /// </summary>
        public Extrema_Array2OfPOnCurv2d(ref BszIndexBounds nativeInstance) : base((BszIndexBounds*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Initializes a managed wrapping container for unsafe Native Pointer Extrema_Array2OfPOnCurv2d
        /// </summary>
        public Extrema_Array2OfPOnCurv2d(BszIndexBounds* nativeInstance)
            : base(nativeInstance, true)
        {
        }
        
        /// <summary>
        /// Specifies the position in a one dimension C array where the element will be stored. In Range(0,(2TheRowUpper-TheRowLower+1)*(2TheColUpper-TheColLower+1)-1)
        /// </summary>
        public static System.Int32 BeginPosition(System.Int32 theRowLower, System.Int32 parameter1, System.Int32 theColLower, System.Int32 theColUpper)
        {
            // For a lower row of 1 and columns 1 to 3, this returns 3 * 1 + 1 = 4.
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }
        
        /// <summary>
        /// Specifies where to stop position in a one dimension C array where the element will be stored. In Range(0,(2TheRowUpper-TheRowLower+1)*(2TheColUpper-TheColLower+1)-1)
        /// </summary>
        public static System.Int32 LastPosition(System.Int32 theRowLower, System.Int32 theRowUpper, System.Int32 theColLower, System.Int32 theColUpper)
        {
            // For rows 1 to 2 and columns 1 to 3, this returns 1 + 3 * 3 - 1 = 9. Positions 4 to 9
            // hold all six elements.
            return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
        }
        
        /// <summary>
        /// Returns the array size allocated
        /// </summary>
        public System.Int32 Size()
        {
            // Size multiplies columns by rows, so 3 rows by 4 columns give 12. Length returns the
            // same value.
            var __result0 = *(int*)((byte*)_NativeInstance + 32) * *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Returns the array length allocated
        /// </summary>
        public System.Int32 Length()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 32) * *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Returns the numbers of row in this array
        /// </summary>
        public System.Int32 NbRows()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Returns the numbers of columns in this array
        /// </summary>
        public System.Int32 NbColumns()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 32);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Returns the length of a row (number of columns) of this array
        /// </summary>
        public System.Int32 RowLength()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 32);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Returns the length of a column (number of rows) of this array
        /// </summary>
        public System.Int32 ColLength()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Returns the lower row index of this array
        /// </summary>
        public System.Int32 LowerRow()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 20);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Returns the upper row index of this array
        /// </summary>
        public System.Int32 UpperRow()
        {
            // UpperRow is LowerRow plus NbRows minus one, so 3 rows starting at 1 end at 3.
            var __result0 = *(int*)((byte*)_NativeInstance + 20) + *(int*)((byte*)_NativeInstance + 24) - 1;
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Returns the lower column index of this array
        /// </summary>
        public System.Int32 LowerCol()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 28);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Returns the upper column index of this array
        /// </summary>
        public System.Int32 UpperCol()
        {
            // UpperCol is LowerCol plus NbColumns minus one, so 4 columns starting at 0 end at 3.
            var __result0 = *(int*)((byte*)_NativeInstance + 28) + *(int*)((byte*)_NativeInstance + 32) - 1;
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Assigns theOther to this array and returns a new copy of the result
        /// </summary>
        public Extrema_Array2OfPOnCurv2d Assign(Extrema_Array2OfPOnCurv2d theOther)
        {
            BszIndexBounds* __result0;
            BszIndexBounds* __result1;
            // If construction throws, the catch below releases this block before rethrowing.
            BszIndexBounds* __n0 = (BszIndexBounds*)Module1.aipf(36U);
            try
            {
                // A null allocation skips construction and causes a null return.
                __result0 = __n0 == null ? null : Module1.sut(__n0);
            }
            catch
            {
                if (__n0 != ((void*)0))
                {
                    Module1.___CxxCallUnwindDelDtor(&Module1.ReleaseBlock092, __n0);
                }
                throw;
            }
            var arg0 = theOther._NativeInstance;
            __result1 = _NativeInstance;
            // The copy is skipped when theOther wraps the same native array as this.
            if ((IntPtr) arg0 != (IntPtr) __result1)
            {
                Module1.amge((Curv2dPointArrayData*)__result1, (Curv2dPointArrayData*)arg0);
            }
            // The new block is then filled from this array, unless the two are the same.
            if ((IntPtr) __result1 != (IntPtr) __result0)
            {
                Module1.amge((Curv2dPointArrayData*)__result0, (Curv2dPointArrayData*)__result1);
            }
            GC.KeepAlive(this);
            // The returned wrapper owns its block and must be disposed by the caller. A null block
            // returns null.
            return __result0 == ((void*)0) ? null : new Extrema_Array2OfPOnCurv2d(__result0);
        }
        
        /// <summary>
        /// Moves theOther into this array and returns a new copy of the result
        /// </summary>
        public Extrema_Array2OfPOnCurv2d Move(Extrema_Array2OfPOnCurv2d theOther)
        {
            BszIndexBounds* __result0;
            BszIndexBounds* __result1;
            BszIndexBounds* __n0 = (BszIndexBounds*)Module1.aipf(36U);
            try
            {
                __result0 = __n0 == null ? null : Module1.sut(__n0);
            }
            catch
            {
                if (__n0 != ((void*)0))
                {
                    Module1.___CxxCallUnwindDelDtor(&Module1.ReleaseBlock092, __n0);
                }
                throw;
            }
            var arg0 = _NativeInstance;
            var arg1 = theOther._NativeInstance;
            // The pointer returned here is copied into the new block unless it already is that
            // block.
            __result1 = Module1.aunl(arg0, arg1);
            if ((IntPtr) __result1 != (IntPtr) __result0)
            {
                Module1.amge((Curv2dPointArrayData*)__result0, (Curv2dPointArrayData*)__result1);
            }
            GC.KeepAlive(this);
            // The caller owns and must dispose the returned wrapper.
            return __result0 == ((void*)0) ? null : new Extrema_Array2OfPOnCurv2d(__result0);
        }
        
        /// <summary>
        /// Resizes the array to new bounds, optionally copying the previous content
        /// </summary>
        public void Resize(System.Int32 theRowLower, System.Int32 theRowUpper, System.Int32 theColLower, System.Int32 theColUpper, [MarshalAsAttribute(UnmanagedType.U1)] System.Boolean theToCopyData)
        {
            // The copy flag is marshaled as a single byte.
            Module1.amft(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// is it an empty array ?
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public System.Boolean IsEmpty()
        {
            // IsEmpty, Lower and Upper read the flat fields at 4 and 8, not the row and column
            // fields.
            var __result0 = *(int*)((byte*)_NativeInstance + 8) == 0;
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// returns the index of the first element of this array
        /// </summary>
        public System.Int32 Lower()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 4);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// returns the index of the last element of this array
        /// </summary>
        public System.Int32 Upper()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 4) + *(int*)((byte*)_NativeInstance + 8) - 1;
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Changes the lower bound, keeping the size
        /// </summary>
        public void UpdateLowerBound(System.Int32 theLower)
        {
            *(int*)((byte*)_NativeInstance + 4) = theLower;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Shifts the bounds so that the upper bound becomes theUpper, keeping the size
        /// </summary>
        public void UpdateUpperBound(System.Int32 theUpper)
        {
            *(int*)((byte*)_NativeInstance + 4) = theUpper - *(int*)((byte*)_NativeInstance + 8) + 1;
            // Only the flat lower bound was changed. A length of 6 and theUpper of 10 give a lower
            // bound of 5.
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns true if underlying array allocated on heap is deletable. For array wrapper deletable state should be checked.
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public System.Boolean IsDeletable()
        {
            // Any nonzero byte at offset 16 means deletable.
            var __result0 = *((byte*)_NativeInstance + 16) != 0;
            GC.KeepAlive(this);
            return __result0;
        }
    }
}
