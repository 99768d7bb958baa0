/*
 * Extends Extrema_POnSurf with typed accessors that read and write fields of the native object at
 * fixed byte offsets from the pointer held by the base. Each setter has a matching getter at the
 * same offset, so a written value reads back unchanged. SetIndices writes two ints and has no
 * getter.
 */
using System;

namespace TELVIBEX.Occt;
public unsafe sealed partial class Extrema_POnSurfParams : Extrema_POnSurf
{

    /// <summary>
    /// Reinterprets the base pointer as Extrema_POnSurfParams* without any conversion.
    /// </summary>
    public global::Extrema_POnSurfParams* NativeInstance
    {
        get
        {
            return (global::Extrema_POnSurfParams*)_NativeInstance;
        }
    }

    public void SetSqrDistance(double theSqrDistance)
    {
        *(double*)((nint)_NativeInstance + 40) = theSqrDistance;
        GC.KeepAlive(this);
    }

    public double GetSqrDistance()
    {
        double ret = *(double*)((nint)_NativeInstance + 40);
        GC.KeepAlive(this);
        return ret;
    }

    public void SetElementType(Extrema_ElementType theElementType)
    {
        *(int*)((nint)_NativeInstance + 48) = (int)theElementType;
        GC.KeepAlive(this);
    }

    public Extrema_ElementType GetElementType()
    {
        // The stored int is cast back to the enum without a range check.
        Extrema_ElementType ret = (Extrema_ElementType)(*(int*)((nint)_NativeInstance + 48));
        GC.KeepAlive(this);
        return ret;
    }

    public void SetIndices(int theIndexU, int theIndexV)
    {
        global::Extrema_POnSurfParams* paramsPtr = (global::Extrema_POnSurfParams*)_NativeInstance;
        *(int*)((nint)paramsPtr + 52) = theIndexU;
        *(int*)((nint)paramsPtr + 56) = theIndexV;
        GC.KeepAlive(this);
    }
}
