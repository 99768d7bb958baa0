using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    
    
    /// <summary>
    /// Action map ('main/hand' -> action -> shortcut) for VR action bind.
    /// It's designed to be filled once at startup via AddActionBinding() and used as read-only since next frames.
    /// </summary>
    public sealed partial class Aspect_XRActionMap : CollectionBase
    {
        
        
        /// <summary>
        /// Iterator over items of action bindings
        /// </summary>
        public sealed class Iterator : CollectionIteratorBase
        {
            
            /// <summary>
            /// Wraps the native iterator without owning it, because false is passed as is_owner.
            /// </summary>
            public unsafe Iterator(NativeCollection.Iterator* nativeInstance) : 
                    base(nativeInstance, false)
            {
            }
            
            /// <summary>
            /// The caller chooses through is_owner whether the native iterator is owned.
            /// </summary>
            public unsafe Iterator(NativeCollection.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool is_owner) : 
                    base(nativeInstance, is_owner)
            {
            }
            
            public unsafe NativeCollection.Iterator* NativeInstance
            {
                get
                {
                    // Casts the base's stored pointer. Nothing is copied or validated.
                    return ((NativeCollection.Iterator*)(_NativeInstance));
                }
            }
        }
    }
}
