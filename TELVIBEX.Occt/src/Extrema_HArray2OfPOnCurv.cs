/*
 * Wraps a native two-dimensional array handle. Every member except Resize reads or writes the
 * native fields directly, without calling native code. The object keeps a flat range (lower bound
 * at byte 4, length at 8), a flag byte at 16, and row and column lower/count pairs at 20/24 and
 * 28/32. Its transient base part starts 36 bytes in. Each upper bound is worked out as lower +
 * count - 1, and each member calls GC.KeepAlive after its access so the wrapper stays reachable
 * until then.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Extrema_HArray2OfPOnCurv: Standard_Transient
    {
        /// <summary>
        /// The base class gets the address 36 bytes past the array's start, so _NativeInstance
        /// holds that shifted pointer.
        /// </summary>
        public Extrema_HArray2OfPOnCurv(global::Extrema_HArray2OfPOnCurv* nativeInstance) : base((global::Standard_Transient*)((byte*)nativeInstance + 36))
        {
        }
        
        /// <summary>
        /// Subtracts the constructor's 36-byte shift to get back the full object's address. A null
        /// base pointer stays null rather than becoming an address just below zero.
        /// </summary>
        public global::Extrema_HArray2OfPOnCurv* NativeInstance => _NativeInstance == null ? null : (global::Extrema_HArray2OfPOnCurv*)((byte*)_NativeInstance - 36);
        
        public Extrema_Array2OfPOnCurv ChangeArray2()
        {
            // The result addresses the array held by this handle (its members below read it at the
            // same offsets), so changes through it reach the handle, and the wrapper borrows it.
            BsyIndexBounds* __result0 = (BsyIndexBounds*)NativeInstance;
            GC.KeepAlive(this);
            var ___retval = __result0 == null ? null : new Extrema_Array2OfPOnCurv(ref *__result0);
            return ___retval;
        }
        
        /// <summary>
        /// Gives the row-major flat position of the first element, which is the row width times
        /// theRowLower plus theColLower. For rows 1 to 3 and columns 1 to 4 the width is 4, so the
        /// result is 4*1+1 = 5.
        /// </summary>
        public static int BeginPosition(int theRowLower, int parameter1, int theColLower, int theColUpper)
        {
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }
        
        /// <summary>
        /// With rows 1 to 3 and columns 1 to 4 this is 1 + 4*4 - 1 = 16, so positions 5 to 16 hold
        /// all 12 elements.
        /// </summary>
        public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
        {
            return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
        }
        
        public int Size()
        {
            // Column count times row count, so a 3-by-4 array gives 12.
            var ____result = *(int*)((byte*)NativeInstance + 32) * *(int*)((byte*)NativeInstance + 24);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Number of elements - <code>Size()</code>
        /// </summary>
        public int Length()
        {
            var ____result = *(int*)((byte*)NativeInstance + 32) * *(int*)((byte*)NativeInstance + 24);
            GC.KeepAlive(this);
            return ____result;
        }
        
        public int NbRows()
        {
            var ____result = *(int*)((byte*)NativeInstance + 24);
            GC.KeepAlive(this);
            return ____result;
        }
        
        public int NbColumns()
        {
            var ____result = *(int*)((byte*)NativeInstance + 32);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Returns length of a row in the range of array.
        /// </summary>
        public int RowLength()
        {
            var ____result = *(int*)((byte*)NativeInstance + 32);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Returns length of a column in the range of array.
        /// </summary>
        public int ColLength()
        {
            var ____result = *(int*)((byte*)NativeInstance + 24);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Index of the first row
        /// </summary>
        public int LowerRow()
        {
            var ____result = *(int*)((byte*)NativeInstance + 20);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Index of the last row.
        /// </summary>
        public int UpperRow()
        {
            // With LowerRow 1 and 3 rows this gives 3. With no rows it gives LowerRow - 1.
            var ____result = *(int*)((byte*)NativeInstance + 20) + *(int*)((byte*)NativeInstance + 24) - 1;
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Index of the first column
        /// </summary>
        public int LowerCol()
        {
            var ____result = *(int*)((byte*)NativeInstance + 28);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Index of the last column
        /// </summary>
        public int UpperCol()
        {
            var ____result = *(int*)((byte*)NativeInstance + 28) + *(int*)((byte*)NativeInstance + 32) - 1;
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Resizes array bounds (rows and columns) and copies data if user requests it.
        /// </summary>
        public void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            // The native call gets the full array address and the new inclusive bounds, and the
            // members here read whatever bound fields it leaves behind.
            Module1.amfu((BsyIndexBounds*)NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            // Tests the flat length at byte 8, not the row-by-column product that Size returns.
            var ____result = *(int*)((byte*)NativeInstance + 8) == 0;
            GC.KeepAlive(this);
            return ____result;
        }
        
        public int Lower()
        {
            var ____result = *(int*)((byte*)NativeInstance + 4);
            GC.KeepAlive(this);
            return ____result;
        }
        
        public int Upper()
        {
            var ____result = *(int*)((byte*)NativeInstance + 4) + *(int*)((byte*)NativeInstance + 8) - 1;
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Only the start moves and the length at byte 8 stays, so Upper shifts by the same amount.
        /// </summary>
        public void UpdateLowerBound(int theLower)
        {
            *(int*)((byte*)NativeInstance + 4) = theLower;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Keeps the length and places the start so the range ends at theUpper. With length 5 and
        /// theUpper 10, the lower bound becomes 6.
        /// </summary>
        public void UpdateUpperBound(int theUpper)
        {
            *(int*)((byte*)NativeInstance + 4) = theUpper - *(int*)((byte*)NativeInstance + 8) + 1;
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public new bool IsDeletable()
        {
            // Any nonzero value in the flag byte at offset 16 reads as true.
            var ____result = *((byte*)NativeInstance + 16) != 0;
            GC.KeepAlive(this);
            return ____result;
        }
        
        public static Extrema_HArray2OfPOnCurv CreateDowncasted(global::Extrema_HArray2OfPOnCurv* instance)
        {
            return new Extrema_HArray2OfPOnCurv(instance);
        }
    }
}
