using System;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// <para>Binding for class [GProp_VelGProps](https://dev.opencascade.org/doc/refman/html/class_g_prop___vel_g_props.html)</para>
    /// Describes functions to compute the global properties of
    /// volumes in the subsets of 3D space: Mass, CentreOfMass,
    /// StaticMoments, MomentOfInertia, RadiusOfGyration
    /// These are the main values required to describe the mechanical
    /// properties of assembly of objects. Computes the global properties
    /// of a solid defined by a parametric surface.
    /// Mass, CentreOfMass, StaticMoments,
    /// MomentOfInertia, RadiusOfGyration
    /// Calculation of global properties in 3d space.
    /// The density is taken as constant and equal to one, you can evaluate the
    /// global properties and divide by the mass to obtain the real density.
    /// </remarks>
    public unsafe sealed partial class GProp_VelGProps : GProp_GProps
    {
        /// <summary>
        /// The cast assumes the native object is a GProp_VelGProps.
        /// </summary>
        public global::GProp_VelGProps* NativeInstance =>
            ((global::GProp_VelGProps*)_NativeInstance);

        /// <summary>
        /// Computes the global properties of a torus.
        /// </summary>
        public void Perform(gp_Torus S, double Teta1, double Teta2, double Alpha1, double Alpha2)
        {
            // These overloads compute volume properties. GProp_SelGProps takes the same arguments
            // and computes surface properties.
            ffihost_Occt_GProp_VelGProps_Perform(((global::GProp_VelGProps*)_NativeInstance), S.NativeInstance, Teta1, Teta2, Alpha1, Alpha2);
            GC.KeepAlive(this);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.GProp_VelGProps.Perform(gp_Torus, double, double, double, double)"/>
        public void Perform(gp_Sphere S, double Teta1, double Teta2, double Alpha1, double Alpha2)
        {
            // Teta and Alpha bound the angular ranges of the region measured.
            ffihost_Occt_GProp_VelGProps_Perform(((global::GProp_VelGProps*)_NativeInstance), S.NativeInstance, Teta1, Teta2, Alpha1, Alpha2);
            GC.KeepAlive(this);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.GProp_VelGProps.Perform(gp_Torus, double, double, double, double)"/>
        public void Perform(gp_Cone S, double Alpha1, double Alpha2, double Z1, double Z2)
        {
            // Order is angles Alpha1 to Alpha2, then heights Z1 to Z2, unlike the torus and
            // sphere.
            ffihost_Occt_GProp_VelGProps_Perform(((global::GProp_VelGProps*)_NativeInstance), S.NativeInstance, Alpha1, Alpha2, Z1, Z2);
            GC.KeepAlive(this);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.GProp_VelGProps.Perform(gp_Torus, double, double, double, double)"/>
        public void Perform(gp_Cylinder S, double Alpha1, double Alpha2, double Z1, double Z2)
        {
            // Same angle-then-height order as the cone.
            ffihost_Occt_GProp_VelGProps_Perform(((global::GProp_VelGProps*)_NativeInstance), S.NativeInstance, Alpha1, Alpha2, Z1, Z2);
            GC.KeepAlive(this);
        }

    }
}
