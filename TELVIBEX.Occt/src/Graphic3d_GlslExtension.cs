/*
 * Four int-backed indices numbered 0 to 3, one per named GLSL extension.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_GlslExtension : int
    {
        GL_OES_standard_derivatives = 0,
        GL_EXT_shader_texture_lod = 1,
        GL_EXT_frag_depth = 2,
        GL_EXT_gpu_shader4 = 3,
    }
}
