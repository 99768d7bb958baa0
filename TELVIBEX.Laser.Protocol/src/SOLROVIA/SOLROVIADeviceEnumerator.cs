/*
 * Finds CyUSB devices whose IDs, bulk endpoints and symbolic link all match one product policy,
 * and returns their normalised paths. FindDevicePaths checks the descriptor first and then the
 * path shape. FindDevice reopens the list and hands the caller the device at one exact path.
 * ProbeBoard wraps enumeration into a status result, and ProbeBoardWithRetryAsync repeats it while
 * no board is found.
 */
namespace TELVIBEX.Laser.Protocol.SOLROVIA;

/// <summary>Enumerates SOLROVIA CyUSB devices as EP2 OUT / EP6 IN.  No EP4 or off-family Quanelia matching.</summary>
public static class SOLROVIADeviceEnumerator
{
    private const ushort ProductionVid = 0x04B4;
    private const ushort ProductionPid = 0x1004;
    private const string DeviceInterfaceGuidText = "ae18aa60-7f6a-11d4-97dd-00010229b959";
    private const string HardwareIdentifierText = @"USB\VID_04B4&PID_1004";
    /// <summary>
    /// A revisioned hardware ID is this prefix followed by exactly four hex digits.
    /// </summary>
    private const string HardwareRevisionPrefix = HardwareIdentifierText + "&REV_";
    private const byte EP2OutAddress = 0x02;
    private const byte EP6InAddress = 0x86;
    private const byte EP4InAddress = 0x84;
    private const byte EP6OutAddress = 0x06;

