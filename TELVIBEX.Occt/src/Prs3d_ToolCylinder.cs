/*
 * Reinterprets the inherited Prs3d_ToolQuadric pointer as Prs3d_ToolCylinder* for typed access.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed class Prs3d_ToolCylinder :  Prs3d_ToolQuadric
    {
        public new global::Prs3d_ToolCylinder* NativeInstance => (global::Prs3d_ToolCylinder*)_NativeInstance;
    }
}
