/*
 * Wraps a pointer to a native ShapeConstruct_Curve: Dispose and the finalizer both reach
 * AssertNotDisposedImpl, which calls DeleteInstance only when the flag is set and then clears the
 * pointer. Here the pointer field is protected and the pointer constructor public, and
 * ShapeConstruct_Curve exposes public constructors and NativeInstance. FixKnots is static and
 * needs no instance.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe class ShapeConstructCurveBase: IDisposable
{
    /// <summary>
    /// Protected, so any subclass in any assembly can set it; null marks a disposed or
    /// uninitialized wrapper.
    /// </summary>
    protected global::ShapeConstruct_Curve* _NativeInstance;
    protected bool _DeleteOnFinalize;
    
    protected virtual void DeleteInstance()
    {
        global::ShapeConstruct_Curve* native = _NativeInstance;
        if (native != null)
        {
            Module1.aiop(native);
            _NativeInstance = null;
        }
    }
    
    /// <summary>
    /// Any caller can pass a pointer and choose through deleteOnFinalize whether disposal calls
    /// DeleteInstance.
    /// </summary>
    public ShapeConstructCurveBase(global::ShapeConstruct_Curve* nativeInstance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = nativeInstance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    
    /// <summary>
    /// Calls DeleteInstance only with a non-null pointer and the flag set, then clears the pointer;
    /// a null pointer makes it a no-op.
    /// </summary>
    private void AssertNotDisposedImpl()
    {
        int isDisposedOrNullref;
        if (this != null && _NativeInstance != null)
        {
            isDisposedOrNullref = 0;
        }
        else
        {
            isDisposedOrNullref = 1;
        }
        if ((byte) isDisposedOrNullref == 0)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }
    
    [return: MarshalAs (UnmanagedType.U1)]
    public bool IsDisposed()
    {
        int isDisposedOrNullref;
        if (this != null && _NativeInstance != null)
        {
            isDisposedOrNullref = 0;
        }
        else
        {
            isDisposedOrNullref = 1;
        }
        
        return (byte) isDisposedOrNullref != 0;
    }
    
    [return: MarshalAs (UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (byte) ((nint) _NativeInstance == (nint) ((ShapeConstructCurveBase) obj)._NativeInstance ? 1 : 0) != 0;
        }
        return false;
    }
    
    /// <summary>
    /// Truncates the address to int; equal pointers hash alike, and a disposed wrapper hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
        return (int) _NativeInstance;
    }
    
    protected virtual void Dispose([MarshalAs (UnmanagedType.U1)] bool disposing)
    {
        AssertNotDisposedImpl();
    }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~ShapeConstructCurveBase()
    {
        Dispose(false);
    }
    
    public ShapeConstructCurveBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    
    public enum InitMode
    {
        Uninitialized = 0,
    }
}

public sealed unsafe class ShapeConstruct_Curve: ShapeConstructCurveBase
{
    public ShapeConstruct_Curve(global::ShapeConstruct_Curve* nativeInstance) : base(nativeInstance, false)
    {
    }  
    
    /// <summary>
    /// Unsafe.AsPointer does not pin, so the referenced storage must stay in place while wrapped;
    /// the false flag leaves its release to the owner.
    /// </summary>
    public ShapeConstruct_Curve(ref global::ShapeConstruct_Curve nativeInstance) : base((global::ShapeConstruct_Curve*) Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
    
    public global::ShapeConstruct_Curve* NativeInstance => _NativeInstance;
    
    /// <summary>
    /// Passes the array's native pointer to aqda and returns its bool; a null knots throws
    /// NullReferenceException before the call.
    /// </summary>
    [return: MarshalAs (UnmanagedType.U1)]
    public static bool FixKnots(TColStd_Array1OfReal knots)
    {
        return Module1.aqda(knots.NativeInstance);
    }
}
