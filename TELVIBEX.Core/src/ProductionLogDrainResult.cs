using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Core
{
    /// <summary>
    /// The bounded drain phase and final central-log counter snapshot.
    /// </summary>
    /// <param name="Drained">A boolean value indicating whether the production log was fully drained.</param>
    /// <param name="Status">The final log status.</param>
    /// <param name="Error">An error message if the drain failed.</param>
    public sealed record ProductionLogDrainResult(
        bool Drained,
        ProductionLogStatus Status,
        string? Error)
    {
        /// <summary>
        /// Gets a value that indicates whether accepted log records remain unknown-state,
        /// absent, or failed.
        /// </summary>
        public bool HasUnwrittenRecords => !Drained ||
            Status?.Pending > 0 ||
            Status?.Failed is > 0L ||
            Status?.Dropped is > 0L;
    }
}
