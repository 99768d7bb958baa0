/*
 * Wraps native Standard_OutOfRange on top of Standard_RangeError with a typed pointer, Raise and a
 * CreateDowncasted that maps a native object to its most specific known managed wrapper. The
 * downcast walks a fixed list of derived native error types from the Aspect, Graphic3d and V3d
 * families. At each step it asks the native type system, and on the first match it defers to that
 * type's own CreateDowncasted.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public class Standard_OutOfRange : Standard_RangeError
    {
        /// <summary>
        /// The native pointer is cast up to Standard_RangeError for the base constructor, and
        /// NativeInstance casts the stored pointer back down.
        /// </summary>
        public unsafe Standard_OutOfRange(global::Standard_OutOfRange* nativeInstance) : base((global::Standard_RangeError*)nativeInstance)
        {
        }

        public new unsafe global::Standard_OutOfRange* NativeInstance
        {
            get
            {
                return (global::Standard_OutOfRange*)_NativeInstance;
            }
        }
        
        
        public static unsafe void Raise(string theMessage)
        {
            
            // The message is copied into unmanaged ANSI memory for the native raise, and the
            // finally block frees that buffer whether the call returns or throws.
            sbyte* __marshaled_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Standard_OutOfRange_Raise(__marshaled_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)__marshaled_theMessage);
            }
        }
        
        
        public static new unsafe Standard_OutOfRange CreateDowncasted(global::Standard_OutOfRange* instance)
        {
            // Null returns null without any IsKind call.
            if (instance == null)
            {
                return null;
            }
                
            // Each IsKind test compares the native object's runtime type with the descriptor
            // returned by the matching _get_type function. The order of the checks decides the
            // result when an object passes more than one.
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Aspect_AspectFillAreaDefinitionError_get_type())) {
                // The pointer goes to the subtype's own CreateDowncasted rather than to a
                // constructor, so any further downcasting that method does still applies.
                return Aspect_AspectFillAreaDefinitionError.CreateDowncasted((global::Aspect_AspectFillAreaDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Aspect_AspectLineDefinitionError_get_type())) {
                return Aspect_AspectLineDefinitionError.CreateDowncasted((global::Aspect_AspectLineDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Aspect_AspectMarkerDefinitionError_get_type())) {
                return Aspect_AspectMarkerDefinitionError.CreateDowncasted((global::Aspect_AspectMarkerDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Aspect_DisplayConnectionDefinitionError_get_type())) {
                return Aspect_DisplayConnectionDefinitionError.CreateDowncasted((global::Aspect_DisplayConnectionDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Aspect_GraphicDeviceDefinitionError_get_type())) {
                return Aspect_GraphicDeviceDefinitionError.CreateDowncasted((global::Aspect_GraphicDeviceDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Aspect_IdentDefinitionError_get_type())) {
                return Aspect_IdentDefinitionError.CreateDowncasted((global::Aspect_IdentDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Aspect_WindowDefinitionError_get_type())) {
                return Aspect_WindowDefinitionError.CreateDowncasted((global::Aspect_WindowDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Aspect_WindowError_get_type())) {
                return Aspect_WindowError.CreateDowncasted((global::Aspect_WindowError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Graphic3d_GroupDefinitionError_get_type())) {
                return Graphic3d_GroupDefinitionError.CreateDowncasted((global::Graphic3d_GroupDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Graphic3d_MaterialDefinitionError_get_type())) {
                return Graphic3d_MaterialDefinitionError.CreateDowncasted((global::Graphic3d_MaterialDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Graphic3d_PriorityDefinitionError_get_type())) {
                return Graphic3d_PriorityDefinitionError.CreateDowncasted((global::Graphic3d_PriorityDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Graphic3d_StructureDefinitionError_get_type())) {
                return Graphic3d_StructureDefinitionError.CreateDowncasted((global::Graphic3d_StructureDefinitionError*)instance);
            }
            if (Standard_Transient_IsKind((global::Standard_Transient*)instance, V3d_BadValue_get_type())) {
                return V3d_BadValue.CreateDowncasted((global::V3d_BadValue*)instance);
            }
            // Reached only when none of the thirteen tests match; the object then gets a plain
            // Standard_OutOfRange wrapper.
            return new Standard_OutOfRange(instance);
        }
    }
}
