namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

/// <summary>
/// Provides default implementation of tolerance for sub-shapes of any shape.
/// Takes local tolerances of sub-shapes and sets local tolerance for shape as
/// max of them. Optionally, can limit tolerance (by min and by max)
/// of sub-shapes before computing shape tolerances (call method
/// LimitTolerance)
/// </summary>
public abstract unsafe class NativeObjectBase21 : IDisposable
{
    /// <summary>
    /// Native object called into; null once released or after construction with
    /// InitMode.Uninitialized.
    /// </summary>
    protected global::ShapeFix_ShapeTolerance* _NativeInstance;

    /// <summary>
    /// True only when this wrapper owns the native object: the parameterless derived constructor
    /// passes true, the pointer constructor false.
    /// </summary>
    protected bool _DeleteOnFinalize;

    /// <inheritdoc />
    protected virtual void DeleteInstance()
    {
        var nativeInstance = _NativeInstance;
        if( nativeInstance == null ) return;
        // Frees the memory, then clears the pointer so a repeated call stops at the null check.
        global::Module1.operator_delete(nativeInstance);
        _NativeInstance = null;
    }

    /// <inheritdoc />
    public NativeObjectBase21(
        global::ShapeFix_ShapeTolerance* instance,
        [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize
    )
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        // The argument values replace the defaults above; ownership never changes afterwards.
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public enum InitMode
    {
        Uninitialized,
    }

    public NativeObjectBase21(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    /// <summary>
    /// Runs the same release path as Dispose, so an owned object left undisposed is freed here.
    /// </summary>
    ~NativeObjectBase21() => Dispose(false);
    private void ReleaseNativeInstance()
    {
        var ptr = (nint)_NativeInstance;
        if (ptr != 0)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            // Cleared even when not owned, so IsDisposed turns true for every wrapper after
            // Dispose.
            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed() => ((nint)_NativeInstance == 0 || this == null);

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object? obj) => (GetType().IsInstanceOfType(obj)) && (_NativeInstance == ((NativeObjectBase21)obj!)._NativeInstance);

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
        // The native object is already released, so the finalizer is not needed.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    #endregion
}

/// <summary>
/// Provides default implementation of tolerance for sub-shapes of any shape.
/// Takes local tolerances of sub-shapes and sets local tolerance for shape as
/// max of them. Optionally, can limit tolerance (by min and by max)
/// of sub-shapes before computing shape tolerances (call method
/// LimitTolerance)
/// </summary>
public sealed unsafe class ShapeFix_ShapeTolerance : NativeObjectBase21
{
    /// <inheritdoc />
    public ShapeFix_ShapeTolerance()
        : base(global::Module1.ShapeFix_ShapeToleranceNew(), true)
    {
    }

    /// <inheritdoc />
    public ShapeFix_ShapeTolerance(global::ShapeFix_ShapeTolerance* nativeInstance) : base(nativeInstance, false)
    {
    }

    /// <inheritdoc />
    public global::ShapeFix_ShapeTolerance* NativeInstance => _NativeInstance;

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool LimitTolerance(
        TopoDS_Shape shape,
        double tmin)
    {
        var nativeShape = shape.NativeInstance;
        // Passes 0 for tmax and TopAbs_SHAPE for the type, matching the four-argument overload
        // with those values.
        var __ret = global::Module1.ShapeFix_ShapeTolerance_LimitTolerance(_NativeInstance, nativeShape, tmin, 0, global::TopAbs_ShapeEnum.TopAbs_SHAPE);
        // Keeps the wrapper reachable until the native call returns, so its finalizer cannot free
        // the object mid-call.
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool LimitTolerance(
        TopoDS_Shape shape,
        double tmin,
        double tmax)
    {
        var nativeShape = shape.NativeInstance;
        var __ret = global::Module1.ShapeFix_ShapeTolerance_LimitTolerance(_NativeInstance, nativeShape, tmin, tmax, global::TopAbs_ShapeEnum.TopAbs_SHAPE);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool LimitTolerance(
        TopoDS_Shape shape,
        double tmin,
        double tmax,
        TopAbs_ShapeEnum styp)
    {
        var nativeShape = shape.NativeInstance;
        var __ret = global::Module1.ShapeFix_ShapeTolerance_LimitTolerance(_NativeInstance, nativeShape, tmin, tmax, (global::TopAbs_ShapeEnum)styp);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    public void SetTolerance(
        TopoDS_Shape shape,
        double preci)
    {
        var nativeShape = shape.NativeInstance;
        global::Module1.ShapeFix_ShapeTolerance_SetTolerance(_NativeInstance, nativeShape, preci, global::TopAbs_ShapeEnum.TopAbs_SHAPE);
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public void SetTolerance(
        TopoDS_Shape shape,
        double preci,
        TopAbs_ShapeEnum styp)
    {
        var nativeShape = shape.NativeInstance;
        global::Module1.ShapeFix_ShapeTolerance_SetTolerance(_NativeInstance, nativeShape, preci, (global::TopAbs_ShapeEnum)styp);
        GC.KeepAlive(this);
    }
}
