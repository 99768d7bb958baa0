using System;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// <para>Binding for class [GProp_CelGProps](https://dev.opencascade.org/doc/refman/html/class_g_prop___cel_g_props.html)</para>
    /// Describes functions to compute the global properties of
    /// curves: Mass, CentreOfMass, StaticMoments,
    /// MomentOfInertia,RadiusOfGyration. These are the main values
    /// required to describe the mechanical properties of assembly of
    /// objects. Computes the global properties of analytical curves. Mass,
    /// CentreOfMass, StaticMoments, MomentOfInertia, RadiusOfGyration
    /// Calculation of global properties in 3d space.
    /// The density is taken as constant and equal to one, you can evaluate the
    /// global properties and divide by the mass to obtain the real density.
    /// </remarks>
    public unsafe sealed partial class GProp_CelGProps : GProp_GProps
    {
        /// <summary>
        /// The cast is valid only if the stored pointer really refers to a native GProp_CelGProps.
        /// </summary>
        public global::GProp_CelGProps* NativeInstance =>
            ((global::GProp_CelGProps*)_NativeInstance);

        /// <summary>
        /// Calculates the global properties of an analytical curve.
        /// </summary>
        public void Perform(gp_Lin C, double U1, double U2)
        {
            // U1 and U2 bound the parameter range on the line. The result covers only the segment
            // between them.
            ffihost_Occt_GProp_CelGProps_Perform(((global::GProp_CelGProps*)_NativeInstance), C.NativeInstance, U1, U2);
            GC.KeepAlive(this);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.GProp_CelGProps.Perform(gp_Lin, double, double)"/>
        public void Perform(gp_Circ C, double U1, double U2)
        {
            // For a circle, U1 and U2 are angles in the circle's parameter range. The result
            // covers the arc between them.
            ffihost_Occt_GProp_CelGProps_Perform(((global::GProp_CelGProps*)_NativeInstance), C.NativeInstance, U1, U2);
            GC.KeepAlive(this);
        }

    }
}
