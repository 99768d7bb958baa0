/*
 * Wraps a pointer to a native ShapeConstruct. ShapeConstructBase holds the pointer and a flag, and
 * Dispose and the finalizer both reach AssertNotDisposedImpl, which passes the pointer to
 * DeleteInstance when the flag is set and then clears it. ShapeConstruct only adds constructors
 * that set the flag false and an internal NativeInstance accessor.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe class ShapeConstructBase: IDisposable
{
    /// <summary>
    /// Null after disposal; private protected, so only derived types in this assembly can set it.
    /// </summary>
    private protected global::ShapeConstruct* _NativeInstance;
    protected bool _DeleteOnFinalize;
    
    protected virtual void DeleteInstance()
    {
        global::ShapeConstruct* native = _NativeInstance;
        if (native != null)
        {
            Module1.aiop(native);
            _NativeInstance = null;
        }
    }
    
    internal ShapeConstructBase(global::ShapeConstruct* nativeInstance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = nativeInstance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    
    /// <summary>
    /// With a pointer held it calls DeleteInstance if _DeleteOnFinalize is true and then nulls the
    /// pointer either way; on null it returns at once, so a second Dispose or a later finalizer
    /// does nothing.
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
    
    /// <summary>
    /// Equal when both wrap the same native address and obj is of this runtime type or a subtype;
    /// null yields false.
    /// </summary>
    [return: MarshalAs (UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (byte) ((nint) _NativeInstance == (nint) ((ShapeConstructBase) obj)._NativeInstance ? 1 : 0) != 0;
        }
        return false;
    }
    
    /// <summary>
    /// Keeps the low 32 bits of the address on a 64-bit process; consistent with Equals, but it
    /// drops to 0 after disposal.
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

    ~ShapeConstructBase()
    {
        Dispose(false);
    }
    
    public ShapeConstructBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    
    public enum InitMode
    {
        Uninitialized = 0,
    }
}

public sealed unsafe partial class ShapeConstruct: ShapeConstructBase
{
    /// <summary>
    /// Passes false for the flag, so Dispose only clears the pointer.
    /// </summary>
    internal ShapeConstruct(global::ShapeConstruct* nativeInstance) : base(nativeInstance, false)
    {
    }
    
    /// <summary>
    /// This constructor only borrows the referenced storage, so Dispose forgets the pointer and
    /// leaves the release to the storage's owner.
    /// </summary>
    internal ShapeConstruct(ref global::ShapeConstruct nativeInstance) : base((global::ShapeConstruct*) Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
    
    internal global::ShapeConstruct* NativeInstance => _NativeInstance;
}
