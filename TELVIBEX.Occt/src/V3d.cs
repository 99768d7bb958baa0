/*
 * Wraps a native V3d pointer and offers a static helper that turns an orientation value into its
 * native name string.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class V3d : NativeV3dBase
    {
        public V3d(global::V3d* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public V3d(global::V3d* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::V3d* NativeInstance
        {
            get { return _NativeInstance; }
        }

        /// <summary>
        /// Returns a string containing the name of theType
        /// </summary>
        public static string TypeOfOrientationToString(V3d_TypeOfOrientation theType)
        {
            // The managed enum is cast to the native one by its numeric value, and the returned
            // char pointer is copied up to its terminating zero into a new managed string.
            return new string(NativeMethods.V3d_TypeOfOrientationToString((global::V3d_TypeOfOrientation)theType));
        }
    }
}
