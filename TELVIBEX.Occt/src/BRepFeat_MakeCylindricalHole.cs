using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;
using System.Linq;


namespace TELVIBEX.Occt
{
    public sealed partial class BRepFeat_MakeCylindricalHole : TELVIBEX.Occt.BRepFeat_Builder
    {
        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepFeat_MakeCylindricalHole* NativeInstance
        {
            get
            {
                // Reinterprets the base pointer; valid only while the wrapped object is a
                // cylindrical-hole builder.
                return (global::BRepFeat_MakeCylindricalHole*)this._NativeInstance;
            }
        }
        #region Methods
        /// <summary>
        /// Creates a cylindrical hole from <PFrom> to
        /// <PTo> using <WithControl> to control the
        /// position of the shape of the tool with
        /// respect to the basis shape.
        /// </summary>
        public unsafe void Perform(System.Double Radius, System.Double PFrom, System.Double PTo)
        {
            // This overload passes true for WithControl, so control is on unless the caller says
            // otherwise.
            NativePerform2((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance, Radius, PFrom, PTo, true);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a cylindrical hole from <PFrom> to
        /// <PTo> using <WithControl> to control the
        /// position of the shape of the tool with
        /// respect to the basis shape.
        /// </summary>
        public unsafe void Perform(System.Double Radius, System.Double PFrom, System.Double PTo, [MarshalAs(UnmanagedType.U1)] bool WithControl)
        {
            // Radius, PFrom and PTo go to native code unchecked; a zero or negative radius is not
            // rejected here.
            NativePerform2((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance, Radius, PFrom, PTo, WithControl);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a cylindrical hole with the given radius.
        /// </summary>
        public unsafe void Perform(System.Double Radius)
        {
            // The radius-only form passes no range or WithControl, leaving both to the native
            // defaults.
            NativePerform2((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance, Radius);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a cylindrical hole, infinite in the positive direction,
        /// using <WithControl> to control the position of the
        /// shape of the tool with respect to the basis shape.
        /// </summary>
        public unsafe void PerformThruNext(System.Double Radius)
        {
            // WithControl defaults to true here as well.
            NativePerformThruNext((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance, Radius, true);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a cylindrical hole, infinite in the positive direction,
        /// using <WithControl> to control the position of the
        /// shape of the tool with respect to the basis shape.
        /// </summary>
        public unsafe void PerformThruNext(System.Double Radius, [MarshalAs(UnmanagedType.U1)] bool WithControl)
        {
            // Radius is passed unchecked, as in Perform.
            NativePerformThruNext((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance, Radius, WithControl);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a cylindrical hole, infinite in both directions,
        /// using <WithControl> to control the position of the
        /// shape of the tool with respect to the basis shape.
        /// </summary>
        public unsafe void PerformUntilEnd(System.Double Radius)
        {
            // WithControl defaults to true.
            NativePerformUntilEnd((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance, Radius, true);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a cylindrical hole, infinite in both directions,
        /// using <WithControl> to control the position of the
        /// shape of the tool with respect to the basis shape.
        /// </summary>
        public unsafe void PerformUntilEnd(System.Double Radius, [MarshalAs(UnmanagedType.U1)] bool WithControl)
        {
            NativePerformUntilEnd((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance, Radius, WithControl);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a cylindrical hole from the plane sketch
        /// in the direction <Direction> to the height <Length>
        /// using <WithControl> to control the position of the
        /// shape of the tool with respect to the basis shape.
        /// </summary>
        public unsafe void PerformBlind(System.Double Radius, System.Double Length)
        {
            // WithControl defaults to true. Length is passed through unchecked.
            NativePerformBlind((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance, Radius, Length, true);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates a cylindrical hole from the plane sketch
        /// in the direction <Direction> to the height <Length>
        /// using <WithControl> to control the position of the
        /// shape of the tool with respect to the basis shape.
        /// </summary>
        public unsafe void PerformBlind(System.Double Radius, System.Double Length, [MarshalAs(UnmanagedType.U1)] bool WithControl)
        {
            NativePerformBlind((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance, Radius, Length, WithControl);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the diagnostic status of the computation.
        /// </summary>
        public unsafe TELVIBEX.Occt.BRepFeat_Status Status()
        {
            // Status is read straight from the int at offset 524 of the native object, with no
            // native call. It maps onto BRepFeat_Status by number.
            var ret = *(int*)((IntPtr)this.NativeInstance + 524);
            System.GC.KeepAlive(this);
            return (TELVIBEX.Occt.BRepFeat_Status)ret;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Builds the resulting shape.
        /// </summary>
        public unsafe void Build()
        {
            // Builds the resulting shape from the current native state.
            NativeBuild((global::BRepFeat_MakeCylindricalHole*)this.NativeInstance);
            System.GC.KeepAlive(this);
        }
        #endregion
    }
}
