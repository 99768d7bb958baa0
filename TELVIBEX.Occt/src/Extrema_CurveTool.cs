/*
 * Holds an Extrema_CurveTool pointer in a disposable base and exposes it through a sealed wrapper.
 * Ownership is set at construction. Dispose or the finalizer ends in ReleaseNative, which frees
 * the object only when owned and always clears the field afterwards. The static IsPeriodic needs
 * no instance: it forwards a curve's native pointer to Module1.amqy and returns that result
 * unchanged.
 */
using System;

namespace TELVIBEX.Occt;
public abstract unsafe class CurveToolBase : IDisposable
{

    protected global::Extrema_CurveTool* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public CurveToolBase(global::Extrema_CurveTool* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public CurveToolBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~CurveToolBase()
    {
        Dispose(false);
    }

    protected virtual void DeleteInstance()
    {
        global::Extrema_CurveTool* nativePtr = _NativeInstance;
        if (nativePtr != null)
        {
            Module1.aiop(nativePtr);
            _NativeInstance = null;
        }
    }

    private void ReleaseNative()
    {
        if (_NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    public override bool Equals(object obj)
    {
        // Equality means the same native address. obj must be an instance of this object's runtime
        // type, so a null or unrelated object yields false.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((CurveToolBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNative();
    }

    public void Dispose()
    {
        Dispose(true);
        // SuppressFinalize runs after the explicit release, so the finalizer is skipped for a
        // handle already released. KeepAlive keeps this object reachable until the release has
        // finished.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}

public unsafe sealed class Extrema_CurveTool : CurveToolBase
{

    public Extrema_CurveTool(global::Extrema_CurveTool* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Extrema_CurveTool(global::Extrema_CurveTool* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public global::Extrema_CurveTool* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }

    /// <summary>
    /// C must not be null because its NativeInstance is read and passed straight to Module1.amqy.
    /// </summary>
    public static bool IsPeriodic(Adaptor3d_Curve C)
    {
        return Module1.amqy(C.NativeInstance);
    }
}
