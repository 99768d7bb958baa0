/*
 * Wraps a native shader variable and builds new ones from a name plus a vector value. Each Create
 * overload hands the native pointers of the name and the value to a Module1 function chosen by the
 * value's type: integer vectors of 4, 3 or 2 components, a float Vec4, gp_Vec3f or gp_Vec2f. The
 * result is wrapped, or null is returned when the native call returns null. IsDone and Value pass
 * the existing variable to Module1, and Value likewise maps a null native result to null.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{

    public sealed unsafe class Graphic3d_ShaderVariable : Standard_Transient
    {

        public Graphic3d_ShaderVariable(global::Graphic3d_ShaderVariable* nativeInstance) : base ((global::Standard_Transient*) nativeInstance)
        {
        }

        public Graphic3d_ShaderVariable(global::Graphic3d_ShaderVariable* nativeInstance, bool isNew) : base ((global::Standard_Transient*) nativeInstance, isNew)
        {
        }

        public global::Graphic3d_ShaderVariable* NativeInstance
        {
            get
            {
                return (global::Graphic3d_ShaderVariable*) _NativeInstance;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDone()
        {
            // The result comes from Module1.aouf rather than a field offset. GC.KeepAlive follows
            // the call so the wrapper stays reachable while it runs.
            bool returnVal = Module1.aouf((global::Graphic3d_ShaderVariable*) _NativeInstance);
            GC.KeepAlive(this);
            return returnVal;
        }

        public Graphic3d_ValueInterface Value()
        {
            // The returned pointer is wrapped in a new Graphic3d_ValueInterface on each call, so
            // two calls give two distinct wrapper objects even for the same native pointer.
            global::Graphic3d_ValueInterface* __ret = Module1.aoue((global::Graphic3d_ShaderVariable*) _NativeInstance);
            GC.KeepAlive(this);
            Graphic3d_ValueInterface __ret_wrapped_val;
            if (__ret == null)
            {
                __ret_wrapped_val = null;
            }
            else
            {
                __ret_wrapped_val = new Graphic3d_ValueInterface (__ret);
            }
            return __ret_wrapped_val;
        }

        public static Graphic3d_ShaderVariable Create(TCollection_AsciiString theName, Graphic3d_Vec4i theValue)
        {
            // NativeInstance is read from theName and theValue first, so a null argument throws
            // NullReferenceException before any native call.
            global::Graphic3d_ShaderVariable* __ret = Module1.xpg(theName.NativeInstance, theValue.NativeInstance);
            Graphic3d_ShaderVariable __ret_wrapped_val;
            // A null native result is returned as null rather than wrapped, so callers must check
            // the return value.
            if (__ret == null)
            {
                __ret_wrapped_val = null;
            }
            else
            {
                __ret_wrapped_val = new Graphic3d_ShaderVariable (__ret);
            }
            return __ret_wrapped_val;
        }

        public static Graphic3d_ShaderVariable Create(TCollection_AsciiString theName, Graphic3d_Vec3i theValue)
        {
            // Same flow as the Vec4i overload, using Module1.xpl for a three-component integer
            // vector.
            global::Graphic3d_ShaderVariable* __ret = Module1.xpl(theName.NativeInstance, theValue.NativeInstance);
            Graphic3d_ShaderVariable __ret_wrapped_val;
            if (__ret == null)
            {
                __ret_wrapped_val = null;
            }
            else
            {
                __ret_wrapped_val = new Graphic3d_ShaderVariable (__ret);
            }
            return __ret_wrapped_val;
        }

        public static Graphic3d_ShaderVariable Create(TCollection_AsciiString theName, Graphic3d_Vec2i theValue)
        {
            // Two-component integer vector, through Module1.xpq.
            global::Graphic3d_ShaderVariable* __ret = Module1.xpq(theName.NativeInstance, theValue.NativeInstance);
            Graphic3d_ShaderVariable __ret_wrapped_val;
            if (__ret == null)
            {
                __ret_wrapped_val = null;
            }
            else
            {
                __ret_wrapped_val = new Graphic3d_ShaderVariable (__ret);
            }
            return __ret_wrapped_val;
        }

        public static Graphic3d_ShaderVariable Create(TCollection_AsciiString theName, Graphic3d_Vec4 theValue)
        {
            // Float four-component value through Module1.xqa. Which overload runs is chosen by the
            // static type of theValue at the call site.
            global::Graphic3d_ShaderVariable* __ret = Module1.xqa(theName.NativeInstance, theValue.NativeInstance);
            Graphic3d_ShaderVariable __ret_wrapped_val;
            if (__ret == null)
            {
                __ret_wrapped_val = null;
            }
            else
            {
                __ret_wrapped_val = new Graphic3d_ShaderVariable (__ret);
            }
            return __ret_wrapped_val;
        }

        public static Graphic3d_ShaderVariable Create(TCollection_AsciiString theName, gp_Vec3f theValue)
        {
            // gp_Vec3f value through Module1.xqf.
            global::Graphic3d_ShaderVariable* __ret = Module1.xqf(theName.NativeInstance, theValue.NativeInstance);
            Graphic3d_ShaderVariable __ret_wrapped_val;
            if (__ret == null)
            {
                __ret_wrapped_val = null;
            }
            else
            {
                __ret_wrapped_val = new Graphic3d_ShaderVariable (__ret);
            }
            return __ret_wrapped_val;
        }

        public static Graphic3d_ShaderVariable Create(TCollection_AsciiString theName, gp_Vec2f theValue)
        {
            // gp_Vec2f value through Module1.xqk.
            global::Graphic3d_ShaderVariable* __ret = Module1.xqk(theName.NativeInstance, theValue.NativeInstance);
            Graphic3d_ShaderVariable __ret_wrapped_val;
            if (__ret == null)
            {
                __ret_wrapped_val = null;
            }
            else
            {
                __ret_wrapped_val = new Graphic3d_ShaderVariable (__ret);
            }
            return __ret_wrapped_val;
        }

        public static Graphic3d_ShaderVariable CreateDowncasted(global::Graphic3d_ShaderVariable* instance)
        {
            // There is no null check here, unlike Create. Graphic3d_ShaderVariableList.Value
            // filters out null before calling it.
            return new Graphic3d_ShaderVariable(instance);
        }
    }
}
