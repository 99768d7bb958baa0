/*
 * Wraps a native view input buffer through NativeWrapper2, exposing a gesture flag held in the
 * object's first byte and a reset call.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class AIS_ViewInputBuffer : NativeWrapper2
    {
        /// <summary>
        /// Passes false as the delete flag, so this wrapper never frees the native object on
        /// dispose or finalization.
        /// </summary>
        public AIS_ViewInputBuffer(global::AIS_ViewInputBuffer* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public AIS_ViewInputBuffer(global::AIS_ViewInputBuffer* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::AIS_ViewInputBuffer* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public bool IsNewGesture
        {
            get { return *(byte*)_NativeInstance != 0; }
            set { *(bool*)_NativeInstance = value; }
        }

        public void Reset()
        {
            Module1.nxc(_NativeInstance);
            System.GC.KeepAlive(this);
        }
    }
}
