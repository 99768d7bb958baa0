/*
 * Exposes a native two-dimensional array of shapes whose header lies 36 bytes before the pointer
 * the base class keeps. The header holds the row range at 20 (lower row) and 24 (row count), and
 * the column range at 28 (lower column) and 32 (column count). It also holds a flat view: lower
 * bound at 4, total count at 8 and data address at 12. Lower, Upper, IsEmpty, Init and the bound
 * updates use this flat view. Items are stored row after row, so an item's flat position comes
 * from its row offset times the column count plus its column offset.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace TELVIBEX.Occt
{
    public sealed partial class TopTools_HArray2OfShape : Standard_Transient
    {
        /// <summary>
        /// Shifts the pointer forward by 36 so the base class holds the transient part;
        /// NativeInstance and every member subtract it again.
        /// </summary>
        public unsafe TopTools_HArray2OfShape(global::TopTools_HArray2OfShape* nativeInstance) : base((global::Standard_Transient*) (((IntPtr) nativeInstance) + 36))
        {
        }
        
        public unsafe global::TopTools_HArray2OfShape* NativeInstance
        {
            get
            {
                var nativeThis = (global::Standard_Transient*) _NativeInstance;
                return(global::TopTools_HArray2OfShape*)((void *) (((IntPtr) nativeThis) != IntPtr.Zero ? ((IntPtr) nativeThis) - 36 : IntPtr.Zero));
            }
        }
        
        /// <summary>
        /// Borrows this object's own native two-dimensional array, so changes through the result
        /// reach this object.
        /// </summary>
        public unsafe TopTools_Array2OfShape ChangeArray2()
        {
            // NativeInstance gives the header start, which is read here as the two-dimensional
            // array structure itself.
            var ___Value = (NativeArray2Struct*) NativeInstance;
            GC.KeepAlive(this);
            // A released wrapper returns null rather than a wrapper around a null pointer.
            return ___Value == null ? null : new TopTools_Array2OfShape(ref *___Value);
        }
        
        public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // Gives the position of the first item. For rows 1..2 and columns 1..3: 3·1 + 1 = 4.
            return (int) ((theColUpper - theColLower + 1) * theRowLower + theColLower);
        }
        
        public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            // Gives the matching last position. The same bounds give 1 + 3·3 - 1 = 9, and 9 - 4 +
            // 1 = 6 items, which is two rows of three.
            return (int) (theColLower + ((theColUpper - theColLower + 1) * (theRowUpper + 1)) - 1);
        }
        
        public unsafe int Size()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero));
            // Multiplies the column count by the row count, so 2 rows of 3 give 6.
            int __ret = *(int*)(((IntPtr) __nativeThis1) + 32) * *(int*)(((IntPtr) __nativeThis1) + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int Length()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero));
            int __ret = *(int*)(((IntPtr) __nativeThis1) + 32) * *(int*)(((IntPtr) __nativeThis1) + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int NbRows()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // The row count at 24; ColLength returns the same value.
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int NbColumns()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // The column count at 32; RowLength returns the same value.
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 32);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int RowLength()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 32);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int ColLength()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int LowerRow()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 20);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int UpperRow()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero));
            // Computes lower row + row count - 1. Rows starting at 1 with 2 rows give 2.
            int __ret = *(int*)(((IntPtr) __nativeThis1) + 20) + *(int*)(((IntPtr) __nativeThis1) + 24) - 1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int LowerCol()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 28);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int UpperCol()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero));
            // Computes lower column + column count - 1. Columns starting at 0 with 3 columns give
            // 2.
            int __ret = *(int*)(((IntPtr) __nativeThis1) + 28) + *(int*)(((IntPtr) __nativeThis1) + 32) - 1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe void SetValue(int theRow, int theCol, TopoDS_Shape theItem)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero));
            var __arg2 = theItem.NativeInstance;
            // Computes the zero-based flat index (row - lowerRow)·columns - lowerColumn + col.
            // With rows and columns from 1 and 3 columns, row 2 column 3 gives 1·3 - 1 + 3 = 5,
            // the sixth item. No range check is made here.
            var __index = (uint) ((theRow - *(int*)(((IntPtr) __nativeThis1) + 20)) * (*(int*)(((IntPtr) __nativeThis1) + 32)) - *(int*)(((IntPtr) __nativeThis1) + 28) + theCol);
            // Array2Value receives the header start, read as the one-dimensional structure,
            // together with the flat index. AssignShape then writes into that slot in place.
            NativeMethods.AssignShape(NativeMethods.Array2Value((NativeArray1Struct*) __nativeThis1, __index), __arg2);
            GC.KeepAlive(this);
        }
        
        public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // All four bounds and the copy flag go to ResizeArray2 along with the header start.
            NativeMethods.ResizeArray2((NativeArray2Struct*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero), theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        
        public unsafe void Init(TopoDS_Shape theValue)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero));
            var __arg1 = theValue.NativeInstance;
            // Walks the flat view: each of the count items at offset 8, 12 bytes apart, starting
            // from the address at 12. A count of 0 assigns nothing.
            for (uint I = 0U; I < (uint) (*(int*)(((IntPtr) __nativeThis1) + 8)); I++)
            {
                NativeMethods.AssignShape((global::TopoDS_Shape*) (*(int*)(((IntPtr) __nativeThis1) + 12) + (int) (I * 12)), __arg1);
            }
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // Emptiness is judged by the flat count at 8, not by the row or column counts.
            byte __ret = (0 == *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 8)) ? (byte) 1 : (byte) 0;
            GC.KeepAlive(this);
            return __ret != 0;
        }
        
        public unsafe int Lower()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 4);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int Upper()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero));
            // Computes the flat upper bound as flat lower + flat count - 1.
            int __ret = *(int*)(((IntPtr) __nativeThis1) + 4) + *(int*)(((IntPtr) __nativeThis1) + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe void UpdateLowerBound(int theLower)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 4) = theLower;
            GC.KeepAlive(this);
        }
        
        public unsafe void UpdateUpperBound(int theUpper)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero));
            *(int*)(((IntPtr) __nativeThis1) + 4) = theUpper - *(int*)(((IntPtr) __nativeThis1) + 8) + 1;
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDeletable()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // Any nonzero byte at offset 16 counts as true.
            var __ret = *(sbyte*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 36 : IntPtr.Zero) + 16) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public static unsafe TopTools_HArray2OfShape CreateDowncasted(global::TopTools_HArray2OfShape* instance)
        {
            // Wraps the given pointer directly, with no type check and no copy.
            var ret = new TopTools_HArray2OfShape(instance);
            return ret;
        }
    }
}
