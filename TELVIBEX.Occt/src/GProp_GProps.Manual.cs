using System;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public unsafe partial class GProp_GProps
    {
        /// <summary>
        /// Adds the global properties of Item to the global properties of this system.
        /// </summary>
        public void Add(GProp_GProps Item)
        {
            // Density 1.0 adds Item's properties unscaled.
            ffihost_Occt_GProp_GProps_Add(_NativeInstance, Item._NativeInstance, 1.0);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Adds the global properties of Item, weighted by Density, to the global properties of this system.
        /// </summary>
        /// <param name="Density">Defaults to 1.0</param>
        public void Add(GProp_GProps Item, double Density)
        {
            // Item's mass is scaled by Density. If this system has mass 4 and Item has mass 2,
            // Density 3 gives 4 + 2 × 3 = 10.
            ffihost_Occt_GProp_GProps_Add(_NativeInstance, Item._NativeInstance, Density);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Returns the mass of the system
        /// </summary>
        public double Mass()
        {
            // Keeps this wrapper alive until the native read completes.
            double __ret = ffihost_Occt_GProp_GProps_Mass(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

    }
}
