using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wraps a native wire-compatibility tool; call Init with the sections, then Perform, then
    /// query IsDone and GetStatus.
    /// </summary>
    public sealed class BRepFill_CompatibleWires : CompatibleWiresHandleBase
    {
        /// <summary>
        /// Borrows the native instance: the wrapper does not own it and never deletes it on dispose
        /// or finalize.
        /// </summary>
        public unsafe BRepFill_CompatibleWires(global::BRepFill_CompatibleWires* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe BRepFill_CompatibleWires(global::BRepFill_CompatibleWires* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepFill_CompatibleWires* NativeInstance => _NativeInstance;

        /// <summary>
        /// <para>Wires will be put in compatibility in order to minimize the deformations of Wire ’i’+1 due to wire ’i’.</para>
        /// </summary>
        public unsafe void Init(TopTools_SequenceOfShape Sections)
        {
            Module1.ajbh(_NativeInstance, Sections.NativeInstance);
            // Keeps this wrapper reachable until the native call returns, so the finalizer cannot
            // delete the native object mid-call.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Indicates the percent to check the ordering of starting points. This is a percent of UMax, -starting point are to an enough small percent to ensure no degeneracy</para>
        /// </summary>
        public unsafe void SetPercent()
        {
            // Uses 0.01 as the percent of UMax when no value is given.
            Module1.ajbg(_NativeInstance, 0.01);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Indicates the percent to check the ordering of starting points. This is a percent of UMax, -starting point are to an enough small percent to ensure no degeneracy</para>
        /// </summary>
        public unsafe void SetPercent(double percent)
        {
            Module1.ajbg(_NativeInstance, percent);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Forces the defaults Additional routines if <WithRotation> is False performs only the computation of parameters If <WithRotation> is True then performs also the re-ordering of parameters and, if necessary, the re-ordering of Edges in each Wire and the vertices of each Edge.</para>
        /// </summary>
        public unsafe void Perform()
        {
            // Defaults WithRotation to true, so edges and vertices may also be re-ordered.
            Module1.ajbf(_NativeInstance, true);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Forces the defaults Additional routines if <WithRotation> is False performs only the computation of parameters If <WithRotation> is True then performs also the re-ordering of parameters and, if necessary, the re-ordering of Edges in each Wire and the vertices of each Edge.</para>
        /// </summary>
        public unsafe void Perform([MarshalAs(UnmanagedType.U1)] bool WithRotation)
        {
            Module1.ajbf(_NativeInstance, WithRotation);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Returns True if all has been correctly done, False if a problem occured during the analysis of shapes.-Remember that: -an analyse to perform some computations that could have failed or need to complete its computations later is done on the wires</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            var __ret = Module1.ajbe(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// <para>Get the status resulting of analyse</para>
        /// </summary>
        public unsafe BRepFill_ThruSectionErrorStatus GetStatus()
        {
            // The status is read straight from byte offset 68 of the native object rather than
            // through a call, so it holds only while the native class layout keeps that int field
            // there.
            var intResult = *(int*)((nint)_NativeInstance + 68);
            GC.KeepAlive(this);
            return (BRepFill_ThruSectionErrorStatus)intResult;
        }

        /// <summary>
        /// <para>returns true if the first section is degenerated</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDegeneratedFirstSection()
        {
            var __ret = Module1.ajba(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// <para>returns true if the last section is degenerated</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDegeneratedLastSection()
        {
            var __ret = Module1.ajaz(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
