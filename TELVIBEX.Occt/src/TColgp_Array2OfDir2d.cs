/*
 * Reads and writes a native two-dimensional array through fixed byte offsets: flat lower bound at
 * 4, flat length at 8, the byte IsDeletable tests at 16, lower row at 20, row count at 24, lower
 * column at 28 and column count at 32. Every native read or write is followed by GC.KeepAlive, so
 * the inherited finalizer cannot release the block mid-call. Assign, Move and Resize delegate to
 * Module1. Assign and Move build a fresh 36-byte block and return it in a new owning wrapper.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public sealed partial class TColgp_Array2OfDir2d : NativeDir2dArrayBase
    {
        // Constructors.
        public unsafe TColgp_Array2OfDir2d(ref Dir2dArrayNative nativeInstance)
            : base((Dir2dArrayNative*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        /// <summary>
        /// Takes ownership, so release calls DeleteInstance. The ref overload never deletes and
        /// does not pin, so that storage must outlive the wrapper and keep its address.
        /// </summary>
        public unsafe TColgp_Array2OfDir2d(Dir2dArrayNative* nativeInstance)
            : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe Dir2dArrayNative* NativeInstance => _NativeInstance;

        // Static methods.
        public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // Computes row times width plus column. Rows 1..3 and columns 1..4 give 4 * 1 + 1 = 5.
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }

        public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // For the same bounds, 1 + 4 * (3 + 1) - 1 = 16, so 16 - 5 + 1 = 12 cells.
            return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
        }

        // Methods.
        public unsafe int Size()
        {
            // Multiplies the column count by the row count, so 4 columns and 3 rows give 12.
            int result = *(int*)((nint)_NativeInstance + 32) * *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int Length()
        {
            int result = *(int*)((nint)_NativeInstance + 32) * *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int NbRows()
        {
            int result = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int NbColumns()
        {
            int result = *(int*)((nint)_NativeInstance + 32);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int RowLength()
        {
            int result = *(int*)((nint)_NativeInstance + 32);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int ColLength()
        {
            int result = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int LowerRow()
        {
            int result = *(int*)((nint)_NativeInstance + 20);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int UpperRow()
        {
            // The last row is derived rather than stored: lower row 1 with 3 rows gives 1 + 3 - 1
            // = 3.
            int result = *(int*)((nint)_NativeInstance + 20) + *(int*)((nint)_NativeInstance + 24) - 1;
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int LowerCol()
        {
            int result = *(int*)((nint)_NativeInstance + 28);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int UpperCol()
        {
            int result = *(int*)((nint)_NativeInstance + 28) + *(int*)((nint)_NativeInstance + 32) - 1;
            GC.KeepAlive(this);
            return result;
        }

        public unsafe TColgp_Array2OfDir2d Assign(TColgp_Array2OfDir2d theOther)
        {
            // Allocates 36 bytes, covering the field at offset 32. If allocation yields null, the
            // method returns null.
            Dir2dArrayNative* ptr = (Dir2dArrayNative*)Module1.NewNative(36u);
            Dir2dArrayNative* result;
            bool constructed = false;
            try
            {
                result = ((ptr != null) ? Module1.ConstructDir2dArray(ptr) : null);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    // Construction threw, so the raw block goes to the unwind helper with the
                    // matching delete routine.
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.DeleteDir2dArrayOnUnwind), ptr);
                }
            }
            Dir2dArrayNative* result_1 = theOther._NativeInstance;
            Dir2dArrayNative* nativeInstance = _NativeInstance;
            // Skipped when both wrappers hold the same native array; otherwise this array is
            // passed first and theOther's second.
            if (result_1 != nativeInstance)
            {
                Module1.AssignDir2dArray((Dir2dArrayData*)nativeInstance, (Dir2dArrayData*)result_1);
            }
            // Then the new block is passed first and this array second, so the returned wrapper
            // has its own block.
            if ((nint)nativeInstance != (nint)result)
            {
                Module1.AssignDir2dArray((Dir2dArrayData*)result, (Dir2dArrayData*)nativeInstance);
            }
            GC.KeepAlive(this);
            TColgp_Array2OfDir2d result_2 = ((result != null) ? new TColgp_Array2OfDir2d(result) : null);
            return result_2;
        }

        public unsafe TColgp_Array2OfDir2d Move(TColgp_Array2OfDir2d theOther)
        {
            Dir2dArrayNative* ptr = (Dir2dArrayNative*)Module1.NewNative(36u);
            Dir2dArrayNative* result;
            bool constructed = false;
            try
            {
                result = ((ptr != null) ? Module1.ConstructDir2dArray(ptr) : null);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.DeleteDir2dArrayOnUnwind), ptr);
                }
            }
            Dir2dArrayNative* nativeInstance = _NativeInstance;
            Dir2dArrayNative* result_1 = theOther._NativeInstance;
            // Passes this array and theOther's to CopyDir2dEntryFrom; the returned pointer goes
            // second to AssignDir2dArray unless it is already the new block.
            Dir2dArrayNative* result_2 = Module1.CopyDir2dEntryFrom(nativeInstance, result_1);
            if ((nint)result_2 != (nint)result)
            {
                Module1.AssignDir2dArray((Dir2dArrayData*)result, (Dir2dArrayData*)result_2);
            }
            GC.KeepAlive(this);
            TColgp_Array2OfDir2d result_3 = ((result != null) ? new TColgp_Array2OfDir2d(result) : null);
            return result_3;
        }

        public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            // Forwards the bounds unchanged; theToCopyData crosses as one byte.
            Module1.ResizeDir2dArray(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // Empty means the flat length at offset 8 is zero.
            bool isEmpty = *(int*)((nint)_NativeInstance + 8) == 0;
            GC.KeepAlive(this);
            return (byte)(isEmpty ? 1u : 0u) != 0;
        }

        public unsafe int Lower()
        {
            int result = *(int*)((nint)_NativeInstance + 4);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int Upper()
        {
            Dir2dArrayData* ptr = (Dir2dArrayData*)_NativeInstance;
            int result = *(int*)((nint)ptr + 4) + *(int*)((nint)ptr + 8) - 1;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Only the lower bound is stored, so with length 12, setting lower to 0 makes Upper 11.
        /// </summary>
        public unsafe void UpdateLowerBound(int theLower)
        {
            *(int*)((nint)_NativeInstance + 4) = theLower;
            GC.KeepAlive(this);
        }

        public unsafe void UpdateUpperBound(int theUpper)
        {
            // Keeps the length and moves the lower bound: length 12 and upper 12 store 12 - 12 + 1
            // = 1.
            Dir2dArrayData* ptr = (Dir2dArrayData*)_NativeInstance;
            *(int*)((nint)ptr + 4) = theUpper - *(int*)((nint)ptr + 8) + 1;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDeletable()
        {
            // Reads one byte, where any nonzero value is true.
            bool isDeletable = *(byte*)((nint)_NativeInstance + 16) != 0;
            GC.KeepAlive(this);
            return isDeletable;
        }
    }
}
