using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    // From file: "PrsMgr_Presentation.hxx"
    public sealed partial class PrsMgr_Presentation : Graphic3d_Structure
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe PrsMgr_Presentation(global::PrsMgr_Presentation* nativeInstance) : base((global::Graphic3d_Structure*)nativeInstance)
        {
        }

        /// <summary>
        /// Mode and the update flag are read directly at offsets 104 and 108, which must match the
        /// native layout.
        /// </summary>
        internal unsafe global::PrsMgr_Presentation* NativeInstance
        {
            get => (global::PrsMgr_Presentation*) _NativeInstance;
        }

        // From file: "PrsMgr_Presentation.hxx"
        // From method:  Graphic3d_Structure * Presentation()
        public unsafe Graphic3d_Structure Presentation()
        {
            // Returns a new Graphic3d_Structure wrapper over this same native object, not a
            // different structure. A fresh wrapper is created on each call.
            var __ret = (global::Graphic3d_Structure*) _NativeInstance == null ? null : new Graphic3d_Structure((global::Graphic3d_Structure*) _NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "PrsMgr_Presentation.hxx"
        // From method:  void SetUpdateStatus(const Standard_Boolean theUpdateStatus)
        public unsafe void SetUpdateStatus([System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)] bool theUpdateStatus)
        {
            (*(bool*) ((nint) this._NativeInstance + 108)) = theUpdateStatus;
            System.GC.KeepAlive(this);
        }

        // From file: "PrsMgr_Presentation.hxx"
        // From method:  Standard_Boolean MustBeUpdated()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool MustBeUpdated()
        {
            // Reads the byte at 108, which SetUpdateStatus writes directly. Any nonzero byte reads
            // as true.
            bool __ret = (*(byte*) ((nint) this._NativeInstance + 108)) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "PrsMgr_Presentation.hxx"
        // From method:  Standard_Integer Mode()
        public unsafe int Mode()
        {
            // The mode is the int at offset 104.
            int __ret = (*(int*) ((nint) this._NativeInstance + 104));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "PrsMgr_Presentation.hxx"
        // From method:  void Unhighlight()
        public unsafe void Unhighlight()
        {
            Module1.apkq((global::PrsMgr_Presentation*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        internal static unsafe new PrsMgr_Presentation CreateDowncasted(global::PrsMgr_Presentation* instance) => new PrsMgr_Presentation(instance);
    }
}
