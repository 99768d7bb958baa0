using System.Runtime.CompilerServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// <para>Binding for class [GProp_PGProps](https://dev.opencascade.org/doc/refman/html/class_g_prop___p_g_props.html)</para>
    /// Describes functions to determine the global properties of points.
    /// These are:
    /// - the length (LinearMass),
    /// - the sum of coordinates for each axis of the set of points (LinearStaticMoments),
    /// - the sum of  (x * x, y * y, z * z) and (x * y, x * z, y * z) for each point (x, y, z) (LinearMomentOfInertia).
    /// </remarks>
    public unsafe sealed partial class GProp_PGProps : GProp_GProps
    {
        /// <summary>
        /// Valid only when the stored pointer refers to a native GProp_PGProps. Other types
        /// reinterpreted here are misread.
        /// </summary>
        public global::GProp_PGProps* NativeInstance =>
            ((global::GProp_PGProps*)_NativeInstance);
    }
}
