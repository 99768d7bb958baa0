/*
 * Wraps a native shader object and exposes its type, read as the int at byte offset 88 and cast to
 * Graphic3d_TypeOfShaderObject without a range check. Type calls GC.KeepAlive after the read so
 * the wrapper stays reachable until the value is taken. CreateDowncasted wraps any pointer it is
 * given through the one-argument constructor.
 */
using System;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
    public sealed unsafe class Graphic3d_ShaderObject : Standard_Transient
    {

        public Graphic3d_ShaderObject(global::Graphic3d_ShaderObject* nativeInstance) : base ((global::Standard_Transient*) nativeInstance)
        {
        }

        public Graphic3d_ShaderObject(global::Graphic3d_ShaderObject* nativeInstance, bool isNew) : base ((global::Standard_Transient*) nativeInstance, isNew)
        {
        }

        public global::Graphic3d_ShaderObject* NativeInstance
        {
            get
            {
                return (global::Graphic3d_ShaderObject*) _NativeInstance;
            }
        }

        public Graphic3d_TypeOfShaderObject Type()
        {
            Graphic3d_TypeOfShaderObject returnVal = (Graphic3d_TypeOfShaderObject) (*(int*) ((byte*) _NativeInstance + 88));
            GC.KeepAlive(this);
            return returnVal;
        }

        public static Graphic3d_ShaderObject CreateDowncasted(global::Graphic3d_ShaderObject* instance)
        {
            return new Graphic3d_ShaderObject(instance);
        }
    }
}
