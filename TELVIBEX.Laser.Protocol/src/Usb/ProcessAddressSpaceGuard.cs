/*
 * Decides whether the process's virtual address space has room for hardware marking.
 * CaptureCurrent walks the address space with VirtualQuery into a snapshot of total and largest
 * free bytes, and Evaluate applies the thresholds. TryEvaluateCurrent wraps both, so any failure
 * becomes a refusal with an error message. A 64-bit process is allowed without a scan; only 32-bit
 * processes are measured.
 */
namespace TELVIBEX.Laser.Protocol.Usb
{
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    internal readonly struct ProcessAddressSpaceSnapshot
    {
        public ProcessAddressSpaceSnapshot(
            bool is32BitProcess,
            bool is64BitOperatingSystem,
            ulong minimumApplicationAddress,
            ulong maximumApplicationAddress,
            ulong totalFreeBytes,
            ulong largestFreeRegionBytes)
        {
            Is32BitProcess = is32BitProcess;
            Is64BitOperatingSystem = is64BitOperatingSystem;
            MinimumApplicationAddress = minimumApplicationAddress;
            MaximumApplicationAddress = maximumApplicationAddress;
            TotalFreeBytes = totalFreeBytes;
            LargestFreeRegionBytes = largestFreeRegionBytes;
        }

        public bool Is32BitProcess { get; }

        public bool Is64BitOperatingSystem { get; }

        public ulong MinimumApplicationAddress { get; }

        public ulong MaximumApplicationAddress { get; }

        public ulong TotalFreeBytes { get; }

        public ulong LargestFreeRegionBytes { get; }

        /// <summary>
        /// Counts both ends of the inclusive range, so a minimum of 0x1000 and a maximum of 0x1FFF
        /// give 0x1000 bytes. An inverted range gives 0.
        /// </summary>
        public ulong AddressSpaceLimitBytes
        {
            get
            {
                if (MaximumApplicationAddress < MinimumApplicationAddress)
                    return 0;
                return (MaximumApplicationAddress - MinimumApplicationAddress) + 1;
            }
        }
    }

    internal readonly struct ProcessAddressSpaceDecision
    {
        public ProcessAddressSpaceDecision(bool allowed, string reason)
        {
            Allowed = allowed;
            // The constructor replaces a null reason with an empty string.
            Reason = reason ?? string.Empty;
        }

        public bool Allowed { get; }

        public string Reason { get; }
    }

    internal static class ProcessAddressSpaceGuard
    {
        /// <summary>
        /// Thresholds for a 32-bit process: 256 MiB free in total and 64 MiB in one contiguous
        /// region.
        /// </summary>
        internal const ulong MinimumHardwareTotalFreeBytes = 256UL * 1024UL * 1024UL;
        internal const ulong MinimumHardwareContiguousFreeBytes = 64UL * 1024UL * 1024UL;
        /// <summary>
        /// The Win32 MEM_FREE value of MEMORY_BASIC_INFORMATION.State.
        /// </summary>
        private const uint MemFree = 0x00010000;

        /// <summary>
        /// Checks total free space first, then the largest region, and reports the first failure.
        /// For example, 300 MiB free with a 40 MiB largest region fails as fragmented. Figures in
        /// the messages are rounded down to whole MiB.
        /// </summary>
        internal static ProcessAddressSpaceDecision Evaluate(ProcessAddressSpaceSnapshot snapshot)
        {
            if (!snapshot.Is32BitProcess)
                return new ProcessAddressSpaceDecision(true, "64-bit process");

            if (snapshot.TotalFreeBytes < MinimumHardwareTotalFreeBytes)
            {
                return new ProcessAddressSpaceDecision(
                    false,
                    $"32-bit address space has only {ToMiB(snapshot.TotalFreeBytes)} MiB free; " +
                    $"at least {ToMiB(MinimumHardwareTotalFreeBytes)} MiB is required before hardware marking.");
            }

            if (snapshot.LargestFreeRegionBytes < MinimumHardwareContiguousFreeBytes)
            {
                return new ProcessAddressSpaceDecision(
                    false,
                    $"32-bit address space is fragmented; largest free region is {ToMiB(snapshot.LargestFreeRegionBytes)} MiB, " +
                    $"below the {ToMiB(MinimumHardwareContiguousFreeBytes)} MiB safety minimum.");
            }

            return new ProcessAddressSpaceDecision(
                true,
                $"32-bit address space ready: total free {ToMiB(snapshot.TotalFreeBytes)} MiB, " +
                $"largest region {ToMiB(snapshot.LargestFreeRegionBytes)} MiB.");
        }

        /// <summary>
        /// Does not let a capture exception escape: it returns false with a default snapshot, a
        /// disallowed decision and the exception message in error.
        /// </summary>
        internal static bool TryEvaluateCurrent(
            out ProcessAddressSpaceSnapshot snapshot,
            out ProcessAddressSpaceDecision decision,
            out string error)
        {
            try
            {
                snapshot = CaptureCurrent();
                decision = Evaluate(snapshot);
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                snapshot = default;
                decision = new ProcessAddressSpaceDecision(false, "Address-space inspection failed.");
                error = exception.Message;
                return false;
            }
        }

