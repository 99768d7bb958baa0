/*
 * Wraps a native Standard_DumpValue through NativeObjectBase23. It exposes myStartPosition as the
 * int stored at offset 8 of the native object.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class Standard_DumpValue
        : global::TELVIBEX.Occt.NativeObjectBase23
    {
        /// <summary>
        /// Borrows the pointer; only the two-argument constructor can make the wrapper its owner.
        /// </summary>
        public Standard_DumpValue(global::Standard_DumpValue* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public Standard_DumpValue(global::Standard_DumpValue* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::Standard_DumpValue* NativeInstance
        {
            get
            {
                return (global::Standard_DumpValue*)this._NativeInstance;
            }
        }

        public int myStartPosition
        {
            get
            {
                // Reads and writes go straight to native memory with no disposed check, so the
                // native object must still be live.
                return *(int*)((byte*)this.NativeInstance + 8);
            }

            set
            {
                *(int*)((byte*)this.NativeInstance + 8) = value;
            }
        }
    }
}
