/*
 * Wraps native surface adaptors and picks a managed type for a given native pointer. The base
 * factory calls Module1.ajbs with the pointer and the value from Module1.anva, then with the value
 * from Module1.anuz, and builds the subclass that matches. The subclasses' own factories skip
 * these tests. Each subclass constructor passes its pointer up to Adaptor3d_Surface, so all three
 * share one stored pointer and each NativeInstance only casts it.
 */
using System.Runtime.CompilerServices;
using opencascade;


namespace TELVIBEX.Occt
{
    public unsafe partial class GeomAdaptor_Surface : Adaptor3d_Surface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe GeomAdaptor_Surface(global::GeomAdaptor_Surface* nativeInstance) : base((global::Adaptor3d_Surface*)nativeInstance)
        {
        }

        internal global::GeomAdaptor_Surface* NativeInstance => (global::GeomAdaptor_Surface*) _NativeInstance;
                internal static new GeomAdaptor_Surface CreateDowncasted(global::GeomAdaptor_Surface* instance)
                {
                    // A null pointer yields a null wrapper, not an empty one.
                    if (null == instance)
                    {
                        return default;
                    }

                    // The tests run in order and the first match wins. A pointer that passes the
                    // anva test becomes a linear-extrusion wrapper whatever the anuz test would
                    // say.
                    if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anva()))
                    {
                        return new GeomAdaptor_SurfaceOfLinearExtrusion((global::GeomAdaptor_SurfaceOfLinearExtrusion*) instance);
                    }
                    else if (Module1.ajbs((global::Standard_Transient*) instance, Module1.anuz()))
                    {
                        return new GeomAdaptor_SurfaceOfRevolution((global::GeomAdaptor_SurfaceOfRevolution*) instance);
                    }
                    // Neither test matched, so the base wrapper is built.
                    return new GeomAdaptor_Surface(instance);
                }
    }
    public sealed unsafe partial class GeomAdaptor_SurfaceOfLinearExtrusion : GeomAdaptor_Surface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe GeomAdaptor_SurfaceOfLinearExtrusion(global::GeomAdaptor_SurfaceOfLinearExtrusion* nativeInstance) : base((global::GeomAdaptor_Surface*)nativeInstance)
        {
        }

        public global::GeomAdaptor_SurfaceOfLinearExtrusion* NativeInstance => (global::GeomAdaptor_SurfaceOfLinearExtrusion*) _NativeInstance;
        /// <summary>
        /// No test is made here, so the caller must already know the pointer's native type.
        /// </summary>
        public static new GeomAdaptor_SurfaceOfLinearExtrusion CreateDowncasted(global::GeomAdaptor_SurfaceOfLinearExtrusion* instance)
        {
            return new GeomAdaptor_SurfaceOfLinearExtrusion(instance);
        }
    }
    public sealed unsafe partial class GeomAdaptor_SurfaceOfRevolution : GeomAdaptor_Surface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe GeomAdaptor_SurfaceOfRevolution(global::GeomAdaptor_SurfaceOfRevolution* nativeInstance) : base((global::GeomAdaptor_Surface*)nativeInstance)
        {
        }

        public global::GeomAdaptor_SurfaceOfRevolution* NativeInstance => (global::GeomAdaptor_SurfaceOfRevolution*) _NativeInstance;
                /// <summary>
                /// Builds the wrapper directly from the pointer, with no test of its type.
                /// </summary>
                public static new GeomAdaptor_SurfaceOfRevolution CreateDowncasted(global::GeomAdaptor_SurfaceOfRevolution* instance)
                {
                    return new GeomAdaptor_SurfaceOfRevolution(instance);
                }
    }
}
