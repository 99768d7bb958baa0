/*
 * Wraps a pointer to a native BRepBndLib and routes bounding-box requests to Module1.
 * NativeWrapper3 holds the pointer and a flag. Dispose and the finalizer both reach
 * AssertNotDisposedImpl through Dispose(bool), which passes the pointer to DeleteInstance when the
 * flag is set and then clears it. BRepBndLib sets the flag false, and its static overloads pass a
 * shape's and a box's NativeInstance to Module1, filling in the flags the shorter overloads leave
 * out.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract unsafe class NativeWrapper3: IDisposable
{
    /// <summary>
    /// Null means disposed or never set; IsDisposed, Equals and GetHashCode all read it, and
    /// private protected limits writers to derived types in this assembly.
    /// </summary>
    private protected global::BRepBndLib* _NativeInstance;
    /// <summary>
    /// In this class's disposal path DeleteInstance runs only when this is true; both BRepBndLib
    /// constructors pass false, so disposing them only forgets the pointer.
    /// </summary>
    protected bool _DeleteOnFinalize;
    
    /// <summary>
    /// Copies the pointer to a local, passes it to Module1.aiop, then nulls the field so a repeat
    /// call finds null and makes no second native call.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        global::BRepBndLib* native = _NativeInstance;
        if (native != null)
        {
            Module1.aiop(native);
            _NativeInstance = null;
        }
    }
    
    internal NativeWrapper3(global::BRepBndLib* nativeInstance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = nativeInstance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~NativeWrapper3()
    {
        Dispose(false);
    }
    
    /// <summary>
    /// Leaves the pointer null and the flag true, so IsDisposed reports true until derived code
    /// sets _NativeInstance.
    /// </summary>
    public NativeWrapper3(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    
    /// <summary>
    /// Does the disposal: with a pointer held it calls DeleteInstance if _DeleteOnFinalize is set,
    /// then clears the pointer either way; with null it does nothing, so repeated Dispose calls and
    /// a later finalizer run have no further effect.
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
    /// Compares native pointers, not wrappers: obj must be of this object's runtime type or a
    /// subtype, otherwise the result is false, null included; two disposed wrappers of one type
    /// compare equal because both hold null.
    /// </summary>
    [return: MarshalAs (UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (byte) ((nint) _NativeInstance == (nint) ((NativeWrapper3) obj)._NativeInstance ? 1 : 0) != 0;
        }
        return false;
    }
    
    /// <summary>
    /// Truncates the pointer to int, keeping its low 32 bits on a 64-bit process; equal pointers
    /// give equal hashes as Equals needs, but the hash becomes 0 once disposal nulls the pointer.
    /// </summary>
    public override int GetHashCode()
    {
        return (int) _NativeInstance;
    }
    
    protected virtual void Dispose([MarshalAs (UnmanagedType.U1)] bool disposing)
    {
        AssertNotDisposedImpl();
    }
    
    public enum InitMode
    {
        Uninitialized = 0,
    }
}

public sealed unsafe class BRepBndLib: NativeWrapper3
{
    internal BRepBndLib(global::BRepBndLib* nativeInstance) : base(nativeInstance, false)
    {
    }
    
    /// <summary>
    /// Borrowed: the referenced storage is never freed here. Unsafe.AsPointer does not pin, so that
    /// storage must not move while wrapped.
    /// </summary>
    internal BRepBndLib(ref global::BRepBndLib nativeInstance) : base((global::BRepBndLib*) Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
    
    internal global::BRepBndLib* NativeInstance => _NativeInstance;
    
    /// <summary>
    /// Same as the three-argument overload with useTriangulation true; a null S or B throws
    /// NullReferenceException when NativeInstance is read, before Module1 is called.
    /// </summary>
    public static void Add(TopoDS_Shape S, Bnd_Box B)
    {
         Module1.akoy(S.NativeInstance, B.NativeInstance, true);
    }
    
    public static void Add(TopoDS_Shape S, Bnd_Box B, [MarshalAs (UnmanagedType.U1)] bool useTriangulation)
    {
         Module1.akoy(S.NativeInstance, B.NativeInstance, useTriangulation);
    }
    
    public static void AddClose(TopoDS_Shape S, Bnd_Box B)
    {
         Module1.akox(S.NativeInstance, B.NativeInstance);
    }
    
    public static void AddOptimal(TopoDS_Shape S, Bnd_Box B)
    {
         Module1.akow(S.NativeInstance, B.NativeInstance, true, false);
    }
    
    public static void AddOptimal(TopoDS_Shape S, Bnd_Box B, [MarshalAs (UnmanagedType.U1)] bool useTriangulation)
    {
         Module1.akow(S.NativeInstance, B.NativeInstance, useTriangulation, false);
    }
    
    public static void AddOptimal(TopoDS_Shape S, Bnd_Box B, [MarshalAs (UnmanagedType.U1)] bool useTriangulation, [MarshalAs (UnmanagedType.U1)] bool useShapeTolerance)
    {
         Module1.akow(S.NativeInstance, B.NativeInstance, useTriangulation, useShapeTolerance);
    }
    
    /// <summary>
    /// Defaults are triangulation true, optimal false, shape tolerance true; for example AddOBB(s,
    /// obb, false) sends false, false, true.
    /// </summary>
    public static void AddOBB(TopoDS_Shape theS, Bnd_OBB theOBB)
    {
         Module1.akov(theS.NativeInstance, theOBB.NativeInstance, true, false, true);
    }
    
    public static void AddOBB(TopoDS_Shape theS, Bnd_OBB theOBB, [MarshalAs (UnmanagedType.U1)] bool theIsTriangulationUsed)
    {
         Module1.akov(theS.NativeInstance, theOBB.NativeInstance, theIsTriangulationUsed, false, true);
    }
    
    public static void AddOBB(TopoDS_Shape theS, Bnd_OBB theOBB, [MarshalAs (UnmanagedType.U1)] bool theIsTriangulationUsed, [MarshalAs (UnmanagedType.U1)] bool theIsOptimal)
    {
         Module1.akov(theS.NativeInstance, theOBB.NativeInstance, theIsTriangulationUsed, theIsOptimal, true);
    }
    
    public static void AddOBB(TopoDS_Shape theS, Bnd_OBB theOBB, [MarshalAs (UnmanagedType.U1)] bool theIsTriangulationUsed, [MarshalAs (UnmanagedType.U1)] bool theIsOptimal, [MarshalAs (UnmanagedType.U1)] bool theIsShapeToleranceUsed)
    {
         Module1.akov(theS.NativeInstance, theOBB.NativeInstance, theIsTriangulationUsed, theIsOptimal, theIsShapeToleranceUsed);
    }
}
