/*
 * Gives managed code raw-pointer access to native geometry objects by reading and writing fields
 * at fixed byte offsets, and by forwarding to helper routines defined elsewhere in Module1. The
 * numbered AllocateBlock and ReleaseBlock methods pass straight through to AllocateMemory and
 * FreeMemory. The extrema point records are reset element by element, using strides of 40, 24 and
 * 32 bytes. Handles, iterators and sequences keep object and node addresses as 4-byte integers at
 * offset 0, which are read back with an int cast. A transformation object keeps its gp_Trsf at
 * offset 8, so every transformation method forwards to a gp_Trsf routine at that address. The
 * array copy helpers hand buffer ownership from the source to the destination through a byte flag.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Returns exactly what AllocateMemory gives for theSize, with no check or adjustment. Every
    /// other numbered AllocateBlock method below has this same body, and every numbered
    /// ReleaseBlock method only passes its address to FreeMemory.
    /// </summary>
    internal static unsafe void* AllocateBlock012(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock022(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock032(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock042(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// Only delegates to ReleaseArrayHandleBaseCore; nothing here reads or changes the handle.
    /// </summary>
    internal static unsafe void ReleaseArrayHandleBase(opencascade.ArrayHandleBase* self)
    {
        ReleaseArrayHandleBaseCore(self);
    }

    /// <summary>
    /// Only delegates to ReleaseCurveArrayHandleCore; nothing here reads or changes the handle.
    /// </summary>
    internal static unsafe void ReleaseCurveArrayHandle(opencascade.CurveArrayHandle* self)
    {
        ReleaseCurveArrayHandleCore(self);
    }

    internal static unsafe void* AllocateBlock052(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock062(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock072(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock082(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock092(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock102(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock112(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// Reinterprets the pointer with no offset, so this and CastToSurfArrayData yield the same
    /// address; the array data must start at byte 0 of the handle object.
    /// </summary>
    internal static unsafe NativePointOnSurfArray1* CastToSurfArrayBase(Extrema_HArray1OfPOnSurf* self)
    {
        return (NativePointOnSurfArray1*)self;
    }

    internal static unsafe NativePointOnSurfArray1* CastToSurfArrayData(Extrema_HArray1OfPOnSurf* self)
    {
        return (NativePointOnSurfArray1*)self;
    }

    /// <summary>
    /// Returns its argument unchanged; no dereference, so null passes through as null.
    /// </summary>
    internal static unsafe Extrema_POnSurf* PassThroughSurfPoint(Extrema_POnSurf* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void ReleaseBlock012(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    /// <summary>
    /// self is ignored; the result comes entirely from CreateSurfArrayHandleCore.
    /// </summary>
    internal static unsafe opencascade.MemoryHandle* CreateSurfArrayHandle(Extrema_HArray1OfPOnSurf* self)
    {
        return CreateSurfArrayHandleCore();
    }

    internal static unsafe void ReleaseBlock022(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock122(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// Same zero-offset reinterpretation as the surface variant: base and data casts return the
    /// identical address.
    /// </summary>
    internal static unsafe CurvPointArrayData* CastToCurveArrayBase(Extrema_HArray1OfPOnCurv* self)
    {
        return (CurvPointArrayData*)self;
    }

    internal static unsafe CurvPointArrayData* CastToCurveArrayData(Extrema_HArray1OfPOnCurv* self)
    {
        return (CurvPointArrayData*)self;
    }

    internal static unsafe Extrema_POnCurv* PassThroughCurvePoint(Extrema_POnCurv* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void ReleaseBlock032(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    /// <summary>
    /// self is ignored; the handle comes from CreateCurveArrayHandleCore alone.
    /// </summary>
    internal static unsafe opencascade.MemoryHandle* CreateCurveArrayHandle(Extrema_HArray1OfPOnCurv* self)
    {
        return CreateCurveArrayHandleCore();
    }

    internal static unsafe void ReleaseBlock042(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock132(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock142(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock152(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock162(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock172(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock182(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock192(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock202(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock212(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock222(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock232(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock242(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock252(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal unsafe static void* AllocateBlock262(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock272(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock282(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void* AllocateBlock292(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// The two indices are ints at bytes 52 and 56 of the record. They follow the squared distance
    /// (double at 40) and the element type (int at 48), while bytes 0 to 39 hold the embedded
    /// Extrema_POnSurf that InitSurfParams resets. Both out pointers must be writable; no null
    /// check is made.
    /// </summary>
    internal static unsafe void ReadSurfParamsIndices(Extrema_POnSurfParams* self, int* theIndexU, int* theIndexV)
    {
        *theIndexU = *(int*)((nint)((void*)self) + 52);
        *theIndexV = *(int*)((nint)((void*)self) + 56);
    }

    /// <summary>
    /// Writes the same two slots that ReadSurfParamsIndices reads, with no range validation, so
    /// negative or out-of-grid values are stored as given.
    /// </summary>
    internal static unsafe void WriteSurfParamsIndices(Extrema_POnSurfParams* self, int theIndexU, int theIndexV)
    {
        *(int*)((nint)((void*)self) + 52) = theIndexU;
        *(int*)((nint)((void*)self) + 56) = theIndexV;
    }

    /// <summary>
    /// The enum is stored as a plain 4-byte int at byte 48 and cast back unchecked, so any stored
    /// integer comes out as an Extrema_ElementType value, even one that is not a defined member.
    /// </summary>
    internal static unsafe Extrema_ElementType GetSurfParamsElementType(Extrema_POnSurfParams* self)
    {
        return (Extrema_ElementType)(*(int*)((nint)((void*)self) + 48));
    }

    internal static unsafe void SetSurfParamsElementType(Extrema_POnSurfParams* self, Extrema_ElementType theElementType)
    {
        *(int*)((nint)((void*)self) + 48) = (int)theElementType;
    }

    /// <summary>
    /// Squared distance is the double at byte 40, directly after the 40-byte point part of the
    /// record.
    /// </summary>
    internal static unsafe double GetSurfParamsSqrDistance(Extrema_POnSurfParams* self)
    {
        return *(double*)((nint)((void*)self) + 40);
    }

    internal static unsafe void SetSurfParamsSqrDistance(Extrema_POnSurfParams* self, double theSqrDistance)
    {
        *(double*)((nint)((void*)self) + 40) = theSqrDistance;
    }

    /// <summary>
    /// The curve parameter is the first double at offset 0. The 2D point starts at byte 8, and its
    /// two doubles end at byte 24, which matches the 24-byte stride in AllocateCurv2dPointArray and
    /// ResetCurv2dPointArray.
    /// </summary>
    internal static unsafe double GetCurv2dParameter(Extrema_POnCurv2d* self)
    {
        return *(double*)self;
    }

    /// <summary>
    /// Returns an interior pointer, not a copy, so writes through the result change the record
    /// itself, and the pointer is only valid while the record lives.
    /// </summary>
    internal unsafe static gp_Pnt2d* GetCurv2dPointPtr(Extrema_POnCurv2d* self)
    {
        return (gp_Pnt2d*)((nint)((void*)self) + 8);
    }

    /// <summary>
    /// Works like a constructor: it first resets the embedded 40-byte point part to 2e+100 values
    /// through InitSurfPointToInfinity, then zeroes the distance, element type and both indices. It
    /// returns self so the call can be chained.
    /// </summary>
    internal static unsafe Extrema_POnSurfParams* InitSurfParams(Extrema_POnSurfParams* self)
    {
        InitSurfPointToInfinity((Extrema_POnSurf*)(void*)self);
        *(double*)((nint)((void*)self) + 40) = 0;
        *(int*)((nint)((void*)self) + 48) = 0;
        *(int*)((nint)((void*)self) + 52) = 0;
        *(int*)((nint)((void*)self) + 56) = 0;
        return self;
    }

    internal static unsafe void ReleaseBlock052(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock302(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// Bounds live as four ints: row lower at 20, column lower at 24, column upper at 28 and row
    /// upper at 32. The Bsz and Bsy getters below use the same four offsets on their own types.
    /// </summary>
    internal static unsafe int GetIntMatrixColUpper(IntMatrixBounds* self)
    {
        return *(int*)((nint)((void*)self) + 28);
    }

    internal static unsafe int GetIntMatrixRowLower(IntMatrixBounds* self)
    {
        return *(int*)((nint)((void*)self) + 20);
    }

    internal static unsafe int GetIntMatrixRowUpper(IntMatrixBounds* self)
    {
        return *(int*)((nint)((void*)self) + 32);
    }

    internal static unsafe int GetIntMatrixColLower(IntMatrixBounds* self)
    {
        return *(int*)((nint)((void*)self) + 24);
    }

    /// <summary>
    /// With width = colUpper - colLower + 1, the result is colLower + width * (rowUpper + 1) - 1;
    /// theRowLower is not used. Example: rows 1..2, columns 1..3 give width 3 and 1 + 3*3 - 1 = 9.
    /// </summary>
    internal static int ComputeIntMatrixLastIndex(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
    }

    /// <summary>
    /// Computes width * rowLower + colLower and ignores its second argument. For rows 1..2 and
    /// columns 1..3 this gives 3*1 + 1 = 4, so with the last index of 9 the span 4..9 holds 6
    /// slots, which is rows times width.
    /// </summary>
    internal static int ComputeIntMatrixIndex(int theRowLower, int theUnused, int theColLower, int theColUpper)
    {
        return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }

    internal static unsafe void ReleaseBlock062(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    /// <summary>
    /// Reinterprets the bounds object as a surface point array and delegates to
    /// ClearSurfPointArray, so this object must share that array's layout.
    /// </summary>
    internal static unsafe void ClearIntMatrix(IntMatrixBounds* self)
    {
        ClearSurfPointArray((NativePointOnSurfArray1*)self);
    }

    internal static unsafe void ReleaseBlock072(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe int GetBszColUpper(BszIndexBounds* self)
    {
        return *(int*)((nint)((void*)self) + 28);
    }

    internal static unsafe int GetBszRowLower(BszIndexBounds* self)
    {
        return *(int*)((nint)((void*)self) + 20);
    }

    internal static unsafe int GetBszRowUpper(BszIndexBounds* self)
    {
        return *(int*)((nint)((void*)self) + 32);
    }

    internal static unsafe int GetBszColLower(BszIndexBounds* self)
    {
        return *(int*)((nint)((void*)self) + 24);
    }

    /// <summary>
    /// Same formula as ComputeIntMatrixLastIndex: colLower + width * (rowUpper + 1) - 1, where
    /// width is colUpper - colLower + 1, and the first argument is ignored.
    /// </summary>
    internal static int ComputeBszLastIndex(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
    }

    /// <summary>
    /// Same formula as ComputeIntMatrixIndex: width * rowLower + colLower, with the second argument
    /// ignored.
    /// </summary>
    internal static int ComputeBszIndex(int theRowLower, int theUnused, int theColLower, int theColUpper)
    {
        return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }

    internal static unsafe void ReleaseBlock082(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    /// <summary>
    /// Delegates to ClearCurv2dPointArray after reinterpreting the pointer, so this object is
    /// treated with the 2D curve point array layout.
    /// </summary>
    internal static unsafe void ClearBszIndexBounds(BszIndexBounds* self)
    {
        ClearCurv2dPointArray((Curv2dPointArrayData*)self);
    }

    internal static unsafe void ReleaseBlock092(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe int GetBsyColUpper(BsyIndexBounds* self)
    {
        return *(int*)((nint)((void*)self) + 28);
    }

    internal static unsafe int GetBsyRowLower(BsyIndexBounds* self)
    {
        return *(int*)((nint)((void*)self) + 20);
    }

    internal static unsafe int GetBsyRowUpper(BsyIndexBounds* self)
    {
        return *(int*)((nint)((void*)self) + 32);
    }

    internal static unsafe int GetBsyColLower(BsyIndexBounds* self)
    {
        return *(int*)((nint)((void*)self) + 24);
    }

    /// <summary>
    /// Identical arithmetic to ComputeIntMatrixLastIndex; rows 0..1 with columns 0..4 give 0 + 5*2
    /// - 1 = 9.
    /// </summary>
    internal static int ComputeBsyLastIndex(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
    }

    /// <summary>
    /// Identical arithmetic to ComputeIntMatrixIndex; rows 0..1 with columns 0..4 give 5*0 + 0 = 0,
    /// so indices 0..9 cover ten slots.
    /// </summary>
    internal static int ComputeBsyIndex(int theRowLower, int theUnused, int theColLower, int theColUpper)
    {
        return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }

    internal static unsafe void ReleaseBlock102(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    /// <summary>
    /// Delegates to ClearCurvPointArray after reinterpreting the pointer, so this object is treated
    /// with the curve point array layout.
    /// </summary>
    internal static unsafe void ClearBsyIndexBounds(BsyIndexBounds* self)
    {
        ClearCurvPointArray((CurvPointArrayData*)self);
    }

    internal static unsafe void ReleaseBlock112(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock312(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// Converts an element count into bytes at 40 bytes per Extrema_POnSurf, so 3 points request
    /// 120 bytes. self and theHint are ignored. The product is uint, so unless checked arithmetic
    /// is on, a count above uint.MaxValue / 40 wraps to a smaller size.
    /// </summary>
    internal static unsafe Extrema_POnSurf* AllocateSurfPointArray(SurfPointArrayHandle* self, uint theSize, void* theHint)
    {
        return (Extrema_POnSurf*)AllocateArrayMemory(theSize * 40);
    }

    /// <summary>
    /// Fills all five doubles of the 40-byte record, at offsets 0, 8, 16, 24 and 32, with 2e+100
    /// and returns self. InitSurfParams and ResetSurfPointArray rely on this to reset the point
    /// part.
    /// </summary>
    internal static unsafe Extrema_POnSurf* InitSurfPointToInfinity(Extrema_POnSurf* self)
    {
        *(double*)self = 2e+100;
        *(double*)((nint)((void*)self) + 8) = 2e+100;
        *(double*)((nint)((void*)self) + 16) = 2e+100;
        *(double*)((nint)((void*)self) + 16 + 8) = 2e+100;
        *(double*)((nint)((void*)self) + 16 + 16) = 2e+100;
        return self;
    }

    /// <summary>
    /// self is ignored; only the pointed-to element is reset.
    /// </summary>
    internal static unsafe void ResetSurfPointItem(SurfPointArrayHandle* self, Extrema_POnSurf* _Ptr)
    {
        InitSurfPointToInfinity(_Ptr);
    }

    /// <summary>
    /// The element count is an int at byte 8 and the element buffer address is an int at byte 12.
    /// The count is checked before the do-while, so a zero or negative count touches nothing. With
    /// count 3, elements at byte offsets 0, 40 and 80 from the buffer are reset.
    /// </summary>
    internal static unsafe void ResetSurfPointArray(NativePointOnSurfArray1* self)
    {
        int offset;
        uint index = 0;
        if (0 < *(int*)((nint)((void*)self) + 8))
        {
            // data points at the slot holding the buffer address, not at the buffer; the loop
            // reads that slot again on each pass and adds the running offset.
            NativePointOnSurfArray1* data = (NativePointOnSurfArray1*)((nint)((void*)self) + 12);
            offset = 0;
            do
            {
                InitSurfPointToInfinity((Extrema_POnSurf*)((void*)((nint)(*(int*)data) + offset)));
                index++;
                offset += 40;
            }
            while (index < *(int*)((nint)((void*)self) + 8));
        }
    }

    internal static unsafe void ReleaseBlock122(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void ReserveSurfPoint(SurfPointArrayHandle* self, Extrema_POnSurf* thePnt)
    {
    }

    internal static unsafe void ReleaseSurfPointArrayItems(NativePointOnSurfArray1* self)
    {
    }

    /// <summary>
    /// Only thePnt reaches FreeMemory; self and the count are ignored, so the caller must have
    /// reset any elements before this call.
    /// </summary>
    internal static unsafe void FreeSurfPointArrayItem(SurfPointArrayHandle* self, Extrema_POnSurf* thePnt, uint theUnused)
    {
        FreeMemory(thePnt);
    }

    /// <summary>
    /// Returns self unchanged; no copy is made.
    /// </summary>
    internal static unsafe SurfPointArrayHandle* GetSurfPointArrayRef(SurfPointArrayHandle* self)
    {
        return self;
    }

    internal static unsafe void ReleaseBlock132(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock322(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// Uses 24 bytes per Extrema_POnCurv2d: an 8-byte parameter plus the 2D point. A count of 10
    /// asks for 240 bytes, and self and theHint are ignored.
    /// </summary>
    internal static unsafe Extrema_POnCurv2d* AllocateCurv2dPointArray(Curv2dPointArrayHandle* self, uint theSize, void* theHint)
    {
        return (Extrema_POnCurv2d*)AllocateArrayMemory(theSize * 24);
    }

    /// <summary>
    /// Despite the name, nothing is freed here: the element is re-initialised through
    /// InitCurv2dPoint.
    /// </summary>
    internal static unsafe void ReleaseCurv2dPoint(Curv2dPointArrayHandle* self, Extrema_POnCurv2d* _Ptr)
    {
        InitCurv2dPoint(_Ptr);
    }

    /// <summary>
    /// Same count (byte 8) and buffer-address (byte 12) layout as ResetSurfPointArray, but it steps
    /// 24 bytes per element. A zero or negative count skips the loop.
    /// </summary>
    internal static unsafe void ResetCurv2dPointArray(Curv2dPointArrayData* self)
    {
        int offset;
        uint index = 0;
        if (0 < *(int*)((nint)((void*)self) + 8))
        {
            Curv2dPointArrayData* data = (Curv2dPointArrayData*)((nint)((void*)self) + 12);
            offset = 0;
            do
            {
                InitCurv2dPoint((Extrema_POnCurv2d*)((void*)((nint)(*(int*)data) + offset)));
                index++;
                offset += 24;
            }
            while (index < *(int*)((nint)((void*)self) + 8));
        }
    }

    internal static unsafe void ReleaseBlock142(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void ReserveCurv2dPoint(Curv2dPointArrayHandle* self, Extrema_POnCurv2d* thePnt)
    {
    }

    internal static unsafe void ReleaseCurv2dPointArrayItems(Curv2dPointArrayData* self)
    {
    }

    /// <summary>
    /// Only the block address is passed to FreeMemory; the handle and the count are ignored.
    /// </summary>
    internal static unsafe void FreeCurv2dPointArrayItem(Curv2dPointArrayHandle* self, Extrema_POnCurv2d* thePnt, uint theUnused)
    {
        FreeMemory(thePnt);
    }

    internal static unsafe Curv2dPointArrayHandle* GetCurv2dPointArrayRef(Curv2dPointArrayHandle* self)
    {
        return self;
    }

    internal static unsafe void ReleaseBlock152(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock332(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// Uses 32 bytes per Extrema_POnCurv, so 4 points request 128 bytes, and the hint is ignored.
    /// </summary>
    internal static unsafe Extrema_POnCurv* AllocateCurvPointArray(CurvPointArrayHandle* self, uint theSize, void* theHint)
    {
        return (Extrema_POnCurv*)AllocateArrayMemory(theSize * 32);
    }

    /// <summary>
    /// Re-initialises the element through InitCurvPoint instead of freeing it.
    /// </summary>
    internal static unsafe void ReleaseCurvPoint(CurvPointArrayHandle* self, Extrema_POnCurv* _Ptr)
    {
        InitCurvPoint(_Ptr);
    }

    /// <summary>
    /// Same loop shape as the other reset routines, with a 32-byte stride: elements sit at offsets
    /// 0, 32, 64 and so on, up to the int count at byte 8.
    /// </summary>
    internal static unsafe void ResetCurvPointArray(CurvPointArrayData* self)
    {
        int offset;
        uint index = 0;
        if (0 < *(int*)((nint)((void*)self) + 8))
        {
            CurvPointArrayData* data = (CurvPointArrayData*)((nint)((void*)self) + 12);
            offset = 0;
            do
            {
                InitCurvPoint((Extrema_POnCurv*)((void*)((nint)(*(int*)data) + offset)));
                index++;
                offset += 32;
            }
            while (index < *(int*)((nint)((void*)self) + 8));
        }
    }

    internal static unsafe void ReleaseBlock162(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void ReserveCurvPoint(CurvPointArrayHandle* self, Extrema_POnCurv* thePnt)
    {
    }

    internal static unsafe void ReleaseCurvPointArrayItems(CurvPointArrayData* self)
    {
    }

    /// <summary>
    /// Passes only thePnt to FreeMemory; the handle and the size argument play no part.
    /// </summary>
    internal static unsafe void FreeCurvPointArrayItem(CurvPointArrayHandle* self, Extrema_POnCurv* thePnt, uint theUnused)
    {
        FreeMemory(thePnt);
    }

    internal static unsafe CurvPointArrayHandle* GetCurvPointArrayRef(CurvPointArrayHandle* self)
    {
        return self;
    }

    internal static unsafe void ReleaseBlock172(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void ReleaseBlock182(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void ReleaseBlock192(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock342(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock202(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock352(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock212(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock362(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock222(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock372(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock232(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock382(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock242(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock392(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock252(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock402(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock262(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock412(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock272(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock422(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock282(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock43(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock292(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock44(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock302(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock45(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock312(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock46(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock322(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock47(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock332(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock48(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock342(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock49(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock352(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock50(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock362(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock51(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock372(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock52(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock382(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock53(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock392(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock54(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock402(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock55(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe void ReleaseBlock412(void* theAddress)
    {
        FreeMemory(theAddress);
    }

    internal static unsafe void* AllocateBlock56(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// The error code is the first 4-byte int of the gce_Root object, cast to the enum without
    /// validation.
    /// </summary>
    internal static unsafe gce_ErrorType GetGceErrorType(gce_Root* self)
    {
        return (gce_ErrorType)(*(int*)self);
    }

    /// <summary>
    /// Reads the same word as GetGceErrorType and reports success only when it is 0.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsGceRootOk(gce_Root* self)
    {
        return (*(int*)self == 0) ? true : false;
    }

    internal static unsafe void* AllocateBlock57(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// A handle holds its object address as a 4-byte int at offset 0, which is read and
    /// reinterpreted here. A null handle yields a null pointer, so check IsVectorWithMagnitudeNull
    /// before dereferencing. The handle getters and null checks below repeat this pattern for other
    /// object types.
    /// </summary>
    internal static unsafe Geom_VectorWithMagnitude* GetVectorWithMagnitudeHandle(opencascade.VectorWithMagnitudeHandle* self)
    {
        return (Geom_VectorWithMagnitude*)(*(int*)self);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsVectorWithMagnitudeNull(opencascade.VectorWithMagnitudeHandle* self)
    {
        // True exactly when the stored address word is 0.
        return (*(int*)self == 0) ? true : false;
    }

    internal static unsafe Geom_UndefinedValue* GetUndefinedValueHandle(opencascade.UndefinedValueHandle* self)
    {
        return (Geom_UndefinedValue*)(*(int*)self);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsUndefinedValueNull(opencascade.UndefinedValueHandle* self)
    {
        return (*(int*)self == 0) ? true : false;
    }

    internal static unsafe Geom_UndefinedDerivative* GetUndefinedDerivativeHandle(opencascade.UndefinedDerivativeHandle* self)
    {
        return (Geom_UndefinedDerivative*)(*(int*)self);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsUndefinedDerivativeNull(opencascade.UndefinedDerivativeHandle* self)
    {
        return (*(int*)self == 0) ? true : false;
    }

    internal static unsafe Geom_Transformation* GetTransformationHandle(opencascade.TransformationHandle* self)
    {
        return (Geom_Transformation*)(*(int*)self);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsTransformationNull(opencascade.TransformationHandle* self)
    {
        return (*(int*)self == 0) ? true : false;
    }

    internal static unsafe Geom_OsculatingSurface* GetOsculatingSurfaceHandle(opencascade.OsculatingSurfaceHandle* self)
    {
        return (Geom_OsculatingSurface*)(*(int*)self);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsOsculatingSurfaceNull(opencascade.OsculatingSurfaceHandle* self)
    {
        return (*(int*)self == 0) ? true : false;
    }

    /// <summary>
    /// Compares only the first word of each iterator, the current node address. The second word,
    /// which ResetIterator2 also zeroes, is not compared.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IteratorEquals2(NativeBSplineSequence.Iterator* self, NativeBSplineSequence.Iterator* theOther)
    {
        return (*(int*)self == *(int*)theOther) ? true : false;
    }

    /// <summary>
    /// The item is stored 8 bytes into the current node, the same offset GetNodeItemPtr uses. With
    /// no current node the result is address 8, so check IteratorHasItem2 first.
    /// </summary>
    internal static unsafe opencascade.SharedHandle* GetIteratorItem2(NativeBSplineSequence.Iterator* self)
    {
        return (opencascade.SharedHandle*)(*(int*)self + 8);
    }

    /// <summary>
    /// Same address as GetIteratorItem2; only the intended use differs.
    /// </summary>
    internal static unsafe opencascade.SharedHandle* GetIteratorItemConst(NativeBSplineSequence.Iterator* self)
    {
        return (opencascade.SharedHandle*)(*(int*)self + 8);
    }

    /// <summary>
    /// True when the current node word is nonzero; an iterator cleared by ResetIterator2 reports no
    /// item.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IteratorHasItem2(NativeBSplineSequence.Iterator* self)
    {
        int num;
        if (*(int*)self == 0)
        {
            num = 0;
        }
        else
        {
            num = 1;
        }
        return num != 0;
    }

    /// <summary>
    /// Zeroes both 4-byte words, so afterwards IteratorHasItem2 is false and two reset iterators
    /// compare equal.
    /// </summary>
    internal static unsafe NativeBSplineSequence.Iterator* ResetIterator2(NativeBSplineSequence.Iterator* self)
    {
        *(int*)self = 0;
        *(int*)((nint)((void*)self) + 4) = 0;
        return self;
    }

    internal static unsafe Geom_Vector* GetVectorHandle(opencascade.VectorHandle* self)
    {
        return (Geom_Vector*)(*(int*)self);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsVectorNull(opencascade.VectorHandle* self)
    {
        return (*(int*)self == 0) ? true : false;
    }

    internal static unsafe Geom_Axis1Placement* GetAxis1PlacementHandle(opencascade.Axis1PlacementHandle* self)
    {
        return (Geom_Axis1Placement*)(*(int*)self);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsAxis1PlacementNull(opencascade.Axis1PlacementHandle* self)
    {
        return (*(int*)self == 0) ? true : false;
    }

    /// <summary>
    /// theSeq is first given the allocator reference at offset 4 of self, and only then are its
    /// nodes inserted into self through the base sequence routine.
    /// </summary>
    internal static unsafe void InsertSequenceAt(NativeBSplineSequence* self, int theIndex, NativeBSplineSequence* theSeq)
    {
        SetSequenceAllocator(theSeq, (opencascade.NativeSequenceNode*)((nint)((void*)self) + 4));
        InsertBaseSequence((NCollection_BaseSequence*)self, theIndex, (NCollection_BaseSequence*)theSeq);
    }

    /// <summary>
    /// Shifts to an insert-after position: theIndex 3 becomes InsertItemAfter(self, 2, theItem), so
    /// the new item takes position 3.
    /// </summary>
    internal static unsafe void InsertItemAtIndex(NativeBSplineSequence* self, int theIndex, opencascade.SharedHandle* theItem)
    {
        InsertItemAfter(self, theIndex - 1, theItem);
    }

    /// <summary>
    /// The self check matters because the following steps zero theOther's fields. Without it,
    /// assigning a sequence to itself would clear that sequence's own length and node fields.
    /// </summary>
    internal static unsafe NativeBSplineSequence* AssignSequence(NativeBSplineSequence* self, NativeBSplineSequence* theOther)
    {
        if (self == theOther)
        {
            return self;
        }
        // Takes over theOther's allocator, then moves the five words at bytes 8 to 24 (byte 24 is
        // the length) and zeroes them in theOther. theOther ends up with length 0, and its nodes
        // now belong to self.
        SetSequenceAllocator(self, (opencascade.NativeSequenceNode*)((nint)((void*)theOther) + 4));
        *(int*)((nint)((void*)self) + 8) = *(int*)((nint)((void*)theOther) + 8);
        *(int*)((nint)((void*)self) + 12) = *(int*)((nint)((void*)theOther) + 12);
        *(int*)((nint)((void*)self) + 16) = *(int*)((nint)((void*)theOther) + 16);
        *(int*)((nint)((void*)self) + 20) = *(int*)((nint)((void*)theOther) + 20);
        *(int*)((nint)((void*)self) + 24) = *(int*)((nint)((void*)theOther) + 24);
        *(int*)((nint)((void*)theOther) + 8) = 0;
        *(int*)((nint)((void*)theOther) + 12) = 0;
        *(int*)((nint)((void*)theOther) + 16) = 0;
        *(int*)((nint)((void*)theOther) + 20) = 0;
        *(int*)((nint)((void*)theOther) + 24) = 0;
        return self;
    }

    /// <summary>
    /// Unlike AssignSequence, which moves the contents, this delegates to CopySequenceCore.
    /// </summary>
    internal unsafe static NativeBSplineSequence* CopySequenceFrom(NativeBSplineSequence* self, NativeBSplineSequence* theOther)
    {
        return CopySequenceCore(self, theOther);
    }

    internal static unsafe void ReverseSequenceRange(NativeBSplineSequence* self, int I, int J)
    {
        ReverseBaseSequence((NCollection_BaseSequence*)self, I, J);
    }

    internal static unsafe void ClearSequence(NativeBSplineSequence* self)
    {
        ClearBaseSequence((NCollection_BaseSequence*)self);
    }

    /// <summary>
    /// Length, Size and Count all read the same int at byte 24, the same word that AssignSequence
    /// zeroes in the source.
    /// </summary>
    internal static unsafe int GetSequenceLength(NativeBSplineSequence* self)
    {
        return *(int*)((nint)((void*)self) + 24);
    }

    /// <summary>
    /// Returns the constant 1 for every sequence; self is not read.
    /// </summary>
    internal static unsafe int GetSequenceIncrement(NativeBSplineSequence* self)
    {
        return 1;
    }

    internal static unsafe int GetSequenceSize(NativeBSplineSequence* self)
    {
        return *(int*)((nint)((void*)self) + 24);
    }

    internal static unsafe int GetSequenceCount(NativeBSplineSequence* self)
    {
        return *(int*)((nint)((void*)self) + 24);
    }

    /// <summary>
    /// Reads the object address from the handle's first word; the result is null for an empty
    /// handle, which IsGeometryNull detects.
    /// </summary>
    internal static unsafe Geom_Geometry* GetGeometryHandle(opencascade.GeometryHandle* self)
    {
        return (Geom_Geometry*)(*(int*)self);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsGeometryNull(opencascade.GeometryHandle* self)
    {
        return (*(int*)self == 0) ? true : false;
    }

    /// <summary>
    /// Delegates to CopyEntryFrom, so it shares that method's ownership transfer and
    /// self-assignment guard.
    /// </summary>
    internal static unsafe PntArrayNative2* AssignSharedEntry(PntArrayNative2* self, PntArrayNative2* theOther)
    {
        return CopyEntryFrom(self, theOther);
    }

    internal static unsafe void* AllocateBlock58(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    /// <summary>
    /// Delegates to CopyNodeFrom; the source gives up its buffer ownership flag.
    /// </summary>
    internal static unsafe PntArrayNative* AssignSharedNode(PntArrayNative* self, PntArrayNative* theOther)
    {
        return CopyNodeFrom(self, theOther);
    }

    internal static unsafe void* AllocateBlock59(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe IntegerArrayData* AssignSharedPair(IntegerArrayData* self, IntegerArrayData* theOther)
    {
        return CopyPairFrom(self, theOther);
    }

    internal static unsafe void* AllocateBlock60(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe NativeRealArray* AssignSharedRef(NativeRealArray* self, NativeRealArray* theOther)
    {
        return CopyRefFrom(self, theOther);
    }

    internal static unsafe void* AllocateBlock61(uint theSize)
    {
        return AllocateMemory(theSize);
    }

    internal static unsafe opencascade.SharedHandle* PassThroughHandle(opencascade.SharedHandle* _Arg)
    {
        return _Arg;
    }

    internal static unsafe PntArrayNative2* PassThroughEntry(PntArrayNative2* _Arg)
    {
        return _Arg;
    }

    internal static unsafe PntArrayNative* PassThroughNode(PntArrayNative* _Arg)
    {
        return _Arg;
    }

    internal static unsafe IntegerArrayData* PassThroughPair(IntegerArrayData* _Arg)
    {
        return _Arg;
    }

    internal static unsafe NativeRealArray* PassThroughRef(NativeRealArray* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The node's item begins 8 bytes in, after two 4-byte words.
    /// </summary>
    internal static unsafe opencascade.SharedHandle* GetNodeItemPtr(NativeBSplineSequence.Node* self)
    {
        return (opencascade.SharedHandle*)((nint)((void*)self) + 8);
    }

    /// <summary>
    /// For distinct objects, the shared prefix goes through CopyNodeFrom, which moves buffer
    /// ownership. The four ints at bytes 20 to 32 are then copied plainly, so theOther keeps those
    /// values.
    /// </summary>
    internal static unsafe PntArrayNative2* CopyEntryFrom(PntArrayNative2* self, PntArrayNative2* theOther)
    {
        if (theOther != self)
        {
            CopyNodeFrom((PntArrayNative*)(void*)self, (PntArrayNative*)(void*)theOther);
            *(int*)((nint)((void*)self) + 20) = *(int*)((nint)((void*)theOther) + 20);
            *(int*)((nint)((void*)self) + 24) = *(int*)((nint)((void*)theOther) + 24);
            *(int*)((nint)((void*)self) + 28) = *(int*)((nint)((void*)theOther) + 28);
            *(int*)((nint)((void*)self) + 32) = *(int*)((nint)((void*)theOther) + 32);
        }
        return self;
    }

    /// <summary>
    /// The byte at 16 marks whether the object owns the buffer whose address is at byte 12. If self
    /// owns one, that buffer is freed before the fields are overwritten. The words at 4, 8 and 12
    /// and the flag are then copied, and theOther's flag is cleared. Example: self owns buffer A
    /// and theOther owns B; A is freed, self points at B with the flag set, and theOther still
    /// points at B with its flag at 0. The self check prevents freeing a buffer and then copying
    /// its now-stale address.
    /// </summary>
    internal static unsafe PntArrayNative* CopyNodeFrom(PntArrayNative* self, PntArrayNative* theOther)
    {
        if (theOther != self)
        {
            if (*(byte*)((nint)((void*)self) + 16) != 0)
            {
                FreeMemory((void*)(*(int*)((nint)((void*)self) + 12)));
            }
            *(int*)((nint)((void*)self) + 4) = *(int*)((nint)((void*)theOther) + 4);
            *(int*)((nint)((void*)self) + 8) = *(int*)((nint)((void*)theOther) + 8);
            *(int*)((nint)((void*)self) + 12) = *(int*)((nint)((void*)theOther) + 12);
            *(byte*)((nint)((void*)self) + 16) = *(byte*)((nint)((void*)theOther) + 16);
            *(sbyte*)((nint)((void*)theOther) + 16) = 0;
        }
        return self;
    }

    /// <summary>
    /// Same ownership move as CopyNodeFrom: any owned buffer of self is freed, the words at 4, 8
    /// and 12 and the flag at 16 are copied, and the source's flag is cleared.
    /// </summary>
    internal static unsafe IntegerArrayData* CopyPairFrom(IntegerArrayData* self, IntegerArrayData* theOther)
    {
        if (theOther != self)
        {
            if (*(byte*)((nint)((void*)self) + 16) != 0)
            {
                FreeMemory((void*)(*(int*)((nint)((void*)self) + 12)));
            }
            *(int*)((nint)((void*)self) + 4) = *(int*)((nint)((void*)theOther) + 4);
            *(int*)((nint)((void*)self) + 8) = *(int*)((nint)((void*)theOther) + 8);
            *(int*)((nint)((void*)self) + 12) = *(int*)((nint)((void*)theOther) + 12);
            *(byte*)((nint)((void*)self) + 16) = *(byte*)((nint)((void*)theOther) + 16);
            *(sbyte*)((nint)((void*)theOther) + 16) = 0;
        }
        return self;
    }

    /// <summary>
    /// Same ownership move as CopyNodeFrom, applied to the real-valued array type.
    /// </summary>
    internal static unsafe NativeRealArray* CopyRefFrom(NativeRealArray* self, NativeRealArray* theOther)
    {
        if (theOther != self)
        {
            if (*(byte*)((nint)((void*)self) + 16) != 0)
            {
                FreeMemory((void*)(*(int*)((nint)((void*)self) + 12)));
            }
            *(int*)((nint)((void*)self) + 4) = *(int*)((nint)((void*)theOther) + 4);
            *(int*)((nint)((void*)self) + 8) = *(int*)((nint)((void*)theOther) + 8);
            *(int*)((nint)((void*)self) + 12) = *(int*)((nint)((void*)theOther) + 12);
            *(byte*)((nint)((void*)self) + 16) = *(byte*)((nint)((void*)theOther) + 16);
            *(sbyte*)((nint)((void*)theOther) + 16) = 0;
        }
        return self;
    }

    /// <summary>
    /// Exchanges only the two 4-byte address words. Nothing else in either handle or in the
    /// referenced objects is read or written, and self is returned.
    /// </summary>
    internal static unsafe opencascade.SharedHandle* SwapHandles(opencascade.SharedHandle* self, opencascade.SharedHandle* theHandle)
    {
        Standard_Transient* standard_Transient = (Standard_Transient*)(*(int*)self);
        *(int*)self = *(int*)theHandle;
        *(int*)theHandle = (int)standard_Transient;
        return self;
    }

    internal static unsafe PntArrayNative* AssignNodeAlias(PntArrayNative* self, PntArrayNative* theOther)
    {
        return CopyNodeFrom(self, theOther);
    }

    internal static unsafe PntArrayNative* PassThroughNodeRef(PntArrayNative* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void ReleaseVectorWithMagnitudeHandle(opencascade.VectorWithMagnitudeHandle* self)
    {
        ReleaseVectorWithMagnitudeCore(self);
    }

    internal static unsafe void ReleaseUndefinedValueHandle(opencascade.UndefinedValueHandle* self)
    {
        ReleaseUndefinedValueCore(self);
    }

    /// <summary>
    /// Same unwrap as GetUndefinedValueHandle; no null check is made.
    /// </summary>
    internal static unsafe Geom_UndefinedValue* GetUndefinedValueRef(opencascade.UndefinedValueHandle* self)
    {
        return (Geom_UndefinedValue*)(*(int*)self);
    }

    /// <summary>
    /// self is ignored; the result comes from CreateUndefinedValueCore.
    /// </summary>
    internal static unsafe opencascade.MemoryHandle* CreateUndefinedValueError(Geom_UndefinedValue* self)
    {
        return CreateUndefinedValueCore();
    }

    /// <summary>
    /// The object itself is reinterpreted as a Standard_Failure and handed to ThrowFailure, so it
    /// must begin with a Standard_Failure layout.
    /// </summary>
    internal static unsafe void RaiseUndefinedValue(Geom_UndefinedValue* self)
    {
        ThrowFailure((Standard_Failure*)self);
    }

    internal static unsafe void ReleaseUndefinedDerivativeHandle(opencascade.UndefinedDerivativeHandle* self)
    {
        ReleaseUndefinedDerivativeCore(self);
    }

    internal static unsafe Geom_UndefinedDerivative* GetUndefinedDerivativeRef(opencascade.UndefinedDerivativeHandle* self)
    {
        return (Geom_UndefinedDerivative*)(*(int*)self);
    }

    /// <summary>
    /// self is ignored; the result comes from CreateUndefinedDerivativeCore.
    /// </summary>
    internal static unsafe opencascade.MemoryHandle* CreateUndefinedDerivativeError(Geom_UndefinedDerivative* self)
    {
        return CreateUndefinedDerivativeCore();
    }

    /// <summary>
    /// Passes this object, viewed as a Standard_Failure, to ThrowFailure.
    /// </summary>
    internal static unsafe void RaiseUndefinedDerivative(Geom_UndefinedDerivative* self)
    {
        ThrowFailure((Standard_Failure*)self);
    }

    /// <summary>
    /// The gp_Trsf is embedded at byte 8 of Geom_Transformation. The three out pointers go straight
    /// to GetTrsfValues and must be writable.
    /// </summary>
    internal static unsafe void GetTransformationValues(Geom_Transformation* self, double* theX, double* theY, double* theZ)
    {
        GetTrsfValues((gp_Trsf*)((void*)((nint)((void*)self) + 8)), theX, theY, theZ);
    }

    /// <summary>
    /// N is forwarded unchanged to PowerTrsf on the embedded gp_Trsf, which changes this
    /// transformation in place.
    /// </summary>
    internal static unsafe void SetTransformationOrder(Geom_Transformation* self, int N)
    {
        PowerTrsf((gp_Trsf*)((void*)((nint)((void*)self) + 8)), N);
    }

    internal static unsafe Geom_Transformation* GetTransformationRef(opencascade.TransformationHandle* self)
    {
        return (Geom_Transformation*)(*(int*)self);
    }

    /// <summary>
    /// Despite the name, this combines the two transforms through MultiplyTrsf rather than copying.
    /// It reads theOther's object address from the handle and adds 8 to reach its gp_Trsf, so
    /// theOther must not be a null handle.
    /// </summary>
    internal static unsafe void AssignTransformation(Geom_Transformation* self, opencascade.TransformationHandle* theOther)
    {
        MultiplyTrsf((gp_Trsf*)((void*)((nint)((void*)self) + 8)), (gp_Trsf*)(*(int*)theOther + 8));
    }

    internal static unsafe void ReleaseTransformationHandle(opencascade.TransformationHandle* self)
    {
        ReleaseTransformationCore(self);
    }

    /// <summary>
    /// Inverts the embedded gp_Trsf in place; whatever InvertTrsf does for a non-invertible
    /// transform applies here.
    /// </summary>
    internal static unsafe void InvertTransformation(Geom_Transformation* self)
    {
        InvertTrsf((gp_Trsf*)((void*)((nint)((void*)self) + 8)));
    }

    /// <summary>
    /// theRow and theCol are passed unchecked to GetTrsfValue, which decides the valid index range.
    /// </summary>
    internal static unsafe double GetTransformationValue(Geom_Transformation* self, int theRow, int theCol)
    {
        return GetTrsfValue((gp_Trsf*)((void*)((nint)((void*)self) + 8)), theRow, theCol);
    }

    /// <summary>
    /// Returns an interior pointer, so edits through it change this transformation directly.
    /// </summary>
    internal unsafe static gp_Trsf* GetTransformationTrsf(Geom_Transformation* self)
    {
        return (gp_Trsf*)((nint)((void*)self) + 8);
    }

    /// <summary>
    /// The scale factor is the first double of the gp_Trsf, which sits at byte 8 of the object.
    /// IsTrsfNegativeScale reads the same field at offset 0 of a bare gp_Trsf.
    /// </summary>
    internal static unsafe double GetTransformationScaleFactor(Geom_Transformation* self)
    {
        return *(double*)((nint)((void*)self) + 8);
    }

    /// <summary>
    /// The form is a 4-byte int right after the scale double, at object byte 16, cast to the enum
    /// without checks.
    /// </summary>
    internal static unsafe gp_TrsfForm GetTransformationForm(Geom_Transformation* self)
    {
        return (gp_TrsfForm)(*(int*)((nint)((void*)self) + 16));
    }

    /// <summary>
    /// Only a strictly negative scale counts: 0 gives false, and so does NaN, because NaN &lt; 0 is
    /// false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsTrsfNegativeScale(gp_Trsf* self)
    {
        int num;
        if (*(double*)self < 0)
        {
            num = 1;
        }
        else
        {
            num = 0;
        }
        return num != 0;
    }

    /// <summary>
    /// Same test as IsTrsfNegativeScale, applied to the scale double at object byte 8.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsTransformationNegativeScale(Geom_Transformation* self)
    {
        int num;
        if (*(double*)((nint)((void*)self) + 8) < 0)
        {
            num = 1;
        }
        else
        {
            num = 0;
        }
        return num != 0;
    }

    /// <summary>
    /// P1 and P2 are forwarded to SetTrsfTranslation, which sets the embedded gp_Trsf from that
    /// point pair; no point is transformed here.
    /// </summary>
    internal static unsafe void TransformPointPair(Geom_Transformation* self, gp_Pnt* P1, gp_Pnt* P2)
    {
        SetTrsfTranslation((gp_Trsf*)((void*)((nint)((void*)self) + 8)), P1, P2);
    }

    /// <summary>
    /// Forwards one target system to SetTrsfTransformation on the embedded gp_Trsf.
    /// </summary>
    internal static unsafe void SetTransformationSystem(Geom_Transformation* self, gp_Ax3* theToSystem)
    {
        SetTrsfTransformation((gp_Trsf*)((void*)((nint)((void*)self) + 8)), theToSystem);
    }

    /// <summary>
    /// Overload that passes both systems, in the given order, to the two-argument
    /// SetTrsfTransformation.
    /// </summary>
    internal static unsafe void SetTransformationSystem(Geom_Transformation* self, gp_Ax3* theFromSystem1, gp_Ax3* theToSystem2)
    {
        SetTrsfTransformation((gp_Trsf*)((void*)((nint)((void*)self) + 8)), theFromSystem1, theToSystem2);
    }

    /// <summary>
    /// The centre point and factor are forwarded to SetTrsfScale, so a factor of 0 or a negative
    /// factor reaches that routine unchanged.
    /// </summary>
    internal static unsafe void ScaleAboutPoint(Geom_Transformation* self, gp_Pnt* thePnt, double theScale)
    {
        SetTrsfScale((gp_Trsf*)((void*)((nint)((void*)self) + 8)), thePnt, theScale);
    }
}
