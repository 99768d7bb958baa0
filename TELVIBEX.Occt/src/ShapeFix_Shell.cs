using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class ShapeFix_Shell : ShapeFix_Root
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeFix_Shell(global::ShapeFix_Shell* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
        {
        }


        /// <summary>
        /// Reinterprets the ShapeFix_Root pointer as this native type, unchecked.
        /// </summary>
        public global::ShapeFix_Shell* NativeInstance => ((global::ShapeFix_Shell*)_NativeInstance);

        /// <summary>
        /// Mode for an application of FixFace.
        /// </summary>
        public int FixFaceMode
        {
            get { var ret = ((global::ShapeFix_Shell*)_NativeInstance)->FixFaceMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Shell*)_NativeInstance)->FixFaceMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Mode for an application of FixFaceOrientation.
        /// </summary>
        public int FixOrientationMode
        {
            get { var ret = ((global::ShapeFix_Shell*)_NativeInstance)->FixOrientationMode; GC.KeepAlive(this); return ret;}
            set { ((global::ShapeFix_Shell*)_NativeInstance)->FixOrientationMode = value; GC.KeepAlive(this);}
        }

        /// <summary>
        /// Initializes by a Shell.
        /// </summary>
        public void Init(TopoDS_Shell shell)
        {
            // Loads the shell Perform will fix; call it first.
            Module1.aqfa((global::ShapeFix_Shell*)_NativeInstance, shell.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Iterates on subshapes and performs fixes.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Perform(Message_ProgressRange theProgress)
        {
            // theProgress is handed over as a native pointer and must outlive the call.
            var ret = Module1.aqez((global::ShapeFix_Shell*)_NativeInstance, theProgress.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Tries to detect and fix the orientation of faces in the shell as whole, If the shell is closed (i.e. it is the shell of a solid) only external orientation is checked --> result shell is oriented In other case tries to orient it so that it would not contradict its connectivity. Returns True if some fixes were performed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixFaceOrientation(TopoDS_Shell shell)
        {
            // Same as FixFaceOrientation(shell, true, false): multiconnexity is accounted for and
            // non-manifold handling is off.
            var ret = Module1.aqey((global::ShapeFix_Shell*)_NativeInstance, shell.NativeInstance, true, false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Tries to detect and fix the orientation of faces in the shell as whole, If the shell is closed (i.e. it is the shell of a solid) only external orientation is checked --> result shell is oriented In other case tries to orient it so that it would not contradict its connectivity. Returns True if some fixes were performed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixFaceOrientation(TopoDS_Shell shell, [MarshalAs(UnmanagedType.U1)] bool isAccountMultiConex)
        {
            // Defaults NonManifold to false; otherwise identical to the three-argument overload.
            var ret = Module1.aqey((global::ShapeFix_Shell*)_NativeInstance, shell.NativeInstance, isAccountMultiConex, false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Tries to detect and fix the orientation of faces in the shell as whole, If the shell is closed (i.e. it is the shell of a solid) only external orientation is checked --> result shell is oriented In other case tries to orient it so that it would not contradict its connectivity. Returns True if some fixes were performed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixFaceOrientation(TopoDS_Shell shell, [MarshalAs(UnmanagedType.U1)] bool isAccountMultiConex, [MarshalAs(UnmanagedType.U1)] bool NonManifold)
        {
            // All three overloads reach the same native routine; only these two flags differ.
            var ret = Module1.aqey((global::ShapeFix_Shell*)_NativeInstance, shell.NativeInstance, isAccountMultiConex, NonManifold);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Number of shells obtained by the last Perform, as reported by the native object.
        /// </summary>
        public int NbShells()
        {
            var ret = Module1.aqev((global::ShapeFix_Shell*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// new hides the base factory, so callers receive ShapeFix_Shell.
        /// </summary>
        public static new unsafe ShapeFix_Shell CreateDowncasted(global::ShapeFix_Shell* instance)
        {
            return new ShapeFix_Shell(instance);
        }
    }
}
