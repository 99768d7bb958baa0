using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public sealed partial class BRepTools_WireExplorer : TELVIBEX.Occt.WireExplorerBase
    {
        #region Methods
        /// <summary>
        /// Initializes the explorer with a wire to explorer in a face.
        /// It is useful to give the <theFace>, because in that case UMin .. VMax
        /// parameter order for a seam edge defined correctly.
        /// </summary>
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Wire W, TELVIBEX.Occt.TopoDS_Face F, System.Double UMin, System.Double UMax, System.Double VMin, System.Double VMax)
        {
            // The four bounds go to native code as given, with no check here that UMin <= UMax or
            // VMin <= VMax.
            NativeInit((global::BRepTools_WireExplorer*)this.NativeInstance, W.NativeInstance, F.NativeInstance, UMin, UMax, VMin, VMax);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes the explorer with a wire to explorer in a face.
        /// It is useful to give the <theFace>, because in that case UMin .. VMax
        /// parameter order for a seam edge defined correctly.
        /// </summary>
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Wire W, TELVIBEX.Occt.TopoDS_Face F)
        {
            // Passing the face lets the native explorer use it when ordering seam edges. The
            // bounds are left to the native side.
            NativeInit((global::BRepTools_WireExplorer*)this.NativeInstance, W.NativeInstance, F.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes the explorer with a wire.
        /// </summary>
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Wire W)
        {
            // Without a face, the explorer has no surface to order seam edges by.
            NativeInit((global::BRepTools_WireExplorer*)this.NativeInstance, W.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns True if there is a current edge.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool More()
        {
            // Walk pattern: call Init, then while More() is true read the current edge and call
            // Next(). Nothing here guards Next or Orientation once More() is false.
            var ret = NativeMore((global::BRepTools_WireExplorer*)this.NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Moves to the next edge.
        /// </summary>
        public unsafe void Next()
        {
            NativeNext((global::BRepTools_WireExplorer*)this.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the orientation of the current edge.
        /// </summary>
        public unsafe TELVIBEX.Occt.TopAbs_Orientation Orientation()
        {
            // Reports the orientation of the edge the explorer currently stands on.
            var ret = NativeOrientation((global::BRepTools_WireExplorer*)this.NativeInstance);
            System.GC.KeepAlive(this);
            // The native int maps onto TopAbs_Orientation by number, so both enums must keep the
            // same values.
            return (TELVIBEX.Occt.TopAbs_Orientation)ret;
        }

        /// <summary>
        /// Clears local data, i.e. mymap and currentedge
        /// </summary>
        public unsafe void Clear()
        {
            // Leaves the explorer with no current edge, so Init is needed before walking again.
            NativeClear((global::BRepTools_WireExplorer*)this.NativeInstance);
            System.GC.KeepAlive(this);
        }
        #endregion
    }
}
