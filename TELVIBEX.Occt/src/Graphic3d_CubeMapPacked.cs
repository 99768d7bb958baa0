/*
 * Adds a typed view of the base pointer and a factory that wraps a native packed cube map without
 * any type check.
 */
namespace TELVIBEX.Occt;
using static Module1;
    
public sealed partial class Graphic3d_CubeMapPacked : Graphic3d_CubeMap
{
    public unsafe global::Graphic3d_CubeMapPacked* NativeInstance => (global::Graphic3d_CubeMapPacked*)_NativeInstance;

    public static unsafe Graphic3d_CubeMapPacked CreateDowncasted(global::Graphic3d_CubeMapPacked* instance)
    {
        return new Graphic3d_CubeMapPacked(instance);
    }
}
