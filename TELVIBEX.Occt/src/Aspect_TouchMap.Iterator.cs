/*
 * Wraps a native touch-map iterator pointer in a managed object: both constructors hand the
 * pointer and an ownership flag to the base class, and NativeInstance reads it back as the typed
 * native iterator.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Touch points indexed by ID
    /// </summary>
    public sealed partial class Aspect_TouchMap : NativeContainerBase
    {
        
        
        /// <summary>
        /// Iterator over touch points
        /// </summary>
        public sealed class Iterator : NativeIteratorBase7
        {
            
            /// <summary>
            /// Passes false as the ownership flag, so this wrapper is created as non-owner of the
            /// iterator.
            /// </summary>
            public unsafe Iterator(NativeContainer.Iterator* nativeInstance) : 
                    base(nativeInstance, false)
            {
            }
            
            public unsafe Iterator(NativeContainer.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool is_owner) : 
                    base(nativeInstance, is_owner)
            {
            }
            
            public unsafe NativeContainer.Iterator* NativeInstance
            {
                get
                {
                    // Reinterprets the pointer held by the base class as the typed iterator
                    // pointer.
                    return ((NativeContainer.Iterator*)(_NativeInstance));
                }
            }
        }
    }
}
