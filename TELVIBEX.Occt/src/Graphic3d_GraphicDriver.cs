/*
 * Wraps a native graphic driver pointer and forwards identifier handling to native entry points:
 * NewIdentification returns the int that Module1.aomt gives back, and RemoveIdentification passes
 * an int to Module1.aoms.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    // From file: "Graphic3d_GraphicDriver.hxx"
    public class Graphic3d_GraphicDriver : Standard_Transient
    {
        /// <summary>
        /// The pointer is cast to the Standard_Transient base type, so the base class stores it in
        /// _NativeInstance and the NativeInstance property below casts it back.
        /// </summary>
        public unsafe Graphic3d_GraphicDriver (global::Graphic3d_GraphicDriver* nativeInstance):base((global::Standard_Transient*) nativeInstance)
        {
        }
        
        public unsafe global::Graphic3d_GraphicDriver* NativeInstance
        {
            get => (global::Graphic3d_GraphicDriver*) _NativeInstance;
        }

        // From file: "Graphic3d_GraphicDriver.hxx"
        // From method:  Standard_Integer NewIdentification()
        public unsafe int NewIdentification()
        {
            int __ret = Module1.aomt((global::Graphic3d_GraphicDriver*) _NativeInstance);
            // Keeps this wrapper reachable until the native call has returned, not just until its
            // pointer was read.
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_GraphicDriver.hxx"
        // From method:  void RemoveIdentification(const Standard_Integer theId)
        public unsafe void RemoveIdentification(int theId)
        {
            Module1.aoms((global::Graphic3d_GraphicDriver*) _NativeInstance, theId);
            System.GC.KeepAlive(this);
        }

        public static unsafe new Graphic3d_GraphicDriver CreateDowncasted(global::Graphic3d_GraphicDriver* instance) => new Graphic3d_GraphicDriver(instance);
    }
}
