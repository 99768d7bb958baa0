/*
 * Wraps a native type filter; its factory picks the managed subclass that matches the native
 * object.
 */
namespace TELVIBEX.Occt
{
    public unsafe partial class AIS_TypeFilter : SelectMgr_Filter
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_TypeFilter(global::AIS_TypeFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
        {
        }

        public global::AIS_TypeFilter* NativeInstance
        {
            get { return (global::AIS_TypeFilter*)_NativeInstance; }
        }

        public static AIS_TypeFilter CreateDowncasted(global::AIS_TypeFilter* instance)
        {
            if (instance == null)
            {
                return null;
            }
            // If Module1.ajbs returns true for the instance and the signature filter type
            // descriptor, the result is an AIS_SignatureFilter. Any other non-null pointer becomes
            // a plain AIS_TypeFilter, and null stays null.
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.SignatureFilter_TypeDescriptor()))
            {
                return new AIS_SignatureFilter((global::AIS_SignatureFilter*)instance);
            }
            return new AIS_TypeFilter(instance);
        }
    }
}