        internal static ProcessAddressSpaceSnapshot CaptureCurrent()
        {
            // In a process that is not 32-bit nothing is scanned, and every free-space figure is
            // reported as ulong.MaxValue, which passes both thresholds.
            if (IntPtr.Size != 4)
            {
                return new ProcessAddressSpaceSnapshot(
                    false,
                    Environment.Is64BitOperatingSystem,
                    0,
                    ulong.MaxValue,
                    ulong.MaxValue,
                    ulong.MaxValue);
            }

            GetSystemInfo(out SystemInfo systemInfo);
            ulong minimumAddress = ToUnsigned(systemInfo.MinimumApplicationAddress);
            ulong maximumAddress = ToUnsigned(systemInfo.MaximumApplicationAddress);
            ulong cursor = minimumAddress;
            ulong totalFreeBytes = 0;
            ulong largestFreeRegionBytes = 0;
            nuint memoryBasicInformationSize = (uint)Marshal.SizeOf<MemoryBasicInformation>();

            // Walks region by region from the lowest application address. Each VirtualQuery
            // describes the region containing cursor, and the next query starts just past that
            // region.
            while (cursor <= maximumAddress)
            {
                nuint written = VirtualQuery(
                    ToIntPtr(cursor),
                    out MemoryBasicInformation information,
                    memoryBasicInformationSize);
                if (written == UIntPtr.Zero)
                {
                    throw new Win32Exception(
                        Marshal.GetLastWin32Error(),
                        $"VirtualQuery failed at 0x{cursor:X8}");
                }

                ulong regionBase = ToUnsigned(information.BaseAddress);
                ulong regionSize = information.RegionSize.ToUInt64();
                // A zero-size region is treated as an error rather than skipped.
                if (regionSize == 0)
                    throw new InvalidOperationException($"VirtualQuery returned a zero-size region at 0x{cursor:X8}.");

                if (information.State == MemFree)
                {
                    totalFreeBytes = SaturatingAdd(totalFreeBytes, regionSize);
                    if (regionSize > largestFreeRegionBytes)
                        largestFreeRegionBytes = regionSize;
                }

                // The saturating add stops a region ending at the top of the range from wrapping
                // to a small address. A cursor that fails to move forward ends the walk instead of
                // repeating.
                ulong nextCursor = SaturatingAdd(regionBase, regionSize);
                if (nextCursor <= cursor)
                    break;
                cursor = nextCursor;
            }

            return new ProcessAddressSpaceSnapshot(
                true,
                Environment.Is64BitOperatingSystem,
                minimumAddress,
                maximumAddress,
                totalFreeBytes,
                largestFreeRegionBytes);
        }

        /// <summary>
        /// Caps the sum at ulong.MaxValue instead of wrapping, so ulong.MaxValue - 1 plus 5 gives
        /// ulong.MaxValue.
        /// </summary>
        private static ulong SaturatingAdd(ulong left, ulong right)
            => left > ulong.MaxValue - right ? ulong.MaxValue : left + right;

        /// <summary>
        /// Reads a pointer as unsigned, so on 32-bit the int value -2147483648 becomes 0x80000000
        /// instead of a negative number.
        /// </summary>
        private static ulong ToUnsigned(IntPtr value)
            => IntPtr.Size == 4 ? unchecked((uint)value.ToInt32()) : unchecked((ulong)value.ToInt64());

        /// <summary>
        /// Inverse of ToUnsigned: on 32-bit the low 32 bits are reinterpreted as int, so 0x80000000
        /// maps back to the same pointer bits.
        /// </summary>
        private static IntPtr ToIntPtr(ulong value)
            => IntPtr.Size == 4 ? new IntPtr(unchecked((int)(uint)value)) : new IntPtr(unchecked((long)value));

        /// <summary>
        /// Whole MiB, rounded down: 268,435,455 bytes give 255.
        /// </summary>
        private static ulong ToMiB(ulong bytes)
            => bytes / (1024UL * 1024UL);

        [DllImport("kernel32.dll")]
        private static extern void GetSystemInfo(out SystemInfo systemInfo);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nuint VirtualQuery(
            IntPtr address,
            out MemoryBasicInformation buffer,
            nuint length);

        /// <summary>
        /// Field order and sizes follow the native SYSTEM_INFO because the struct is marshaled
        /// sequentially. Only the two address bounds are read.
        /// </summary>
        private struct SystemInfo
        {
            public ushort ProcessorArchitecture;
            public ushort Reserved;
            public uint PageSize;
            public IntPtr MinimumApplicationAddress;
            public IntPtr MaximumApplicationAddress;
            public nuint ActiveProcessorMask;
            public uint NumberOfProcessors;
            public uint ProcessorType;
            public uint AllocationGranularity;
            public ushort ProcessorLevel;
            public ushort ProcessorRevision;
        }

        /// <summary>
        /// Mirrors the native MEMORY_BASIC_INFORMATION in field order. BaseAddress, RegionSize and
        /// State drive the walk in CaptureCurrent.
        /// </summary>
        private struct MemoryBasicInformation
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public nuint RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }
    }
}
