using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Splits the face by area on the equal parts
    /// User can define by what(number of splits or max area) need to split
    /// Can define splits by iso's (Ustep,Vstep setter)
    /// </summary>
    public sealed partial class ShapeUpgrade_FaceDivideArea : ShapeUpgrade_FaceDivide
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_FaceDivideArea(global::ShapeUpgrade_FaceDivideArea* nativeInstance) : base((global::ShapeUpgrade_FaceDivide*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_FaceDivideArea* NativeInstance
        {
            get => (global::ShapeUpgrade_FaceDivideArea*)_NativeInstance;
        }

        /// <summary>
        /// Set max area of one space. 
        /// </summary>
        public unsafe double MaxArea
        {
            get
            {
                // MaxArea is the double at offset 80 of the native object.
                var __ret = *(double*)((nint)_NativeInstance + 80);
                GC.KeepAlive(this);
                return __ret;
            }

            set
            {
                *(double*)((nint)_NativeInstance + 80) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Set number of equal parts for result space divide
        /// </summary>
        public unsafe int NbParts
        {
            get
            {
                // NbParts is the int at offset 88, the same field SetNumbersUVSplits writes.
                // Whichever is set last wins.
                var __ret = *(int*)((nint)_NativeInstance + 88);
                GC.KeepAlive(this);
                return __ret;
            }

            set
            {
                *(int*)((nint)_NativeInstance + 88) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Set number of equal parts for U and V splitting
        /// </summary>
        /// <param name="theNbUsplits"></param>
        /// <param name="theNbVsplits"></param>
        public unsafe void SetNumbersUVSplits(int theNbUsplits, int theNbVsplits)
        {
            var __that = (global::ShapeUpgrade_FaceDivideArea*)_NativeInstance;
            *(int*)((nint)__that + 92) = theNbUsplits;
            *(int*)((nint)__that + 96) = theNbVsplits;
            // NbParts is replaced only when both counts are positive: 3 and 4 give 12. A zero or
            // negative count still stores both values but leaves NbParts as it was. The product is
            // unchecked int arithmetic, so 50000 by 50000 wraps.
            if (theNbUsplits > 0 && theNbVsplits > 0)
            {
                *(int*)((nint)__that + 88) = theNbUsplits * theNbVsplits;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Set flag of kind of splitting
        /// true - split trimmed surface of the face
        /// and create new split faces by splitted surface
        /// false - split by mesh
        /// </summary>
        /// <param name="theIsSplittingByNumber"></param>
        public unsafe void SetSplittingByNumber([MarshalAs(UnmanagedType.U1)] bool theIsSplittingByNumber)
        {
            *(bool*)((nint)_NativeInstance + 100) = theIsSplittingByNumber;
            // The splitting flag is the byte at offset 100.
            GC.KeepAlive(this);
        }

        public static unsafe new ShapeUpgrade_FaceDivideArea CreateDowncasted(global::ShapeUpgrade_FaceDivideArea* instance)
        {
            return new ShapeUpgrade_FaceDivideArea(instance);
        }
    }
}
