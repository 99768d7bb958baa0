/*
 * Wraps a native split tool in a disposable C# handle. NativeToolBase holds the native pointer and
 * an ownership flag. ShapeFix_SplitTool either allocates a new native object and owns it, or wraps
 * an existing pointer without owning it. Each SplitEdge overload reads the NativeInstance pointers
 * of its shape arguments and passes them, with the numbers, to one native call, returning that
 * call's boolean result. Dispose or the finalizer releases the pointer once, after which
 * IsDisposed reports true.
 */
namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

/// <summary>
/// Provides split methods for all kinds of subshapes.
/// Can function in basic mode or in extended one.
/// </summary>
public abstract unsafe class NativeToolBase : IDisposable
{
    /// <summary>
    /// The native object every call acts on; it is null after release or when built with InitMode.
    /// </summary>
    protected global::ShapeFix_SplitTool* _NativeInstance;

    /// <summary>
    /// True only when this wrapper must free the native object: the parameterless
    /// ShapeFix_SplitTool constructor passes true, the pointer constructor false.
    /// </summary>
    protected bool _DeleteOnFinalize;

    /// <inheritdoc />
    protected virtual void DeleteInstance()
    {
        var nativeInstance = _NativeInstance;
        if( nativeInstance == null ) return;
        global::Module1.operator_delete(nativeInstance);
        // Clearing the field after operator_delete keeps a second release from freeing the same
        // memory again.
        _NativeInstance = null;
    }

    /// <inheritdoc />
    public NativeToolBase(
        global::ShapeFix_SplitTool* instance,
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

    public NativeToolBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~NativeToolBase() => Dispose(false);
    private void ReleaseNativeInstance()
    {
        var ptr = (nint)_NativeInstance;
        if (ptr != 0)
        {
            // A non-owning wrapper only drops its pointer and leaves the native object alive for
            // its owner.
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed() => ((nint)_NativeInstance == 0 || this == null);

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object? obj) => (GetType().IsInstanceOfType(obj)) && (_NativeInstance == ((NativeToolBase)obj!)._NativeInstance);

    /// <summary>
    /// The cast keeps only the low 32 bits of a 64-bit pointer, but equal pointers still give equal
    /// hashes, as Equals requires.
    /// </summary>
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
        // Stops the finalizer from running a second release after this explicit one.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    #endregion
}

/// <summary>
/// Provides split methods for all kinds of subshapes.
/// Can function in basic mode or in extended one.
/// </summary>
public sealed unsafe class ShapeFix_SplitTool : NativeToolBase
{
    /// <inheritdoc />
    public ShapeFix_SplitTool()
        : base(global::Module1.ShapeFix_SplitToolNew(), true)
    {
    }

    /// <inheritdoc />
    public ShapeFix_SplitTool(global::ShapeFix_SplitTool* nativeInstance) : base(nativeInstance, false)
    {
    }

    /// <inheritdoc />
    public global::ShapeFix_SplitTool* NativeInstance => _NativeInstance;

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool SplitEdge(
        TopoDS_Edge edge,
        double param1,
        double param2,
        TopoDS_Vertex vert,
        TopoDS_Face face,
        TopoDS_Edge newE1,
        TopoDS_Edge newE2,
        double tol3d,
        double tol2d)
    {
        var nativeEdge = edge.NativeInstance;
        var nativeVert = vert.NativeInstance;
        var nativeFace = face.NativeInstance;
        var nativeNewE1 = newE1.NativeInstance;
        var nativeNewE2 = newE2.NativeInstance;
        var __ret = global::Module1.ShapeFix_SplitTool_SplitEdge(_NativeInstance, nativeEdge, param1, param2, nativeVert, nativeFace, nativeNewE1, nativeNewE2, tol3d, tol2d);
        // Keeps this wrapper reachable until the native call returns, so its finalizer cannot free
        // the native object while SplitEdge is still using it.
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool SplitEdge(
        TopoDS_Edge edge,
        double param,
        TopoDS_Vertex vert,
        TopoDS_Face face,
        TopoDS_Edge newE1,
        TopoDS_Edge newE2,
        double tol3d,
        double tol2d)
    {
        var nativeEdge = edge.NativeInstance;
        var nativeVert = vert.NativeInstance;
        var nativeFace = face.NativeInstance;
        var nativeNewE1 = newE1.NativeInstance;
        var nativeNewE2 = newE2.NativeInstance;
        // Same native entry point as the other overload, but with one split parameter in place of
        // param1 and param2.
        var __ret = global::Module1.ShapeFix_SplitTool_SplitEdge(_NativeInstance, nativeEdge, param, nativeVert, nativeFace, nativeNewE1, nativeNewE2, tol3d, tol2d);
        GC.KeepAlive(this);
        return __ret;
    }
}
