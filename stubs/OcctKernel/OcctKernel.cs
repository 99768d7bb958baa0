// Stand-in for the OpenCascade kernel, which is not rebuilt here. The wrappers of TELVIBEX.Occt
// create native objects through the kernel's entry points and then read and write them at fixed
// offsets, copying pointers through 32-bit ints (the wrapper was built for x86). This allocator hands
// out zeroed blocks from one region reserved below 2 GB, so every address survives such a copy.
// It models no geometry.
using System.Runtime.InteropServices;

internal static unsafe class OcctKernel
{
    private const nuint RegionSize = 512u * 1024u * 1024u;
    private const int Header = 16;
    // Marks a block start in its header while the block is handed out.
    private const ulong Live = 0x4F434354424C4B31;
    private static readonly object Gate = new object();
    private static byte* _base;
    private static nuint _used;
    private static readonly Dictionary<nuint, Stack<nint>> FreeBlocks = new Dictionary<nuint, Stack<nint>>();

    private const int PROT_READ = 0x1, PROT_WRITE = 0x2;
    private const int MAP_PRIVATE = 0x02, MAP_ANONYMOUS = 0x20, MAP_32BIT = 0x40, MAP_NORESERVE = 0x4000;

    [DllImport("libc", SetLastError = true)]
    private static extern void* mmap(void* addr, nuint length, int prot, int flags, int fd, nint offset);

    [DllImport("kernel32", SetLastError = true)]
    private static extern void* VirtualAlloc(void* address, nuint size, uint allocationType, uint protect);

    private static void Reserve()
    {
        void* region = null;
        if (OperatingSystem.IsLinux())
        {
            region = mmap(null, RegionSize, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT | MAP_NORESERVE, -1, 0);
            if (region == (void*)-1) region = null;
        }
        else if (OperatingSystem.IsWindows())
        {
            // Try successive hints below 2 GB; MEM_RESERVE | MEM_COMMIT, PAGE_READWRITE.
            for (nuint hint = 0x10000000; region == null && hint < 0x70000000; hint += 0x10000000)
                region = VirtualAlloc((void*)hint, RegionSize, 0x3000, 0x04);
        }
        if (region == null || (nuint)region + RegionSize > 0x7FFFFFFF)
            throw new OutOfMemoryException("No address range below 2 GB is free for native objects.");
        _base = (byte*)region;
    }

    /// <summary>
    /// A zeroed block of at least size bytes, 16-byte aligned, at an address below 2 GB.
    /// </summary>
    public static void* Allocate(nuint size)
    {
        nuint rounded = (size + 15u) & ~(nuint)15u;
        if (rounded == 0) rounded = 16;
        lock (Gate)
        {
            if (_base == null) Reserve();
            byte* block;
            if (FreeBlocks.TryGetValue(rounded, out var stack) && stack.Count > 0)
            {
                block = (byte*)stack.Pop();
                NativeMemory.Clear(block, rounded);
                *(ulong*)(block - 8) = Live;
            }
            else
            {
                if (_used + rounded + Header > RegionSize) throw new OutOfMemoryException("The native object region is full.");
                byte* start = _base + _used;
                _used += rounded + Header;
                *(nuint*)start = rounded;
                block = start + Header;
                *(ulong*)(block - 8) = Live;
            }
            return block;
        }
    }

    /// <summary>
    /// Gives a block back for reuse; null and addresses this allocator did not hand out are ignored.
    /// </summary>
    public static void Free(void* block)
    {
        if (block == null) return;
        lock (Gate)
        {
            if (_base == null || (byte*)block < _base + Header || (byte*)block >= _base + _used) return;
            if (*(ulong*)((byte*)block - 8) != Live) return;
            *(ulong*)((byte*)block - 8) = 0;
            nuint rounded = *(nuint*)((byte*)block - Header);
            if (!FreeBlocks.TryGetValue(rounded, out var stack)) FreeBlocks[rounded] = stack = new Stack<nint>();
            stack.Push((nint)block);
        }
    }

    /// <summary>
    /// A new zeroed native object of type T, large enough for every offset the wrappers touch.
    /// </summary>
    public static T* New<T>() where T : unmanaged
    {
        return (T*)Allocate((nuint)Math.Max(sizeof(T), 256));
    }
}
