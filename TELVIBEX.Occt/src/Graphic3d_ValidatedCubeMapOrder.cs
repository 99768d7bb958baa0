/*
 * Wraps a native validated cube map order and adds only a typed NativeInstance; its constructor
 * passes false to the base, as ChangeRenderingParams does for a pointer its comment calls
 * borrowed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    // From file: "Graphic3d_CubeMap.hxx"
    public sealed class Graphic3d_ValidatedCubeMapOrder : ValidatedCubeMapOrderBase
    {
        public unsafe Graphic3d_ValidatedCubeMapOrder (global::Graphic3d_ValidatedCubeMapOrder* nativeInstance):base(nativeInstance, false)
        {
        }
        
        public unsafe global::Graphic3d_ValidatedCubeMapOrder* NativeInstance
        {
            get => (global::Graphic3d_ValidatedCubeMapOrder*) _NativeInstance;
        }
    }
}
