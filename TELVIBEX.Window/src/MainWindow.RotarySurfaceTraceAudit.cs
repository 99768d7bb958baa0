/*
 * Mark point count, statement count and minimum and maximum optical S of a rotary-surface trace.
 */
namespace TELVIBEX.Window;

public partial class MainWindow
{
    internal readonly record struct RotarySurfaceTraceAudit(
        long MarkPoints,
        int Statements,
        short MinimumOpticalS,
        short MaximumOpticalS);
}
