namespace TELVIBEX.Core;

/// <summary>
/// A source of the current digital input state (a motion card's general-purpose inputs), polled by
/// <see cref="ExternalIoWatcher"/>.
/// </summary>
public interface IDigitalInputProvider
{
    /// <summary>Whether the configured digital input is active in the current frame.</summary>
    bool IsDigitalInputActive(int ioIndex);
}
