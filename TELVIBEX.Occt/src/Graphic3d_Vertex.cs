/*
 * Holds a pointer to a native vertex whose first three floats are X, Y and Z. These are read and
 * written directly, and only Distance calls native code. The abstract base manages the pointer's
 * lifetime: Dispose and the finalizer both go through Destruct. Destruct frees the native memory
 * only when deleteOnFinalize was set, then clears the pointer so that IsDisposed reports true.
 * Both Graphic3d_Vertex constructors pass false, so these wrappers never free the vertex they
 * point to.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt;

public abstract class Graphic3d_VertexBase : IDisposable
{
    /// <summary>
    /// Null once destructed. Equals and GetHashCode are both based on this address.
    /// </summary>
    protected unsafe global::Graphic3d_Vertex* _NativeInstance;
    /// <summary>
    /// Decides whether Destruct frees the native memory or only drops the pointer.
    /// </summary>
    protected bool _DeleteOnFinalize;
    protected virtual unsafe void DeleteInstance()
    {
        // Copies the pointer to a local, frees it through NativeDelete, then nulls the field so
        // that a second call does nothing.
        var native = _NativeInstance;
        if (native != null)
        {
            NativeDelete((void*) native);
            _NativeInstance = null;
        }
    }

    public unsafe Graphic3d_VertexBase(global::Graphic3d_Vertex* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private unsafe void Destruct()
    {
        if (this != null && _NativeInstance != null)
        {
            // When the flag is unset, the pointer is simply dropped and the native object is left
            // to whatever holds it.
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            // Cleared on both branches, so IsDisposed reports true afterwards either way.
            _NativeInstance = null;
        }

    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        // Accepts obj when it is this runtime type or a type derived from it; null and other types
        // return false.
        if (GetType().IsInstanceOfType(obj))
        {
            // Equality means the same native address, so two wrappers of one vertex are equal.
            var _ret = (byte) (_NativeInstance == ((Graphic3d_VertexBase) obj)._NativeInstance ? 1 : 0) != 0;
            GC.KeepAlive(this);
            return _ret;
        }
        
        return false;
    }

    public override unsafe int GetHashCode()
    {
        // The hash comes from the native address cast to int, which keeps it consistent with
        // Equals; a disposed wrapper hashes to 0.
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // Both branches call Destruct, so explicit disposal and finalization release the native
        // object in the same way.
        if (disposing)
        {
            Destruct();
        }
        else
        {
            Destruct();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // The finalizer is suppressed because Destruct has already run.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~Graphic3d_VertexBase()
    {
        Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized
    }

    /// <summary>
    /// Leaves the pointer null, so the wrapper counts as disposed until the protected field is
    /// assigned.
    /// </summary>
    public unsafe Graphic3d_VertexBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
}

public sealed class Graphic3d_Vertex : Graphic3d_VertexBase
{
    /// <summary>
    /// Passes false, so the wrapper borrows the vertex and never frees it.
    /// </summary>
    public unsafe Graphic3d_Vertex(global::Graphic3d_Vertex* nativeInstance) : base(nativeInstance, false)
    {
    }

    /// <summary>
    /// Keeps the address of the referenced vertex after the constructor returns; SetCoord writes go
    /// straight into that referenced storage.
    /// </summary>
    public unsafe Graphic3d_Vertex(ref global::Graphic3d_Vertex nativeInstance) : base((global::Graphic3d_Vertex*) Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    public unsafe global::Graphic3d_Vertex* NativeInstance => _NativeInstance;

    public unsafe void SetCoord(double theX, double theY, double theZ)
    {
        // This overload narrows each double to float, so, for example, 0.1 is stored as the
        // nearest float, about 0.100000001.
        var @ref = _NativeInstance;
        ((float*) @ref)[0] = (float) theX;
        ((float*) @ref)[1] = (float) theY;
        ((float*) @ref)[2] = (float) theZ;
        GC.KeepAlive(this);
    }

    public unsafe void SetCoord(float theX, float theY, float theZ)
    {
        var @ref = _NativeInstance;
        ((float*) @ref)[0] = theX;
        ((float*) @ref)[1] = theY;
        ((float*) @ref)[2] = theZ;
        GC.KeepAlive(this);
    }

    public unsafe float X()
    {
        var _ret = ((float*) _NativeInstance)[0];
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe float Y()
    {
        var _ret = ((float*) _NativeInstance)[1];
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe float Z()
    {
        var _ret = ((float*) _NativeInstance)[2];
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe float Distance(Graphic3d_Vertex theOther)
    {
        float _ret;
        global::Graphic3d_Vertex* native1 = theOther._NativeInstance;
        // Computed in native code from the pointers of both vertices.
        _ret = Vertex_Distance(_NativeInstance, native1);
        GC.KeepAlive(this);
        return _ret;
    }
}
