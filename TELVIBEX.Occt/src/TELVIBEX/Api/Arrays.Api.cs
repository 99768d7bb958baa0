/*
 * Wraps native one- and two-dimensional arrays of points, reals and integers. Each constructor
 * asks Module1 for a native block built from the index bounds and the element's byte size. Each
 * SetValue then writes the item straight through the pointer that Module1 returns for that
 * element's slot. The point and 2D arrays find the slot with the sized Array1_Element or
 * Array2_Element. The real and integer arrays use arjv and argu, whose typed pointers are written
 * to directly.
 */
using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class TColgp_Array1OfPnt
    {
        /// <summary>
        /// An array indexed from theLower to theUpper.
        /// </summary>
        public TColgp_Array1OfPnt(int theLower, int theUpper)
            : this((PntArrayNative*)Module1.Array1_Ctor(theLower, theUpper, sizeof(Pnt)))
        {
        }

        /// <summary>
        /// The element size is passed along with the index so the native side can locate the slot,
        /// for example sizeof(Pnt) for this array.
        /// </summary>
        public void SetValue(int theIndex, Pnt theItem)
        {
            *(Pnt*)Module1.Array1_Element(_NativeInstance, theIndex, sizeof(Pnt)) = theItem;
            // Keeps the wrapper reachable until the raw pointer write has finished, so the
            // collector cannot finalize it while the pointer into its native block is in use.
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class TColgp_Array1OfPnt2d
    {
        public TColgp_Array1OfPnt2d(int theLower, int theUpper)
            : this((Pnt2dArrayNative*)Module1.Array1_Ctor(theLower, theUpper, sizeof(Pnt2d)))
        {
        }

        public void SetValue(int theIndex, Pnt2d theItem)
        {
            *(Pnt2d*)Module1.Array1_Element(_NativeInstance, theIndex, sizeof(Pnt2d)) = theItem;
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class TColStd_Array1OfReal
    {
        public TColStd_Array1OfReal(int theLower, int theUpper)
            : this((System.IntPtr)Module1.Array1_Ctor(theLower, theUpper, sizeof(double)))
        {
        }

        /// <summary>
        /// No size argument here: arjv returns a double pointer, which is written to directly.
        /// </summary>
        public void SetValue(int theIndex, double theItem)
        {
            *Module1.arjv(_NativeInstance, theIndex) = theItem;
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class TColStd_Array1OfInteger
    {
        public TColStd_Array1OfInteger(int theLower, int theUpper)
            : this((System.IntPtr)Module1.Array1_Ctor(theLower, theUpper, sizeof(int)))
        {
        }

        public void SetValue(int theIndex, int theItem)
        {
            *Module1.argu(_NativeInstance, theIndex) = theItem;
            GC.KeepAlive(this);
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class TColStd_Array2OfReal
    {
        /// <summary>
        /// An array of rows theRowLower..theRowUpper and columns theColLower..theColUpper.
        /// </summary>
        public TColStd_Array2OfReal(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
            : this((NativeArray2OfReal*)Module1.Array2_Ctor(theRowLower, theRowUpper, theColLower, theColUpper, sizeof(double)))
        {
        }

        /// <summary>
        /// The row, the column and sizeof(double) together locate the slot in the two-dimensional
        /// native block.
        /// </summary>
        public void SetValue(int theRow, int theCol, double theItem)
        {
            *(double*)Module1.Array2_Element(_NativeInstance, theRow, theCol, sizeof(double)) = theItem;
            GC.KeepAlive(this);
        }
    }
}
