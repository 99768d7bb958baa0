using System;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_HShape
    /// </summary>
    public sealed class TopoDS_HShape : Standard_Transient
    {
        /// <summary>
        /// Native instance of TopoDS_HShape
        /// </summary>
        public unsafe new global::TopoDS_HShape* NativeInstance { get => (global::TopoDS_HShape*)base.NativeInstance; }
        
        /// <summary>
        /// Initializes a new instance of TopoDS_HShape wrapper
        /// </summary>
        /// <param name="nativeInstance">Native instance pointer</param>
        public unsafe TopoDS_HShape(global::TopoDS_HShape* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        
        /// <summary>
        /// Initializes a new instance of TopoDS_HShape wrapper
        /// </summary>
        /// <param name="nativeInstance">Native instance</param>
        public unsafe TopoDS_HShape(ref global::TopoDS_HShape nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
        
        /// <summary>
        /// Sets the held shape.
        /// </summary>
        public unsafe void Shape(TopoDS_Shape aShape)
        {
            // A null aShape throws NullReferenceException before the native call.
            global::TopoDS_Shape* shape = aShape.NativeInstance;
            // The held shape is addressed at a fixed byte offset from the start of the handle
            // object. That offset must match the native layout.
            Module1.auhu((global::TopoDS_Shape*)((byte*)_NativeInstance + 8), shape);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_HShape CreateDowncasted(global::TopoDS_HShape* instance)
        {
            // Unlike the TShape factories, this does no null test and no type test. It always
            // returns a new TopoDS_HShape.
            return new TopoDS_HShape(instance);
        }
    }
}
