/*
 * Exposes a native two-dimensional float array to managed code. Its header fields are read
 * straight from fixed byte offsets of the native object, while element access and resizing are
 * forwarded to native helpers. The wrapper hands its base class a pointer 36 bytes into the native
 * object, and NativeInstance steps back to the start, where the array part lives. Row and column
 * bounds are stored as a lower bound plus a count at offsets 20/24 and 28/32, while a flat lower
 * bound and length sit at offsets 4 and 8. Every upper bound is derived as lower + count - 1.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed partial class TShort_HArray2OfShortReal : Standard_Transient
    {
        /// <summary>
        /// The base stores the pointer shifted forward by 36 bytes; NativeInstance undoes that
        /// shift.
        /// </summary>
        public unsafe TShort_HArray2OfShortReal(global::TShort_HArray2OfShortReal* nativeInstance) : base((global::Standard_Transient*)((IntPtr)nativeInstance + 36))
        {
        }

        /// <summary>
        /// A null stored pointer maps back to null instead of to 36 bytes below zero.
        /// </summary>
        public unsafe global::TShort_HArray2OfShortReal* NativeInstance => (global::TShort_HArray2OfShortReal*)(_NativeInstance == null ? IntPtr.Zero : (IntPtr)_NativeInstance - 36);

        public unsafe TShort_Array2OfShortReal ChangeArray2()
        {
            // The array part starts at offset 0 of the native object, so the object pointer
            // doubles as the array pointer.
            var __array = (global::NativeArray2*)NativeInstance;
            GC.KeepAlive(this);
            // The result borrows this object's own storage, so changes through it reach this
            // object. It is null only when this wrapper has no native object.
            return __array == null ? null : new TShort_Array2OfShortReal(ref *__array);
        }

        /// <summary>
        /// Only theRowLower and the column bounds enter the result, which is columns * theRowLower
        /// + theColLower. Rows 1..2 with columns 1..3 give 3 * 1 + 1 = 4.
        /// </summary>
        public static int BeginPosition(int @theRowLower, int parameter1, int @theColLower, int @theColUpper)
        {
            var __ret = (@theColUpper - @theColLower + 1) * @theRowLower + @theColLower;
            return __ret;
        }

        /// <summary>
        /// Computes theColLower + columns * (theRowUpper + 1) - 1. Rows 1..2 with columns 1..3 give
        /// 1 + 3 * 3 - 1 = 9.
        /// </summary>
        public static int LastPosition(int @theRowLower, int @theRowUpper, int @theColLower, int @theColUpper)
        {
            var __ret = @theColLower + (@theColUpper - @theColLower + 1) * (@theRowUpper + 1) - 1;
            return __ret;
        }

        /// <summary>
        /// Element count is the column count times the row count from the header. Three rows of
        /// four columns give 12, and zero rows give 0; Length reads the same two fields.
        /// </summary>
        public unsafe int Size()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 32) * *(int*)(__self + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Length()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 32) * *(int*)(__self + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Row count at offset 24; ColLength reads the same field.
        /// </summary>
        public unsafe int NbRows()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Column count at offset 32, the same field RowLength reads.
        /// </summary>
        public unsafe int NbColumns()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 32);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int RowLength()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 32);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int ColLength()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int LowerRow()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 20);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Lower row 1 with 3 rows gives 3; with 0 rows the result is 0, one below the lower row.
        /// </summary>
        public unsafe int UpperRow()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 20) + *(int*)(__self + 24) - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int LowerCol()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 28);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Same derivation for columns: lower column 0 with 4 columns gives 3.
        /// </summary>
        public unsafe int UpperCol()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 28) + *(int*)(__self + 32) - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Turns the row and column into a row-major flat index before the native read.
        /// </summary>
        public unsafe float Value(int @theRow, int @theCol)
        {
            var __self = (byte*)NativeInstance;
            // With lower row 1, lower column 1 and 3 columns, cell (1,1) gives 0 * 3 - 1 + 1 = 0
            // and cell (2,3) gives 1 * 3 - 1 + 3 = 5.
            var __index = (uint)((@theRow - *(int*)(__self + 20)) * *(int*)(__self + 32) - *(int*)(__self + 28) + @theCol);
            var __ret = *NativeMethods.NativeArrayBase_Value((global::NativeArrayBase*)__self, __index);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Uses the same index arithmetic as Value but goes through the native change accessor; the
        /// float comes back by value.
        /// </summary>
        public unsafe float ChangeValue(int @theRow, int @theCol)
        {
            var __self = (byte*)NativeInstance;
            var __index = (uint)((@theRow - *(int*)(__self + 20)) * *(int*)(__self + 32) - *(int*)(__self + 28) + @theCol);
            var __ret = *NativeMethods.NativeArrayBase_ChangeValue((global::NativeArrayBase*)__self, __index);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// All four new bounds and the copy flag are passed to the native resize unchanged, and the
        /// other members read the bounds it leaves in the header.
        /// </summary>
        public unsafe void Resize(int @theRowLower, int @theRowUpper, int @theColLower, int @theColUpper, bool @theToCopyData)
        {
            NativeMethods.NativeArray2_Resize((global::NativeArray2*)NativeInstance, @theRowLower, @theRowUpper, @theColLower, @theColUpper, @theToCopyData);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Emptiness is judged from the flat length at offset 8, not from the row and column
        /// counts.
        /// </summary>
        public unsafe bool IsEmpty()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 8) == 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Lower()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 4);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Flat upper bound: a flat lower bound of 1 with length 6 gives 6.
        /// </summary>
        public unsafe int Upper()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(int*)(__self + 4) + *(int*)(__self + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Only the flat lower bound at offset 4 is written, so the flat length stays the same and
        /// Upper shifts with it. The row and column bounds at offsets 20 and 28 keep their values.
        /// </summary>
        public unsafe void UpdateLowerBound(int @theLower)
        {
            var __self = (byte*)NativeInstance;
            *(int*)(__self + 4) = @theLower;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps the flat length and moves the lower bound so that the range ends at theUpper:
        /// length 6 and theUpper 10 store 10 - 6 + 1 = 5.
        /// </summary>
        public unsafe void UpdateUpperBound(int @theUpper)
        {
            var __self = (byte*)NativeInstance;
            *(int*)(__self + 4) = @theUpper - *(int*)(__self + 8) + 1;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// True when the single byte at offset 16 is nonzero.
        /// </summary>
        public unsafe bool IsDeletable()
        {
            var __self = (byte*)NativeInstance;
            var __ret = *(__self + 16) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Wraps the given pointer as is, with the same 36-byte shift as the constructor.
        /// </summary>
        public static unsafe TShort_HArray2OfShortReal CreateDowncasted(global::TShort_HArray2OfShortReal* instance)
        {
            return new TShort_HArray2OfShortReal(instance);
        }
    }
}
