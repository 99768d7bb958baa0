/*
 * Wraps a native edge-analysis object. Each query passes the edge, and the face where needed, to a
 * Module1 call by native pointer and returns its boolean, with GC.KeepAlive holding the wrapper
 * until the call returns. The CheckVertices overloads fill omitted arguments with preci -1.0 and
 * vtx 0. EdgeBase owns the pointer and, for an owning wrapper, hands it to Module1.aiop once on
 * Dispose or finalization.
 */
using System;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
public sealed unsafe class ShapeAnalysis_Edge : EdgeBase
{
    /// <summary>
    /// Same as the two-argument constructor with isOwner false, so Dispose only drops the pointer.
    /// </summary>
    public ShapeAnalysis_Edge(global::ShapeAnalysis_Edge* nativeInstance)
        : base(nativeInstance, false)
    {
    }

    public ShapeAnalysis_Edge(global::ShapeAnalysis_Edge* nativeInstance, bool isOwner)
        : base(nativeInstance, isOwner)
    {
    }

    public global::ShapeAnalysis_Edge* NativeInstance
    {
        get
        {
            return this._NativeInstance;
        }
    }

    public bool HasCurve3d(TopoDS_Edge edge)
    {
        bool result = Module1.aqao(this._NativeInstance, edge.NativeInstance);
        // KeepAlive after the call keeps the finalizer from releasing the native object while
        // Module1.aqao may still be using it.
        GC.KeepAlive(this);
        return result;
    }

    public bool IsClosed3d(TopoDS_Edge edge)
    {
        bool result = Module1.aqam(this._NativeInstance, edge.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public bool HasPCurve(TopoDS_Edge edge, TopoDS_Face face)
    {
        bool result = Module1.aqal(this._NativeInstance, edge.NativeInstance, face.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsSeam(TopoDS_Edge edge, TopoDS_Face face)
    {
        bool result = Module1.aqai(this._NativeInstance, edge.NativeInstance, face.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckVerticesWithCurve3d(TopoDS_Edge edge)
    {
        // Passes preci -1.0 and vtx 0, so this is the same call as CheckVerticesWithCurve3d(edge,
        // -1.0, 0).
        bool result = Module1.aqae(this._NativeInstance, edge.NativeInstance, -1.0, 0);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckVerticesWithCurve3d(TopoDS_Edge edge, double preci)
    {
        bool result = Module1.aqae(this._NativeInstance, edge.NativeInstance, preci, 0);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckVerticesWithCurve3d(TopoDS_Edge edge, double preci, int vtx)
    {
        bool result = Module1.aqae(this._NativeInstance, edge.NativeInstance, preci, vtx);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckVerticesWithPCurve(TopoDS_Edge edge, TopoDS_Face face)
    {
        // Same defaults as the curve check, preci -1.0 and vtx 0, with the face passed as well.
        bool result = Module1.aqad(this._NativeInstance, edge.NativeInstance, face.NativeInstance, -1.0, 0);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckVerticesWithPCurve(TopoDS_Edge edge, TopoDS_Face face, double preci)
    {
        bool result = Module1.aqad(this._NativeInstance, edge.NativeInstance, face.NativeInstance, preci, 0);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckVerticesWithPCurve(TopoDS_Edge edge, TopoDS_Face face, double preci, int vtx)
    {
        // preci and vtx go through unchanged; no range check is done here.
        bool result = Module1.aqad(this._NativeInstance, edge.NativeInstance, face.NativeInstance, preci, vtx);
        GC.KeepAlive(this);
        return result;
    }

    public bool CheckCurve3dWithPCurve(TopoDS_Edge edge, TopoDS_Face face)
    {
        bool result = Module1.aqab(this._NativeInstance, edge.NativeInstance, face.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }
}

public abstract unsafe class EdgeBase : IDisposable
{
    protected global::ShapeAnalysis_Edge* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        global::ShapeAnalysis_Edge* nativeInstance = this._NativeInstance;
        if (nativeInstance != null)
        {
            Module1.aiop(nativeInstance);
            this._NativeInstance = null;
        }
    }

    public EdgeBase(global::ShapeAnalysis_Edge* instance, bool deleteOnFinalize)
    {
        this._NativeInstance = null;
        this._DeleteOnFinalize = true;
        this._NativeInstance = instance;
        // Assigned after the defaults, so the caller's flag wins; false means Release never calls
        // DeleteInstance.
        this._DeleteOnFinalize = deleteOnFinalize;
    }

    public EdgeBase(InitMode init)
    {
        this._NativeInstance = null;
        this._DeleteOnFinalize = true;
    }

    private void Release()
    {
        // Once the pointer is null, every later Release, Dispose or finalizer call does nothing.
        if (this != null && this._NativeInstance != null)
        {
            if (this._DeleteOnFinalize)
            {
                this.DeleteInstance();
            }

            this._NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        // True for a released wrapper and for one built with InitMode or with a null pointer.
        return !(this != null && this._NativeInstance != null);
    }

    public override bool Equals(object obj)
    {
        // Any object that is not of this runtime type, including null, compares unequal.
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return this._NativeInstance == ((EdgeBase)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Equal wrappers share a pointer and therefore a hash; the value drops to 0 once the
        // wrapper is released.
        return (int)(long)this._NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        this.Release();
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~EdgeBase()
    {
        // Finalization releases an owning wrapper that was never disposed; Dispose() suppresses
        // this path.
        this.Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized
    }
}
}
