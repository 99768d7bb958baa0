using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class ShapeFix_Shape : ShapeFix_Root
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeFix_Shape(global::ShapeFix_Shape* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
        {
        }


        /// <summary>
        /// Reinterprets the ShapeFix_Root pointer; every mode property below dereferences it
        /// directly.
        /// </summary>
        public global::ShapeFix_Shape* NativeInstance => ((global::ShapeFix_Shape*)_NativeInstance);

        /// <summary>
        /// Mode for an application of FixSolid.
        /// </summary>
        public int FixSolidMode
        {
            // Modes are written straight into the native fields. Set them before Perform, since
            // Perform reads them.
            get { var ret = ((global::ShapeFix_Shape*)_NativeInstance)->FixSolidMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Shape*)_NativeInstance)->FixSolidMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixFreeShell.
        /// </summary>
        public int FixFreeShellMode
        {
            get { var ret = ((global::ShapeFix_Shape*)_NativeInstance)->FixFreeShellMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Shape*)_NativeInstance)->FixFreeShellMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixFreeFace.
        /// </summary>
        public int FixFreeFaceMode
        {
            get { var ret = ((global::ShapeFix_Shape*)_NativeInstance)->FixFreeFaceMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Shape*)_NativeInstance)->FixFreeFaceMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixFreeWire.
        /// </summary>
        public int FixFreeWireMode
        {
            get { var ret = ((global::ShapeFix_Shape*)_NativeInstance)->FixFreeWireMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Shape*)_NativeInstance)->FixFreeWireMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixSameParameter.
        /// </summary>
        public int FixSameParameterMode
        {
            get { var ret = ((global::ShapeFix_Shape*)_NativeInstance)->FixSameParameterMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Shape*)_NativeInstance)->FixSameParameterMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixVertexPosition.
        /// </summary>
        public int FixVertexPositionMode
        {
            get { var ret = ((global::ShapeFix_Shape*)_NativeInstance)->FixVertexPositionMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Shape*)_NativeInstance)->FixVertexPositionMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixVertexTol.
        /// </summary>
        public int FixVertexTolMode
        {
            // Each mode is an int copied without range checks; the native side interprets its
            // value.
            get { var ret = ((global::ShapeFix_Shape*)_NativeInstance)->FixVertexTolMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Shape*)_NativeInstance)->FixVertexTolMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Initializes by a shape.
        /// </summary>
        public void Init(TopoDS_Shape shape)
        {
            // Must be called before Perform; Perform fixes the shape given here.
            Module1.aqes((global::ShapeFix_Shape*)_NativeInstance, shape.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Performs all of the fixes. We assume that nested sub-shapes will be fixed beforehand, so we just call Perform for each sub-shape of a given shape without recursion.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Perform(Message_ProgressRange theProgress)
        {
            // theProgress is passed by its native pointer and must stay alive until this returns.
            var ret = Module1.aqer((global::ShapeFix_Shape*)_NativeInstance, theProgress.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// new hides the ShapeFix_Root factory, so the result is typed as ShapeFix_Shape.
        /// </summary>
        public static new unsafe ShapeFix_Shape CreateDowncasted(global::ShapeFix_Shape* instance)
        {
            return new ShapeFix_Shape(instance);
        }
    }
}
