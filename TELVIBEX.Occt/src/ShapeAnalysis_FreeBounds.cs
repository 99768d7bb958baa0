/*
 * Wraps native free-bound objects that managed code reaches only through pointers.
 * ShapeAnalysis_FreeBoundData reads and writes its doubles directly at fixed byte offsets in the
 * native block and passes its other calls to Module1 entries. Each call ends with GC.KeepAlive, so
 * the wrapper cannot be collected while its native block is still in use. FreeBoundsBase holds the
 * ShapeAnalysis_FreeBounds pointer and an ownership flag, and frees the native object through
 * Dispose or the finalizer.
 */
using System;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
public sealed unsafe class ShapeAnalysis_FreeBoundData : Standard_Transient
{
    public ShapeAnalysis_FreeBoundData(global::ShapeAnalysis_FreeBoundData* nativeInstance)
        : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public ShapeAnalysis_FreeBoundData(global::ShapeAnalysis_FreeBoundData* nativeInstance, bool isOwner)
        : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public new global::ShapeAnalysis_FreeBoundData* NativeInstance
    {
        get
        {
            return (global::ShapeAnalysis_FreeBoundData*)_NativeInstance;
        }
    }

    public void Clear()
    {
        Module1.apzw((global::ShapeAnalysis_FreeBoundData*)_NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Hands auhu the shape slot at byte offset 8 of the native block together with the wire's own
    /// native pointer.
    /// </summary>
    public void SetFreeBound(TopoDS_Wire freebound)
    {
        global::TopoDS_Wire* ptr = freebound.NativeInstance;
        Module1.auhu((global::TopoDS_Shape*)((byte*)_NativeInstance + 8), (global::TopoDS_Shape*)ptr);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The offsets are area 24, perimeter 32, ratio 40 and width 48; each getter below reads the
    /// offset its setter writes, so the two must change together. No value is checked.
    /// </summary>
    public void SetArea(double area)
    {
        *(double*)((byte*)_NativeInstance + 24) = area;
        GC.KeepAlive(this);
    }

    public void SetPerimeter(double perimeter)
    {
        *(double*)((byte*)_NativeInstance + 32) = perimeter;
        GC.KeepAlive(this);
    }

    public void SetRatio(double ratio)
    {
        *(double*)((byte*)_NativeInstance + 40) = ratio;
        GC.KeepAlive(this);
    }

    public void SetWidth(double width)
    {
        *(double*)((byte*)_NativeInstance + 48) = width;
        GC.KeepAlive(this);
    }

    public void AddNotch(TopoDS_Wire notch, double width)
    {
        Module1.apzv((global::ShapeAnalysis_FreeBoundData*)_NativeInstance, notch.NativeInstance, width);
        GC.KeepAlive(this);
    }

    public double Area()
    {
        double result = *(double*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
    }

    public double Perimeter()
    {
        double result = *(double*)((byte*)_NativeInstance + 32);
        GC.KeepAlive(this);
        return result;
    }

    public double Ratio()
    {
        double result = *(double*)((byte*)_NativeInstance + 40);
        GC.KeepAlive(this);
        return result;
    }

    public double Width()
    {
        double result = *(double*)((byte*)_NativeInstance + 48);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Both NotchWidth overloads go to apzt: this one looks the notch up by its wire, the next by
    /// index.
    /// </summary>
    public double NotchWidth(TopoDS_Wire notch)
    {
        double result = Module1.apzt((global::ShapeAnalysis_FreeBoundData*)_NativeInstance, notch.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public double NotchWidth(int index)
    {
        double result = Module1.apzt((global::ShapeAnalysis_FreeBoundData*)_NativeInstance, index);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Wraps the pointer as given, with no type check.
    /// </summary>
    public static ShapeAnalysis_FreeBoundData CreateDowncasted(global::ShapeAnalysis_FreeBoundData* instance)
    {
        return new ShapeAnalysis_FreeBoundData(instance);
    }
}

public sealed unsafe class ShapeAnalysis_FreeBounds : FreeBoundsBase
{
    public ShapeAnalysis_FreeBounds(global::ShapeAnalysis_FreeBounds* nativeInstance)
        : base(nativeInstance, false)
    {
    }

    public ShapeAnalysis_FreeBounds(global::ShapeAnalysis_FreeBounds* nativeInstance, bool isOwner)
        : base(nativeInstance, isOwner)
    {
    }

    public global::ShapeAnalysis_FreeBounds* NativeInstance
    {
        get
        {
            return this._NativeInstance;
        }
    }
}

public abstract unsafe class FreeBoundsBase : IDisposable
{
    protected global::ShapeAnalysis_FreeBounds* _NativeInstance;

    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Calls aahn and then aiop on the pointer, then clears the field, so a second call does
    /// nothing.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        global::ShapeAnalysis_FreeBounds* nativeInstance = this._NativeInstance;
        if (nativeInstance != null)
        {
            var nativeInstance2 = nativeInstance;
            Module1.aahn(nativeInstance2);
            Module1.aiop(nativeInstance2);
            this._NativeInstance = null;
        }
    }

    /// <summary>
    /// The defaults are overwritten by the arguments; with deleteOnFinalize false, Release never
    /// deletes the native object.
    /// </summary>
    public FreeBoundsBase(global::ShapeAnalysis_FreeBounds* instance, bool deleteOnFinalize)
    {
        this._NativeInstance = null;
        this._DeleteOnFinalize = true;
        this._NativeInstance = instance;
        this._DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Leaves the pointer null, so IsDisposed returns true until a derived class sets it.
    /// </summary>
    public FreeBoundsBase(InitMode init)
    {
        this._NativeInstance = null;
        this._DeleteOnFinalize = true;
    }

    /// <summary>
    /// Deletes only when this wrapper owns the object, but always clears the pointer, so a second
    /// Dispose does nothing.
    /// </summary>
    private void Release()
    {
        if (this != null && this._NativeInstance != null)
        {
            if (this._DeleteOnFinalize)
            {
                this.DeleteInstance();
            }

            this._NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        return !(this != null && this._NativeInstance != null);
    }

    /// <summary>
    /// Compares native addresses: two wrappers around the same pointer are equal. A null obj fails
    /// IsInstanceOfType, so the result is false.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return this._NativeInstance == ((FreeBoundsBase)obj)._NativeInstance;
        }

        return false;
    }

    /// <summary>
    /// Keeps only the low 32 bits of the address, so equal pointers still give equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        return (int)(long)this._NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        this.Release();
    }

    /// <summary>
    /// SuppressFinalize keeps the finalizer from calling Release a second time.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~FreeBoundsBase()
    {
        this.Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized
    }
}
}
