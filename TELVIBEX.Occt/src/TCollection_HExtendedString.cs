using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
/// @brief A .NET wrapper for the TCollection_HExtendedString native class
public sealed unsafe class TCollection_HExtendedString : Standard_Transient
{
    /// @brief A constructor from a raw pointer from C++
    public TCollection_HExtendedString(ref global::TCollection_HExtendedString nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }
    /// @brief A constructor from a raw pointer from C++
    public TCollection_HExtendedString(global::TCollection_HExtendedString* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }
    /// <summary>
    /// Reinterprets the base class's Standard_Transient pointer as this type. This holds only for
    /// pointers that came in through these constructors.
    /// </summary>
    public global::TCollection_HExtendedString* NativeInstance
    {
        get
        {
            return (global::TCollection_HExtendedString*)_NativeInstance;
        }
    }
    public void Clear()
    {
        NativeMethods.Clear_((global::TCollection_HExtendedString*)_NativeInstance);
        GC.KeepAlive(this);
    }
    /// @brief This method returns true if the Extended String has 0 length.
    /// Returns
    ///
    /// True or False.
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsEmpty()
    {
        bool ret = NativeMethods.IsEmpty_((global::TCollection_HExtendedString*)_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// @brief This method returns true if the Extended String contains only ASCII character.
    /// Returns
    ///
    /// True or False.
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsAscii()
    {
        bool ret = NativeMethods.IsAscii_((global::TCollection_HExtendedString*)_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// @brief This method returns the number of CHARACTERS in a HExtended String.
    /// Returns
    ///
    /// Length - Int See Also
    ///
    /// TCollection_ExtendedString::Length
    public int Length()
    {
        int ret = NativeMethods.Length_((global::TCollection_HExtendedString*)_NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    public void Remove(int where)
    {
        // Removes exactly one character.
        NativeMethods.Remove_((global::TCollection_HExtendedString*)_NativeInstance, where, 1);
        GC.KeepAlive(this);
    }
    /// @brief This method removes a substring, ahowmany characters long, from a HExtendedString starting at position where
    public void Remove(int where, int ahowmany)
    {
        NativeMethods.Remove_((global::TCollection_HExtendedString*)_NativeInstance, where, ahowmany);
        GC.KeepAlive(this);
    }
    /// @brief Returns a copy of <me> as an 'extended' string format
    public string ToExtString()
    {
        // Unlike the other members, this passes a pointer 8 bytes into the native object, typed as
        // an extended string, rather than the object pointer itself.
        var ret = NativeMethods.ToExtString_((global::TCollection_ExtendedString*)((global::TCollection_ExtendedString*)((byte*)_NativeInstance + 8)));
        // Copies up to the first null character into a managed string that does not depend on the
        // native buffer.
        var str = new string(ret);
        GC.KeepAlive(this);
        return str;
    }
    /// @brief This method truncates the Extended String me at the position ahowmany.<br>
    /// That is, all the characters after ahowmany are suppressed. This method is useful to shorten the character string.
    public void Trunc(int ahowmany)
    {
        NativeMethods.Trunc_((global::TCollection_HExtendedString*)_NativeInstance, ahowmany);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Wraps the pointer without any type check, so the caller must pass an object that really is a
    /// TCollection_HExtendedString.
    /// </summary>
    public static TCollection_HExtendedString CreateDowncasted(global::TCollection_HExtendedString* instance)
    {
        return new TCollection_HExtendedString(instance);
    }
}
