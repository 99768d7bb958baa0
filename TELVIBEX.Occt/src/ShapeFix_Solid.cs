using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class ShapeFix_Solid : ShapeFix_Root
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeFix_Solid(global::ShapeFix_Solid* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
        {
        }


        /// <summary>
        /// Reinterprets the ShapeFix_Root pointer as this native type, unchecked.
        /// </summary>
        public global::ShapeFix_Solid* NativeInstance => ((global::ShapeFix_Solid*)_NativeInstance);

        /// <summary>
        /// Mode for an application of FixShell.
        /// </summary>
        public int FixShellMode
        {
            // Int modes are stored as given; no range check is made on this side.
            get { var ret = ((global::ShapeFix_Solid*)_NativeInstance)->FixShellMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Solid*)_NativeInstance)->FixShellMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixShellOrientation.
        /// </summary>
        public int FixShellOrientationMode
        {
            get { var ret = ((global::ShapeFix_Solid*)_NativeInstance)->FixShellOrientationMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Solid*)_NativeInstance)->FixShellOrientationMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// If True, a new solid is created not changing an initial one.
        /// </summary>
        public bool CreateOpenSolidMode
        {
            // The native field is a one-byte bool; U1 on get and set keeps that width.
            [return: MarshalAs(UnmanagedType.U1)]
            get { var ret = ((global::ShapeFix_Solid*)_NativeInstance)->CreateOpenSolidMode; GC.KeepAlive(this); return ret;}
            [param:MarshalAs(UnmanagedType.U1)]
            set { ((global::ShapeFix_Solid*)_NativeInstance)->CreateOpenSolidMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// new hides the ShapeFix_Root factory, so the result is typed as ShapeFix_Solid.
        /// </summary>
        public static new unsafe ShapeFix_Solid CreateDowncasted(global::ShapeFix_Solid* instance)
        {
            return new ShapeFix_Solid(instance);
        }
    }
}
