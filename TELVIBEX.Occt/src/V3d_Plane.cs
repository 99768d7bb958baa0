/*
 * Wraps a native V3d_Plane and forwards each call to a Module1 function. SetPlane passes its four
 * doubles in order to Module1.arsh, Erase calls Module1.arsg and IsDisplayed returns
 * Module1.arse's result. CreateDowncasted always builds a V3d_Plane without a type test, and each
 * instance method keeps the wrapper alive with GC.KeepAlive until the native call returns.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class V3d_Plane : Standard_Transient
    {
        public V3d_Plane(global::V3d_Plane* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        public global::V3d_Plane* NativeInstance { get => (global::V3d_Plane*)_NativeInstance; }
        
        public  void SetPlane(double theA, double theB, double theC, double theD)
        {
            Module1.arsh(this.NativeInstance, theA, theB, theC, theD);
            GC.KeepAlive(this);
        }
        
        public  void Erase()
        {
            global::Module1.arsg(this.NativeInstance);
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public  bool IsDisplayed()
        {
            bool result = Module1.arse(this.NativeInstance);
            GC.KeepAlive(this);
            return result;
        }
        
        public static V3d_Plane CreateDowncasted(global::V3d_Plane* instance)
        {
            return new V3d_Plane(instance);
        }
    }
}
