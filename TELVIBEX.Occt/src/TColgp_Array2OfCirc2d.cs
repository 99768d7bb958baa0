/*
 * Gives managed access to a native two-dimensional array of Circ2d values by reading header ints
 * in place: the lower row is int 5, the row count int 6, the lower column int 7 and the column
 * count int 8. Another group of members reads ints 1 and 2 as a flat lower bound and length, and
 * byte 16 as an ownership flag. Assign and Move each allocate and construct a fresh 36-byte native
 * array, run the operation on this wrapper, copy the result into the fresh array, and return it as
 * a new owning wrapper, or null if allocation failed. The caller must dispose that result.
 */
#pragma warning disable CS0109
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed partial class TColgp_Array2OfCirc2d : Circ2dMatrixBase
    {
        /// <summary>
        /// Borrows a caller-held struct; Dispose does not delete it.
        /// </summary>
        public unsafe TColgp_Array2OfCirc2d(ref NativeCirc2dHArray2 nativeInstance) : base((NativeCirc2dHArray2*) Unsafe.AsPointer(ref nativeInstance), false)
        {}
        /// <summary>
        /// Owning wrapper: release calls DeleteInstance on this pointer.
        /// </summary>
        public unsafe TColgp_Array2OfCirc2d(NativeCirc2dHArray2* nativeInstance) : base(nativeInstance, true)
        {}
        public unsafe NativeCirc2dHArray2* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        /// <summary>
        /// Flat index of the first item when rows are laid out one after another. For rows 1..3 and
        /// columns 1..4, the width is 4, so the result is 4*1+1 = 5.
        /// </summary>
        public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
        {
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }
        /// <summary>
        /// Flat index of the last item. For rows 1..3 and columns 1..4 this is (3+1)*4+1-1 = 16, so
        /// 5..16 spans 12 items, which is 3 rows times 4 columns.
        /// </summary>
        public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            return (theRowUpper + 1) * (theColUpper - theColLower + 1) + theColLower - 1;
        }
        public unsafe int Size()
        {
            NativeCirc2dHArray2* ptr;
            int result;
            ptr = this._NativeInstance;
            // Column count times row count: 3 rows and 4 columns give 12.
            result = ((int*)ptr)[8] * ((int*)ptr)[6];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int Length()
        {
            NativeCirc2dHArray2* ptr;
            int result;
            ptr = this._NativeInstance;
            result = ((int*)ptr)[8] * ((int*)ptr)[6];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int NbRows()
        {
            int result;
            result = ((int*)this._NativeInstance)[6];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int NbColumns()
        {
            int result;
            result = ((int*)this._NativeInstance)[8];
            GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Each row holds one item per column, so this returns the column count.
        /// </summary>
        public unsafe int RowLength()
        {
            int result;
            result = ((int*)this._NativeInstance)[8];
            GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Each column holds one item per row, so this returns the row count.
        /// </summary>
        public unsafe int ColLength()
        {
            int result;
            result = ((int*)this._NativeInstance)[6];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int LowerRow()
        {
            int result;
            result = ((int*)this._NativeInstance)[5];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int UpperRow()
        {
            NativeCirc2dHArray2* ptr;
            int result;
            ptr = this._NativeInstance;
            // Lower row 2 with 3 rows gives upper row 4.
            result = ((int*)ptr)[5] + ((int*)ptr)[6] - 1;
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int LowerCol()
        {
            int result;
            result = ((int*)this._NativeInstance)[7];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int UpperCol()
        {
            NativeCirc2dHArray2* ptr;
            int result;
            ptr = this._NativeInstance;
            // Lower column 0 with 4 columns gives upper column 3.
            result = ((int*)ptr)[7] + ((int*)ptr)[8] - 1;
            GC.KeepAlive(this);
            return result;
        }
        public unsafe TColgp_Array2OfCirc2d Assign(TColgp_Array2OfCirc2d theOther)
        {
            NativeCirc2dHArray2* copy;
            // Allocates the 36 bytes that back the returned copy; a null result means no copy is
            // made.
            NativeCirc2dHArray2* memory = (NativeCirc2dHArray2*)Module1.AllocateNative(36U);
            bool constructed = false;
            // If construction throws, constructed stays false and the finally block hands the raw
            // memory to DeleteCirc2dArray.
            try
            {
                if (memory != null)
                {
                    copy = Module1.ConstructCirc2dArray(memory);
                }
                else
                {
                    copy = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.DeleteCirc2dArray(memory);
                }
            }
            NativeCirc2dHArray2* other = theOther._NativeInstance;
            NativeCirc2dHArray2* self = this._NativeInstance;
            // Copying an array onto itself is skipped.
            if (other != self)
            {
                // This wrapper's own array takes the contents of theOther first.
                Module1.AssignCirc2dArray((Circ2dArrayData*)self, (Circ2dArrayData*)other);
            }
            if (self != copy)
            {
                // The fresh array then takes this wrapper's updated contents, so the returned
                // object is separate from this one.
                Module1.AssignCirc2dArray((Circ2dArrayData*)copy, (Circ2dArrayData*)self);
            }
            GC.KeepAlive(this);
            TColgp_Array2OfCirc2d result;
            if (copy == null)
            {
                result = null;
            }
            else
            {
                // The result owns copy, so disposing it calls DeleteInstance.
                result = new TColgp_Array2OfCirc2d(copy);
            }
            return result;
        }
        public unsafe TColgp_Array2OfCirc2d Move(TColgp_Array2OfCirc2d theOther)
        {
            NativeCirc2dHArray2* copy;
            NativeCirc2dHArray2* memory = (NativeCirc2dHArray2*)Module1.AllocateNative(36U);
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    copy = Module1.ConstructCirc2dArray(memory);
                }
                else
                {
                    copy = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Module1.DeleteCirc2dArray(memory);
                }
            }
            NativeCirc2dHArray2* nativeInstance = this._NativeInstance;
            NativeCirc2dHArray2* nativeInstance2 = theOther._NativeInstance;
            // The pointer returned by MoveCirc2dArray is what gets copied into the fresh array.
            NativeCirc2dHArray2* moved = Module1.MoveCirc2dArray(nativeInstance, nativeInstance2);
            if (moved != copy)
            {
                Module1.AssignCirc2dArray((Circ2dArrayData*)copy, (Circ2dArrayData*)moved);
            }
            GC.KeepAlive(this);
            TColgp_Array2OfCirc2d result;
            if (copy == null)
            {
                result = null;
            }
            else
            {
                result = new TColgp_Array2OfCirc2d(copy);
            }
            return result;
        }
        public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, bool theToCopyData)
        {
            // Module1 does the reallocation, and theToCopyData is passed through unchanged.
            Module1.ResizeCirc2dArray(this._NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        public unsafe bool IsEmpty()
        {
            bool result;
            // Tests the flat length at int 2, not the row or column counts.
            result = ((int*)this._NativeInstance)[2] == 0;
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int Lower()
        {
            int result;
            result = ((int*)this._NativeInstance)[1];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int Upper()
        {
            Circ2dArrayData* ptr;
            int result;
            ptr = (Circ2dArrayData*)this._NativeInstance;
            // Flat lower bound plus flat length minus 1: 5 and 12 give 16.
            result = ((int*)ptr)[1] + ((int*)ptr)[2] - 1;
            GC.KeepAlive(this);
            return result;
        }
        public unsafe void UpdateLowerBound(int theLower)
        {
            ((int*)this._NativeInstance)[1] = theLower;
            GC.KeepAlive(this);
        }
        public unsafe void UpdateUpperBound(int theUpper)
        {
            Circ2dArrayData* ptr;
            ptr = (Circ2dArrayData*)this._NativeInstance;
            ((int*)ptr)[1] = theUpper - ((int*)ptr)[2] + 1;
            GC.KeepAlive(this);
        }
        public unsafe bool IsDeletable()
        {
            bool result;
            // Only the low byte of int 4, header byte 16, is tested.
            result = *(byte*)(&((int*)this._NativeInstance)[4]) != 0;
            GC.KeepAlive(this);
            return result;
        }
    }
}
