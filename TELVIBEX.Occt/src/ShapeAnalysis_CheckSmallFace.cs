/*
 * Wraps a native small-face checker. The sealed class forwards each face and edge check to a
 * Module1 call with the native pointers, while CheckSmallFaceBase owns the pointer and its
 * release. Overloads without a tolerance pass -1.0 in its place, so CheckSpotFace(F) makes the
 * same call as CheckSpotFace(F, -1.0). SetTolerance and Tolerance write and read a double directly
 * at byte offset 48 of the native object. Release takes effect once, through Dispose or the
 * finalizer, and hands the pointer to Module1.aahg only when the wrapper was built as owner.
 */
using System;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
public sealed unsafe class ShapeAnalysis_CheckSmallFace : CheckSmallFaceBase
{
    /// <summary>
    /// Builds a non-owning wrapper: deleteOnFinalize is false, so Release nulls the pointer without
    /// calling DeleteInstance.
    /// </summary>
    public ShapeAnalysis_CheckSmallFace(global::ShapeAnalysis_CheckSmallFace* nativeInstance)
        : base(nativeInstance, false)
    {
    }

    public ShapeAnalysis_CheckSmallFace(global::ShapeAnalysis_CheckSmallFace* nativeInstance, bool isOwner)
        : base(nativeInstance, isOwner)
    {
    }

    public global::ShapeAnalysis_CheckSmallFace* NativeInstance
    {
        get
        {
            return this._NativeInstance;
        }
    }

    public bool CheckSpotFace(TopoDS_Face F)
    {
        // Passes -1.0 where the other overload passes tol.
        bool result = Module1.aqbk(this._NativeInstance, F.NativeInstance, -1.0);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckSpotFace(TopoDS_Face F, double tol)
    {
        bool result = Module1.aqbk(this._NativeInstance, F.NativeInstance, tol);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsStripSupport(TopoDS_Face F)
    {
        bool result = Module1.aqbj(this._NativeInstance, F.NativeInstance, -1.0);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsStripSupport(TopoDS_Face F, double tol)
    {
        bool result = Module1.aqbj(this._NativeInstance, F.NativeInstance, tol);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckSingleStrip(TopoDS_Face F, TopoDS_Edge E1, TopoDS_Edge E2)
    {
        bool result = Module1.aqbg(this._NativeInstance, F.NativeInstance, E1.NativeInstance, E2.NativeInstance, -1.0);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckSingleStrip(TopoDS_Face F, TopoDS_Edge E1, TopoDS_Edge E2, double tol)
    {
        bool result = Module1.aqbg(this._NativeInstance, F.NativeInstance, E1.NativeInstance, E2.NativeInstance, tol);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckStripFace(TopoDS_Face F, TopoDS_Edge E1, TopoDS_Edge E2)
    {
        bool result = Module1.aqbf(this._NativeInstance, F.NativeInstance, E1.NativeInstance, E2.NativeInstance, -1.0);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckStripFace(TopoDS_Face F, TopoDS_Edge E1, TopoDS_Edge E2, double tol)
    {
        bool result = Module1.aqbf(this._NativeInstance, F.NativeInstance, E1.NativeInstance, E2.NativeInstance, tol);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Returns the int from Module1.aqbe unchanged; the two maps and the compound are passed by
    /// native pointer.
    /// </summary>
    public int CheckSplittingVertices(TopoDS_Face F, TopTools_DataMapOfShapeListOfShape MapEdges, ShapeAnalysis_DataMapOfShapeListOfReal MapParam, TopoDS_Compound theAllVert)
    {
        int result = Module1.aqbe(this._NativeInstance, F.NativeInstance, MapEdges.NativeInstance, MapParam.NativeInstance, theAllVert.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckPinFace(TopoDS_Face F, TopTools_DataMapOfShapeShape mapEdges)
    {
        bool result = Module1.aqbb(this._NativeInstance, F.NativeInstance, mapEdges.NativeInstance, -1.0);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckPinFace(TopoDS_Face F, TopTools_DataMapOfShapeShape mapEdges, double toler)
    {
        bool result = Module1.aqbb(this._NativeInstance, F.NativeInstance, mapEdges.NativeInstance, toler);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckPinEdges(TopoDS_Edge theFirstEdge, TopoDS_Edge theSecondEdge, double coef1, double coef2, double toler)
    {
        bool result = Module1.aqba(this._NativeInstance, theFirstEdge.NativeInstance, theSecondEdge.NativeInstance, coef1, coef2, toler);
        GC.KeepAlive(this);
        return result;
    }

    public void SetTolerance(double tol)
    {
        *(double*)((byte*)this._NativeInstance + 48) = tol;
        GC.KeepAlive(this);
    }

    public double Tolerance()
    {
        double result = *(double*)((byte*)this._NativeInstance + 48);
        GC.KeepAlive(this);
        return result;
    }
}

public abstract unsafe class CheckSmallFaceBase : IDisposable
{
    /// <summary>
    /// Null once released or when the wrapper was built with InitMode.
    /// </summary>
    protected global::ShapeAnalysis_CheckSmallFace* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        global::ShapeAnalysis_CheckSmallFace* nativeInstance = this._NativeInstance;
        if (nativeInstance != null)
        {
            // Clearing the field right after this call means a later Release or Dispose sees null
            // and does nothing.
            Module1.aahg(nativeInstance, 1u);
            this._NativeInstance = null;
        }
    }

    public CheckSmallFaceBase(global::ShapeAnalysis_CheckSmallFace* instance, bool deleteOnFinalize)
    {
        this._NativeInstance = null;
        this._DeleteOnFinalize = true;
        this._NativeInstance = instance;
        this._DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Leaves the pointer null, so IsDisposed returns true at once; deleteOnFinalize keeps its
    /// default of true.
    /// </summary>
    public CheckSmallFaceBase(InitMode init)
    {
        this._NativeInstance = null;
        this._DeleteOnFinalize = true;
    }

    private void Release()
    {
        if (this != null && this._NativeInstance != null)
        {
            // Non-owning wrappers skip deletion and only drop the pointer.
            if (this._DeleteOnFinalize)
            {
                this.DeleteInstance();
            }

            this._NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        return !(this != null && this._NativeInstance != null);
    }

    public override bool Equals(object obj)
    {
        // Accepts obj when it is of this wrapper's runtime type or derives from it; two wrappers
        // are equal when they hold the same native pointer, whatever their ownership flags.
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return this._NativeInstance == ((CheckSmallFaceBase)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Truncates the pointer to 32 bits, so equal wrappers hash alike; after release the
        // pointer is null and the hash is 0.
        return (int)(long)this._NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        // disposing is ignored, so Dispose() and the finalizer release the same way.
        this.Release();
    }

    public void Dispose()
    {
        this.Dispose(true);
        // Suppressing finalization after the release keeps the finalizer from running
        // Dispose(false) again.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~CheckSmallFaceBase()
    {
        this.Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized
    }
}
}
