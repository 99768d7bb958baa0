/*
 * Wraps a native signature filter pointer as a type filter subclass; one place that creates it is
 * AIS_TypeFilter.CreateDowncasted.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_SignatureFilter : AIS_TypeFilter
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe AIS_SignatureFilter(global::AIS_SignatureFilter* nativeInstance) : base((global::AIS_TypeFilter*)nativeInstance)
        {
        }

        /// <summary>
        /// new hides the base class NativeInstance, so callers holding this type get the signature
        /// filter pointer type.
        /// </summary>
        internal new global::AIS_SignatureFilter* NativeInstance
        {
            get { return (global::AIS_SignatureFilter*)_NativeInstance; }
        }

        internal static AIS_SignatureFilter CreateDowncasted(global::AIS_SignatureFilter* instance)
        {
            return new AIS_SignatureFilter(instance);
        }
    }
}
