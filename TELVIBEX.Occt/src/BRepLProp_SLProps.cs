using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// <para>Local properties of a surface.</para>
    /// </summary>
    public sealed class BRepLProp_SLProps : NativeSurfacePropsBase
    {
        /// <see cref="BRepLProp_SLProps"/>
        public unsafe BRepLProp_SLProps(ref global::BRepLProp_SLProps nativeInstance) : base((global::BRepLProp_SLProps*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <see cref="BRepLProp_SLProps"/>
        public unsafe BRepLProp_SLProps(global::BRepLProp_SLProps* nativeInstance) : base(nativeInstance, true)
        {
        }

        /// <summary>
        /// Typed view of the base pointer. It is null after disposal, so every member below
        /// requires a live wrapper.
        /// </summary>
        public unsafe global::BRepLProp_SLProps* NativeInstance
        {
            get
            {
                return (global::BRepLProp_SLProps*) _NativeInstance;
            }
        }

        /// <summary>
        /// <para>Initializes the Surface.</para>
        /// </summary>
        public unsafe void SetSurface(BRepAdaptor_Surface S)
        {
            Module1.aljz(_NativeInstance, S.NativeInstance);
            
            // Holds this wrapper alive across the native call so the finalizer cannot release the
            // instance mid-call.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Initializes the evaluator on the Surface. <c>U</c>, <c>V</c> are tested knowing that <c>U1 &lt;= U &lt;= U2</c> <c>V1 &lt;= V &lt;= V2</c></para>
        /// </summary>
        public unsafe void SetParameters(double U, double V)
        {
            // Per the summary, U and V are expected within U1..U2 and V1..V2 of the surface set by
            // SetSurface.
            Module1.aljy(_NativeInstance, U, V);
            
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Returns Standard_True if the tangent along U is defined. In degenerated cases, for example if the derivatives are n ot continuous, the normal can't be computed.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsTangentUDefined()
        {
            bool ret = Module1.aljr(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Returns TRUE if the tangent along V is defined. In degenerated cases, for example if the derivatives are n ot continuous, the normal can't be computed.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsTangentVDefined()
        {
            bool ret = Module1.aljp(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Returns TRUE if the normal is defined. In degenerated cases the normal can't be computed.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsNormalDefined()
        {
            bool ret = Module1.aljn(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Returns Standard_True if the curvature is defined. For example is the normal is not defined the curvature is not defined.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsCurvatureDefined()
        {
            // Per the summary, curvature depends on the normal. An undefined normal therefore
            // means an undefined curvature.
            bool ret = Module1.aljl(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Returns TRUE if the Surface is umbilic at the current parameters.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsUmbilic()
        {
            // At an umbilic point the maximum and minimum curvature coincide, so the principal
            // directions are not unique.
            bool ret = Module1.aljk(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Returns the maximum curvature.</para>
        /// </summary>
        public unsafe double MaxCurvature()
        {
            // The curvature values describe the point set by SetParameters. Check
            // IsCurvatureDefined before relying on them.
            double ret = Module1.aljj(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Returns the minimum curvature.</para>
        /// </summary>
        public unsafe double MinCurvature()
        {
            double ret = Module1.alji(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Returns the mean curvature.</para>
        /// </summary>
        public unsafe double MeanCurvature()
        {
            // Mean curvature is the average of the principal curvatures. For example, max 2 and
            // min 0.5 give 1.25.
            double ret = Module1.aljg(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Returns the gaussian curvature.</para>
        /// </summary>
        public unsafe double GaussianCurvature()
        {
            // Gaussian curvature is the product of the principal curvatures. For example, max 2
            // and min 0.5 give 1. A negative value marks a saddle point.
            double ret = Module1.aljf(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }
    }
}
