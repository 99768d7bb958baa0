using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public unsafe partial class BRepGProp
    {
        /// <summary>
        /// Calulate the linear properties.
        /// </summary>
        public static void LinearProperties(TopoDS_Shape S, GProp_GProps LProps)
        {
            // Both flags are false: shared sub-shapes count each time they occur, and exact
            // geometry is used rather than a mesh.
            ffihost_Occt_BRepGProp_LinearProperties(S.NativeInstance, LProps.NativeInstance, false, false);
        }

        /// <summary>
        /// Calculates the linear properties of a shape into LProps.
        /// If SkipShared is true, shared sub-shapes are taken into account only once.
        /// </summary>
        public static void LinearProperties(TopoDS_Shape S, GProp_GProps LProps, [MarshalAs(UnmanagedType.U1)] bool SkipShared)
        {
            // Exact geometry is always used here, never the triangulation.
            ffihost_Occt_BRepGProp_LinearProperties(S.NativeInstance, LProps.NativeInstance, SkipShared, false);
        }

        /// <summary>
        /// Calculates the linear properties of a shape into LProps.
        /// If UseTriangulation is true, the properties are computed on the polygons of the mesh.
        /// </summary>
        public static void LinearProperties(TopoDS_Shape S, GProp_GProps LProps, [MarshalAs(UnmanagedType.U1)] bool SkipShared, [MarshalAs(UnmanagedType.U1)] bool UseTriangulation)
        {
            // UseTriangulation measures mesh polygons. The result then depends on how the shape
            // was meshed.
            ffihost_Occt_BRepGProp_LinearProperties(S.NativeInstance, LProps.NativeInstance, SkipShared, UseTriangulation);
        }

        /// <summary>
        /// Calulate the surfaces properties.
        /// </summary>
        public static double SurfaceProperties(TopoDS_Shape S, GProp_GProps SProps, double Eps)
        {
            // Eps is the requested relative error. The returned value is the error the native
            // computation reports reaching. SkipShared is false.
            double __ret = ffihost_Occt_BRepGProp_SurfaceProperties(S.NativeInstance, SProps.NativeInstance, Eps, false);
            return __ret;
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.SurfaceProperties(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, double)"/>
        public static double SurfaceProperties(TopoDS_Shape S, GProp_GProps SProps, double Eps, [MarshalAs(UnmanagedType.U1)] bool SkipShared)
        {
            // With SkipShared true, a face shared by two shells adds to SProps once instead of
            // twice.
            double __ret = ffihost_Occt_BRepGProp_SurfaceProperties(S.NativeInstance, SProps.NativeInstance, Eps, SkipShared);
            return __ret;
        }

        /// <summary>
        /// Calulate the surfaces properties.
        /// </summary>
        public static void SurfaceProperties(TopoDS_Shape S, GProp_GProps SProps)
        {
            // Overloads without Eps return nothing, so no error estimate is available from them.
            ffihost_Occt_BRepGProp_SurfaceProperties(S.NativeInstance, SProps.NativeInstance, false, false);
        }

        /// <summary>
        /// Calulate the surfaces properties.
        /// </summary>
        public static void SurfaceProperties(TopoDS_Shape S, GProp_GProps SProps, [MarshalAs(UnmanagedType.U1)] bool SkipShared)
        {
            // SkipShared is passed through, and triangulation is not used.
            ffihost_Occt_BRepGProp_SurfaceProperties(S.NativeInstance, SProps.NativeInstance, SkipShared, false);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.SurfaceProperties(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, bool)"/>
        public static void SurfaceProperties(TopoDS_Shape S, GProp_GProps SProps, [MarshalAs(UnmanagedType.U1)] bool SkipShared, [MarshalAs(UnmanagedType.U1)] bool UseTriangulation)
        {
            // With UseTriangulation true, area comes from the mesh rather than the exact surfaces.
            ffihost_Occt_BRepGProp_SurfaceProperties(S.NativeInstance, SProps.NativeInstance, SkipShared, UseTriangulation);
        }

        /// <summary>
        /// Calulate the volume properties.
        /// </summary>
        public static double VolumeProperties(TopoDS_Shape S, GProp_GProps VProps, double Eps)
        {
            // Eps is the requested relative error. The return is the reached error. OnlyClosed and
            // SkipShared are both false.
            double __ret = ffihost_Occt_BRepGProp_VolumeProperties(S.NativeInstance, VProps.NativeInstance, Eps, false, false);
            return __ret;
        }

        /// <summary>
        /// Calulate the volume properties.
        /// </summary>
        public static double VolumeProperties(TopoDS_Shape S, GProp_GProps VProps, double Eps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed)
        {
            // With OnlyClosed true, open shells add no volume. With it false, they are integrated
            // as well.
            double __ret = ffihost_Occt_BRepGProp_VolumeProperties(S.NativeInstance, VProps.NativeInstance, Eps, OnlyClosed, false);
            return __ret;
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.VolumeProperties(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, double, bool)"/>
        public static double VolumeProperties(TopoDS_Shape S, GProp_GProps VProps, double Eps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed, [MarshalAs(UnmanagedType.U1)] bool SkipShared)
        {
            // The flags follow Eps in a fixed order: OnlyClosed, then SkipShared. Swapping them
            // compiles silently, because both are bool.
            double __ret = ffihost_Occt_BRepGProp_VolumeProperties(S.NativeInstance, VProps.NativeInstance, Eps, OnlyClosed, SkipShared);
            return __ret;
        }

        /// <summary>
        /// Calulate the volume properties.
        /// </summary>
        public static void VolumeProperties(TopoDS_Shape S, GProp_GProps VProps)
        {
            // No Eps, so there is no error estimate. All three flags are false.
            ffihost_Occt_BRepGProp_VolumeProperties(S.NativeInstance, VProps.NativeInstance, false, false, false);
        }

        /// <summary>
        /// Calulate the volume properties.
        /// </summary>
        public static void VolumeProperties(TopoDS_Shape S, GProp_GProps VProps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed)
        {
            // OnlyClosed is passed through. Shared sub-shapes count each time they occur, and
            // exact geometry is used.
            ffihost_Occt_BRepGProp_VolumeProperties(S.NativeInstance, VProps.NativeInstance, OnlyClosed, false, false);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.VolumeProperties(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, bool)"/>
        public static void VolumeProperties(TopoDS_Shape S, GProp_GProps VProps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed, [MarshalAs(UnmanagedType.U1)] bool SkipShared)
        {
            // Triangulation stays off. Only the order OnlyClosed, SkipShared matters here.
            ffihost_Occt_BRepGProp_VolumeProperties(S.NativeInstance, VProps.NativeInstance, OnlyClosed, SkipShared, false);
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.VolumeProperties(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, bool)"/>
        public static void VolumeProperties(TopoDS_Shape S, GProp_GProps VProps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed, [MarshalAs(UnmanagedType.U1)] bool SkipShared, [MarshalAs(UnmanagedType.U1)] bool UseTriangulation)
        {
            // The flags are positional bools in the order OnlyClosed, SkipShared,
            // UseTriangulation. A misordered call still compiles.
            ffihost_Occt_BRepGProp_VolumeProperties(S.NativeInstance, VProps.NativeInstance, OnlyClosed, SkipShared, UseTriangulation);
        }

        /// <summary>
        /// Calculates the volume properties of a shape with the Gauss-Kronrod integration,
        /// using a relative error of 1.0E-03.
        /// </summary>
        public static double VolumePropertiesGK(TopoDS_Shape S, GProp_GProps VProps)
        {
            // A relative error of 1.0E-03 means a volume near 1000 is accurate to about ±1. All
            // flags are off.
            double __ret = ffihost_Occt_BRepGProp_VolumePropertiesGK(S.NativeInstance, VProps.NativeInstance, 1.0E-03, false, false, false, false, false);
            return __ret;
        }

        /// <summary>
        /// Calculates the volume properties of a shape with the Gauss-Kronrod integration.
        /// Parameters:
        /// - S - shape to be processed;
        /// - VProps - properties of the shape;
        /// - Eps - relative error of the computation;
        /// - OnlyClosed - if TRUE then only closed shells are taken into account;
        /// - IsUseSpan - if TRUE then the integration is done over spans;
        /// - CGFlag - if TRUE then only the center of mass is computed;
        /// - IFlag - if TRUE then only the inertia is computed;
        /// - SkipShared - if TRUE then shared sub-shapes are taken into account only once.
        /// </summary>
        public static double VolumePropertiesGK(TopoDS_Shape S, GProp_GProps VProps, double Eps)
        {
            // The trailing flags stay false, so the full volume, centre and inertia are integrated
            // over whole faces.
            double __ret = ffihost_Occt_BRepGProp_VolumePropertiesGK(S.NativeInstance, VProps.NativeInstance, Eps, false, false, false, false, false);
            return __ret;
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.VolumePropertiesGK(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, double)"/>
        public static double VolumePropertiesGK(TopoDS_Shape S, GProp_GProps VProps, double Eps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed)
        {
            // Only OnlyClosed is set. Spans, partial results and shared-shape skipping stay off.
            double __ret = ffihost_Occt_BRepGProp_VolumePropertiesGK(S.NativeInstance, VProps.NativeInstance, Eps, OnlyClosed, false, false, false, false);
            return __ret;
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.VolumePropertiesGK(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, double)"/>
        public static double VolumePropertiesGK(TopoDS_Shape S, GProp_GProps VProps, double Eps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed, [MarshalAs(UnmanagedType.U1)] bool IsUseSpan)
        {
            // IsUseSpan true integrates span by span instead of over each face as a whole.
            double __ret = ffihost_Occt_BRepGProp_VolumePropertiesGK(S.NativeInstance, VProps.NativeInstance, Eps, OnlyClosed, IsUseSpan, false, false, false);
            return __ret;
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.VolumePropertiesGK(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, double)"/>
        public static double VolumePropertiesGK(TopoDS_Shape S, GProp_GProps VProps, double Eps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed, [MarshalAs(UnmanagedType.U1)] bool IsUseSpan, [MarshalAs(UnmanagedType.U1)] bool CGFlag)
        {
            // CGFlag true limits the work to the centre of mass, so inertia in VProps is not
            // computed.
            double __ret = ffihost_Occt_BRepGProp_VolumePropertiesGK(S.NativeInstance, VProps.NativeInstance, Eps, OnlyClosed, IsUseSpan, CGFlag, false, false);
            return __ret;
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.VolumePropertiesGK(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, double)"/>
        public static double VolumePropertiesGK(TopoDS_Shape S, GProp_GProps VProps, double Eps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed, [MarshalAs(UnmanagedType.U1)] bool IsUseSpan, [MarshalAs(UnmanagedType.U1)] bool CGFlag, [MarshalAs(UnmanagedType.U1)] bool IFlag)
        {
            // IFlag true limits the work to inertia. The flag order is OnlyClosed, IsUseSpan,
            // CGFlag, IFlag, then SkipShared, all bool.
            double __ret = ffihost_Occt_BRepGProp_VolumePropertiesGK(S.NativeInstance, VProps.NativeInstance, Eps, OnlyClosed, IsUseSpan, CGFlag, IFlag, false);
            return __ret;
        }

        /// <inheritdoc cref="TELVIBEX.Occt.BRepGProp.VolumePropertiesGK(TELVIBEX.Occt.TopoDS_Shape, TELVIBEX.Occt.GProp_GProps, double)"/>
        public static double VolumePropertiesGK(TopoDS_Shape S, GProp_GProps VProps, double Eps, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed, [MarshalAs(UnmanagedType.U1)] bool IsUseSpan, [MarshalAs(UnmanagedType.U1)] bool CGFlag, [MarshalAs(UnmanagedType.U1)] bool IFlag, [MarshalAs(UnmanagedType.U1)] bool SkipShared)
        {
            // All eight settings are passed explicitly. The shorter overloads fill the trailing
            // ones with false.
            double __ret = ffihost_Occt_BRepGProp_VolumePropertiesGK(S.NativeInstance, VProps.NativeInstance, Eps, OnlyClosed, IsUseSpan, CGFlag, IFlag, SkipShared);
            return __ret;
        }

    }
}
