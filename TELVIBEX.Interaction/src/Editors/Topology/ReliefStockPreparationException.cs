namespace TELVIBEX.Interaction.Editors.Topology;

/// <summary>
/// Preparing the relief stock failed for a reason the operator can read: its message is shown
/// unchanged (the relief settings page's draft error, the properties panel's apply-all message).
/// </summary>
internal sealed class ReliefStockPreparationException : Exception
{
    public ReliefStockPreparationException(string message) : base(message)
    {
    }
}
