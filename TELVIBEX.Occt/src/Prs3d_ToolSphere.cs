/*
 * Reinterprets the inherited Prs3d_ToolQuadric pointer as Prs3d_ToolSphere* for typed access.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed class Prs3d_ToolSphere :  Prs3d_ToolQuadric
    {
        public new global::Prs3d_ToolSphere* NativeInstance => (global::Prs3d_ToolSphere*)_NativeInstance;
    }
}
