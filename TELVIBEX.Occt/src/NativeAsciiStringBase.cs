/*
 * Wraps a native ASCII string object behind a managed handle. The abstract base holds the raw
 * pointer and an ownership flag. It sends both Dispose and the finalizer through one release path,
 * which frees the native object only when the wrapper owns it and then nulls the pointer. The
 * sealed subclass forwards string operations to NativeMethods with that pointer, and a few members
 * read native fields directly instead. Managed strings are copied into temporary unmanaged ANSI
 * buffers that are freed right after each call, and instance methods call GC.KeepAlive so the
 * finalizer can't release the native object while a call still uses it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public unsafe abstract class NativeAsciiStringBase : IDisposable
{
    /// <summary>
    /// Raw pointer to the native string; null means it was released or never set, which is what
    /// IsDisposed reports.
    /// </summary>
    protected global::TCollection_AsciiString* _NativeInstance;
    /// <summary>
    /// When true, releasing the wrapper destroys and frees the native object. When false, the
    /// wrapper only forgets the pointer and leaves the memory to whoever owns it.
    /// </summary>
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// In this code it is reached only from ReleaseNativeInstance, and only when the wrapper owns
    /// the pointer; it is virtual so a subclass can change how the native object is torn down.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        var native = _NativeInstance;
        if (native != null)
        {
            // The native body cleanup runs while the block is still valid, and only then is the
            // memory freed; swapping the two calls would clean up memory that was already freed.
            NativeMethods.DeleteNativeBody((global::TCollection_AsciiString*)native);
            NativeMethods.Delete((void*)native);
            // Nulling the pointer here stops a second call from freeing the same block twice.
            _NativeInstance = (global::TCollection_AsciiString*)0;
        }
    }
    /// @brief A constructor from a raw pointer and a bool value
    public NativeAsciiStringBase(global::TCollection_AsciiString* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = (global::TCollection_AsciiString*)0;
        _DeleteOnFinalize = true;
        // The pointer is stored as given, so passing null leaves the wrapper in the disposed state
        // from the start.
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// Runs the same release path as Dispose, but only when Dispose was never called, because
    /// Dispose suppresses finalization.
    /// </summary>
    ~NativeAsciiStringBase()
    {
        Dispose(false);
    }
    /// <summary>
    /// Shared by Dispose and the finalizer. If the wrapper doesn't own the pointer, it skips
    /// deletion but still nulls the pointer, so the wrapper reads as disposed either way and later
    /// calls stop at the null check.
    /// </summary>
    unsafe void ReleaseNativeInstance()
    {
        if (this != null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = (global::TCollection_AsciiString*)0;
        }
    }
    /// @brief returns whether the object has been disposed or not.
    ///
    /// @return A bool specifying whether the instance has been disposed or not.
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDisposed()
    {
        // True after release, and also when no pointer was ever stored, for example after the
        // InitMode constructor or a constructor given null.
        return this == null || _NativeInstance == null;
    }
    /// @brief Compares objects of same type for pointer equality to object passed in.
    ///
    /// @param obj The object to compare against.
    /// @return A bool specifying whether the objects are the same.
    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object obj)
    {
        // Accepts obj only if it is an instance of this object's runtime type or of a type derived
        // from it, so null and other wrapper types give false.
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            // Compares native addresses: two wrappers around one native string are equal, while
            // two native strings holding the same text are not.
            return _NativeInstance == ((NativeAsciiStringBase)obj)._NativeInstance;
        }
        return false;
    }
    public override int GetHashCode()
    {
        // Derived from the native address, so it agrees with Equals. In a 64-bit process the
        // default unchecked cast keeps only the low 32 bits, so address 0x1_0000_0010 hashes to
        // 16.
        return (int)_NativeInstance;
    }
    /// @brief Dispose Pattern Implementation
    ///
    /// @param disposing A bool indicating whether Dispose() is the caller or if it's the finalizer (usually due to Garbage Collection).
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // The disposing flag is not used, so Dispose and the finalizer do exactly the same work.
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        this.Dispose(true);
        // Keeps the finalizer from running again on a wrapper whose native object has already been
        // released.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Leaves the pointer null with ownership set, so the object reads as disposed until a derived
    /// class stores a pointer in _NativeInstance.
    /// </summary>
    public NativeAsciiStringBase(NativeAsciiStringBase.InitMode init)
    {
        _NativeInstance = (global::TCollection_AsciiString*)0;
        _DeleteOnFinalize = true;
    }
    /// <summary>
    /// Its only value selects the constructor that leaves the wrapper empty.
    /// </summary>
    public enum InitMode
    {
        Uninitialized = 0
    }
}
public sealed unsafe class TCollection_AsciiString : NativeAsciiStringBase
{
    /// @brief A constructor
    public TCollection_AsciiString(ref global::TCollection_AsciiString nativeInstance) : base((global::TCollection_AsciiString*)Unsafe.AsPointer(ref nativeInstance), (bool)false)
    {
    }
    /// @brief A constructor
    public TCollection_AsciiString(global::TCollection_AsciiString* nativeInstance) : base(nativeInstance, (bool)true)
    {
    }
    /// <summary>
    /// Hands out the raw pointer without giving up ownership; if this wrapper owns it, the pointer
    /// becomes invalid once the wrapper is disposed or finalized.
    /// </summary>
    public global::TCollection_AsciiString* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
    public void AssignCat(TCollection_AsciiString other)
    {
        NativeMethods.AssignCat_(_NativeInstance, other._NativeInstance);
        // KeepAlive keeps the wrapper reachable until the native call returns, so the finalizer
        // can't free the string in the middle of the call.
        GC.KeepAlive(this);
    }
    public void AssignCat(double other)
    {
        NativeMethods.AssignCat_(_NativeInstance, other);
        GC.KeepAlive(this);
    }
    public void AssignCat(int other)
    {
        NativeMethods.AssignCat_(_NativeInstance, other);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Overloads are picked by C# type: AssignCat(65) binds to the int overload. To append a single
    /// character the caller must cast to sbyte, because char has no implicit conversion to sbyte.
    /// </summary>
    public void AssignCat(sbyte other)
    {
        NativeMethods.AssignCat_(_NativeInstance, other);
        GC.KeepAlive(this);
    }
    public void Capitalize()
    {
        NativeMethods.Capitalize_(_NativeInstance);
        GC.KeepAlive(this);
    }
    public void Center(int Width, sbyte Filler)
    {
        NativeMethods.Center_(_NativeInstance, Width, Filler);
        GC.KeepAlive(this);
    }
    public void ChangeAll(sbyte aChar, sbyte NewChar)
    {
        // The two-argument form passes true for case sensitivity.
        NativeMethods.ChangeAll_(_NativeInstance, aChar, NewChar, (bool)true);
        GC.KeepAlive(this);
    }
    public void ChangeAll(sbyte aChar, sbyte NewChar, [MarshalAs(UnmanagedType.U1)] bool CaseSensitive)
    {
        NativeMethods.ChangeAll_(_NativeInstance, aChar, NewChar, CaseSensitive);
        GC.KeepAlive(this);
    }
    public void Clear()
    {
        NativeMethods.Clear_(_NativeInstance);
        GC.KeepAlive(this);
    }
    public void Copy(TCollection_AsciiString fromwhere)
    {
        NativeMethods.Copy_(_NativeInstance, fromwhere._NativeInstance);
        GC.KeepAlive(this);
    }
    public void Copy(string fromwhere)
    {
        // StringToHGlobalAnsi copies the managed text into a zero-terminated unmanaged ANSI
        // buffer. The buffer is freed as soon as the native call returns, so the native side must
        // not keep the pointer.
        var __arg0Ptr = (sbyte*)Marshal.StringToHGlobalAnsi(fromwhere);
        NativeMethods.Copy_(_NativeInstance, __arg0Ptr);
        Marshal.FreeHGlobal((IntPtr)__arg0Ptr);
        GC.KeepAlive(this);
    }
    public void Swap(TCollection_AsciiString theOther)
    {
        // Both wrappers keep their own pointers and ownership flags; whatever the native call
        // exchanges happens behind those pointers.
        NativeMethods.Swap_(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
    }
    public int FirstLocationInSet(TCollection_AsciiString Set, int FromIndex, int ToIndex)
    {
        var ret = NativeMethods.FirstLocationInSet_(_NativeInstance, Set._NativeInstance, FromIndex, ToIndex);
        GC.KeepAlive(this);
        return ret;
    }
    public int FirstLocationNotInSet(TCollection_AsciiString Set, int FromIndex, int ToIndex)
    {
        var ret = NativeMethods.FirstLocationNotInSet_(_NativeInstance, Set._NativeInstance, FromIndex, ToIndex);
        GC.KeepAlive(this);
        return ret;
    }
    public void Insert(int where, TCollection_AsciiString what)
    {
        NativeMethods.Insert_(_NativeInstance, where, what._NativeInstance);
        GC.KeepAlive(this);
    }
    public void Insert(int where, sbyte what)
    {
        NativeMethods.Insert_(_NativeInstance, where, what);
        GC.KeepAlive(this);
    }
    public void InsertAfter(int Index, TCollection_AsciiString other)
    {
        NativeMethods.InsertAfter_(_NativeInstance, Index, other._NativeInstance);
        GC.KeepAlive(this);
    }
    public void InsertBefore(int Index, TCollection_AsciiString other)
    {
        NativeMethods.InsertBefore_(_NativeInstance, Index, other._NativeInstance);
        GC.KeepAlive(this);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEmpty()
    {
        // Reads the native length field directly instead of calling into native code.
        var ret = _NativeInstance->mylength == 0;
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsEqual(TCollection_AsciiString string1, string string2)
    {
        var __arg1Ptr = (sbyte*)Marshal.StringToHGlobalAnsi(string2);
        bool ret = NativeMethods.IsEqual_(string1._NativeInstance, __arg1Ptr);
        Marshal.FreeHGlobal((IntPtr)__arg1Ptr);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsEqual(TCollection_AsciiString string1, TCollection_AsciiString string2)
    {
        bool ret = NativeMethods.IsEqual_(string1._NativeInstance, string2._NativeInstance);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEqual(TCollection_AsciiString other)
    {
        bool ret = NativeMethods.IsEqual_(_NativeInstance, other._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEqual(string other)
    {
        var __arg0Ptr = (sbyte*)Marshal.StringToHGlobalAnsi(other);
        bool ret = NativeMethods.IsEqual_(_NativeInstance, __arg0Ptr);
        Marshal.FreeHGlobal((IntPtr)__arg0Ptr);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDifferent(TCollection_AsciiString other)
    {
        bool ret = NativeMethods.IsDifferent_(_NativeInstance, other._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDifferent(string other)
    {
        var __arg0Ptr = (sbyte*)Marshal.StringToHGlobalAnsi(other);
        bool ret = NativeMethods.IsDifferent_(_NativeInstance, __arg0Ptr);
        Marshal.FreeHGlobal((IntPtr)__arg0Ptr);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsLess(TCollection_AsciiString other)
    {
        bool ret = NativeMethods.IsLess_(_NativeInstance, other._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsLess(string other)
    {
        var __arg0Ptr = (sbyte*)Marshal.StringToHGlobalAnsi(other);
        bool ret = NativeMethods.IsLess_(_NativeInstance, __arg0Ptr);
        Marshal.FreeHGlobal((IntPtr)__arg0Ptr);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsGreater(TCollection_AsciiString other)
    {
        bool ret = NativeMethods.IsGreater_(_NativeInstance, other._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsGreater(string other)
    {
        var __arg0Ptr = (sbyte*)Marshal.StringToHGlobalAnsi(other);
        bool ret = NativeMethods.IsGreater_(_NativeInstance, __arg0Ptr);
        Marshal.FreeHGlobal((IntPtr)__arg0Ptr);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool StartsWith(TCollection_AsciiString theStartString)
    {
        bool ret = NativeMethods.StartsWith_(_NativeInstance, theStartString._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool EndsWith(TCollection_AsciiString theEndString)
    {
        bool ret = NativeMethods.EndsWith_(_NativeInstance, theEndString._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public int IntegerValue()
    {
        int ret = NativeMethods.IntegerValue_(_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsIntegerValue()
    {
        bool ret = NativeMethods.IsIntegerValue_(_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsRealValue()
    {
        // The parameterless form passes false for theToCheckFull.
        bool ret = NativeMethods.IsRealValue_(_NativeInstance, (bool)false);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsRealValue([MarshalAs(UnmanagedType.U1)] bool theToCheckFull)
    {
        bool ret = NativeMethods.IsRealValue_(_NativeInstance, theToCheckFull);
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
    public void LeftAdjust()
    {
        NativeMethods.LeftAdjust_(_NativeInstance);
        GC.KeepAlive(this);
    }
    public void LeftJustify(int Width, sbyte Filler)
    {
        NativeMethods.LeftJustify_(_NativeInstance, Width, Filler);
        GC.KeepAlive(this);
    }
    public int Length()
    {
        // Reads the length field directly, the same way IsEmpty does.
        int ret = _NativeInstance->mylength;
        GC.KeepAlive(this);
        return ret;
    }
    public int Location(int N, sbyte C, int FromIndex, int ToIndex)
    {
        int ret = NativeMethods.Location_(_NativeInstance, N, C, FromIndex, ToIndex);
        GC.KeepAlive(this);
        return ret;
    }
    public int Location(TCollection_AsciiString other, int FromIndex, int ToIndex)
    {
        var ret = NativeMethods.Location_(_NativeInstance, other._NativeInstance, FromIndex, ToIndex);
        GC.KeepAlive(this);
        return ret;
    }
    public void LowerCase()
    {
        NativeMethods.LowerCase_(_NativeInstance);
        GC.KeepAlive(this);
    }
    public void Prepend(TCollection_AsciiString other)
    {
        NativeMethods.Prepend_(_NativeInstance, other._NativeInstance);
        GC.KeepAlive(this);
    }
    public double RealValue()
    {
        double ret = NativeMethods.RealValue_(_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public void RemoveAll(sbyte what)
    {
        NativeMethods.RemoveAll_(_NativeInstance, what);
        GC.KeepAlive(this);
    }
    public void RemoveAll(sbyte C, [MarshalAs(UnmanagedType.U1)] bool CaseSensitive)
    {
        NativeMethods.RemoveAll_(_NativeInstance, C, CaseSensitive);
        GC.KeepAlive(this);
    }
    public void Remove(int where)
    {
        // The one-argument form passes a count of 1 to the native removal.
        NativeMethods.Remove_(_NativeInstance, where, 1);
        GC.KeepAlive(this);
    }
    public void Remove(int where, int ahowmany)
    {
        NativeMethods.Remove_(_NativeInstance, where, ahowmany);
        GC.KeepAlive(this);
    }
    public void RightAdjust()
    {
        NativeMethods.RightAdjust_(_NativeInstance);
        GC.KeepAlive(this);
    }
    public void RightJustify(int Width, sbyte Filler)
    {
        NativeMethods.RightJustify_(_NativeInstance, Width, Filler);
        GC.KeepAlive(this);
    }
    public int Search(TCollection_AsciiString what)
    {
        var ret = NativeMethods.Search_(_NativeInstance, what._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public int Search(string what)
    {
        var __arg0Ptr = (sbyte*)Marshal.StringToHGlobalAnsi(what);
        int ret = NativeMethods.Search_(_NativeInstance, __arg0Ptr);
        Marshal.FreeHGlobal((IntPtr)__arg0Ptr);
        GC.KeepAlive(this);
        return ret;
    }
    public int SearchFromEnd(TCollection_AsciiString what)
    {
        var ret = NativeMethods.SearchFromEnd_(_NativeInstance, what._NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public int SearchFromEnd(string what)
    {
        var __arg0Ptr = (sbyte*)Marshal.StringToHGlobalAnsi(what);
        int ret = NativeMethods.SearchFromEnd_(_NativeInstance, __arg0Ptr);
        Marshal.FreeHGlobal((IntPtr)__arg0Ptr);
        GC.KeepAlive(this);
        return ret;
    }
    public void SetValue(int where, TCollection_AsciiString what)
    {
        NativeMethods.SetValue_(_NativeInstance, where, what._NativeInstance);
        GC.KeepAlive(this);
    }
    public void SetValue(int where, sbyte what)
    {
        NativeMethods.SetValue_(_NativeInstance, where, what);
        GC.KeepAlive(this);
    }
    public string ToCString()
    {
        // Reads the native character buffer field directly. new string copies bytes up to the
        // first zero byte, so the returned string stays valid after the wrapper is disposed.
        var ret = _NativeInstance->mystring;
        var result = new string(ret);
        GC.KeepAlive(this);
        return result;
    }
    public void Trunc(int ahowmany)
    {
        NativeMethods.Trunc_(_NativeInstance, ahowmany);
        GC.KeepAlive(this);
    }
    public void UpperCase()
    {
        NativeMethods.UpperCase_(_NativeInstance);
        GC.KeepAlive(this);
    }
    public int UsefullLength()
    {
        int ret = NativeMethods.UsefullLength_(_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public sbyte Value(int where)
    {
        sbyte ret = NativeMethods.Value_(_NativeInstance, where);
        GC.KeepAlive(this);
        return ret;
    }
    public ulong HashCode()
    {
        // A native 64-bit hash, separate from GetHashCode, which this class inherits from the
        // address-based base version.
        var ret = NativeMethods.HashCode_(_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsSameString(TCollection_AsciiString theString1, TCollection_AsciiString theString2, [MarshalAs(UnmanagedType.U1)] bool theIsCaseSensitive)
    {
        // Static with no wrapper of its own; the case-sensitivity flag is passed straight through,
        // and a null argument throws when its field is read.
        bool ret = NativeMethods.IsSameString_(theString1._NativeInstance, theString2._NativeInstance, theIsCaseSensitive);
        return ret;
    }
}
