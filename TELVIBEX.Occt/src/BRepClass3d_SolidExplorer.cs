namespace TELVIBEX.Occt
{
    /// <summary>
    /// Both overloads borrow: neither the pointer nor the referenced storage is freed on release.
    /// </summary>
    public sealed unsafe class BRepClass3d_SolidExplorer : NativeSolidExplorerHandle
    {
        /// <summary>
        /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_SolidExplorer" /> class with an existing unmanaged instance.
        /// </summary>
        ///<param name="nativeInstance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
        public BRepClass3d_SolidExplorer(global::BRepClass3d_SolidExplorer* nativeInstance) :
            base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_SolidExplorer" /> class from unmanaged memory.
        /// </summary>
        ///<param name="nativeInstance">The unmanaged instance to wrap.</param>
        public BRepClass3d_SolidExplorer(ref global::BRepClass3d_SolidExplorer nativeInstance) :
            base((global::BRepClass3d_SolidExplorer*) global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Gets the native instance.
        /// </summary>
        public global::BRepClass3d_SolidExplorer* NativeInstance => _NativeInstance;

        public void InitShape(TopoDS_Shape S)
        {
            // Only this wrapper is kept alive, so the caller must keep S reachable for the
            // duration of the call.
            global::Module1.BRepClass3d_SolidExplorer_InitShape(_NativeInstance, S.NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        public void InitShell()
        {
            // Shells are walked with InitShell, MoreShell and NextShell, and faces with the
            // matching face calls.
            global::Module1.BRepClass3d_SolidExplorer_InitShell(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool MoreShell()
        {
            bool returnVal = global::Module1.BRepClass3d_SolidExplorer_MoreShell(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return returnVal;
        }

        public void NextShell()
        {
            global::Module1.BRepClass3d_SolidExplorer_NextShell(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        public void InitFace()
        {
            global::Module1.BRepClass3d_SolidExplorer_InitFace(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool MoreFace()
        {
            bool returnVal = global::Module1.BRepClass3d_SolidExplorer_MoreFace(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return returnVal;
        }

        public void NextFace()
        {
            global::Module1.BRepClass3d_SolidExplorer_NextFace(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        public int GetFaceSegmentIndex()
        {
            // Returns the native value unchanged, with no range check.
            int returnVal = global::Module1.BRepClass3d_SolidExplorer_GetFaceSegmentIndex(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return returnVal;
        }

        public void Destroy()
        {
            // The native object is destroyed, but the pointer and ownership flag stay as they are,
            // so Dispose still runs its own release afterwards.
            global::Module1.BRepClass3d_SolidExplorer_Destroy(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }
    }
}
