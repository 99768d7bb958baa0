/*
 * The contract the calibration bench uses to drive a device. It exposes busy, connection, serial,
 * status, port and simulation state, and lists connection paths. It connects with an owner window,
 * runs a plan within a session using trial settings, laser type and three flags, and then stops,
 * disconnects or releases asynchronously.
 */
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Window.SystemParameters;

namespace SOLROVIA.CalibrationBench
{
    internal interface IBenchDevice
    {
        bool IsBusy { get; }
        bool Connected { get; }
        string Serial { get; }
        string Status { get; }
        bool HasPortConfiguration { get; }
        bool HasBoard { get; }
        string PortSummary { get; }
        bool IsOfflineSimulation { get; }

        string[] Enumerate();
        Task ConnectAsync(string path, System.Windows.Window owner);
        Task RunAsync(BenchSession session, BenchPlan plan, Mm3dWizardTrialSettings settings, LaserPhysicalType laserType, bool preview, bool authorized, bool wiringReviewed);
        Task StopAsync();
        Task DisconnectAsync();
        Task ReleaseAsync();
    }
}
