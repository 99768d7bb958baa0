/*
 * Accesses a native two-dimensional array handle from managed code by reading and writing its
 * bounds and counts at fixed byte offsets, and calls into native code only for Resize. The native
 * object holds the array fields first and its Standard_Transient base 36 bytes later, so the
 * constructor adds 36 and NativeInstance removes it. Each accessor reads the current fields rather
 * than a cached copy and then calls GC.KeepAlive.
 */
using System;


namespace TELVIBEX.Occt
{
    public unsafe sealed partial class TColgp_HArray2OfVec2d : Standard_Transient
    {

        /// <summary>
        /// Passes the base the address of the Standard_Transient part, 36 bytes past the native
        /// start.
        /// </summary>
        public TColgp_HArray2OfVec2d(global::TColgp_HArray2OfVec2d *nativeInstance) : base((global::Standard_Transient*) ((IntPtr) nativeInstance + 36))
        {
        }

        /// <summary>
        /// Gets back the native start by subtracting 36, or returns null if the base holds no
        /// pointer.
        /// </summary>
        public global::TColgp_HArray2OfVec2d *NativeInstance
        {
            get => (global::TColgp_HArray2OfVec2d *) (_NativeInstance != null ? (IntPtr) _NativeInstance - 36 : IntPtr.Zero);
        }

    
        public TColgp_Array2OfVec2d ChangeArray2()
        {
            // The result addresses the array held by this handle, so changes through it reach
            // the handle, and the wrapper borrows it.
            var nativeArray = (NativeArray2OfVec2d*) NativeInstance;

            // Keeps this wrapper reachable until its pointer has been read, so it cannot be
            // reclaimed mid-call.
            GC.KeepAlive(this);
            // Null only when this handle has no native object.
            return nativeArray != null ? new TColgp_Array2OfVec2d(ref *nativeArray) : null;
        }

        /// <summary>
        /// Flat index where the first row begins: rows from 2 and columns 1 to 2 give 2 * 2 + 1 =
        /// 5.
        /// </summary>
        public static Int32 BeginPosition(Int32 theRowLower, Int32 parameter1, Int32 theColLower, Int32 theColUpper)
        {
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }

        /// <summary>
        /// With those columns and upper row 3 this gives 1 + 2 * 4 - 1 = 8, so indices 5 to 8 hold
        /// the four elements.
        /// </summary>
        public static Int32 LastPosition(Int32 theRowLower, Int32 theRowUpper, Int32 theColLower, Int32 theColUpper)
        {
            return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
        }

        /// <summary>
        /// Row count times column count, read at offsets 24 and 32.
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
        /// Same field as NbColumns, since a row has one element per column.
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
        /// Lower row plus row count minus one: rows from 2 with 2 rows give 3.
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
        /// Bounds and counts written by this native call are visible to the next accessor read.
        /// </summary>
        public void Resize(Int32 theRowLower, Int32 theRowUpper, Int32 theColLower, Int32 theColUpper, bool theToCopyData)
        {
            Module1.NativeArray2OfVec2d_Resize((NativeArray2OfVec2d*) NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// An array counts as empty when its flat length at offset 8 is zero.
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
        /// Flat lower bound plus length minus one: 2 and 4 give 5.
        /// </summary>
        public Int32 Upper()
        {
            var __native = (byte*) NativeInstance;
            var __ret = *(Int32*) (__native + 4) + *(Int32*) (__native + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Only the flat lower bound at offset 4 changes, and Upper follows it because the length
        /// is kept.
        /// </summary>
        public void UpdateLowerBound(Int32 theLower)
        {
            var __native = (byte*) NativeInstance;
            *(Int32*) (__native + 4) = theLower;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps the length fixed, so a length of 4 and theUpper 7 set the lower bound to 7 - 4 + 1
        /// = 4.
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

        public static TColgp_HArray2OfVec2d CreateDowncasted(global::TColgp_HArray2OfVec2d* instance)
        {
            return new TColgp_HArray2OfVec2d(instance);
        }

    }
}
