using System;
using TELVIBEX.Laser.Protocol.SOLROVIA;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// Entry point for the SOLROVIA laser hardware service.
/// </summary>
public static class LaserHardwareServiceFactory
{
    private static ILaserHardwareService? _instance;
    private static LaserBoardManager? _boardManager;
    private static readonly object _lock = new();

    /// <summary>
    /// Legacy TELVIBEX protocol selector. SOLROVIA intentionally ignores and blocks V3.
    /// </summary>
    public static bool UseV3
    {
        // The getter always reports false. Only assigning true throws; assigning false does
        // nothing.
        get => false;
        set
        {
            if (value)
            {
                throw new InvalidOperationException("SOLROVIA cannot select the TELVIBEX V3 protocol.");
            }
        }
    }

    /// <summary>
    /// Singleton instance of the SOLROVIA protocol service.
    /// </summary>
    public static ILaserHardwareService Instance
    {
        get
        {
            // An active board from the board manager wins, so the singleton is only created when
            // no board is active.
            var managed = _boardManager?.ActiveService;
            if (managed != null)
            {
                return managed;
            }

            // The unlocked check avoids locking on every read. The second check inside the lock
            // makes Create run at most once between resets.
            var instance = _instance;
            if (instance == null)
            {
                lock (_lock)
                {
                    instance = _instance ??= Create();
                }
            }
            return instance;
        }
    }

    /// <summary>
    /// Returns the service when available without creating a hardware service.
    /// </summary>
    public static ILaserHardwareService? InstanceOrNull => _boardManager?.ActiveService ?? _instance;

    /// <summary>
    /// Multi-board connection registry. Its active service takes precedence over the singleton.
    /// </summary>
    public static LaserBoardManager BoardManager
    {
        get
        {
            var manager = _boardManager;
            if (manager == null)
            {
                lock (_lock)
                {
                    // The manager gets Create as its factory, so each board gets its own new
                    // SOLROVIA service.
                    manager = _boardManager ??= new LaserBoardManager(Create);
                }
            }

            return manager;
        }
    }

    /// <summary>
    /// This goes through InstanceOrNull, so checking readiness never creates a hardware service.
    /// </summary>
    public static bool IsBoardReadyForMarking => IsServiceReadyForMarking(InstanceOrNull);

    public static bool IsServiceReadyForMarking(ILaserHardwareService? service)
    {
        if (service == null)
        {
            return false;
        }

        // If any of these properties throws, the board is reported as not ready and the exception
        // is not passed on.
        try
        {
            return !service.DumpOnly
                && service.IsAuthenticated
                && service.IsConnectedLive;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Create a new SOLROVIA protocol service.
    /// </summary>
    public static ILaserHardwareService Create() => CreateSOLROVIA();

    /// <summary>
    /// Create a new SOLROVIA protocol service directly.
    /// </summary>
    public static SOLROVIALaserHardwareService CreateSOLROVIA() => new();

    /// <summary>
    /// Reset the singleton and the board manager, disposing both.
    /// </summary>
    public static void Reset()
    {
        lock (_lock)
        {
            // Each dispose has its own try, so a failing manager still lets the singleton be
            // disposed. Both fields are cleared either way.
            try
            {
                _boardManager?.Dispose();
            }
            catch
            {
            }

            _boardManager = null;

            try
            {
                (_instance as IDisposable)?.Dispose();
            }
            catch
            {
            }

            _instance = null;
        }
    }
}