    public static IReadOnlyList<string> FindDevicePaths()
    {
        // Failure to set the class GUID is ignored, and enumeration runs with whatever GUID is in
        // effect.
        try { CyUSB.CyConst.SetClassGuid("{" + DeviceInterfaceGuidText.ToUpperInvariant() + "}"); }
        catch { }
        // The list is disposed on return; callers get only path strings, never device objects.
        using var list = new CyUSB.USBDeviceList(CyUSB.CyConst.DEVICES_CYUSB);
        var paths = new List<string>();
        for (int index = 0; index < list.Count; index++)
        {
            if (list[index] is not CyUSB.CyUSBDevice device) continue;
            if (!MatchesProductionDescriptor(device.VendorID, device.ProductID,
                [.. device.EndPoints.OfType<CyUSB.CyBulkEndPoint>()
                    .Select(endpoint => endpoint.Address)])) continue;
            string path = NormalizeDevicePath(device.Path)!;
            // The descriptor test alone is not enough; the symbolic link must also have the
            // production shape.
            if (MatchesProductionDevicePath(path)) paths.Add(path);
        }
        // Duplicate paths that differ only in case are reduced to one.
        return [.. paths.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Bind the CyUSB GUID and installation interface while retaining its full
    /// placement-qualified instance. Selection is deliberately not truncated or ordered by
    /// enumeration: the production-only policy yields only exact, fully qualified paths.
    /// </summary>
    public static bool MatchesProductionDevicePath(string? devicePath)
    {
        string? normalized = NormalizeDevicePath(devicePath);
        if (string.IsNullOrWhiteSpace(normalized)) return false;
        string[] parts = normalized.Split('#');
        return parts.Length == 4 &&
            string.Equals(parts[0], @"\\?\usb", StringComparison.OrdinalIgnoreCase) &&
            MatchesProductionHardwareId(@"USB\" + parts[1]) &&
            !string.IsNullOrWhiteSpace(parts[2]) &&
            string.Equals(parts[3], "{" + DeviceInterfaceGuidText + "}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Product policy is the exact VID:PID, optionally with a four-hex-digit revision.</summary>
    internal static bool MatchesProductionHardwareId(string? hardwareId)
    {
        if (string.Equals(hardwareId, HardwareIdentifierText, StringComparison.OrdinalIgnoreCase))
            return true;
        // For example, the prefix followed by 0001 passes, but the prefix with three or five
        // digits fails on length.
        if (hardwareId?.Length != HardwareRevisionPrefix.Length + 4 ||
            !hardwareId.StartsWith(HardwareRevisionPrefix, StringComparison.OrdinalIgnoreCase))
            return false;
        return hardwareId[HardwareRevisionPrefix.Length..].All(Uri.IsHexDigit);
    }

    /// <summary>Interface/endpoint policy separately proves the boundary-free transport shape.</summary>
    internal static bool MatchesProductionDescriptor(ushort vendorId, ushort productId,
        IReadOnlyCollection<byte> bulkEndpointAddresses)
    {
        // Endpoints other than these four are allowed; an address with the high bit set is an IN
        // endpoint.
        return vendorId == ProductionVid && productId == ProductionPid && bulkEndpointAddresses is not null &&
            bulkEndpointAddresses.Contains(EP2OutAddress) &&
            bulkEndpointAddresses.Contains(EP6InAddress) &&
            !bulkEndpointAddresses.Contains(EP4InAddress) &&
            !bulkEndpointAddresses.Contains(EP6OutAddress);
    }

    /// <summary>
    /// Only trailing NUL characters are removed; null stays null.
    /// </summary>
    internal static string? NormalizeDevicePath(string? devicePath) => devicePath?.TrimEnd('\0');

    /// <summary>
    /// Opens the CyUSB device list, with the class GUID set as FindDevicePaths sets it, and finds
    /// the device at exactly devicePath (never another board). The caller keeps the list, through
    /// which it owns the device.
    /// </summary>
    internal static CyUSB.CyUSBDevice? FindDevice(string devicePath, out CyUSB.USBDeviceList list)
    {
        try { CyUSB.CyConst.SetClassGuid("{" + DeviceInterfaceGuidText.ToUpperInvariant() + "}"); }
        catch { }
        // The list is assigned even when no device is found, so the caller must dispose it in both
        // cases.
        list = new CyUSB.USBDeviceList(CyUSB.CyConst.DEVICES_CYUSB);
        string? wanted = NormalizeDevicePath(devicePath);
        // Only exact path equality is checked here, with no descriptor or path-shape check.
        for (int index = 0; index < list.Count; index++)
            if (list[index] is CyUSB.CyUSBDevice device &&
                string.Equals(NormalizeDevicePath(device.Path), wanted, StringComparison.OrdinalIgnoreCase))
                return device;
        return null;
    }

    public static bool IsPresentSOLROVIAPath(string? devicePath)
    {
        // A null input never matches. Each call runs a full enumeration.
        string requested = NormalizeDevicePath(devicePath)!;
        return FindDevicePaths().Any(path => string.Equals(path, requested, StringComparison.OrdinalIgnoreCase));
    }

    public static TELVIBEX.Laser.Protocol.Usb.BoardProbeResult ProbeBoard()
    {
        try
        {
            var paths = FindDevicePaths();
            return paths.Count > 0
                ? new(TELVIBEX.Laser.Protocol.Usb.BoardProbeStatus.Connected, paths,
                    [HardwareIdentifierText],
                    ResponseFrames: 0, FailureCount: 0, $"{paths.Count} SOLROVIA EP2/EP6 device(s) present")
                : new(TELVIBEX.Laser.Protocol.Usb.BoardProbeStatus.NoBoard, [], [], ResponseFrames: 0,
                    FailureCount: 0, "no SOLROVIA EP2 OUT / EP6 IN device present");
        }
        catch (Exception exception)
        {
            // Any enumeration exception becomes DriverProblem with one failure.
            return new(TELVIBEX.Laser.Protocol.Usb.BoardProbeStatus.DriverProblem, [],
                [HardwareIdentifierText], ResponseFrames: 0, FailureCount: 1,
                "SOLROVIA CyUSB enumeration failed: " + exception.Message);
        }
    }

    public static async Task<TELVIBEX.Laser.Protocol.Usb.BoardProbeResult> ProbeBoardWithRetryAsync(
        int maxAttempts = 6, int retryDelayMilliseconds = 350, CancellationToken cancellationToken = default)
    {
        // If maxAttempts is zero or less, the loop never runs and this default value is returned.
        TELVIBEX.Laser.Protocol.Usb.BoardProbeResult last = default;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            last = ProbeBoard();
            // Only NoBoard is retried; a driver problem is returned at once.
            if (last.Status is TELVIBEX.Laser.Protocol.Usb.BoardProbeStatus.Connected or
                TELVIBEX.Laser.Protocol.Usb.BoardProbeStatus.DriverProblem)
                return last;
            // With the defaults, up to six probes run with five 350 ms waits between them, and
            // there is no wait after the last probe.
            if (attempt + 1 < maxAttempts)
                await Task.Delay(retryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
        }
        return last;
    }
}
