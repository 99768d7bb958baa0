/*
 * Manages a native extended string with the same ownership and release scheme as the ASCII
 * wrapper. The base class holds the pointer and ownership flag, and on Dispose or finalization it
 * frees the native object only when it owns it. The sealed subclass forwards operations to
 * NativeMethods and keeps itself alive across each instance call. Unlike the ASCII wrapper, Length
 * goes through a native call, text is read through ToExtString_, and GetHashCode is replaced with
 * the native content hash.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public unsafe abstract class NativeExtStringBase : IDisposable
{
    /// <summary>
    /// Null once released or when no pointer was given, which IsDisposed reports.
    /// </summary>
    protected global::TCollection_ExtendedString* _NativeInstance;
    /// <summary>
    /// Decides whether release destroys the native object or only drops the pointer.
    /// </summary>
    protected bool _DeleteOnFinalize;
    protected virtual void DeleteInstance()
    {
        var native = _NativeInstance;
        if (native != null)
        {
            // The body cleanup must run before Delete frees the memory block.
            NativeMethods.DeleteNativeBody((global::TCollection_ExtendedString*)native);
            NativeMethods.Delete((void*)native);
            _NativeInstance = (global::TCollection_ExtendedString*)0;
        }
    }
    /// @brief A constructor from a raw pointer and a bool value
    public NativeExtStringBase(global::TCollection_ExtendedString* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = (global::TCollection_ExtendedString*)0;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    ~NativeExtStringBase()
    {
        Dispose(false);
    }
    unsafe void ReleaseNativeInstance()
    {
        // Nulls the pointer whether or not it was owned, so after the first release, repeated
        // Dispose calls and the finalizer do nothing.
        if (this != null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = (global::TCollection_ExtendedString*)0;
        }
    }
    /// @brief returns whether the object has been disposed or not.
    ///
    /// @return A bool specifying whether the instance has been disposed or not.
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }
    /// @brief Compares objects of same type for pointer equality to object passed in.
    ///
    /// @param obj The object to compare against.
    /// @return A bool specifying whether the objects are the same.
    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        // Null, or a wrapper of another type, fails this test and yields false.
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            // Address equality: two native strings with the same text still give unequal wrappers.
            return _NativeInstance == ((NativeExtStringBase)obj)._NativeInstance;
        }
        return false;
    }
    public override int GetHashCode()
    {
        // Address-based hash, which the sealed subclass replaces with a content hash.
        return (int)_NativeInstance;
    }
    /// @brief Dispose Pattern Implementation
    ///
    /// @param disposing A bool indicating whether Dispose() is the caller or if it's the finalizer (usually due to Garbage Collection).
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        this.Dispose(true);
        // Prevents a later finalizer run, since Dispose(true) has already released the native
        // object.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Leaves the wrapper reading as disposed until a derived class assigns a pointer.
    /// </summary>
    public NativeExtStringBase(NativeExtStringBase.InitMode init)
    {
        _NativeInstance = (global::TCollection_ExtendedString*)0;
        _DeleteOnFinalize = true;
    }
    public enum InitMode
    {
        Uninitialized = 0
    }
}
public sealed unsafe class TCollection_ExtendedString : NativeExtStringBase
{
    /// @brief A constructor
    public TCollection_ExtendedString(ref global::TCollection_ExtendedString nativeInstance) : base((global::TCollection_ExtendedString*)Unsafe.AsPointer(ref nativeInstance), (bool)false)
    {
    }
    /// @brief A constructor
    public TCollection_ExtendedString(global::TCollection_ExtendedString* nativeInstance) : base(nativeInstance, (bool)true)
    {
    }
    /// <summary>
    /// Shares the raw pointer without transferring ownership; if this wrapper owned it, the pointer
    /// is invalid after release.
    /// </summary>
    public global::TCollection_ExtendedString* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
    public void AssignCat(TCollection_ExtendedString other)
    {
        NativeMethods.AssignCat_(_NativeInstance, other._NativeInstance);
        // Keeps the wrapper reachable until the native call returns, so the finalizer can't free
        // the string during the call.
        GC.KeepAlive(this);
    }
    public void Clear()
    {
        NativeMethods.Clear_(_NativeInstance);
        GC.KeepAlive(this);
    }
    public void Copy(TCollection_ExtendedString fromwhere)
    {
        NativeMethods.Copy_(_NativeInstance, fromwhere._NativeInstance);
        GC.KeepAlive(this);
    }
    public void Swap(TCollection_ExtendedString theOther)
    {
        NativeMethods.Swap_(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
    }
    public void Insert(int where, TCollection_ExtendedString what)
    {
        NativeMethods.Insert_(_NativeInstance, where, what._NativeInstance);
        GC.KeepAlive(this);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEmpty()
    {
        // Reads the native length field directly, whereas Length below asks native code.
        var ret = _NativeInstance->mylength == 0;
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsEqual(TCollection_ExtendedString theString1, TCollection_ExtendedString theString2)
    {
        bool ret = NativeMethods.IsEqual_(theString1._NativeInstance, theString2._NativeInstance);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEqual(TCollection_ExtendedString other)
    {
        bool ret = NativeMethods.IsEqual_(_NativeInstance, other._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDifferent(TCollection_ExtendedString other)
    {
        bool ret = NativeMethods.IsDifferent_(_NativeInstance, other._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsLess(TCollection_ExtendedString other)
    {
        bool ret = NativeMethods.IsLess_(_NativeInstance, other._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsGreater(TCollection_ExtendedString other)
    {
        bool ret = NativeMethods.IsGreater_(_NativeInstance, other._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool StartsWith(TCollection_ExtendedString theStartString)
    {
        bool ret = NativeMethods.StartsWith_(_NativeInstance, theStartString._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool EndsWith(TCollection_ExtendedString theEndString)
    {
        bool ret = NativeMethods.EndsWith_(_NativeInstance, theEndString._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsAscii()
    {
        bool ret = NativeMethods.IsAscii_(_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public int Length()
    {
        // Goes through a native call instead of reading the length field as IsEmpty does.
        int ret = NativeMethods.Length_(_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public void Remove(int where)
    {
        // The one-argument form passes a count of 1.
        NativeMethods.Remove_(_NativeInstance, where, 1);
        GC.KeepAlive(this);
    }
    public void Remove(int where, int ahowmany)
    {
        NativeMethods.Remove_(_NativeInstance, where, ahowmany);
        GC.KeepAlive(this);
    }
    public int Search(TCollection_ExtendedString what)
    {
        var ret = NativeMethods.Search_(_NativeInstance, what._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public int SearchFromEnd(TCollection_ExtendedString what)
    {
        var ret = NativeMethods.SearchFromEnd_(_NativeInstance, what._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public void SetValue(int where, TCollection_ExtendedString what)
    {
        NativeMethods.SetValue_(_NativeInstance, where, what._NativeInstance);
        GC.KeepAlive(this);
    }
    public string ToExtString()
    {
        // The managed string is built as a copy of what the native call returns, so it stays valid
        // after the wrapper is disposed.
        var ret = NativeMethods.ToExtString_(_NativeInstance);
        var str = new string(ret);
        GC.KeepAlive(this);
        return str;
    }
    public void Trunc(int ahowmany)
    {
        NativeMethods.Trunc_(_NativeInstance, ahowmany);
        GC.KeepAlive(this);
    }
    public ulong HashCode()
    {
        var ret = NativeMethods.HashCode_(_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public int LengthOfCString()
    {
        int ret = NativeMethods.LengthOfCString_(_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <summary>
    /// Native content hash cast to int, which keeps the low 32 bits under the default unchecked
    /// cast. Equals still compares addresses, and equal addresses hold the same contents, so equal
    /// wrappers hash alike. Because the hash follows the contents, changing the string also changes
    /// its hash.
    /// </summary>
    public override int GetHashCode()
    {
        var ret = NativeMethods.HashCode_(_NativeInstance);
        GC.KeepAlive(this);
        return (int)ret;
    }
}
