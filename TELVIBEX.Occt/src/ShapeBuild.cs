/*
 * Exposes a native ShapeBuild object through a thin wrapper whose lifetime handling comes entirely
 * from NativeShapeBuildBase.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// The ref constructor borrows caller storage and never deletes it. The pointer constructor
    /// takes ownership.
    /// </summary>
    public sealed class ShapeBuild : NativeShapeBuildBase
    {
        /// <see cref="ShapeBuild"/>
        public unsafe ShapeBuild(ref global::ShapeBuild nativeInstance) : base((global::ShapeBuild*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <see cref="ShapeBuild"/>
        public unsafe ShapeBuild(global::ShapeBuild* nativeInstance) : base(nativeInstance, true)
        {
        }

        /// <summary>
        /// Returns the base-class pointer, which becomes null after release.
        /// </summary>
        public unsafe global::ShapeBuild* NativeInstance
        {
            get
            {
                return (global::ShapeBuild*) _NativeInstance;
            }
        }
    }

    #pragma warning restore 1591
}
