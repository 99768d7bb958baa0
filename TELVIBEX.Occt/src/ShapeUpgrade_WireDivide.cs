using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Divides edges in the wire lying on the face or free wires or free edges.
    /// </summary>
    public sealed partial class ShapeUpgrade_WireDivide : ShapeUpgrade_Tool
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_WireDivide(global::ShapeUpgrade_WireDivide* nativeInstance) : base((global::ShapeUpgrade_Tool*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_WireDivide* NativeInstance
        {
            get => (global::ShapeUpgrade_WireDivide*)_NativeInstance;
        }

        /// <summary>
        /// Initializes by wire and face
        /// </summary>
        /// <param name="W"></param>
        /// <param name="F"></param>
        public unsafe void Init(TopoDS_Wire W, TopoDS_Face F)
        {
            OCCTInterop.ShapeUpgrade_WireDivide_Init((global::ShapeUpgrade_WireDivide*)_NativeInstance, W.NativeInstance, F.NativeInstance);
            // Keeps the wrapper reachable until the native call returns, so it cannot be collected
            // while its pointer is in use. The same applies after every native access in these
            // wrappers.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Loads working edge
        /// </summary>
        /// <param name="E"></param>
        public unsafe void Load(TopoDS_Edge E)
        {
            // Both Load overloads go to the same-named interop entry. The argument type selects
            // the edge or wire form.
            OCCTInterop.ShapeUpgrade_WireDivide_Load((global::ShapeUpgrade_WireDivide*)_NativeInstance, E.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Loads working wire
        /// </summary>
        /// <param name="W"></param>
        public unsafe void Load(TopoDS_Wire W)
        {
            OCCTInterop.ShapeUpgrade_WireDivide_Load((global::ShapeUpgrade_WireDivide*)_NativeInstance, W.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets supporting surface by face
        /// </summary>
        /// <param name="F"></param>
        public unsafe void SetFace(TopoDS_Face F)
        {
            OCCTInterop.ShapeUpgrade_WireDivide_SetFace((global::ShapeUpgrade_WireDivide*)_NativeInstance, F.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets mode for splitting edges
        /// </summary>
        /// <param name="EdgeMode"></param>
        public unsafe void SetEdgeMode(int EdgeMode)
        {
            // EdgeMode is forwarded as a raw int with no range check here.
            OCCTInterop.ShapeUpgrade_WireDivide_SetEdgeMode((global::ShapeUpgrade_WireDivide*)_NativeInstance, EdgeMode);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps the pointer as given, with no null or kind check. The class is sealed, so no more
        /// specific wrapper exists.
        /// </summary>
        public static unsafe new ShapeUpgrade_WireDivide CreateDowncasted(global::ShapeUpgrade_WireDivide* instance)
        {
            return new ShapeUpgrade_WireDivide(instance);
        }
    }
}
