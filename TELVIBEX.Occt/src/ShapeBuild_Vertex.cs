/*
 * Gives managed access to a native ShapeBuild_Vertex, leaving disposal and ownership to
 * NativeShapeBuildVertexBase.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// Construct from a ref for a borrowed object, or from a pointer to hand ownership to the
    /// wrapper.
    /// </summary>
    public sealed class ShapeBuild_Vertex : NativeShapeBuildVertexBase
    {
        /// <see cref="ShapeBuild_Vertex"/>
        public unsafe ShapeBuild_Vertex(ref global::ShapeBuild_Vertex nativeInstance) : base((global::ShapeBuild_Vertex*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <see cref="ShapeBuild_Vertex"/>
        public unsafe ShapeBuild_Vertex(global::ShapeBuild_Vertex* nativeInstance) : base(nativeInstance, true)
        {
        }

        /// <summary>
        /// Returns the stored pointer, which is null once the wrapper is disposed.
        /// </summary>
        public unsafe global::ShapeBuild_Vertex* NativeInstance
        {
            get
            {
                return (global::ShapeBuild_Vertex*) _NativeInstance;
            }
        }
    }

    #pragma warning restore 1591
}
