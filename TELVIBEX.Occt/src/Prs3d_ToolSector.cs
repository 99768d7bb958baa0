/*
 * Reinterprets the inherited Prs3d_ToolQuadric pointer as Prs3d_ToolSector* for typed access.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed class Prs3d_ToolSector :  Prs3d_ToolQuadric
    {
        public new global::Prs3d_ToolSector* NativeInstance => (global::Prs3d_ToolSector*)_NativeInstance;
    }
}
