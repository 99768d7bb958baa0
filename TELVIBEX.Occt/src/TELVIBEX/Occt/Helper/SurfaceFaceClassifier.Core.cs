using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt.Helper
{
    public sealed partial class SurfaceFaceClassifier
    {
        // The native classifier's size (ftn deletes it as 144 bytes).
        private const int ClassifierSize = 144;

        /// <summary>
        /// Classifies points of the face's parameter plane against its boundary, at the face's
        /// tolerance.
        /// </summary>
        public unsafe SurfaceFaceClassifier(TopoDS_Face face)
        {
            if (null == face || face.IsDisposed()) throw new ArgumentNullException(nameof(face));
            var classifier = (BRepTopAdaptor_FClass2d*)Marshal.AllocCoTaskMem(ClassifierSize);
            // If native construction throws, the block is freed and _classifier stays null.
            try
            {
                BRepTopAdaptor_FClass2d_Ctor(classifier, (global::TopoDS_Shape*)face.NativeInstance, BRep_Tool.Tolerance(face));
            }
            catch
            {
                Marshal.FreeCoTaskMem((IntPtr)classifier);
                throw;
            }
            _classifier = classifier;
            GC.KeepAlive(face);
        }

        /// <summary>
        /// True when the parameter point (u, v) lies inside the face (TopAbs_IN); on the boundary,
        /// outside or unknown give false.
        /// </summary>
        public unsafe bool IsInterior(double u, double v)
        {
            if (null == _classifier) throw new ObjectDisposedException(nameof(SurfaceFaceClassifier));
            bool inside = 0 == BRepTopAdaptor_FClass2d_Perform(_classifier, u, v);
            GC.KeepAlive(this);
            return inside;
        }
    }
}
