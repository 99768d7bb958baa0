using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class ShapeFix_FixSmallSolid : ShapeFix_Root
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeFix_FixSmallSolid(global::ShapeFix_FixSmallSolid* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
        {
        }


        public global::ShapeFix_FixSmallSolid* NativeInstance => ((global::ShapeFix_FixSmallSolid*)_NativeInstance);

        /// <summary>
        /// Define working mode and other work parameters for algorithm work (removal or fixing)
        /// </summary>
        public void SetFixMode(int theMode)
        {
            // theMode is forwarded unchecked; its allowed values are defined by the native
            // algorithm.
            Module1.aqfp((global::ShapeFix_FixSmallSolid*)_NativeInstance, theMode);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Set threshold volume for spliting mode
        /// </summary>
        public void SetVolumeThreshold()
        {
            // Calls the same native setter as the overload below, with -1, replacing any threshold
            // set before.
            Module1.aqfo((global::ShapeFix_FixSmallSolid*)_NativeInstance, -1);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Set threshold volume for spliting mode
        /// </summary>
        public void SetVolumeThreshold(double theThreshold)
        {
            Module1.aqfo((global::ShapeFix_FixSmallSolid*)_NativeInstance, theThreshold);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Set threshold factor for width factor mode
        /// </summary>
        public void SetWidthFactorThreshold()
        {
            // Same pattern as SetVolumeThreshold(): -1 overwrites the current width factor
            // threshold.
            Module1.aqfn((global::ShapeFix_FixSmallSolid*)_NativeInstance, -1);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Set threshold factor for width factor mode
        /// </summary>
        public void SetWidthFactorThreshold(double theThreshold)
        {
            Module1.aqfn((global::ShapeFix_FixSmallSolid*)_NativeInstance, theThreshold);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// new hides the base factory, so callers get ShapeFix_FixSmallSolid directly.
        /// </summary>
        public static new unsafe ShapeFix_FixSmallSolid CreateDowncasted(global::ShapeFix_FixSmallSolid* instance)
        {
            return new ShapeFix_FixSmallSolid(instance);
        }
    }
}
