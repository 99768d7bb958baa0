/*
 * Gives managed access to a native two-dimensional array of Dir values by reading header ints in
 * place: the lower row is int 5, the row count int 6, the lower column int 7 and the column count
 * int 8. A second group of members treats ints 1 and 2 as a flat lower bound and length, and byte
 * 16 as an ownership flag. Assign and Move build a fresh 36-byte native array, run the operation
 * on this wrapper, copy the result into the fresh array and return it as a new owning wrapper, or
 * null if allocation failed. The caller must dispose that result.
 */
#pragma warning disable CS0109
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed partial class TColgp_Array2OfDir : DirMatrixBase
    {
        /// <summary>
        /// Borrowing wrapper; releasing it leaves the caller's struct alone.
        /// </summary>
        public unsafe TColgp_Array2OfDir(ref NativeDirHArray2 nativeInstance) : base((NativeDirHArray2*) Unsafe.AsPointer(ref nativeInstance), false)
        {}
        /// <summary>
        /// Owning wrapper; release calls DeleteInstance on nativeInstance.
        /// </summary>
        public unsafe TColgp_Array2OfDir(NativeDirHArray2* nativeInstance) : base(nativeInstance, true)
        {}
        public unsafe NativeDirHArray2* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        /// <summary>
        /// Start of the flat index range. Rows 0..1 and columns 1..3 give a width of 3, so 3*0+1 =
        /// 1.
        /// </summary>
        public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
        {
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }
        /// <summary>
        /// End of the flat index range. Rows 0..1 and columns 1..3 give (1+1)*3+1-1 = 6, so 1..6
        /// spans 6 items, which is 2 rows times 3 columns.
        /// </summary>
        public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            return (theRowUpper + 1) * (theColUpper - theColLower + 1) + theColLower - 1;
        }
        public unsafe int Size()
        {
            NativeDirHArray2* ptr;
            int result;
            ptr = this._NativeInstance;
            // Columns times rows: 2 rows and 3 columns give 6.
            result = ((int*)ptr)[8] * ((int*)ptr)[6];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int Length()
        {
            NativeDirHArray2* ptr;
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
        /// A row has one item per column, hence the column count.
        /// </summary>
        public unsafe int RowLength()
        {
            int result;
            result = ((int*)this._NativeInstance)[8];
            GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// A column has one item per row, hence the row count.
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
            NativeDirHArray2* ptr;
            int result;
            ptr = this._NativeInstance;
            // Lower row 1 with 2 rows gives upper row 2.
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
            NativeDirHArray2* ptr;
            int result;
            ptr = this._NativeInstance;
            // Lower column 1 with 3 columns gives upper column 3.
            result = ((int*)ptr)[7] + ((int*)ptr)[8] - 1;
            GC.KeepAlive(this);
            return result;
        }
        public unsafe TColgp_Array2OfDir Assign(TColgp_Array2OfDir theOther)
        {
            NativeDirHArray2* copy;
            // Backing memory for the returned copy; if it is null, the method returns null.
            NativeDirHArray2* memory = (NativeDirHArray2*)Module1.AllocateNative(36U);
            bool constructed = false;
            // A throw from ConstructDirArray leaves constructed false, so the finally block passes
            // the raw memory to DeleteDirArray.
            try
            {
                if (memory != null)
                {
                    copy = Module1.ConstructDirArray(memory);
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
                    Module1.DeleteDirArray(memory);
                }
            }
            NativeDirHArray2* other = theOther._NativeInstance;
            NativeDirHArray2* self = this._NativeInstance;
            // Self-assignment is skipped.
            if (other != self)
            {
                // This wrapper's array takes theOther's contents before the copy is made.
                Module1.AssignDirArray((DirArrayData*)self, (DirArrayData*)other);
            }
            if (self != copy)
            {
                // The fresh array then takes this wrapper's contents, so the returned object is
                // independent of this one.
                Module1.AssignDirArray((DirArrayData*)copy, (DirArrayData*)self);
            }
            GC.KeepAlive(this);
            TColgp_Array2OfDir result;
            if (copy == null)
            {
                result = null;
            }
            else
            {
                result = new TColgp_Array2OfDir(copy);
            }
            return result;
        }
        public unsafe TColgp_Array2OfDir Move(TColgp_Array2OfDir theOther)
        {
            NativeDirHArray2* copy;
            NativeDirHArray2* memory = (NativeDirHArray2*)Module1.AllocateNative(36U);
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    copy = Module1.ConstructDirArray(memory);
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
                    Module1.DeleteDirArray(memory);
                }
            }
            NativeDirHArray2* nativeInstance = this._NativeInstance;
            NativeDirHArray2* nativeInstance2 = theOther._NativeInstance;
            // Whatever pointer MoveDirArray returns is what gets copied into the fresh array.
            NativeDirHArray2* moved = Module1.MoveDirArray(nativeInstance, nativeInstance2);
            if (moved != copy)
            {
                Module1.AssignDirArray((DirArrayData*)copy, (DirArrayData*)moved);
            }
            GC.KeepAlive(this);
            TColgp_Array2OfDir result;
            if (copy == null)
            {
                result = null;
            }
            else
            {
                result = new TColgp_Array2OfDir(copy);
            }
            return result;
        }
        public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, bool theToCopyData)
        {
            // Reallocation happens in Module1, with theToCopyData passed through.
            Module1.ResizeDirArray(this._NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        public unsafe bool IsEmpty()
        {
            bool result;
            // Checks the flat length at int 2, not the row or column counts.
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
            DirArrayData* ptr;
            int result;
            ptr = (DirArrayData*)this._NativeInstance;
            // Flat lower bound 1 with flat length 6 gives 6.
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
            DirArrayData* ptr;
            ptr = (DirArrayData*)this._NativeInstance;
            ((int*)ptr)[1] = theUpper - ((int*)ptr)[2] + 1;
            GC.KeepAlive(this);
        }
        public unsafe bool IsDeletable()
        {
            bool result;
            // Only header byte 16, the low byte of int 4, is tested.
            result = *(byte*)(&((int*)this._NativeInstance)[4]) != 0;
            GC.KeepAlive(this);
            return result;
        }
    }
}
