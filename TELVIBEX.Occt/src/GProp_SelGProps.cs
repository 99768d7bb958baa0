using System;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// <para>Binding for class [GProp_SelGProps](https://dev.opencascade.org/doc/refman/html/class_g_prop___sel_g_props.html)</para>
    /// Describes functions to compute the global properties of
    /// surfaces: Mass, CentreOfMass, StaticMoments, MomentOfInertia,
    /// RadiusOfGyration These are the main values required to describe
    /// the mechanical properties of assembly of objects. Computes the
    /// global properties of a solid defined by a parametric surface.
    /// Mass, CentreOfMass, StaticMoments,
    /// MomentOfInertia, RadiusOfGyration
    /// Calculation of global properties in 3d space.
    /// The density is taken as constant and equal to one, you can evaluate the
    /// global properties and divide by the mass to obtain the real density.
    /// </remarks>
    public unsafe sealed partial class GProp_SelGProps : GProp_GProps
    {
        /// <summary>
        /// The cast assumes the native object is a GProp_SelGProps.
        /// </summary>
        public global::GProp_SelGProps* NativeInstance =>
            ((global::GProp_SelGProps*)_NativeInstance);

        /// <summary>
        /// Computes the global properties of a torus.
        /// </summary>
        public void Perform(gp_Torus S, double Teta1, double Teta2, double Alpha1, double Alpha2)
        {
            // Teta1 to Teta2 and Alpha1 to Alpha2 bound the two angular parameters of the surface
            // patch measured.
            ffihost_Occt_GProp_SelGProps_Perform(((global::GProp_SelGProps*)_NativeInstance), S.NativeInstance, Teta1, Teta2, Alpha1, Alpha2);
            GC.KeepAlive(this);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.GProp_SelGProps.Perform(gp_Torus, double, double, double, double)"/>
        public void Perform(gp_Sphere S, double Teta1, double Teta2, double Alpha1, double Alpha2)
        {
            // Same argument order as the torus: the Teta range first, then the Alpha range.
            ffihost_Occt_GProp_SelGProps_Perform(((global::GProp_SelGProps*)_NativeInstance), S.NativeInstance, Teta1, Teta2, Alpha1, Alpha2);
            GC.KeepAlive(this);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.GProp_SelGProps.Perform(gp_Torus, double, double, double, double)"/>
        public void Perform(gp_Cone S, double Alpha1, double Alpha2, double Z1, double Z2)
        {
            // Argument order differs from torus and sphere: the angular range Alpha1 to Alpha2
            // comes first, then the height range Z1 to Z2.
            ffihost_Occt_GProp_SelGProps_Perform(((global::GProp_SelGProps*)_NativeInstance), S.NativeInstance, Alpha1, Alpha2, Z1, Z2);
            GC.KeepAlive(this);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.GProp_SelGProps.Perform(gp_Torus, double, double, double, double)"/>
        public void Perform(gp_Cylinder S, double Alpha1, double Alpha2, double Z1, double Z2)
        {
            // As for the cone, the angles come first, then the heights along the axis.
            ffihost_Occt_GProp_SelGProps_Perform(((global::GProp_SelGProps*)_NativeInstance), S.NativeInstance, Alpha1, Alpha2, Z1, Z2);
            GC.KeepAlive(this);
        }

    }
}
