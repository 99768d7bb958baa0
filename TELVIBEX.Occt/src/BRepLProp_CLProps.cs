using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// <para>Local properties of a curve.</para>
    /// </summary>
    public sealed class BRepLProp_CLProps : CLPropsHandle
    {
        /// <see cref="BRepLProp_CLProps"/>
        public unsafe BRepLProp_CLProps(ref global::BRepLProp_CLProps nativeInstance) : base((global::BRepLProp_CLProps*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <see cref="BRepLProp_CLProps"/>
        public unsafe BRepLProp_CLProps(global::BRepLProp_CLProps* nativeInstance) : base(nativeInstance, true)
        {
        }

        /// <summary>
        /// Typed view of the base pointer. It is null once the wrapper is disposed, so no member
        /// below may be used after disposal.
        /// </summary>
        public unsafe global::BRepLProp_CLProps* NativeInstance
        {
            get
            {
                return (global::BRepLProp_CLProps*) _NativeInstance;
            }
        }

        /// <summary>
        /// <para>Initializes the local properties of the curve. <c>U</c> is tested knowing that <c>U1 &lt;= U &lt;= U2</c></para>
        /// </summary>
        public unsafe void SetParameter(double U)
        {
            // Per the summary, U is expected to lie within the curve's parameter range U1..U2.
            Module1.alkr(_NativeInstance, U);
            
            // Keeps this wrapper reachable until the native call returns, so the finalizer cannot
            // free the instance while it is in use.
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Initializes the local properties of the curve.</para>
        /// </summary>
        public unsafe void SetCurve(BRepAdaptor_Curve C)
        {
            Module1.alkq(_NativeInstance, C.NativeInstance);
            
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Returns True if the tangent is defined.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsTangentDefined()
        {
            bool ret = Module1.alkl(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Returns the curvature.</para>
        /// </summary>
        public unsafe double Curvature()
        {
            double ret = Module1.alkj(_NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }
    }
}
