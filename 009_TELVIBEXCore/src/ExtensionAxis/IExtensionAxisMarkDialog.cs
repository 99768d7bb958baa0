namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// What an extension-axis marking panel offers to the code that drives or closes it: marking with
/// its before/after actions, the red-light preview, homing, and the stops. Closing a panel calls
/// the stops when its stop commands are missing or fail.
/// </summary>
public interface IExtensionAxisMarkDialog
{
    /// <summary>Starts the panel's marking run; a panel that can only be started by its own button refuses.</summary>
    Task StartMarkAsync(CancellationToken ct) => throw new NotSupportedException();

    void StopMark();

    void BeforeMark();

    void AfterMark();

    Task GoZeroAsync(CancellationToken ct);

    Task StartRedLightAsync();

    void StopRedLight();
}
