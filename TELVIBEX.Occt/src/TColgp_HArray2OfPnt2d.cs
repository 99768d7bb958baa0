/*
 * Reads and writes the bounds and counts of a native two-dimensional array handle directly at
 * fixed byte offsets, and calls native code only in Resize. The array fields sit at the start of
 * the native object and its Standard_Transient base sits 36 bytes in, so the constructor adds 36
 * and NativeInstance subtracts it. Nothing is cached: each accessor reads the live fields and then
 * calls GC.KeepAlive.
 */
using System;


namespace TELVIBEX.Occt
{
    public unsafe sealed partial class TColgp_HArray2OfPnt2d : Standard_Transient
    {

        /// <summary>
        /// The base keeps the address start + 36, which NativeInstance undoes; CreateDowncasted
        /// builds its wrapper through this constructor too.
        /// </summary>
        public TColgp_HArray2OfPnt2d(global::TColgp_HArray2OfPnt2d *nativeInstance) : base((global::Standard_Transient*) ((IntPtr) nativeInstance + 36))
        {
        }

        /// <summary>
        /// A null base pointer gives a null result, not an address 36 bytes below zero.
        /// </summary>
        public global::TColgp_HArray2OfPnt2d *NativeInstance
        {
            get => (global::TColgp_HArray2OfPnt2d *) (_NativeInstance != null ? (IntPtr) _NativeInstance - 36 : IntPtr.Zero);
        }

    
        public TColgp_Array2OfPnt2d ChangeArray2()
        {
            // The result addresses the array held by this handle, so changes through it reach
            // the handle, and the wrapper borrows it.
            var nativeArray = (NativeArray2OfPnt2d*) NativeInstance;

            // Keeps this wrapper reachable until its pointer has been read, so the collector cannot
            // reclaim it while its pointer is in use.
            GC.KeepAlive(this);
            // Null only when this handle has no native object.
            return nativeArray != null ? new TColgp_Array2OfPnt2d(ref *nativeArray) : null;
        }

        /// <summary>
        /// Row-major flat index of the first element, computed as column count times lower row plus
        /// lower column; rows from 1 and columns 1 to 3 give 3 * 1 + 1 = 4.
        /// </summary>
        public static Int32 BeginPosition(Int32 theRowLower, Int32 parameter1, Int32 theColLower, Int32 theColUpper)
        {
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }

        /// <summary>
        /// Same layout for the last element: upper row 2 with columns 1 to 3 gives 1 + 3 * 3 - 1 =
        /// 9, so indices 4 to 9 hold the six elements.
        /// </summary>
        public static Int32 LastPosition(Int32 theRowLower, Int32 theRowUpper, Int32 theColLower, Int32 theColUpper)
        {
            return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
        }

        /// <summary>
        /// Row count at offset 24 times column count at offset 32, the same product Length returns.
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
        /// A row's length is the column count, and ColLength returns the row count.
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
        /// Lower row at offset 20 plus row count minus one, so rows starting at 1 with 4 rows give
        /// 4.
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
        /// The accessors reread the fields after this native call, so they see whatever bounds it
        /// stores.
        /// </summary>
        public void Resize(Int32 theRowLower, Int32 theRowUpper, Int32 theColLower, Int32 theColUpper, bool theToCopyData)
        {
            Module1.NativeArray2OfPnt2d_Resize((NativeArray2OfPnt2d*) NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Tests the flat length at offset 8, not the row or column counts.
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
        /// Lower bound at offset 4 plus length at offset 8 minus one: 1 and 6 give 6, and a length
        /// of 0 gives one below Lower.
        /// </summary>
        public Int32 Upper()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 4) + *(Int32*) (__native + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Moves only the flat lower bound, so Upper shifts with it while the row and column bounds
        /// stay.
        /// </summary>
        public void UpdateLowerBound(Int32 theLower)
        {
            var __native = (byte*) NativeInstance;
            *(Int32*) (__native + 4) = theLower;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps the length and recomputes the lower bound: a length of 6 and theUpper 10 store 10
        /// - 6 + 1 = 5.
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

        public static TColgp_HArray2OfPnt2d CreateDowncasted(global::TColgp_HArray2OfPnt2d* instance)
        {
            return new TColgp_HArray2OfPnt2d(instance);
        }

    }
}
