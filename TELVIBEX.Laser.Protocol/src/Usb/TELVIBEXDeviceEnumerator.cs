/*
 * Finds the laser board on the USB bus through SetupAPI and reports its state. ProbeBoard walks
 * the present USB devices and reads each one's hardware IDs. It keeps only those that match the
 * KnownVendorVidPids catalog, then asks the configuration manager whether that device node has a
 * problem; only a healthy match leads to a FindDevicePaths call. FindDevicePaths lists device
 * interfaces under the board's own interface GUID first, then under the generic USB device
 * interface, and filters the paths against the same catalog. ProbeBoardWithRetryAsync repeats the
 * probe until it sees a connected board with at least one path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static TELVIBEX.Laser.Protocol.Usb.TELVIBEXUsbInterop;

namespace TELVIBEX.Laser.Protocol.Usb;

/// <summary>
/// Win32 SetupAPI-based device enumeration for the TELVIBEX laser board.
/// </summary>
public static class TELVIBEXDeviceEnumerator {
    /// <summary>
    /// Win32 error code for the end of an enumeration; in EnumerateByInterfaceGuid it is the only
    /// failure that ends the loop.
    /// </summary>
    private const int ErrorNoMoreItems = 259;

    /// <summary>
    /// Single-shot health probe. Returns Status=NoBoard, Connected, or DriverProblem.
    /// Never throws on enumeration failure — returns Status=NoBoard.
    /// </summary>
    public static BoardProbeResult ProbeBoard() {
        Guid classGuid = GuidDevClassUsb;
        IntPtr devInfoSet = SetupDiGetClassDevsW(ref classGuid, null, IntPtr.Zero, DigcfPresent);
        // Both null and the -1 invalid-handle value mean failure. The error code only goes into
        // the message, and no list exists to destroy, so this return comes before the try.
        if (devInfoSet == IntPtr.Zero || devInfoSet == new IntPtr(-1)) {
            int err = Marshal.GetLastWin32Error();
            return new BoardProbeResult(
                BoardProbeStatus.NoBoard,
                Array.Empty<string>(),
                Array.Empty<string>(),
                0,
                0,
                $"SetupDiGetClassDevsW failed: {err}");
        }

        try {
            SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA {
                cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>()
            };

            bool foundHealthy = false;
            bool foundProblem = false;
            uint healthStatus = 0;
            uint problemNumber = 0;
            List<string> discoveredHwIds = new List<string>();

            // The index grows until SetupDiEnumDeviceInfo returns false. The same devInfoData is
            // reused on each pass, so cbSize only needs setting once, before the loop.
            for (uint i = 0; SetupDiEnumDeviceInfo(devInfoSet, i, ref devInfoData); i++) {
                List<string> hardwareIds = ReadMultiStringProperty(
                    devInfoSet, ref devInfoData, SpdrpHardwareId);

                if (hardwareIds.Count == 0) continue;

                if (!MatchesKnownHardwareId(hardwareIds)) continue;

                // Hardware IDs from every matching instance accumulate here, including problem
                // instances seen before a healthy one, so the result can list IDs from several
                // devices.
                discoveredHwIds.AddRange(hardwareIds);

                // A nonzero return means the status query failed, and that instance counts as
                // neither healthy nor a problem.
                if (CM_Get_DevNode_Status(out uint status, out uint problem,
                        devInfoData.DevInst, 0) != 0) {
                    continue;
                }

                // Example: instance 0 has a problem and instance 1 is healthy. The loop records
                // the problem and keeps going, then instance 1 overwrites the status, clears
                // problemNumber and breaks, so the result is Connected. With two problem
                // instances, the last one's status and problem number are the ones reported.
                if ((status & DnHasProblem) != 0) {
                    foundProblem = true;
                    healthStatus = status;
                    problemNumber = problem;
                    continue; // keep scanning in case another instance is healthy
                }

                foundHealthy = true;
                healthStatus = status;
                problemNumber = 0;
                break; // healthy instance takes priority — stop scanning
            }

            // Paths are only looked up for a healthy board, so a DriverProblem result carries an
            // empty path list.
            IReadOnlyList<string> paths = foundHealthy ? FindDevicePaths() : Array.Empty<string>();

            if (foundHealthy) {
                return new BoardProbeResult(
                    BoardProbeStatus.Connected,
                    paths,
                    discoveredHwIds,
                    healthStatus,
                    0,
                    "device present and DevNode healthy");
            }

            if (foundProblem) {
                return new BoardProbeResult(
                    BoardProbeStatus.DriverProblem,
                    paths,
                    discoveredHwIds,
                    healthStatus,
                    problemNumber,
                    $"DevNode has problem: CM_PROB_{problemNumber} (status=0x{healthStatus:X})");
            }

            return new BoardProbeResult(
                BoardProbeStatus.NoBoard,
                Array.Empty<string>(),
                Array.Empty<string>(),
                0,
                0,
                "no known hardware ID present on USB bus");
        } finally {
            SetupDiDestroyDeviceInfoList(devInfoSet);
        }
    }

    /// <summary>
    /// Async wrapper that polls ProbeBoard with delays until a board appears or attempts exhaust.
    /// </summary>
    public static Task<BoardProbeResult> ProbeBoardWithRetryAsync(
        int maxAttempts = 6,
        int retryDelayMilliseconds = 250,
        CancellationToken cancellationToken = default) {
        // Passes the real probe and Task.Delay to the internal overload. With the defaults there
        // are up to six probes and five 250 ms waits, so at most 1250 ms of delay.
        return ProbeBoardWithRetryAsync(
            ProbeBoard,
            maxAttempts,
            retryDelayMilliseconds,
            static (delay, token) => Task.Delay(delay, token),
            cancellationToken);
    }

    /// <summary>
    /// Testable async probe loop with an injectable delay delegate.
    /// </summary>
    internal static async Task<BoardProbeResult> ProbeBoardWithRetryAsync(
        Func<BoardProbeResult> probe,
        int maxAttempts,
        int retryDelayMilliseconds,
        Func<int, CancellationToken, Task> delayAsync,
        CancellationToken cancellationToken) {
        if (probe is null) throw new ArgumentNullException(nameof(probe));
        if (delayAsync is null) throw new ArgumentNullException(nameof(delayAsync));
        // Requiring at least one attempt guarantees the probe runs, so the default lastResult is
        // never what gets returned.
        if (maxAttempts <= 0) throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        if (retryDelayMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(retryDelayMilliseconds));

        BoardProbeResult lastResult = default;

        for (int attempt = 1; attempt <= maxAttempts; attempt++) {
            // Cancellation is checked before each probe. The default delay is given the token and
            // throws if cancelled during a wait.
            cancellationToken.ThrowIfCancellationRequested();

            lastResult = probe();

            // Connected alone is not enough: a healthy node whose interface paths cannot yet be
            // enumerated is probed again.
            if (lastResult.Status == BoardProbeStatus.Connected
                && lastResult.Paths is { Count: > 0 }) {
                return lastResult;
            }

            // No wait follows the final attempt.
            if (attempt < maxAttempts) {
                await delayAsync(retryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
            }
        }

        // Once the attempts run out, the last probe result is returned unchanged; it may be
        // NoBoard, DriverProblem, or Connected with no paths.
        return lastResult;
    }

    private static List<string> ReadMultiStringProperty(
        IntPtr devInfoSet,
        ref SP_DEVINFO_DATA devInfoData,
        uint property) {
        List<string> result = new List<string>();

        // This first call passes no buffer and only learns the property's byte size. A device
        // without the property leaves required at zero and yields an empty list.
        SetupDiGetDeviceRegistryPropertyW(
            devInfoSet, ref devInfoData, property,
            out _, null, 0, out uint required);

        if (required == 0) return result;

        byte[] buffer = new byte[(int)required];
        bool ok = SetupDiGetDeviceRegistryPropertyW(
            devInfoSet, ref devInfoData, property,
            out _, buffer, required, out _);

        if (!ok) return result;

        // The property is a UTF-16 multi-string: null-separated strings ending in an extra null.
        // Each character is two bytes, so a terminator is a pair of zero bytes.
        int charCount = (int)required / 2;
        int start = 0;

        for (int i = 0; i < charCount; i++) {
            int byteOffset = i * 2;
            if (buffer[byteOffset] == 0 && buffer[byteOffset + 1] == 0) {
                int strLen = i - start;
                if (strLen > 0) {
                    result.Add(Encoding.Unicode.GetString(buffer, start * 2, strLen * 2));
                }
                // Example: 'AB', null, 'C', null, null is 12 bytes, or six chars. At i=2 'AB' is
                // added and start=3 points at 'C'; at i=4 'C' is added and start=5 lands on a
                // null, so the loop stops.
                start = i + 1;
                // Double-NULL ends the multi-sz.
                if (start < charCount && buffer[start * 2] == 0 && buffer[start * 2 + 1] == 0) {
                    break;
                }
            }
        }

        return result;
    }

    private static bool MatchesKnownHardwareId(IReadOnlyList<string> hardwareIds) {
        foreach (string hwid in hardwareIds) {
            for (int v = 0; v < KnownVendorVidPids.Length; v++) {
                ushort vid = KnownVendorVidPids[v].Vid;
                ushort pid = KnownVendorVidPids[v].Pid;
                // The IDs are formatted as four uppercase hex digits, so a vid of 0x1A and a pid
                // of 0x2B give USB\VID_001A&PID_002B. The prefix match also accepts longer IDs
                // with extra suffixes, and case is ignored.
                string needle = $"USB\\VID_{vid:X04}&PID_{pid:X04}";
                if (hwid.StartsWith(needle, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the device paths currently present for the driver.
    /// </summary>
    public static IReadOnlyList<string> FindDevicePaths() {
        List<string> paths = new List<string>();

        // The board's own interface GUID is tried first. The generic USB device interface is
        // scanned only when that yields no catalog match, so the results never mix the two.
        List<string> telvibexPaths = EnumerateByInterfaceGuid(GuidTelviBexUsbInterface);
        if (telvibexPaths.Count > 0) {
            List<string> matched = new List<string>();
            foreach (string path in telvibexPaths) {
                if (MatchesKnownVidPid(path)) matched.Add(path);
            }
            if (matched.Count > 0) {
                return matched;
            }
        }

        foreach (string path in EnumerateByInterfaceGuid(GuidDevInterfaceUsbDevice)) {
            if (MatchesKnownVidPid(path)) paths.Add(path);
        }

        // Empty when neither interface class has a catalog match.
        return paths;
    }

    private static List<string> EnumerateByInterfaceGuid(Guid guid) {
        List<string> paths = new List<string>();

        // Uses the ANSI variant, matching the ANSI detail call and the PtrToStringAnsi read below.
        IntPtr devInfoSet = SetupDiGetClassDevsA(
            ref guid,
            null,
            IntPtr.Zero,
            DigcfPresent | DigcfDeviceInterface);

        if (devInfoSet == IntPtr.Zero || devInfoSet == new IntPtr(-1)) {
            return paths;
        }

        try {
            SP_DEVICE_INTERFACE_DATA iface = new SP_DEVICE_INTERFACE_DATA {
                cbSize = (uint)Marshal.SizeOf(new SP_DEVICE_INTERFACE_DATA())
            };

            uint idx = 0;
            while (true) {
                // Any failure other than reaching the end of the list skips that index and moves
                // on to the next.
                if (!SetupDiEnumDeviceInterfaces(devInfoSet, IntPtr.Zero, ref guid, idx, ref iface)) {
                    if (Marshal.GetLastWin32Error() == ErrorNoMoreItems) {
                        break;
                    }
                    idx++;
                    continue;
                }

                // Sizing call: with no buffer it reports the byte count needed for the detail
                // structure plus its path.
                SetupDiGetDeviceInterfaceDetailA(devInfoSet, ref iface, IntPtr.Zero, 0, out uint required, IntPtr.Zero);

                if (required != 0) {
                    IntPtr detailPtr = Marshal.AllocHGlobal((int)required);
                    try {
                        // The detail structure's leading size field must hold the value SetupAPI
                        // expects for this process's pointer width, not the length of the whole
                        // buffer.
                        Marshal.WriteInt32(detailPtr, IntPtr.Size == 8 ? 8 : 5);
                        bool ok = SetupDiGetDeviceInterfaceDetailA(
                            devInfoSet, ref iface, detailPtr, required, out required, IntPtr.Zero);
                        if (ok) {
                            // The path text starts right after the 4-byte size field written
                            // above.
                            string path = Marshal.PtrToStringAnsi(detailPtr + 4);
                            if (!string.IsNullOrEmpty(path)) {
                                paths.Add(path);
                            }
                        }
                    } finally {
                        Marshal.FreeHGlobal(detailPtr);
                    }
                }

                // The index advances whether or not the detail was read, so one unreadable
                // interface does not stop the enumeration.
                idx++;
            }
        } finally {
            SetupDiDestroyDeviceInfoList(devInfoSet);
        }

        return paths;
    }

    /// <summary>
    /// Checks if a device path contains a known VID/PID from the catalog.
    /// </summary>
    public static bool MatchesKnownVidPid(string devicePath) {
        for (int i = 0; i < KnownVendorVidPids.Length; i++) {
            ushort vid = KnownVendorVidPids[i].Vid;
            ushort pid = KnownVendorVidPids[i].Pid;
            // There is no USB\ prefix here because interface paths carry the VID and PID partway
            // through the string; an ignore-case Contains finds them anywhere.
            string needle = $"VID_{vid:X04}&PID_{pid:X04}";
            if (devicePath.Contains(needle, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }
        return false;
    }


}
