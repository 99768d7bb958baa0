/*
 * Gives managed code access to a native two-dimensional array object of XYZ elements by reading
 * and writing its memory at fixed offsets. The wrapper holds a pointer to the Standard_Transient
 * part 36 bytes into the object, and each member first subtracts 36 to reach the object's start,
 * which is also where the array lies. Flat bounds live at offsets 4 and 8, and row and column
 * bounds and counts at 20, 24, 28 and 32. Derived values such as the upper bounds and the cell
 * count are computed from these fields on each call, and Resize passes the start to Module1.aqtz.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for the native TColgp_HArray2OfXYZ
    /// </summary>
    public unsafe sealed partial class TColgp_HArray2OfXYZ : Standard_Transient
    {
        
        /// <summary>
        /// The base class receives the address 36 bytes in, where the Standard_Transient part sits.
        /// Every accessor undoes this shift with the same constant, so both must stay in step.
        /// </summary>
        public TColgp_HArray2OfXYZ(global::TColgp_HArray2OfXYZ* nativeInstance) : base((global::Standard_Transient*) ((global::System.IntPtr) nativeInstance + 36))
        {
        }
        
        public new global::TColgp_HArray2OfXYZ* NativeInstance
        {
            // Subtracts the 36 bytes again to get the object's start, and leaves a null stored
            // pointer as null.
            get => (global::TColgp_HArray2OfXYZ*) ((global::Standard_Transient*) _NativeInstance == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _NativeInstance) - 36);
        }
        
        /// <summary>
        /// The handle's start doubles as the array's address because the array part lies at offset
        /// 0, which is why a plain cast is enough.
        /// </summary>
        public TColgp_Array2OfXYZ ChangeArray2()
        {
            // The result addresses the array held by this object, so changes through it reach
            // this handle.
            global::NativeArray2OfXYZ* __retval = (global::NativeArray2OfXYZ*) NativeInstance;

            // Placed after the pointer is taken, so the wrapper cannot be collected while that
            // address is in use.
            GC.KeepAlive(this);
            // A null native result becomes a null wrapper. The array belongs to this handle, so the
            // wrapper borrows it.
            return __retval == null ? null : new TColgp_Array2OfXYZ(__retval, false);
        }

        /// <returns>
        /// C++: inline Standard_Integer BeginPosition(Standard_Integer theRowLower, Standard_Integer theRowUpper, Standard_Integer theColLower, Standard_Integer theColUpper) const
        /// </returns>
        public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // Column width W = theColUpper - theColLower + 1; the result is W * theRowLower +
            // theColLower, the W * r + c value of the first cell. For example, rows 0..1 and
            // columns 1..3 give W = 3 and 3 * 0 + 1 = 1.
            return ((theColUpper - theColLower) + 1) * theRowLower + theColLower;
        }

        /// <returns>
        /// C++: inline Standard_Integer LastPosition(Standard_Integer theRowLower, Standard_Integer theRowUpper, Standard_Integer theColLower, Standard_Integer theColUpper) const
        /// </returns>
        public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // This equals W * theRowUpper + theColUpper, the W * r + c value of the last cell. For
            // rows 0..1 and columns 1..3 it is 1 + 3 * 2 - 1 = 6, and 6 - 1 + 1 = 6 cells = 2 rows
            // * 3 columns.
            return theColLower + ((theColUpper - theColLower) + 1) * (theRowUpper + 1) - 1;
        }

        /// <returns>
        /// C++: inline Standard_Integer Size() const
        /// </returns>
        public int Size()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // Column count at 32 times row count at 24, read after the 36-byte step back. For
            // example, 2 rows by 3 columns give 6.
            int __retval = *(int*) ((global::System.IntPtr) (global::Standard_Transient*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 32) * *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 24);
            GC.KeepAlive(this);
            return __retval;
        }

        /// <returns>
        /// C++: inline Standard_Integer Length() const
        /// </returns>
        public int Length()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // The same field product as Size, with no separate stored length used.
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
            // Row count at offset 24; -36 + 24 puts it 12 bytes before the stored pointer.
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
            // Column count at offset 32, 4 bytes before the stored pointer.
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
            // The same column-count field NbColumns reads, since each row has one cell per column.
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
            // The same row-count field NbRows reads, since each column has one cell per row.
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
            // Lower row index at offset 20, the starting point for UpperRow.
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
            // Lower row + row count - 1, from offsets 20 and 24. Lower row 0 with 2 rows gives 1.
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
            // Lower column index at offset 28, the starting point for UpperCol.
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
            // Lower column + column count - 1, from offsets 28 and 32. Lower column 1 with 3
            // columns gives 3.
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
            // Back to the object's start with the same 36-byte step as NativeInstance.
            global::TColgp_HArray2OfXYZ* native = (global::TColgp_HArray2OfXYZ*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36);
            // Module1.aqtz gets that start as an array pointer, valid because the array is at
            // offset 0, together with the bounds and copy flag exactly as given.
            global::Module1.aqtz((global::NativeArray2OfXYZ*) native, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            // Keeps the wrapper alive until the native call returns.
            GC.KeepAlive(this);
        }

        /// <returns>
        /// C++: inline Standard_Boolean IsEmpty() const
        /// </returns>
        [return: MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty()
        {
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            // True when the flat length at offset 8 is zero. The row and column counts are not
            // looked at, so emptiness follows that field alone.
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
            // Flat lower bound, stored at offset 4.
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
            // Flat lower bound at 4 + length at 8 - 1. Lower 0 with length 6 gives 5.
            int __retval = *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 4) + *(int*) ((global::System.IntPtr) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36) + 8) - 1;
            GC.KeepAlive(this);
            return __retval;
        }

        /// <summary>
        /// C++: inline void UpdateLowerBound(Standard_Integer theLower)
        /// </summary>
        public void UpdateLowerBound(int theLower)
        {
            // Writes the flat lower bound alone. The length is kept, so Upper follows the change:
            // Lower 0 with length 6, set to 2, gives Upper 7.
            global::Standard_Transient* _this = (global::Standard_Transient*) _NativeInstance;
            *(int*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 4) = theLower;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// C++: inline void UpdateUpperBound(Standard_Integer theUpper)
        /// </summary>
        public void UpdateUpperBound(int theUpper)
        {
            // Stores theUpper - length + 1 as the new lower bound so that Upper equals theUpper
            // while the length stays the same. With length 6, UpdateUpperBound(10) stores 5, and 5
            // + 6 - 1 = 10.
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
            // One byte at offset 16; any nonzero value reads as true.
            bool __retval = *(byte*) ((global::Standard_Transient*) _this == null ? 0 : (global::System.IntPtr) ((global::Standard_Transient*) _this) - 36 + 16) != 0;
            GC.KeepAlive(this);
            return __retval;
        }

        /// <summary>
        /// Creates a wrapper for the given native TColgp_HArray2OfXYZ
        /// </summary>
        public static TColgp_HArray2OfXYZ CreateDowncasted(global::TColgp_HArray2OfXYZ* instance)
        {
            // Builds the wrapper through the constructor, so the same 36-byte shift is applied.
            return new TColgp_HArray2OfXYZ(instance);
        }
    }
}
