using System;
using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class implements methods for face construction, useful to a lot of modeling operations.
    /// With any diagnostic returns an empty face.
    /// </summary>
    public sealed unsafe class BRepLib_MakeFace : BRepLib_MakeShape
    {
        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_MakeFace* NativeInstance => (global::BRepLib_MakeFace*)_NativeInstance;

        /// <summary>
        /// Loads the planar surface F.
        /// Warning: This method is useful because it enlarge the underlying Geom
        /// surface.
        /// This can be useful for example: when the face is used as support for
        /// a pcurve which is close to the edges of the face.
        /// </summary>
        /// <param name="F">(Handle (Geom_Plane))</param>
        public void Init(TopoDS_Face F)
        {
            // A null F throws NullReferenceException before algx is reached. Per the summary, the
            // surface gets enlarged, which helps pcurves lying close to the face edges.
            Module1.algx(NativeInstance, F.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This function is useful if make method is called with the wire W.
        /// Add add a new wire W to a face. Don't forget to check the orientation
        /// of the wire.
        /// </summary>
        /// <param name="W">(Wire (Wire))</param>
        public void Add(TopoDS_Wire W)
        {
            // The orientation of W is not checked here. The caller must pass it oriented as the
            // face needs.
            Module1.algw(NativeInstance, W.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the error status.
        /// </summary>
        public BRepLib_FaceError Error()
        {
            // The cast maps by number into BRepLib_FaceError, whose values must match the native
            // ones.
            global::BRepLib_FaceError ret = Module1.algv(NativeInstance);
            GC.KeepAlive(this);
            return (BRepLib_FaceError) ret;
        }
    }
}
