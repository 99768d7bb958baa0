/*
 * Wraps a native curve-analysis object and exposes only NativeInstance. CurveBase holds the
 * pointer, decides whether it is deleted, and ties equality and hashing to it. An owning wrapper
 * hands the pointer to Module1.aiop once, on Dispose or finalization, and then nulls it.
 */
using System;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
public sealed unsafe class ShapeAnalysis_Curve : CurveBase
{
    /// <summary>
    /// Non-owning: deleteOnFinalize is false, so disposing this wrapper leaves the native object
    /// alone.
    /// </summary>
    public ShapeAnalysis_Curve(global::ShapeAnalysis_Curve* nativeInstance)
        : base(nativeInstance, false)
    {
    }

    public ShapeAnalysis_Curve(global::ShapeAnalysis_Curve* nativeInstance, bool isOwner)
        : base(nativeInstance, isOwner)
    {
    }

    public global::ShapeAnalysis_Curve* NativeInstance
    {
        get
        {
            return this._NativeInstance;
        }
    }
}

public abstract unsafe class CurveBase : IDisposable
{
    protected global::ShapeAnalysis_Curve* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void DeleteInstance()
    {
        global::ShapeAnalysis_Curve* nativeInstance = this._NativeInstance;
        if (nativeInstance != null)
        {
            // The field is nulled right after this call, so a second Dispose finds null and
            // returns.
            Module1.aiop(nativeInstance);
            this._NativeInstance = null;
        }
    }

    public CurveBase(global::ShapeAnalysis_Curve* instance, bool deleteOnFinalize)
    {
        this._NativeInstance = null;
        this._DeleteOnFinalize = true;
        this._NativeInstance = instance;
        this._DeleteOnFinalize = deleteOnFinalize;
    }

    public CurveBase(InitMode init)
    {
        this._NativeInstance = null;
        this._DeleteOnFinalize = true;
    }

    private void Release()
    {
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
        return !(this != null && this._NativeInstance != null);
    }

    public override bool Equals(object obj)
    {
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            // Equality is by native pointer, so two wrappers over one native object compare equal
            // even if only one owns it.
            return this._NativeInstance == ((CurveBase)obj)._NativeInstance;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Only the low 32 bits of a 64-bit pointer are kept here; a released wrapper hashes to 0.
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

    ~CurveBase()
    {
        this.Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized
    }
}
}
