/*
 * Holds an immutable production-log entry, a status snapshot and a session that settles one run's
 * outcome under a lock. ObserveFailure marks the run as failed and keeps the first non-blank error
 * text. The first Complete call then records one closing entry: MachineError if an error text was
 * kept, otherwise Interrupted when the run was interrupted without a failure.
 */
namespace TELVIBEX.Core.Diagnostics {
    /// <summary>
    /// Only Kind and Timestamp are required; every other field stays null unless an object
    /// initializer sets it, as Complete does with Message.
    /// </summary>
    public sealed record ProductionLogRecord(ProductionLogEvent Kind, System.DateTimeOffset Timestamp) {
        public System.Nullable<long> MarkCount { get; init; }
        public System.Nullable<System.TimeSpan> MarkTime { get; init; }
        public string ObjectName { get; init; }
        public string ObjectAlias { get; init; }
        public string Content { get; init; }
        public string Message { get; init; }
        public System.Nullable<int> LayerNumber { get; init; }
        public string LayerName { get; init; }
        public string OutputTrigger { get; init; }
        public System.Nullable<bool> ClearOutputAutomatically { get; init; }
        public System.Nullable<double> OutputDelayMilliseconds { get; init; }
        public System.Nullable<double> InputTimeoutMilliseconds { get; init; }
        public System.Nullable<ushort> InputMask { get; init; }
        public string InputMode { get; init; }
        public System.Nullable<ushort> InputStates { get; init; }
        public System.Nullable<ushort> OutputStates { get; init; }
        public System.Nullable<ushort> OutputKnownMask { get; init; }
        public System.Nullable<bool> OutputClearCompleted { get; init; }
    }
    public sealed class ProductionLogRunSession {
        private readonly CoreContext _context;
        private bool _finished;
        private bool _failed;
        private string _machineError;
        private readonly object _gate = new object();
        public ProductionLogRunSession(CoreContext context) {
            _context = context;
            // A null context is accepted; Complete then records nothing but still returns true
            // once.
            _ = context?.ProductionLoggingSettings;
        }
        /// <summary>
        /// Ignored after Complete; a blank or null message still marks the run as failed.
        /// </summary>
        public void ObserveFailure(string machineError) {
            lock (_gate) {
                if (_finished) {
                    return;
                }
                _failed = true;
                if (string.IsNullOrWhiteSpace(_machineError) && !string.IsNullOrWhiteSpace(machineError)) {
                    _machineError = machineError;
                }
            }
        }
        /// <summary>
        /// Returns true only for the first call. Example: ObserveFailure(null) then Complete(true)
        /// keeps no error, but the run is marked failed, so nothing is recorded.
        /// </summary>
        public bool Complete(bool interruptedBeforeFinishing) {
            lock (_gate) {
                if (_finished) {
                    return false;
                }
                _finished = true;
                if (_machineError != null) {
                    _context?.TryRecordProductionLog(new ProductionLogRecord(ProductionLogEvent.MachineError, System.DateTimeOffset.Now){Message = _machineError});
                } else if (!_failed & interruptedBeforeFinishing) {
                    _context?.TryRecordProductionLog(new ProductionLogRecord(ProductionLogEvent.Interrupted, System.DateTimeOffset.Now));
                }
                return true;
            }
        }
    }
    /// <summary>
    /// Positional record, so these counters are fixed when the snapshot is built.
    /// </summary>
    public sealed record ProductionLogStatus(long Accepted, long Written, long Failed, long Dropped, int Pending, long PendingCharacters, string LastError, bool Closed);
}
