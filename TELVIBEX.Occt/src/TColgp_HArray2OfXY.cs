/*
 * Gives managed code access to a native two-dimensional array object by reading and writing its
 * memory at fixed byte offsets. The wrapper stores a pointer to the object's Standard_Transient
 * part, 36 bytes past its start. Each member steps back those 36 bytes to reach the start, where
 * the array itself lies. Bounds are plain int fields: a flat lower bound at 4 and length at 8, a
 * lower row at 20 and row count at 24, and a lower column at 28 and column count at 32. Resize is
 * the only member that calls a Module1 routine; the other members read or write these fields
 * inline.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for the native TColgp_HArray2OfXY
    /// </summary>
    public unsafe sealed partial class TColgp_HArray2OfXY : Standard_Transient
    {
        
        /// <summary>
        /// Hands the base class the address 36 bytes past the native object's start, where its
        /// Standard_Transient part lies. NativeInstance and every accessor subtract the same 36, so
        /// the offset here and the offset there must change together.
        /// </summary>
        public TColgp_HArray2OfXY(global::TColgp_HArray2OfXY* nativeInstance) : base((global::Standard_Transient*) ((global::System.IntPtr) nativeInstance + 36))
        {
        }
        
        public new global::TColgp_HArray2OfXY* NativeInstance
        {
            // Recovers the object's start from the stored base pointer. A null stored pointer
            // stays null instead of turning into an address 36 bytes below zero.
            get => (global::TColgp_HArray2OfXY*) ((global::Standard_Transient*) _NativeInstance == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _NativeInstance) - 36);
        }
        
        /// <summary>
        /// The cast to an array pointer works because the array part sits at offset 0 of the native
        /// object, so the object's start is also the array's address.
        /// </summary>
        public TColgp_Array2OfXY ChangeArray2()
        {
            // The result addresses the array held by this object, so changes through it reach
            // this handle. A null native instance leaves the result null.
            global::NativeArray2OfXY* __retval = (global::NativeArray2OfXY*) NativeInstance;

            // Keeps this wrapper reachable until the native pointer has been taken, so it is not
            // collected while its object is still being addressed.
            GC.KeepAlive(this);
            // A null native result gives a null wrapper, never one over a null pointer. The array
            // belongs to this handle, so the wrapper borrows it.
            return __retval == null ? null : new TColgp_Array2OfXY(__retval, false);
        }

        /// <returns>
        /// C++: inline Standard_Integer BeginPosition(Standard_Integer theRowLower, Standard_Integer theRowUpper, Standard_Integer theColLower, Standard_Integer theColUpper) const
        /// </returns>
        public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // With W = theColUpper - theColLower + 1 columns, cell (r, c) maps to W * r + c, and
            // this is that value for the first cell (theRowLower, theColLower). For example, rows
            // 1..3 and columns 1..4 give W = 4 and 4 * 1 + 1 = 5.
            return ((theColUpper - theColLower) + 1) * theRowLower + theColLower;
        }

        /// <returns>
        /// C++: inline Standard_Integer LastPosition(Standard_Integer theRowLower, Standard_Integer theRowUpper, Standard_Integer theColLower, Standard_Integer theColUpper) const
        /// </returns>
        public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // This is the same W * r + c value for the last cell, because theColLower + W *
            // (theRowUpper + 1) - 1 equals W * theRowUpper + theColUpper. For rows 1..3 and
            // columns 1..4 it is 1 + 4 * 4 - 1 = 16, and 16 - 5 + 1 = 12 cells, which matches 3
            // rows times 4 columns.
            return theColLower + ((theColUpper - theColLower) + 1) * (theRowUpper + 1) - 1;
        }

        /// <returns>
        /// C++: inline Standard_Integer Size() const
        /// </returns>
        public int Size()
        {
            // Size and Length compute the same product: the column count at offset 32 times the
            // row count at offset 24, both reached by stepping back 36 bytes. For example, 3 rows
            // by 4 columns give 12. The flat length at offset 8 is not read here.
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            int __retval = *(int*) ((global::System.IntPtr) (global::Standard_Transient*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 32) * *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer Length() const
        /// </returns>
        public int Length()
        {
            // This is the same product as Size. It is read afresh on each call rather than cached,
            // so it shows the native fields as they stand at that moment.
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            int __retval = *(int*) ((global::System.IntPtr) (global::Standard_Transient*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 32) * *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer NbRows() const
        /// </returns>
        public int NbRows()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Row count, stored at offset 24. The expression folds -36 and +24 into one step,
            // which lands 12 bytes before the stored base pointer.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer NbColumns() const
        /// </returns>
        public int NbColumns()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Column count, stored at offset 32, which is 4 bytes before the stored base pointer
            // (-36 + 32).
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 32);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer RowLength() const
        /// </returns>
        public int RowLength()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Reads the same column-count field as NbColumns, since a row holds one cell per
            // column.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 32);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer ColLength() const
        /// </returns>
        public int ColLength()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Reads the row-count field at offset 24, as NbRows does, since a column holds one
            // cell per row.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer LowerRow() const
        /// </returns>
        public int LowerRow()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // First row index, kept at offset 20. UpperRow is derived from it.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 20);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer UpperRow() const
        /// </returns>
        public int UpperRow()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // The upper row is derived, not stored: lower row at 20, plus row count at 24, minus
            // one. Lower row 1 with 3 rows gives 3; with zero rows the result is one below the
            // lower row.
            int __retval = *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 20) + *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 24) - 1;
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer LowerCol() const
        /// </returns>
        public int LowerCol()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // First column index, kept at offset 28. It is the base from which UpperCol is
            // derived.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 28);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer UpperCol() const
        /// </returns>
        public int UpperCol()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Lower column at 28, plus column count at 32, minus one. For example, lower column 1
            // with 4 columns gives 4.
            int __retval = *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 28) + *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 32) - 1;
            GC.KeepAlive(this);
            return __retval;
        }

        /// <summary>
        /// C++: void Resize(Standard_Integer theRowLower, Standard_Integer theRowUpper, Standard_Integer theColLower, Standard_Integer theColUpper, Standard_Boolean theToCopyData)
        /// </summary>
        public void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToCopyData)
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Steps back to the native object's start, the same 36-byte step NativeInstance takes.
            global::TColgp_HArray2OfXY* native = (global::TColgp_HArray2OfXY*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36);
            // Passes the start to Module1.aqua as an array pointer, since the array sits at offset
            // 0. The four bounds and the copy flag go through unchanged, and their order is not
            // checked here.
            global::Module1.aqua((global::NativeArray2OfXY*) native, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            // Placed after the native call so the wrapper stays reachable for the whole of it.
            GC.KeepAlive(this);
        }

        /// <returns>
        /// C++: inline Standard_Boolean IsEmpty() const
        /// </returns>
        [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Empty means the flat length at offset 8 is zero; this is the field Upper adds to
            // Lower. The row and column counts at 24 and 32 are not consulted.
            bool __retval = *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 8) == 0;
            GC.KeepAlive(this);
            return (byte)(__retval ? 1 : 0) != 0;
        }

        /// <returns>
        /// C++: inline Standard_Integer Lower() const
        /// </returns>
        public int Lower()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Flat lower bound at offset 4. UpdateLowerBound and UpdateUpperBound write this field
            // directly.
            int __retval = *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 4);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer Upper() const
        /// </returns>
        public int Upper()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Flat upper bound = lower bound at 4 + length at 8 - 1. Lower 1 with length 12 gives
            // 12; length 0 gives 0, one below Lower.
            int __retval = *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 4) + *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 8) - 1;
            GC.KeepAlive(this);
            return __retval;
        }

        /// <summary>
        /// C++: inline void UpdateLowerBound(Standard_Integer theLower)
        /// </summary>
        public void UpdateLowerBound(int theLower)
        {
            // Overwrites only the flat lower bound and leaves the length at 8 untouched, so Upper
            // moves by the same amount: Lower 1 with length 12, set to 3, makes Upper 14. The row
            // and column fields at 20 to 32 do not change.
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 4) = theLower;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// C++: inline void UpdateUpperBound(Standard_Integer theUpper)
        /// </summary>
        public void UpdateUpperBound(int theUpper)
        {
            // Keeps the length and shifts the lower bound so that Upper comes out as theUpper, by
            // storing theUpper - length + 1 at offset 4. With length 12, UpdateUpperBound(20)
            // stores 9, and Upper then gives 9 + 12 - 1 = 20.
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 4) = theUpper - *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 8) + 1;
            GC.KeepAlive(this);
        }

        /// <returns>
        /// C++: inline virtual Standard_Boolean IsDeletable() const
        /// </returns>
        [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsDeletable()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Reads a single byte at offset 16 and treats any nonzero value as true.
            bool __retval = *(byte*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 16) != 0;
            GC.KeepAlive(this);
            return __retval;
        }

        /// <summary>
        /// Creates a wrapper for the given native TColgp_HArray2OfXY
        /// </summary>
        public static TColgp_HArray2OfXY CreateDowncasted(global::TColgp_HArray2OfXY* instance)
        {
            // Goes through the public constructor, so the pointer gets the same 36-byte shift.
            // Nothing is cast or checked here.
            return new TColgp_HArray2OfXY(instance);
        }
    }
}
