/*
 * Wraps a native presentation manager's immediate drawing controls: BeginImmediateDraw and
 * ClearImmediateDraw forward to Module1.apla and apkz, while IsImmediateModeOn reads an int in the
 * native object directly instead of calling native code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    // From file: "PrsMgr_PresentationManager.hxx"
    public sealed partial class PrsMgr_PresentationManager : Standard_Transient
    {
        internal unsafe PrsMgr_PresentationManager (global::PrsMgr_PresentationManager* nativeInstance):base((global::Standard_Transient*) nativeInstance)
        {
        }
        
        internal unsafe global::PrsMgr_PresentationManager* NativeInstance
        {
            get => (global::PrsMgr_PresentationManager*) _NativeInstance;
        }

        // From file: "PrsMgr_PresentationManager.hxx"
        // From method:  void BeginImmediateDraw()
        public unsafe void BeginImmediateDraw()
        {
            // Any effect of this call on the value that IsImmediateModeOn reads is made in native
            // code, not in this wrapper.
            Module1.apla((global::PrsMgr_PresentationManager*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "PrsMgr_PresentationManager.hxx"
        // From method:  void ClearImmediateDraw()
        public unsafe void ClearImmediateDraw()
        {
            Module1.apkz((global::PrsMgr_PresentationManager*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "PrsMgr_PresentationManager.hxx"
        // From method:  Standard_Boolean IsImmediateModeOn()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsImmediateModeOn()
        {
            // The mode counts as on only while the int at offset 12 is positive; for example 1
            // reads as on, while 0 or -1 both read as off.
            bool __ret = (*(int*) ((nint) this._NativeInstance + 12)) > 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Internal, so only this assembly can wrap a raw pointer as this type.
        /// </summary>
        internal static unsafe new PrsMgr_PresentationManager CreateDowncasted(global::PrsMgr_PresentationManager* instance) => new PrsMgr_PresentationManager(instance);
    }
}
