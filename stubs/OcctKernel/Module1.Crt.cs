// Stand-in for the C++ runtime's operator new of the native half of this mixed assembly (not
// rebuilt): blocks come from OcctKernel, zeroed and below 2 GB; operator delete is in
// Module1.Kernel.cs.
internal static unsafe partial class Module1
{
    internal static void* @new(uint size)
    {
        return OcctKernel.Allocate(size);
    }
}
