/*
 * Exposes a native two-dimensional array of surface-point parameters to managed code. Its bounds
 * are read straight from fields of the native struct, and copying, moving and resizing are handed
 * to NativeModule. The row and column accessors use the 2D fields (myRowLower, myRowLength,
 * myColLower, myColLength). IsEmpty, Lower, Upper and the two bound updates treat the same storage
 * as a flat list with myLowerBound and myLength. Each instance method that touches native memory
 * calls GC.KeepAlive(this) after the access, so the wrapper cannot be finalized while that read or
 * call is still running.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Extrema_Array2OfPOnSurfParams : NativeArray2Base
    {
        /// <summary>
        /// Passes false as the base's ownership flag, so this wrapper only views a native array
        /// that something else releases.
        /// </summary>
        public Extrema_Array2OfPOnSurfParams(NativePointOnSurfArray2Handle* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Stores the address of the referenced native array and passes true, so this wrapper owns
        /// it. The referenced storage must stay at that address for as long as the wrapper lives.
        /// </summary>
        public Extrema_Array2OfPOnSurfParams(ref NativePointOnSurfArray2Handle nativeInstance)
            : base((NativePointOnSurfArray2Handle*)Unsafe.AsPointer(ref nativeInstance), true)
        {
        }

        public NativePointOnSurfArray2Handle* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <param name="theRowLower">       lower row</param>
        /// <param name="theColLower">       lower column</param>
        /// <param name="theColUpper">       upper column</param>
        public static Int32 BeginPosition(Int32 theRowLower, Int32 parameter1, Int32 theColLower, Int32 theColUpper)
        {
            // Gives the flat index of the first cell when rows are laid out one after another: the
            // row width times the lower row, plus the lower column. For rows 1..3 and columns 1..4
            // the width is 4, so the result is 4*1+1 = 5.
            return (theColUpper - theColLower + 1) * theRowLower + theColLower;
        }

        /// <param name="theRowLower">       lower row</param>
        /// <param name="theRowUpper">       upper row</param>
        /// <param name="theColLower">       lower column</param>
        /// <param name="theColUpper">       upper column</param>
        public static Int32 LastPosition(Int32 theRowLower, Int32 theRowUpper, Int32 theColLower, Int32 theColUpper)
        {
            // Gives the flat index of the last cell, using the same row width as BeginPosition.
            // For rows 1..3 and columns 1..4 it is 1 + 4*4 - 1 = 16, so the cells span 5..16,
            // which is 12 = 3*4 positions.
            return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
        }

        public Int32 Size()
        {
            // Counts the cells as rows times columns. Length returns the same product.
            var __ret = _NativeInstance->myColLength * _NativeInstance->myRowLength;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 Length()
        {
            var __ret = _NativeInstance->myColLength * _NativeInstance->myRowLength;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 NbRows()
        {
            var __ret = _NativeInstance->myRowLength;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 NbColumns()
        {
            var __ret = _NativeInstance->myColLength;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 RowLength()
        {
            // A row holds one cell per column, so a row's length is myColLength. ColLength mirrors
            // this with myRowLength.
            var __ret = _NativeInstance->myColLength;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 ColLength()
        {
            var __ret = _NativeInstance->myRowLength;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 LowerRow()
        {
            var __ret = _NativeInstance->myRowLower;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 UpperRow()
        {
            // The upper row is inclusive: lower 1 with length 3 gives 3. With zero rows it falls
            // one below the lower row.
            var __ret = _NativeInstance->myRowLower + _NativeInstance->myRowLength - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 LowerCol()
        {
            var __ret = _NativeInstance->myColLower;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 UpperCol()
        {
            var __ret = _NativeInstance->myColLower + _NativeInstance->myColLength - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        public Extrema_Array2OfPOnSurfParams Assign(Extrema_Array2OfPOnSurfParams theOther)
        {
            NativePointOnSurfArray2Handle* __OutAsNative;
            // Allocates 36 bytes of native memory for the result and constructs an empty array in
            // it. If the allocation returns null, the result pointer stays null and the method
            // returns null.
            var __Out_Native = (NativePointOnSurfArray2Handle*)NativeModule.OperatorNew(36u);
            try
            {
                __OutAsNative = (IntPtr)__Out_Native != IntPtr.Zero
                    ? NativeModule.ConstructPOnSurfParamsArray2(__Out_Native)
                    : null;
            }
            catch
            {
                // If construction throws, the unwind helper destroys and frees the half-built
                // block before the exception propagates.
                NativeModule.CxxCallUnwindDelDtor((delegate*<void*, void>)&NativeModule.DestroyPOnSurfParamsArray2, __Out_Native);
                throw;
            }

            var __Other_Native = theOther._NativeInstance;
            var __stackNativeInstance = _NativeInstance;
            // Copies theOther into this array first, so Assign changes the receiver. The pointer
            // check skips copying an array onto itself.
            if (__Other_Native != __stackNativeInstance)
            {
                NativeModule.AssignPOnSurfParamsList((NativeOnSurfParamsList*)__stackNativeInstance, (NativeOnSurfParamsList*)__Other_Native);
            }
            // Then copies the receiver's updated contents into the fresh result array, which gives
            // the caller a separate copy.
            if (__stackNativeInstance != __OutAsNative)
            {
                NativeModule.AssignPOnSurfParamsList((NativeOnSurfParamsList*)__OutAsNative, (NativeOnSurfParamsList*)__stackNativeInstance);
            }
            GC.KeepAlive(this);
            // The result uses the owning constructor, so disposing it frees the new native array.
            return __OutAsNative != null ? new Extrema_Array2OfPOnSurfParams(ref *__OutAsNative) : null;
        }

        public Extrema_Array2OfPOnSurfParams Move(Extrema_Array2OfPOnSurfParams theOther)
        {
            NativePointOnSurfArray2Handle* __OutAsNative;
            // Uses the same allocation and construction-failure handling as Assign.
            var __Out_Native = (NativePointOnSurfArray2Handle*)NativeModule.OperatorNew(36u);
            try
            {
                __OutAsNative = (IntPtr)__Out_Native != IntPtr.Zero
                    ? NativeModule.ConstructPOnSurfParamsArray2(__Out_Native)
                    : null;
            }
            catch
            {
                NativeModule.CxxCallUnwindDelDtor((delegate*<void*, void>)&NativeModule.DestroyPOnSurfParamsArray2, __Out_Native);
                throw;
            }

            var __stackNativeInstance = _NativeInstance;
            var __Other_Native = theOther._NativeInstance;
            // The native move transfers theOther's contents into this array and returns the array
            // that now holds them. That array is copied into the fresh result unless both are the
            // same block.
            var __ret = NativeModule.MovePOnSurfParamsArray2(__stackNativeInstance, __Other_Native);
            if (__ret != __OutAsNative)
            {
                NativeModule.AssignPOnSurfParamsList((NativeOnSurfParamsList*)__OutAsNative, (NativeOnSurfParamsList*)__ret);
            }
            GC.KeepAlive(this);
            return __OutAsNative != null ? new Extrema_Array2OfPOnSurfParams(ref *__OutAsNative) : null;
        }

        /// <param name="theRowLower">       lower row</param>
        /// <param name="theRowUpper">       upper row</param>
        /// <param name="theColLower">       lower column</param>
        /// <param name="theColUpper">       upper column</param>
        /// <param name="theToCopyData">       optional flag to copy existing data</param>
        public void Resize(
            Int32 theRowLower,
            Int32 theRowUpper,
            Int32 theColLower,
            Int32 theColUpper,
            [MarshalAs(UnmanagedType.U1)] Boolean theToCopyData)
        {
            // All four bounds are inclusive. theToCopyData is marshalled as a single byte and
            // tells the native side whether existing cells are kept.
            NativeModule.ResizePOnSurfParamsArray2(
                _NativeInstance,
                theRowLower,
                theRowUpper,
                theColLower,
                theColUpper,
                theToCopyData);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsEmpty()
        {
            // Reads the flat-list view: the array is empty when it stores zero elements.
            var __ret = _NativeInstance->myLength == 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 Lower()
        {
            var __ret = _NativeInstance->myLowerBound;
            GC.KeepAlive(this);
            return __ret;
        }

        public Int32 Upper()
        {
            var __list = (NativeOnSurfParamsList*)_NativeInstance;
            // Gives the inclusive upper bound of the flat view: lower bound 5 with 12 elements
            // gives 16.
            var __ret = __list->myLowerBound + __list->myLength - 1;
            GC.KeepAlive(this);
            return __ret;
        }

        public void UpdateLowerBound(Int32 theLower)
        {
            // Changes only the lower bound. The length stays the same, so the upper bound shifts
            // by the same amount.
            _NativeInstance->myLowerBound = theLower;
            GC.KeepAlive(this);
        }

        public void UpdateUpperBound(Int32 theUpper)
        {
            var __list = (NativeOnSurfParamsList*)_NativeInstance;
            // Keeps the length and moves the lower bound so that the given upper bound holds:
            // length 12 with upper 20 gives lower 20 - 12 + 1 = 9.
            __list->myLowerBound = theUpper - __list->myLength + 1;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsDeletable()
        {
            // Any nonzero myDeletable value counts as true.
            var __ret = _NativeInstance->myDeletable != 0;
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
