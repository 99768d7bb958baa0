/*
 * Wraps a native wire-vertex fixer in a disposable handle that frees the object on release when
 * the handle owns it. One of the Init overloads loads either an analysis object or a wire with a
 * precision. FixSame and Fix then run native fixes and return their integer results unchanged.
 * Every method passes the pointer held in NativeWireVertexBase, so after Dispose they would hand a
 * null pointer to the native side.
 */
namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

/// <summary>
/// Provides tools to correct vertices order in a wire.
/// </summary>
public abstract unsafe class NativeWireVertexBase : IDisposable
{
    protected global::ShapeFix_WireVertex* _NativeInstance;

    protected bool _DeleteOnFinalize;

    /// <inheritdoc />
    protected virtual void DeleteInstance()
    {
        global::ShapeFix_WireVertex*  ptr;
        var nativeInstance = _NativeInstance;
        if( nativeInstance == null ) return;
        {
            ptr = nativeInstance;
            // Runs the destructor on the pointer viewed as ShapeAnalysis_WireVertex before freeing
            // its memory; in the reverse order the destructor would run on freed memory.
            global::Module1.ShapeAnalysis_WireVertex_destructor((global::ShapeAnalysis_WireVertex*)(ptr));
            global::Module1.operator_delete(ptr);
        }
        _NativeInstance = null;
    }

    /// <inheritdoc />
    public NativeWireVertexBase(
        global::ShapeFix_WireVertex* instance,
        [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize
    )
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public enum InitMode
    {
        Uninitialized,
    }

    public NativeWireVertexBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    /// <summary>
    /// The finalizer goes through the same release as Dispose and deletes the object only if the
    /// wrapper owns it.
    /// </summary>
    ~NativeWireVertexBase() => Dispose(false);
    private void ReleaseNativeInstance()
    {
        var ptr = (nint)_NativeInstance;
        if (ptr != 0)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            // Cleared in both cases, so a later Dispose or finalizer run finds zero and does
            // nothing.
            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed() => ((nint)_NativeInstance == 0 || this == null);

    /// <summary>
    /// True only for an object of this runtime type or a subclass that wraps the same native
    /// pointer; null gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object? obj) => (GetType().IsInstanceOfType(obj)) && (_NativeInstance == ((NativeWireVertexBase)obj!)._NativeInstance);

    public override int GetHashCode() => (int)(_NativeInstance);

    /// <inheritdoc />
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            ReleaseNativeInstance();
            return;
        }

        ReleaseNativeInstance();
    }

    #region IDisposable

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    #endregion
}

/// <summary>
/// Provides tools to correct vertices order in a wire.
/// </summary>
public sealed unsafe class ShapeFix_WireVertex : NativeWireVertexBase
{
    /// <inheritdoc />
    public ShapeFix_WireVertex()
        : base(global::Module1.ShapeFix_WireVertexNew(), true)
    {
    }

    /// <inheritdoc />
    public ShapeFix_WireVertex(global::ShapeFix_WireVertex* nativeInstance) : base(nativeInstance, false)
    {
    }

    /// <inheritdoc />
    public global::ShapeFix_WireVertex* NativeInstance => _NativeInstance;

    /// <inheritdoc />
    public void Init(
        ShapeAnalysis_WireVertex sawv)
    {
        var nativeSawv = sawv.NativeInstance;
        global::Module1.ShapeFix_WireVertex_Init(_NativeInstance, nativeSawv);
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public void Init(
        TopoDS_Wire wire,
        double preci)
    {
        var nativeWire = wire.NativeInstance;
        // Shares the native Init name with the other overload but passes a wire pointer and a
        // precision instead of an analysis object.
        global::Module1.ShapeFix_WireVertex_Init(_NativeInstance, nativeWire, preci);
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public int FixSame()
    {
        var __ret = global::Module1.ShapeFix_WireVertex_FixSame(_NativeInstance);
        GC.KeepAlive(this);
        // The integer comes straight from the native call; nothing here interprets it.
        return __ret;
    }

    /// <inheritdoc />
    public int Fix()
    {
        var __ret = global::Module1.ShapeFix_WireVertex_Fix(_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
}
