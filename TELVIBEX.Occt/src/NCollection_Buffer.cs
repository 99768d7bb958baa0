/*
 * Wraps a native NCollection_Buffer held through the Standard_Transient base. It reads its fields
 * at fixed offsets and forwards Allocate and Free to Module1. CreateDowncasted picks the most
 * specific managed wrapper by calling Module1.ajbs with the instance and a value from a Module1
 * getter for each candidate. A match yields an Image_PixMapData or Graphic3d_BoundBuffer wrapper
 * instead of a plain buffer.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;

    public unsafe class NCollection_Buffer
        : global::TELVIBEX.Occt.Standard_Transient
    {
        public NCollection_Buffer(global::NCollection_Buffer* nativeInstance)
            : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public global::NCollection_Buffer* NativeInstance
        {
            get
            {
                return (global::NCollection_Buffer*)this._NativeInstance;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            bool ret;
            // IsEmpty tests the int at offset 8, while Size reads offset 12; these are separate
            // fields, so the two results are not derived from each other.
            ret = (*(int*)((byte*)this.NativeInstance + 8) == 0);
            global::System.GC.KeepAlive(this);
            return ret;
        }

        public ulong Size()
        {
            ulong ret;
            ret = (ulong)(uint)(*(int*)((byte*)this.NativeInstance + 12));
            global::System.GC.KeepAlive(this);
            return ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Allocate(ulong theSize)
        {
            // theSize is truncated to uint without a checked conversion; for example 0x1_0000_0001
            // reaches the native call as 1.
            bool __retVal = global::Module1.xwa((global::NCollection_Buffer*)this._NativeInstance, (uint)theSize);
            global::System.GC.KeepAlive(this);
            return __retVal;
        }

        public void Free()
        {
            global::Module1.xwg((global::NCollection_Buffer*)this._NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        public static NCollection_Buffer CreateDowncasted(
            global::NCollection_Buffer* instance)
        {
            // A null pointer yields null instead of a wrapper.
            if ((instance == null))
            {
                return null;
            }
            // The tests run in order and the first match returns, so a type satisfying both gets
            // the Image_PixMapData wrapper. The plain NCollection_Buffer wrapper is the fallback.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.apch()))
            {
                return global::TELVIBEX.Occt.Image_PixMapData.CreateDowncasted((global::Image_PixMapData*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.apcg()))
            {
                return global::TELVIBEX.Occt.Graphic3d_BoundBuffer.CreateDowncasted((global::Graphic3d_BoundBuffer*)instance);
            }
            return new global::TELVIBEX.Occt.NCollection_Buffer(instance);
        }
    }
}
