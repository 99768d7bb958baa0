/*
 * Pairs a disposable base holding an Extrema_Curve2dTool pointer with a sealed wrapper that
 * exposes it. The base fixes ownership at construction. Disposal or finalization goes through
 * ReleaseNative, which frees through DeleteInstance only when the handle owns the pointer and then
 * nulls the field, so repeat calls do nothing. The sealed class adds only constructors and read
 * access to the pointer.
 */
using System;

namespace TELVIBEX.Occt;
public abstract unsafe class Curve2dToolBase : IDisposable
{

    protected global::Extrema_Curve2dTool* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public Curve2dToolBase(global::Extrema_Curve2dTool* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public Curve2dToolBase(InitMode init)
    {
        // Starts empty but marked as owning, so a pointer stored later in the protected field
        // would be freed on release.
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~Curve2dToolBase()
    {
        Dispose(false);
    }

    protected virtual void DeleteInstance()
    {
        global::Extrema_Curve2dTool* nativePtr = _NativeInstance;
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
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((Curve2dToolBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // The hash is the pointer value cast to int, so handles that Equals treats as equal also
        // hash alike.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNative();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}

public unsafe sealed class Extrema_Curve2dTool : Curve2dToolBase
{

    /// <summary>
    /// The single-argument form borrows the pointer: disposing this wrapper never frees it.
    /// </summary>
    public Extrema_Curve2dTool(global::Extrema_Curve2dTool* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Extrema_Curve2dTool(global::Extrema_Curve2dTool* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public global::Extrema_Curve2dTool* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }

}
