/*
 * Gives managed access to a native two-dimensional array handle by reading its bounds and counts
 * at fixed offsets in native memory, and calls into native code only for Resize. The array fields
 * start at offset 0 and the Standard_Transient base starts at offset 36, which is why the
 * constructor and NativeInstance shift the pointer by 36 in opposite directions. Values are read
 * afresh on every call, and GC.KeepAlive follows each pointer use.
 */
using System;


namespace TELVIBEX.Occt
{
    public unsafe sealed partial class TColgp_HArray2OfVec : Standard_Transient
    {

        /// <summary>
        /// Hands the base the address 36 bytes past the native start, which is where its
        /// Standard_Transient part lies.
        /// </summary>
        public TColgp_HArray2OfVec(global::TColgp_HArray2OfVec *nativeInstance) : base((global::Standard_Transient*) ((IntPtr) nativeInstance + 36))
        {
        }

        /// <summary>
        /// Steps back 36 bytes to the native start and returns null when no pointer is held.
        /// </summary>
        public global::TColgp_HArray2OfVec *NativeInstance
        {
            get => (global::TColgp_HArray2OfVec *) (_NativeInstance != null ? (IntPtr) _NativeInstance - 36 : IntPtr.Zero);
        }

    
        public TColgp_Array2OfVec ChangeArray2()
        {
            // The result addresses the array held by this handle, so changes through it reach
            // the handle, and the wrapper borrows it.
            var nativeArray = (NativeArray2OfVec*) NativeInstance;

            // Keeps this wrapper reachable until its pointer has been read, so its pointer stays
            // valid.
            GC.KeepAlive(this);
            // Null only when this handle has no native object.
            return nativeArray != null ? new TColgp_Array2OfVec(ref *nativeArray) : null;
        }

        /// <summary>
        /// Column count times lower row plus lower column: rows from 0 and columns 2 to 5 give 4 *
        /// 0 + 2 = 2.
        /// </summary>
        public static Int32 BeginPosition(Int32 theRowLower, Int32 parameter1, Int32 theColLower, Int32 theColUpper)
        {
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }

        /// <summary>
        /// For the same columns with upper row 1 this gives 2 + 4 * 2 - 1 = 9, so indices 2 to 9
        /// cover eight elements.
        /// </summary>
        public static Int32 LastPosition(Int32 theRowLower, Int32 theRowUpper, Int32 theColLower, Int32 theColUpper)
        {
            return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
        }

        /// <summary>
        /// Multiplies the column count at offset 32 by the row count at offset 24, as Length does.
        /// </summary>
        public Int32 Size()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 32) * *(Int32*) (__native + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 Length()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 32) * *(Int32*) (__native + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 NbRows()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 NbColumns()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 32);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns the column count, because each row holds one element per column.
        /// </summary>
        public Int32 RowLength()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 32);
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 ColLength()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 LowerRow()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 20);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Derived as lower row plus row count minus one: rows from 0 with 3 rows give 2.
        /// </summary>
        public Int32 UpperRow()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 20) + *(Int32*) (__native + 24) - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 LowerCol()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 28);
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 UpperCol()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 28) + *(Int32*) (__native + 32) - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Only member that calls native code; later reads pick up the fields it leaves.
        /// </summary>
        public void Resize(Int32 theRowLower, Int32 theRowUpper, Int32 theColLower, Int32 theColUpper, bool theToCopyData)
        {
            Module1.NativeArray2OfVec_Resize((NativeArray2OfVec*) NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Checks only the flat length at offset 8.
        /// </summary>
        public bool IsEmpty()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 8) == 0;
            GC.KeepAlive(this);
            return (byte)(__ret ? 1 : 0) != 0;
        }

        public Int32 Lower()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 4);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Upper is derived from the flat lower bound and length: 0 and 5 give 4, and a length of 0
        /// makes Upper one below Lower.
        /// </summary>
        public Int32 Upper()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 4) + *(Int32*) (__native + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Changes the flat lower bound alone, leaving the length, LowerRow and LowerCol as they
        /// were.
        /// </summary>
        public void UpdateLowerBound(Int32 theLower)
        {
            var __native = (byte*) NativeInstance;
            *(Int32*) (__native + 4) = theLower;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Stores theUpper minus length plus one as the lower bound: a length of 5 and theUpper 8
        /// give 4.
        /// </summary>
        public void UpdateUpperBound(Int32 theUpper)
        {
            var __native = (byte*) NativeInstance;
            *(Int32*) (__native + 4) = theUpper - *(Int32*) (__native + 8) + 1;
            GC.KeepAlive(this);
        }

        public bool IsDeletable()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(__native + 16) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public static TColgp_HArray2OfVec CreateDowncasted(global::TColgp_HArray2OfVec* instance)
        {
            return new TColgp_HArray2OfVec(instance);
        }

    }
}
