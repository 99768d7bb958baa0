/*
 * Reinterprets the inherited Prs3d_Root pointer as Prs3d_BndBox* for typed access.
 */
namespace TELVIBEX.Occt
{
    public unsafe sealed class Prs3d_BndBox :  Prs3d_Root
    {
        public new global::Prs3d_BndBox* NativeInstance => (global::Prs3d_BndBox*)_NativeInstance;
    }
}
