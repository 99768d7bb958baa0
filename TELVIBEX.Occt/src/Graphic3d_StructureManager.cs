/*
 * Wraps a native structure manager whose constructor and pointer are internal, so only code in
 * this assembly builds these wrappers. Most methods forward to Module1 entry points: the two map
 * methods hand over a Graphic3d_MapOfStructure for the native side to fill, and Identification and
 * UnIdentification pass the native pointer of a Graphic3d_CView. The device-lost flag is instead
 * read and written directly in the native object's memory at offset 176.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    // From file: "Graphic3d_StructureManager.hxx"
    public sealed class Graphic3d_StructureManager : Standard_Transient
    {
        internal unsafe Graphic3d_StructureManager (global::Graphic3d_StructureManager* nativeInstance):base((global::Standard_Transient*) nativeInstance)
        {
        }
        
        internal unsafe global::Graphic3d_StructureManager* NativeInstance
        {
            get => (global::Graphic3d_StructureManager*) _NativeInstance;
        }

        // From file: "Graphic3d_StructureManager.hxx"
        // From method:  void DisplayedStructures(Graphic3d_MapOfStructure & SG)
        public unsafe void DisplayedStructures(Graphic3d_MapOfStructure SG)
        {
            // The result comes back through SG, which the caller creates and keeps owning; the
            // method itself returns nothing.
            Module1.aomp((global::Graphic3d_StructureManager*) _NativeInstance, (global::Graphic3d_MapOfStructure*) SG.NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_StructureManager.hxx"
        // From method:  void HighlightedStructures(Graphic3d_MapOfStructure & SG)
        public unsafe void HighlightedStructures(Graphic3d_MapOfStructure SG)
        {
            Module1.aomo((global::Graphic3d_StructureManager*) _NativeInstance, (global::Graphic3d_MapOfStructure*) SG.NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_StructureManager.hxx"
        // From method:  Standard_Integer Identification(const Graphic3d_CView & theView)
        public unsafe int Identification(Graphic3d_CView theView)
        {
            // Reads theView's typed NativeInstance, so a null theView throws
            // NullReferenceException here before any native call is made.
            var __arg0 = theView.NativeInstance;
            int __ret = Module1.aomm((global::Graphic3d_StructureManager*) _NativeInstance, __arg0);
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_StructureManager.hxx"
        // From method:  void UnIdentification(const Graphic3d_CView & theView)
        public unsafe void UnIdentification(Graphic3d_CView theView)
        {
            Module1.aoml((global::Graphic3d_StructureManager*) _NativeInstance, theView.NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_StructureManager.hxx"
        // From method:  Standard_Integer MaxNumOfViews()
        public unsafe int MaxNumOfViews()
        {
            // The limit is fetched from aomj on every call; nothing is cached in the wrapper.
            int __ret = Module1.aomj((global::Graphic3d_StructureManager*) _NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_StructureManager.hxx"
        // From method:  void RecomputeStructures()
        public unsafe void RecomputeStructures()
        {
            Module1.aomi((global::Graphic3d_StructureManager*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_StructureManager.hxx"
        // From method:  Standard_Boolean IsDeviceLost()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDeviceLost()
        {
            // Any nonzero byte counts as lost, while SetDeviceLost writes exactly 1; no method
            // here writes 0, so once set the flag stays set as far as this wrapper goes.
            bool __ret = (*(byte*) ((nint) this._NativeInstance + 176)) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_StructureManager.hxx"
        // From method:  void SetDeviceLost()
        public unsafe void SetDeviceLost()
        {
            (*(sbyte*) ((nint) this._NativeInstance + 176)) = 1;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Internal like the constructor, so only this assembly can wrap a raw pointer as this
        /// type.
        /// </summary>
        internal static unsafe new Graphic3d_StructureManager CreateDowncasted(global::Graphic3d_StructureManager* instance) => new Graphic3d_StructureManager(instance);
    }
}
