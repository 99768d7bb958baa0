using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    // From file: "Graphic3d_Group.hxx"
    public class Graphic3d_Group : Standard_Transient
    {
        /// <summary>
        /// Wraps an existing native group. The base wrapper receives the same address, cast to
        /// Standard_Transient with no pointer adjustment.
        /// </summary>
        public unsafe Graphic3d_Group (global::Graphic3d_Group* nativeInstance):base((global::Standard_Transient*) nativeInstance)
        {
        }
        
        public unsafe global::Graphic3d_Group* NativeInstance
        {
            get => (global::Graphic3d_Group*) _NativeInstance;
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void Remove()
        public unsafe void Remove()
        {
            Module1.aoni((global::Graphic3d_Group*) _NativeInstance);
            // Keeps this wrapper reachable until the native call returns, so it cannot be
            // collected while its pointer is still in use.
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  Standard_Boolean IsDeleted()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDeleted()
        {
            bool __ret = Module1.aong((global::Graphic3d_Group*) _NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  Standard_Boolean IsEmpty()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            bool __ret = Module1.aonf((global::Graphic3d_Group*) _NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void SetMinMaxValues(const Standard_Real theXMin, const Standard_Real theYMin, const Standard_Real theZMin, const Standard_Real theXMax, const Standard_Real theYMax, const Standard_Real theZMax)
        public unsafe void SetMinMaxValues(double theXMin, double theYMin, double theZMin, double theXMax, double theYMax, double theZMax)
        {
            Module1.aond((global::Graphic3d_Group*) _NativeInstance, theXMin, theYMin, theZMin, theXMax, theYMax, theZMax);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void SetClosed(const Standard_Boolean theIsClosed)
        public unsafe void SetClosed([System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)] bool theIsClosed)
        {
            (*(bool*) ((nint) this._NativeInstance + 168)) = theIsClosed;
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  Standard_Boolean IsClosed()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsClosed()
        {
            // SetClosed writes the same byte at offset 168, and any nonzero byte reads back as
            // true. The offset must match the native layout of the loaded kernel.
            bool __ret = (*(byte*) ((nint) this._NativeInstance + 168)) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void Marker(const Graphic3d_Vertex & thePoint)
        public unsafe void Marker(Graphic3d_Vertex thePoint)
        {
            // Same as the two-argument overload with theToEvalMinMax set to true.
            Module1.aonb((global::Graphic3d_Group*) _NativeInstance, (global::Graphic3d_Vertex*) thePoint.NativeInstance, true);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void Marker(const Graphic3d_Vertex & thePoint, const Standard_Boolean theToEvalMinMax)
        public unsafe void Marker(Graphic3d_Vertex thePoint, [MarshalAs (UnmanagedType.U1)] bool theToEvalMinMax)
        {
            Module1.aonb((global::Graphic3d_Group*) _NativeInstance, (global::Graphic3d_Vertex*) thePoint.NativeInstance, theToEvalMinMax);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void Text(const TCollection_ExtendedString & AText, const Graphic3d_Vertex & APoint, const Standard_Real AHeight)
        public unsafe void Text(TCollection_ExtendedString AText, Graphic3d_Vertex APoint, double AHeight)
        {
            // Bounds are always evaluated here, as if EvalMinMax were true.
            Module1.aona((global::Graphic3d_Group*) _NativeInstance, (global::TCollection_ExtendedString*) AText.NativeInstance, (global::Graphic3d_Vertex*) APoint.NativeInstance, AHeight, true);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void Text(const TCollection_ExtendedString & AText, const Graphic3d_Vertex & APoint, const Standard_Real AHeight, const Standard_Boolean EvalMinMax)
        public unsafe void Text(TCollection_ExtendedString AText, Graphic3d_Vertex APoint, double AHeight, [MarshalAs (UnmanagedType.U1)] bool EvalMinMax)
        {
            Module1.aona((global::Graphic3d_Group*) _NativeInstance, (global::TCollection_ExtendedString*) AText.NativeInstance, (global::Graphic3d_Vertex*) APoint.NativeInstance, AHeight, EvalMinMax);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void Text(const TCollection_ExtendedString & AText, const Graphic3d_Vertex & APoint, const Standard_Real AHeight, const Standard_Real AAngle, const Graphic3d_TextPath ATp, const Graphic3d_HorizontalTextAlignment AHta, const Graphic3d_VerticalTextAlignment AVta)
        public unsafe void Text(TCollection_ExtendedString AText, Graphic3d_Vertex APoint, double AHeight, double AAngle, Graphic3d_TextPath ATp, Graphic3d_HorizontalTextAlignment AHta, Graphic3d_VerticalTextAlignment AVta)
        {
            // Same call as the eight-argument overload with EvalMinMax fixed to true.
            Module1.aona((global::Graphic3d_Group*) _NativeInstance, (global::TCollection_ExtendedString*) AText.NativeInstance, (global::Graphic3d_Vertex*) APoint.NativeInstance, AHeight, AAngle, (global::Graphic3d_TextPath) ATp, (global::Graphic3d_HorizontalTextAlignment) AHta, (global::Graphic3d_VerticalTextAlignment) AVta, true);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void Text(const TCollection_ExtendedString & AText, const Graphic3d_Vertex & APoint, const Standard_Real AHeight, const Standard_Real AAngle, const Graphic3d_TextPath ATp, const Graphic3d_HorizontalTextAlignment AHta, const Graphic3d_VerticalTextAlignment AVta, const Standard_Boolean EvalMinMax)
        public unsafe void Text(TCollection_ExtendedString AText, Graphic3d_Vertex APoint, double AHeight, double AAngle, Graphic3d_TextPath ATp, Graphic3d_HorizontalTextAlignment AHta, Graphic3d_VerticalTextAlignment AVta, [MarshalAs (UnmanagedType.U1)] bool EvalMinMax)
        {
            Module1.aona((global::Graphic3d_Group*) _NativeInstance, (global::TCollection_ExtendedString*) AText.NativeInstance, (global::Graphic3d_Vertex*) APoint.NativeInstance, AHeight, AAngle, (global::Graphic3d_TextPath) ATp, (global::Graphic3d_HorizontalTextAlignment) AHta, (global::Graphic3d_VerticalTextAlignment) AVta, EvalMinMax);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void Text(const char * AText, const Graphic3d_Vertex & APoint, const Standard_Real AHeight)
        public unsafe void Text(string AText, Graphic3d_Vertex APoint, double AHeight)
        {
            // Converted with the process ANSI code page, so characters it cannot represent are
            // replaced. The buffer is freed right after the call, so native code must not keep the
            // pointer.
            sbyte* native_AText = (sbyte*) Marshal.StringToHGlobalAnsi(AText);
            Module1.aona((global::Graphic3d_Group*) _NativeInstance, native_AText, (global::Graphic3d_Vertex*) APoint.NativeInstance, AHeight, true);
            Marshal.FreeHGlobal((System.IntPtr) native_AText);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_Group.hxx"
        // From method:  void Text(const char * AText, const Graphic3d_Vertex & APoint, const Standard_Real AHeight, const Standard_Boolean EvalMinMax = Standard_True)
        public unsafe void Text(string AText, Graphic3d_Vertex APoint, double AHeight, [MarshalAs (UnmanagedType.U1)] bool EvalMinMax)
        {
            // Same marshalling and buffer lifetime as the three-argument string overload. The text
            // exists in native memory only for the duration of the call.
            sbyte* native_AText = (sbyte*) Marshal.StringToHGlobalAnsi(AText);
            Module1.aona((global::Graphic3d_Group*) _NativeInstance, native_AText, (global::Graphic3d_Vertex*) APoint.NativeInstance, AHeight, EvalMinMax);
            Marshal.FreeHGlobal((System.IntPtr) native_AText);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps the pointer as exactly this type without checking the native dynamic type. It
        /// hides the base factory of the same name.
        /// </summary>
        public static unsafe new Graphic3d_Group CreateDowncasted(global::Graphic3d_Group* instance) => new Graphic3d_Group(instance);
    }
}
