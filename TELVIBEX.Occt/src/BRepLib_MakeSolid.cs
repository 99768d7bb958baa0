using System;
using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class implements methods for construction of a solid, useful for a lot of modeling operations.
    /// Returns an empty solid if diagnostic conditions are not accomplished.
    /// </summary>
    public sealed unsafe class BRepLib_MakeSolid : BRepLib_MakeShape
    {
        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_MakeSolid* NativeInstance => (global::BRepLib_MakeSolid*)_NativeInstance;

        /// <summary>
        /// Adds a new shell or solid S to an existing solid.
        /// </summary>
        /// <param name="S">(Shell or Solid (Shape))</param>
        public void Add(TopoDS_Shell S)
        {
            // Each call adds one more shell to the solid under construction. A null S throws
            // NullReferenceException before algf is reached.
            Module1.algf(NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
