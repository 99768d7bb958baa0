namespace TELVIBEX.Core.Hardware;

/// <summary>
/// Severity of a hardware event reported to the operator (PortStatusChanged, HardwareNotification).
/// Levels from Warning upward are failures a multi-board run remembers; the ones below are
/// information.
/// </summary>
public enum HardwareEventLevel
{
  Info,
  Success,
  DataRefresh,
  Warning,
  Failure,
  Error,
  Alarm,
  Fault,
  Critical,
  Fatal
}
