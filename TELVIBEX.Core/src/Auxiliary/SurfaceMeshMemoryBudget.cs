using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// Memory admission for surface mapping, coat and mesh work. A 32-bit process has ample total
/// memory long before it runs out of address space or of one contiguous free region, so every
/// budget checks three figures against the estimate: available commit (estimate + 128 MiB),
/// free address space (estimate + 256 MiB) and the largest free region (the larger of 64 MiB and
/// the largest single allocation + 16 MiB). Other processes are always admitted.
/// </summary>
public static partial class SurfaceMeshMemoryBudget
{
    private const long MiB = 1L << 20;
    private const long CommitReserve = 128 * MiB;
    private const long AddressReserve = 256 * MiB;
    private const long MinimumContiguous = 64 * MiB;
    private const long ContiguousReserve = 16 * MiB;
    /// <summary>Native buffers a BRep-to-mesh extraction needs at once.</summary>
    private const long ExtractionBytes = 64 * MiB;
    /// <summary>Native scratch one concurrent ray query keeps.</summary>
    private const long OverlapBytesPerWorker = 16 * MiB;
    /// <summary>Bytes per triangle of a coat mesh map (vertices, adjacency and spatial index).</summary>
    private const long CoatBytesPerTriangle = 160;
    /// <summary>Bytes per stored coat triangle (three 24-byte points).</summary>
    private const long CoatStorageBytesPerTriangle = 72;

    /// <summary>The process memory figures a decision is made from. Negative means unreadable.</summary>
    public readonly record struct Snapshot(
        bool Is32BitProcess,
        long PrivateBytes,
        long FreeAddressBytes,
        long LargestFreeRegionBytes,
        long AvailableCommitBytes,
        long? OccupiedAddressBytes);

    /// <summary>An admission decision; Reason is empty exactly when Allowed.</summary>
    public readonly record struct Decision(bool Allowed, string Reason, long EstimatedAdditionalBytes, long LargestAllocationBytes)
    {
        /// <summary>The snapshot the decision was evaluated against, when it carries one.</summary>
        public Snapshot? EvaluatedAt { get; init; }
    }

    public static Snapshot CaptureCurrent()
    {
        bool is32 = !Environment.Is64BitProcess;
        long privateBytes = -1;
        try
        {
            using var process = Process.GetCurrentProcess();
            privateBytes = process.PrivateMemorySize64;
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException or NotSupportedException)
        {
        }

        long free = -1, largest = -1, commit = -1;
        long? occupied = null;
        if (OperatingSystem.IsWindows())
        {
            // The address-space walk matters only where address space runs out (32-bit); a
            // 64-bit process is always admitted, so it skips the walk.
            if (!is32)
            {
                free = long.MaxValue;
                largest = long.MaxValue;
            }
            else if (TryWalkAddressSpace(out long f, out long l, out long o))
            {
                free = f; largest = l; occupied = o;
            }
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (GlobalMemoryStatusEx(ref status)) commit = (long)Math.Min(status.AvailPageFile, long.MaxValue);
        }
        else
        {
            // Outside Windows only the managed figures are known; a 64-bit process is admitted
            // without them.
            var info = GC.GetGCMemoryInfo();
            commit = Math.Max(0L, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
            if (!is32)
            {
                free = long.MaxValue;
                largest = long.MaxValue;
            }
        }
        return new Snapshot(is32, privateBytes, free, largest, commit, occupied);
    }

    /// <summary>The coat workspace samples the same figures as every other budget.</summary>
    public static Snapshot CaptureCoatWorkspace() => CaptureCurrent();

    internal static Decision Evaluate(long additional, long largest, Snapshot snapshot)
    {
        if (additional < 0L || largest < 0L) throw new ArgumentOutOfRangeException(nameof(additional));
        if (!snapshot.Is32BitProcess)
            return new Decision(true, string.Empty, additional, largest) { EvaluatedAt = snapshot };
        string reason =
            snapshot.PrivateBytes < 0L || snapshot.FreeAddressBytes < 0L ||
            snapshot.LargestFreeRegionBytes < 0L || snapshot.AvailableCommitBytes < 0L
                ? "无法确认曲面处理所需的可用内存。"
                : snapshot.AvailableCommitBytes < checked(additional + CommitReserve)
                    ? "当前可用内存不足以完成曲面处理。"
                    : snapshot.FreeAddressBytes < checked(additional + AddressReserve)
                        ? "当前可用地址空间不足以完成曲面处理。"
                        : snapshot.LargestFreeRegionBytes < Math.Max(MinimumContiguous, checked(largest + ContiguousReserve))
                            ? "当前连续可用内存不足以完成曲面处理。"
                            : string.Empty;
        return new Decision(reason.Length == 0, reason, additional, largest) { EvaluatedAt = snapshot };
    }

    /// <summary>Records the decision in the memory trace and throws when it is refused.</summary>
    public static void Ensure(Decision decision, string stage)
    {
        SurfaceMemoryTrace.Budget(stage, decision);
        if (decision.Allowed) return;
        // Thrown like the sibling budgets (ModelScaleMemoryBudget, TiledExecutionMemoryBudget), with
        // the estimates in Data.
        var exception = new InvalidOperationException(decision.Reason);
        exception.Data["EstimatedAdditionalBytes"] = decision.EstimatedAdditionalBytes;
        exception.Data["LargestAllocationBytes"] = decision.LargestAllocationBytes;
        throw exception;
    }

    private static void Ensure(long additional, long largest, string stage)
        => Ensure(Evaluate(additional, largest, CaptureCurrent()), stage);

    /// <summary>Headroom for a mapping step that allocates about <paramref name="bytes"/> in one piece.</summary>
    public static void EnsureMappingHeadroom(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        Ensure(bytes, bytes, "Mapping");
    }

    /// <summary>Headroom for extracting a triangulation from a BRep.</summary>
    public static void EnsureExtractionHeadroom() => Ensure(ExtractionBytes, ExtractionBytes, "Extraction");

    /// <summary>Headroom for a triangle index over a mesh: bounds and indices per triangle, points per vertex.</summary>
    public static void EnsureTriangleIndex(int triangles, int vertices)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(triangles);
        ArgumentOutOfRangeException.ThrowIfNegative(vertices);
        long triangleBytes = checked(72L * triangles);
        long bytes = checked(triangleBytes + 24L * vertices + 12L * triangles);
        Ensure(bytes, Math.Max(triangleBytes, 24L * vertices), "TriangleIndex");
    }

