using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Removes internal wires which have area less than defined one.
    /// </summary>
    public sealed partial class ShapeUpgrade_RemoveInternalWires : ShapeUpgrade_Tool
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_RemoveInternalWires(global::ShapeUpgrade_RemoveInternalWires* nativeInstance) : base((global::ShapeUpgrade_Tool*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_RemoveInternalWires* NativeInstance
        {
            get => (global::ShapeUpgrade_RemoveInternalWires*)_NativeInstance;
        }

        /// <summary>
        /// Define minimal area of the internal wire that
        /// shouldn't be removed.
        /// </summary>
        public unsafe double MinArea
        {
            get
            {
                // MinArea is the double at offset 72 of the native object. The value is written
                // with no range check.
                var __ret = *(double*)((nint)_NativeInstance + 72);
                GC.KeepAlive(this);
                return __ret;
            }

            set
            {
                *(double*)((nint)_NativeInstance + 72) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Define flag whether outer faces are to be removed or not. When mode is false
        /// only internal faces are removed. Mode true suggests removal of outer faces
        /// with corresponding areas.
        /// 
        /// By default - internal only
        /// </summary>
        public unsafe bool RemoveFaceMode
        {
            // RemoveFaceMode is the byte at offset 80. Any nonzero byte reads as true, while the
            // setter stores only 0 or 1.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                var __ret = *(byte*)((nint)_NativeInstance + 80) != 0;
                GC.KeepAlive(this);
                return __ret;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 80) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Initializes tool with a shape
        /// </summary>
        /// <param name="theShape"></param>
        public unsafe void Init(TopoDS_Shape theShape)
        {
            OCCTInterop.ShapeUpgrade_RemoveInternalWires_Init((global::ShapeUpgrade_RemoveInternalWires*)_NativeInstance, theShape.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Removes internal wires with areas less than defined.
        /// Returns True if done
        /// </summary>
        /// <param name="theSeqShapes"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Perform(TopTools_SequenceOfShape theSeqShapes)
        {
            // The shape sequence goes to the native call by pointer. The result is marshalled as a
            // one-byte bool.
            var __ret = OCCTInterop.ShapeUpgrade_RemoveInternalWires_Perform((global::ShapeUpgrade_RemoveInternalWires*)_NativeInstance, theSeqShapes.NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Uses the same native entry as the overload above, but without a shape sequence.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Perform()
        {
            var __ret = OCCTInterop.ShapeUpgrade_RemoveInternalWires_Perform((global::ShapeUpgrade_RemoveInternalWires*)_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Wraps the pointer as given, with no null or kind check, since the class is sealed.
        /// </summary>
        public static unsafe new ShapeUpgrade_RemoveInternalWires CreateDowncasted(global::ShapeUpgrade_RemoveInternalWires* instance)
        {
            return new ShapeUpgrade_RemoveInternalWires(instance);
        }
    }
}
