/*
 * Bnd_OBB gets a void native box. BRepCheck_Analyzer keeps a shape, and IsValid defers the check
 * to native code.
 */
using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class Bnd_OBB
    {
        /// <summary>
        /// A void oriented box.
        /// </summary>
        public Bnd_OBB() : this(Module1.Bnd_OBB_Ctor())
        {
        }
    }

    /// <summary>
    /// Checks a shape's topology and geometry for validity.
    /// </summary>
    public sealed unsafe class BRepCheck_Analyzer : IDisposable
    {
        private TopoDS_Shape _Shape;

        public BRepCheck_Analyzer(TopoDS_Shape S)
        {
            _Shape = S ?? throw new ArgumentNullException(nameof(S));
        }

        public bool IsValid()
        {
            // Because of the short-circuit, a disposed shape counts as invalid without the native
            // call running.
            bool valid = !_Shape.IsDisposed() && Module1.BRepCheck_Analyzer_IsValid(_Shape.NativeInstance);
            GC.KeepAlive(_Shape);
            return valid;
        }

        public void Dispose()
        {
            _Shape = null;
        }
    }
}
