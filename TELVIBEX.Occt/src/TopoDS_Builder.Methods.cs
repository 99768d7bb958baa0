using System;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Builder
    /// </summary>
    public partial class TopoDS_Builder
    {
        
        /// <summary>
        /// Makes an empty wire in W.
        /// </summary>
        public unsafe void MakeWire(TopoDS_Wire W)
        {
            // W must be non-null and wrap a native wire, and the result is written into it. Only
            // this is kept alive, so callers must keep W reachable.
            Module1.afsw(_NativeInstance, W.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Makes an empty shell in S.
        /// </summary>
        public unsafe void MakeShell(TopoDS_Shell S)
        {
            Module1.afsq(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Makes an empty solid in S.
        /// </summary>
        public unsafe void MakeSolid(TopoDS_Solid S)
        {
            Module1.afsk(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Makes an empty composite solid in C.
        /// </summary>
        public unsafe void MakeCompSolid(TopoDS_CompSolid C)
        {
            Module1.afse(_NativeInstance, C.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Makes an empty compound in C.
        /// </summary>
        public unsafe void MakeCompound(TopoDS_Compound C)
        {
            Module1.afry(_NativeInstance, C.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Adds one shape to the other.
        /// </summary>
        public unsafe void Add(TopoDS_Shape S, TopoDS_Shape C)
        {
            // C is put into S, and the kernel rejects the change when the TShape of S is not Free.
            // Callers must keep S and C reachable until return.
            Module1.arli(_NativeInstance, S.NativeInstance, C.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Removes one shape from the other.
        /// </summary>
        public unsafe void Remove(TopoDS_Shape S, TopoDS_Shape C)
        {
            // The Free rule and the reachability rule of Add apply here too.
            Module1.arlh(_NativeInstance, S.NativeInstance, C.NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
