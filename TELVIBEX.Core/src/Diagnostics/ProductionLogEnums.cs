namespace TELVIBEX.Core.Diagnostics;

/// <summary>Kinds of production-log entries; the settings keep a set of them as flags.</summary>
[Flags]
public enum ProductionLogEvent
{
    None = 0,
    DialogOpened = 1 << 0,
    DialogClosed = 1 << 1,
    MarkTime = 1 << 2,
    MarkCount = 1 << 3,
    ObjectInfo = 1 << 4,
    Interrupted = 1 << 5,
    MachineError = 1 << 6,
    LayerInput = 1 << 7,
    LayerOutput = 1 << 8,
    All = DialogOpened | DialogClosed | MarkTime | MarkCount | ObjectInfo | Interrupted | MachineError | LayerInput | LayerOutput,
    ErrorOccurred = MachineError,
    ExecutionFailed = MachineError,
}

/// <summary>How the production log is bounded: by lines, by size or by age.</summary>
public enum ProductionLogLimit
{
    Lines = 0,
    Kilobytes = 1,
    Size = Kilobytes,
    Bytes = Kilobytes,
    Days = 2,
}
