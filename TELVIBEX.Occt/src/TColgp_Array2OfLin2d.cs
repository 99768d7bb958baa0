/*
 * Exposes a native two-dimensional array by reading fixed offsets: flat lower bound at 4, flat
 * length at 8, the byte IsDeletable reads at 16, then lower row, row count, lower column and
 * column count at 20, 24, 28 and 32. GC.KeepAlive after each access stops the finalizer from
 * NativeLin2dArrayBase from freeing the block during the call. Assign, Move and Resize call into
 * Module1. Assign and Move each construct a new 36-byte block and wrap it with ownership.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public sealed partial class TColgp_Array2OfLin2d : NativeLin2dArrayBase
    {
        // Constructors.
        public unsafe TColgp_Array2OfLin2d(ref Lin2dArrayNative nativeInstance)
            : base((Lin2dArrayNative*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        /// <summary>
        /// This overload owns the pointer and deletes it on release. The ref overload borrows
        /// unpinned caller storage, which must stay alive and unmoved while the wrapper is used.
        /// </summary>
        public unsafe TColgp_Array2OfLin2d(Lin2dArrayNative* nativeInstance)
            : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe Lin2dArrayNative* NativeInstance => _NativeInstance;

        // Static methods.
        public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // Computes row times row width plus column. Rows 1..3 and columns 1..4 give 4 * 1 + 1
            // = 5.
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }

        public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // For the same bounds, 1 + 4 * 4 - 1 = 16, giving 16 - 5 + 1 = 12 positions.
            return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
        }

        // Methods.
        public unsafe int Size()
        {
            // Multiplies the column count by the row count, so 3 rows of 4 columns give 12. Length
            // reads the same pair.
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
            // Computes the stored lower row plus the row count, minus one. Rows starting at 1 with
            // count 3 end at 3.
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

        public unsafe TColgp_Array2OfLin2d Assign(TColgp_Array2OfLin2d theOther)
        {
            // Allocates 36 bytes, enough for the count at offset 32. A null allocation leaves
            // result null, which is returned.
            Lin2dArrayNative* ptr = (Lin2dArrayNative*)Module1.NewNative(36u);
            Lin2dArrayNative* result;
            bool constructed = false;
            try
            {
                result = ((ptr != null) ? Module1.ConstructLin2dArray(ptr) : null);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    // Reached only if the constructor threw. The helper runs the matching delete
                    // on the raw block while unwinding.
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.DeleteLin2dArrayOnUnwind), ptr);
                }
            }
            Lin2dArrayNative* nativeInstance = theOther._NativeInstance;
            Lin2dArrayNative* nativeInstance2 = _NativeInstance;
            // Skipped when both wrappers share one native array; otherwise this array goes first
            // and theOther's second.
            if (nativeInstance != nativeInstance2)
            {
                Module1.AssignLin2dArray((Lin2dArrayData*)nativeInstance2, (Lin2dArrayData*)nativeInstance);
            }
            // Then the new block is passed first with this array second, so the result does not
            // share the receiver's block.
            if ((nint)nativeInstance2 != (nint)result)
            {
                Module1.AssignLin2dArray((Lin2dArrayData*)result, (Lin2dArrayData*)nativeInstance2);
            }
            GC.KeepAlive(this);
            TColgp_Array2OfLin2d result_1 = ((result != null) ? new TColgp_Array2OfLin2d(result) : null);
            return result_1;
        }

        public unsafe TColgp_Array2OfLin2d Move(TColgp_Array2OfLin2d theOther)
        {
            Lin2dArrayNative* ptr = (Lin2dArrayNative*)Module1.NewNative(36u);
            Lin2dArrayNative* result;
            bool constructed = false;
            try
            {
                result = ((ptr != null) ? Module1.ConstructLin2dArray(ptr) : null);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.DeleteLin2dArrayOnUnwind), ptr);
                }
            }
            Lin2dArrayNative* nativeInstance = _NativeInstance;
            Lin2dArrayNative* nativeInstance2 = theOther._NativeInstance;
            // Uses the pointer from CopyLin2dEntryFrom as the second argument for the new block,
            // unless the two are already the same.
            Lin2dArrayNative* result_1 = Module1.CopyLin2dEntryFrom(nativeInstance, nativeInstance2);
            if ((nint)result_1 != (nint)result)
            {
                Module1.AssignLin2dArray((Lin2dArrayData*)result, (Lin2dArrayData*)result_1);
            }
            GC.KeepAlive(this);
            TColgp_Array2OfLin2d result_2 = ((result != null) ? new TColgp_Array2OfLin2d(result) : null);
            return result_2;
        }

        public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            // The bounds go through unchanged, and the copy flag is marshalled as one byte.
            Module1.ResizeLin2dArray(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // Tests only the flat length at offset 8 for zero.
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
            Lin2dArrayData* ptr = (Lin2dArrayData*)_NativeInstance;
            int result = *(int*)((nint)ptr + 4) + *(int*)((nint)ptr + 8) - 1;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Because Upper is derived from the lower bound, writing lower 0 with length 12 moves
        /// Upper to 11.
        /// </summary>
        public unsafe void UpdateLowerBound(int theLower)
        {
            *(int*)((nint)_NativeInstance + 4) = theLower;
            GC.KeepAlive(this);
        }

        public unsafe void UpdateUpperBound(int theUpper)
        {
            // Stores theUpper - length + 1 as the lower bound, so length 12 and upper 12 store 1.
            Lin2dArrayData* ptr = (Lin2dArrayData*)_NativeInstance;
            *(int*)((nint)ptr + 4) = theUpper - *(int*)((nint)ptr + 8) + 1;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDeletable()
        {
            // Treats any nonzero byte at offset 16 as true.
            bool isDeletable = *(byte*)((nint)_NativeInstance + 16) != 0;
            GC.KeepAlive(this);
            return isDeletable;
        }
    }
}