    /// <summary>Headroom for a coat mesh map of the given triangle count.</summary>
    public static void EnsureCoatHeadroom(int triangles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(triangles);
        long bytes = checked(CoatBytesPerTriangle * triangles);
        Ensure(bytes, checked(CoatStorageBytesPerTriangle * triangles), "Coat");
    }

    /// <summary>Headroom for storing a coat layout of the given triangle count plus extra bytes.</summary>
    public static void EnsureCoatStorageHeadroom(int triangles, long extraBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(triangles);
        ArgumentOutOfRangeException.ThrowIfNegative(extraBytes);
        long storage = checked(8L + CoatStorageBytesPerTriangle * triangles);
        // The packed array and its serialized copy exist together.
        Ensure(checked(2L * storage + extraBytes), storage, "CoatStorage");
    }

    /// <summary>Decision for a coat workspace that would grow by the given bytes.</summary>
    public static Decision EvaluateCoatWorkspace(long additionalBytes, Snapshot snapshot)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(additionalBytes);
        return Evaluate(additionalBytes, additionalBytes, snapshot);
    }

    /// <summary>The grid cell index of a coordinate; coordinates before the origin fall into cell 0.</summary>
    public static long GridCoordinate(double value, double origin, double cellSize)
    {
        if (!(cellSize > 0) || !double.IsFinite(cellSize)) throw new ArgumentOutOfRangeException(nameof(cellSize));
        double cell = Math.Floor((value - origin) / cellSize);
        if (!double.IsFinite(cell)) throw new InvalidOperationException("网格坐标无效。");
        if (cell <= 0) return 0L;
        if (cell >= int.MaxValue) throw new InvalidOperationException("网格范围过大。");
        return (long)cell;
    }

    /// <summary>Adds the cells a bounding range covers to a running reference count.</summary>
    public static long AddGridCellReferences(long count, long minX, long maxX, long minY, long maxY)
    {
        if (maxX < minX || maxY < minY) return count;
        return checked(count + (maxX - minX + 1L) * (maxY - minY + 1L));
    }

    /// <summary>Headroom for a cell grid: one list per cell and one entry per reference.</summary>
    public static void EnsureGrid(long references, long cells)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(references);
        ArgumentOutOfRangeException.ThrowIfNegative(cells);
        long bytes = checked(4L * references + 96L * cells);
        Ensure(bytes, checked(16L * cells), "Grid");
    }

    /// <summary>Whether the given number of ray queries may run at once without exhausting memory.</summary>
    public static bool CanOverlapMappingQueries(int workers)
    {
        if (workers <= 1) return false;
        var decision = Evaluate(checked(OverlapBytesPerWorker * workers), OverlapBytesPerWorker, CaptureCurrent());
        SurfaceMemoryTrace.Budget("OverlapQueries", decision);
        return decision.Allowed;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint AllocationProtect;
        public IntPtr RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    private const uint MemFree = 0x10000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualQuery(IntPtr address, out MemoryBasicInformation buffer, IntPtr length);

    /// <summary>Walks the user address space with VirtualQuery: free total, largest free region, occupied total.</summary>
    private static bool TryWalkAddressSpace(out long free, out long largest, out long occupied)
    {
        free = largest = occupied = 0;
        try
        {
            long address = 0x10000;
            const long limit = 0xFFFF_0000L;
            int size = Marshal.SizeOf<MemoryBasicInformation>();
            while (address < limit)
            {
                if (VirtualQuery(new IntPtr(address), out var info, new IntPtr(size)) == IntPtr.Zero) break;
                long region = info.RegionSize.ToInt64();
                if (region <= 0) break;
                if (info.State == MemFree)
                {
                    free += region;
                    largest = Math.Max(largest, region);
                }
                else
                {
                    occupied += region;
                }
                address = info.BaseAddress.ToInt64() + region;
            }
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}

/// <summary>Process memory counters written into the surface memory trace.</summary>
internal readonly record struct SurfaceProcessMemory(long PrivateBytes, long PeakPrivateBytes, long WorkingSetBytes, long PeakWorkingSetBytes)
{
    internal static SurfaceProcessMemory Capture()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // The peak private figure is not exposed; the peak paged size is its closest counter.
            return new SurfaceProcessMemory(process.PrivateMemorySize64, process.PeakPagedMemorySize64,
                process.WorkingSet64, process.PeakWorkingSet64);
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException or NotSupportedException)
        {
            return new SurfaceProcessMemory(-1, -1, -1, -1);
        }
    }
}
