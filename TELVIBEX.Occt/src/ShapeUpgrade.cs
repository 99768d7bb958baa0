/*
 * Wraps a native ShapeUpgrade object in a disposable handle that has no operations of its own.
 * NativeUpgradeBase stores the pointer and whether the wrapper owns it. The parameterless
 * ShapeUpgrade constructor allocates a native object and owns it, while the pointer constructor
 * only borrows one. Dispose and the finalizer both go through ReleaseNativeInstance, which frees
 * owned objects and clears the pointer in every case.
 */
namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

public abstract unsafe class NativeUpgradeBase : IDisposable
{
    protected global::ShapeUpgrade* _NativeInstance;

    protected bool _DeleteOnFinalize;

    /// <inheritdoc />
    protected virtual void DeleteInstance()
    {
        var nativeInstance = _NativeInstance;
        // Returns early on null, so deleting an already cleared wrapper does nothing.
        if( nativeInstance == null ) return;
        global::Module1.operator_delete(nativeInstance);
        _NativeInstance = null;
    }

    /// <inheritdoc />
    public NativeUpgradeBase(
        global::ShapeUpgrade* instance,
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

    public NativeUpgradeBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~NativeUpgradeBase() => Dispose(false);
    private void ReleaseNativeInstance()
    {
        var ptr = (nint)_NativeInstance;
        if (ptr != 0)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed() => ((nint)_NativeInstance == 0 || this == null);

    /// <summary>
    /// Two wrappers compare equal when they hold the same native pointer, even if only one of them
    /// owns it.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object? obj) => (GetType().IsInstanceOfType(obj)) && (_NativeInstance == ((NativeUpgradeBase)obj!)._NativeInstance);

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
        // Keeps the object reachable until the release above has finished.
        GC.KeepAlive(this);
    }

    #endregion
}

public sealed unsafe class ShapeUpgrade : NativeUpgradeBase
{
    /// <inheritdoc />
    public ShapeUpgrade()
        : base(global::Module1.ShapeUpgradeNew(), true)
    {
    }

    /// <inheritdoc />
    public ShapeUpgrade(global::ShapeUpgrade* nativeInstance) : base(nativeInstance, false)
    {
    }

    /// <inheritdoc />
    public global::ShapeUpgrade* NativeInstance => _NativeInstance;
}
