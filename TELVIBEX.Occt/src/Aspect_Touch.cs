/*
 * Wraps a native touch record and exposes one flag stored as a single byte at offset 32.
 * Ownership, disposal and identity come from NativeTouchBase.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Touch data structure.
    /// </summary>
    public sealed unsafe class Aspect_Touch : NativeTouchBase
    {
        public Aspect_Touch(global::Aspect_Touch* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public Aspect_Touch(global::Aspect_Touch* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::Aspect_Touch* NativeInstance
        {
            get { return _NativeInstance; }
        }

        /// <summary>
        /// Indicate that touches provide precise pixel data.
        /// </summary>
        public bool IsPreciseDevice
        {
            get
            {
                // Any non-zero byte reads as true. The setter always writes exactly 1 or 0.
                return *((byte*)NativeInstance + 32) != 0;
            }

            set
            {
                *((byte*)NativeInstance + 32) = (byte)(value ? 1 : 0);
            }
        }
    }
}
