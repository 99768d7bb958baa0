/*
 * Exposes the leading fields of a native Standard_UUID as properties that read and write native
 * memory directly. Data1 is 32 bits at offset 0, and Data2 and Data3 are 16 bits each at offsets 4
 * and 6.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class Standard_UUID
        : global::TELVIBEX.Occt.NativeUuidBase
    {
        /// <summary>
        /// Borrowing wrapper; NativeUuidBase frees the 16-byte object only when the two-argument
        /// constructor is given true.
        /// </summary>
        public Standard_UUID(global::Standard_UUID* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public Standard_UUID(global::Standard_UUID* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::Standard_UUID* NativeInstance
        {
            get
            {
                return (global::Standard_UUID*)this._NativeInstance;
            }
        }

        public uint Data1
        {
            get
            {
                // The int is reinterpreted as uint, so a stored -1 reads as 4294967295, and
                // setting that value writes -1 back.
                return (uint)(*(int*)this.NativeInstance);
            }

            set
            {
                *(int*)this.NativeInstance = (int)value;
            }
        }

        public ushort Data2
        {
            get
            {
                // No disposed check is made, so the properties need a live native object.
                return *(ushort*)((byte*)this.NativeInstance + 4);
            }

            set
            {
                *(ushort*)((byte*)this.NativeInstance + 4) = value;
            }
        }

        public ushort Data3
        {
            get
            {
                return *(ushort*)((byte*)this.NativeInstance + 6);
            }

            set
            {
                *(ushort*)((byte*)this.NativeInstance + 6) = value;
            }
        }
    }
}
