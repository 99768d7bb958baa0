/*
 * Reinterprets the inherited Prs3d_ToolQuadric pointer as Prs3d_ToolTorus* for typed access.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed class Prs3d_ToolTorus :  Prs3d_ToolQuadric
    {
        public new global::Prs3d_ToolTorus* NativeInstance => (global::Prs3d_ToolTorus*)_NativeInstance;
    }
}
