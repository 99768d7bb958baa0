/*
 * Wraps a native two-dimensional boolean array through fixed header offsets: lower row at 20, row
 * count at 24, lower column at 28, column count at 32, with the base object part 36 bytes in.
 * Counts, upper bounds and the flat zero-based position of a cell are all computed from these four
 * fields. Cell access and resizing go to shared native helpers. A second group of members reads a
 * lower bound at 4, a length at 8 and a flag at 16 of the same header.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;
#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TColStd_HArray2OfBoolean : Standard_Transient
    {
        /// <summary>
        /// The base part sits 36 bytes into the native object, so the base class keeps the shifted
        /// address and NativeInstance subtracts it again.
        /// </summary>
        public TColStd_HArray2OfBoolean(global::TColStd_HArray2OfBoolean* nativeInstance)
            : base((global::Standard_Transient*) ((byte*) nativeInstance + 36))
        {
        }

        /// <summary>
        /// Null stays null instead of being shifted.
        /// </summary>
        public global::TColStd_HArray2OfBoolean* NativeInstance => _NativeInstance != null ? (global::TColStd_HArray2OfBoolean*) ((byte*) _NativeInstance - 36) : null;

        /// <summary>
        /// The result borrows this object's own 36-byte native array, so changes through it reach
        /// this object.
        /// </summary>
        public TColStd_Array2OfBoolean ChangeArray2()
        {
            var __result0 = (NativeArray2BoolLayout*) NativeInstance;

            // Keeps the wrapper alive while the header address is taken.
            GC.KeepAlive(this);
            TColStd_Array2OfBoolean __result1;
            // A released wrapper leaves __result0 null, and the caller then gets null.
            if (__result0 == null)
                __result1 = null;
            else
                __result1 = new TColStd_Array2OfBoolean(ref *__result0);

            return __result1;
        }

        public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // Example: rows 1..2 and columns 1..3 give 3 * 1 + 1 = 4.
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }

        public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // Example: with the same bounds, 1 + 3 * (2 + 1) - 1 = 9.
            return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
        }

        public int Size()
        {
            var native = (byte*) NativeInstance;
            // Column count times row count. Two rows of three columns give 6.
            var __result0 = *(int*) (native + 32) * *(int*) (native + 24);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// Same product as Size.
        /// </summary>
        public int Length()
        {
            var native = (byte*) NativeInstance;
            var __result0 = *(int*) (native + 32) * *(int*) (native + 24);
            GC.KeepAlive(this);
            return __result0;
        }

        public int NbRows()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 24);
            GC.KeepAlive(this);
            return __result0;
        }

        public int NbColumns()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 32);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// A row holds one cell per column, so this reads the column count.
        /// </summary>
        public int RowLength()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 32);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// A column holds one cell per row, so this reads the row count.
        /// </summary>
        public int ColLength()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 24);
            GC.KeepAlive(this);
            return __result0;
        }

        public int LowerRow()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 20);
            GC.KeepAlive(this);
            return __result0;
        }

        public int UpperRow()
        {
            var native = (byte*) NativeInstance;
            // Example: lower row 1 with 2 rows gives upper row 2.
            var __result0 = *(int*) (native + 20) + *(int*) (native + 24) - 1;
            GC.KeepAlive(this);
            return __result0;
        }

        public int LowerCol()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 28);
            GC.KeepAlive(this);
            return __result0;
        }

        public int UpperCol()
        {
            var native = (byte*) NativeInstance;
            // Example: lower column 1 with 3 columns gives upper column 3.
            var __result0 = *(int*) (native + 28) + *(int*) (native + 32) - 1;
            GC.KeepAlive(this);
            return __result0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Value(int theRow, int theCol)
        {
            var native = (byte*) NativeInstance;
            // The position is zero-based and row-major: each earlier row adds a full row of
            // column-count cells, then the column offset is added. Example: lower row 1, lower
            // column 1, 3 columns; cell (2, 3) gives (2 - 1) * 3 - 1 + 3 = 5, the sixth and last
            // of six cells. No range check is made before the native call.
            var index = (uint) ((theRow - *(int*) (native + 20)) * *(int*) (native + 32) - *(int*) (native + 28) + theCol);
            // The cell is a byte, and any nonzero value reads as true.
            var __result0 = *(byte*) NativeBoolArrayValue((NativeBoolArrayData*) native, index) != 0;
            GC.KeepAlive(this);
            return __result0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ChangeValue(int theRow, int theCol)
        {
            var native = (byte*) NativeInstance;
            // Uses the same position as Value but goes through the native change-access helper,
            // then converts the byte at the returned address.
            var index = (uint) ((theRow - *(int*) (native + 20)) * *(int*) (native + 32) - *(int*) (native + 28) + theCol);
            var __result0 = *(byte*) NativeBoolArrayChangeValue((NativeBoolArrayData*) native, index) != 0;
            GC.KeepAlive(this);
            return __result0;
        }

        public void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            // The header is handed to the native resize helper reinterpreted as
            // NativeArray2BoolLayout, so no copy is made.
            NativeArray2BoolResize((NativeArray2BoolLayout*) NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            // Tests the length at offset 8, not the row or column counts.
            var __result0 = *(int*) ((byte*) NativeInstance + 8) == 0;
            GC.KeepAlive(this);
            return __result0;
        }

        public int Lower()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 4);
            GC.KeepAlive(this);
            return __result0;
        }

        public int Upper()
        {
            var native = (byte*) NativeInstance;
            // Lower bound plus length minus one, as in the one-dimensional wrappers.
            var __result0 = *(int*) (native + 4) + *(int*) (native + 8) - 1;
            GC.KeepAlive(this);
            return __result0;
        }

        public void UpdateLowerBound(int theLower)
        {
            *(int*) ((byte*) NativeInstance + 4) = theLower;
            GC.KeepAlive(this);
        }

        public void UpdateUpperBound(int theUpper)
        {
            // Keeps the length at 8 and moves the lower bound. With length 6, theUpper 9 stores 4.
            var native = (byte*) NativeInstance;
            *(int*) (native + 4) = theUpper - *(int*) (native + 8) + 1;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDeletable()
        {
            // A one-byte flag, where any nonzero value is true.
            var __result0 = *((byte*) NativeInstance + 16) != 0;
            GC.KeepAlive(this);
            return __result0;
        }

        public static TColStd_HArray2OfBoolean CreateDowncasted(global::TColStd_HArray2OfBoolean* instance)
        {
            return new TColStd_HArray2OfBoolean(instance);
        }
    }
}
