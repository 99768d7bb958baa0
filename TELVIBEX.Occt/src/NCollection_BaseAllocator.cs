/*
 * Wraps a native NCollection_BaseAllocator as a Standard_Transient and maps a raw allocator
 * pointer to the most specific managed wrapper class. CreateDowncasted asks Module1.ajbs whether
 * the instance matches each of five type descriptors in a fixed order. It builds the wrapper for
 * the first match and falls back to a plain NCollection_BaseAllocator. Lifetime handling is left
 * to the Standard_Transient base.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// <para>Base class for all allocators used in OCCT collections. </para>
    /// </summary>
    public unsafe class NCollection_BaseAllocator : global::TELVIBEX.Occt.Standard_Transient
    {
        protected NCollection_BaseAllocator() { }

        public NCollection_BaseAllocator(global::NCollection_BaseAllocator* nativeInstance):base((global::Standard_Transient*)nativeInstance)
        {
        }
        
        /// <summary>
        /// The bool is ignored; this overload behaves exactly like the single-argument one.
        /// </summary>
        public NCollection_BaseAllocator(global::NCollection_BaseAllocator* nativeInstance, bool ignored):base((global::Standard_Transient*)nativeInstance)
        {
        }
        public  global::NCollection_BaseAllocator* NativeInstance
        {
            get
            {
                // Casts the pointer stored by the Standard_Transient base back to the allocator
                // type.
                return (global::NCollection_BaseAllocator*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// <para>Create a downcasted object from a native instance. </para>
        /// </summary>
        public static TELVIBEX.Occt.NCollection_BaseAllocator CreateDowncasted(global::NCollection_BaseAllocator* instance)
        {
            if (instance == null)
            {
            // A null pointer yields null rather than an empty wrapper.
            return null;
            }

            
            // Checks run in this order and the first true result wins, so reordering them can
            // change which wrapper comes back for an instance matching more than one descriptor.
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.apcq()))
            {
                return new global::TELVIBEX.Occt.NCollection_AccAllocator((global::NCollection_AccAllocator*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.apcp()))
            {
                return new global::TELVIBEX.Occt.NCollection_AlignedAllocator((global::NCollection_AlignedAllocator*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.apco()))
            {
                return new global::TELVIBEX.Occt.NCollection_IncAllocator((global::NCollection_IncAllocator*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.apcn()))
            {
                return new global::TELVIBEX.Occt.NCollection_HeapAllocator((global::NCollection_HeapAllocator*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.apcm()))
            {
                return new global::TELVIBEX.Occt.NCollection_WinHeapAllocator((global::NCollection_WinHeapAllocator*)instance);
            }
            // No descriptor matched, but the pointer is still wrapped, as the base allocator type.
            return new TELVIBEX.Occt.NCollection_BaseAllocator((global::NCollection_BaseAllocator*) instance);
        }
        
    }
}
