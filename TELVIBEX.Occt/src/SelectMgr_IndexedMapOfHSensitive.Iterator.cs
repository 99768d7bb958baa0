using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    using NativeIndexedMapOfHSensitive = global::avf;

    /// <summary>
    /// Indexed map of sensitive entities to sort the detected entities
    /// by depth in sensitive nested maps
    /// </summary>
    public sealed partial class SelectMgr_IndexedMapOfHSensitive : NativeObjectBase7
    {
        
        
        /// <summary>
        /// Iterator over items of the indexed map of sensitive entities
        /// </summary>
        public sealed class Iterator : NativeIteratorBase4
        {
            
            /// <summary>
            /// Wraps an existing native iterator without taking ownership, because is_owner is
            /// passed as false.
            /// </summary>
            public unsafe Iterator(NativeIndexedMapOfHSensitive.Iterator* nativeInstance) : 
                    base(nativeInstance, false)
            {
            }
            
            /// <summary>
            /// The caller decides through is_owner whether this wrapper owns the native iterator.
            /// </summary>
            public unsafe Iterator(NativeIndexedMapOfHSensitive.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool is_owner) : 
                    base(nativeInstance, is_owner)
            {
            }
            
            public unsafe NativeIndexedMapOfHSensitive.Iterator* NativeInstance
            {
                get
                {
                    // Casts the pointer stored by the base. Nothing is copied and the type is not
                    // checked.
                    return ((NativeIndexedMapOfHSensitive.Iterator*)(_NativeInstance));
                }
            }
        }
    }
}
