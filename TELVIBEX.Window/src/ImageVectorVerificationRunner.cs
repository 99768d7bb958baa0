using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Window;

/// <summary>
/// The image-vector verification started by -imagevectorverification &lt;file&gt;: the file is a
/// JSON object, in the style of the relief demo's specification, naming the image (relative paths
/// resolve against the file's folder), its physical size and the trace mode. The image is traced as
/// an imported picture is, and the result (mode chosen, source size, paths, segments, nodes) is
/// written as JSON beside the specification (or to "report"). Nothing touches the document or the
/// hardware.
/// </summary>
internal static class ImageVectorVerificationRunner
{
    private sealed class Spec
    {
        public string? Image { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public string? Mode { get; set; }
        public string? Report { get; set; }
    }

    /// <summary>
    /// Returns silently when no WPF application exists. Like the relief demo, the run waits until
    /// the startup imports are ready; a failure is logged and written to the report.
    /// </summary>
    internal static void Queue(string specPath)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;
        dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                await App.StartupImportReady;
                await Task.Run(() => Run(specPath));
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("Verify.ImageVector.Failed", "Unhandled image-vector verification failure.", null, ex);
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>Traces the specified image and writes the report; returns the report's path.</summary>
    internal static string Run(string specPath)
    {
        string fullSpec = Path.GetFullPath(specPath);
        var spec = JsonSerializer.Deserialize<Spec>(File.ReadAllText(fullSpec),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
            ?? throw new InvalidDataException("The verification specification is empty.");
        string folder = Path.GetDirectoryName(fullSpec)!;
        string report = Path.GetFullPath(Path.Combine(folder, string.IsNullOrWhiteSpace(spec.Report) ? Path.GetFileNameWithoutExtension(fullSpec) + ".result.json" : spec.Report.Trim()));
        var result = new Dictionary<string, object?> { ["spec"] = fullSpec };
        try
        {
            if (string.IsNullOrWhiteSpace(spec.Image))
                throw new InvalidDataException("The verification specification names no image.");
            string image = Path.GetFullPath(Path.Combine(folder, spec.Image.Trim()));
            var options = new ImageVectorTraceOptions();
            if (!string.IsNullOrWhiteSpace(spec.Mode))
                options.Mode = Enum.TryParse(spec.Mode.Trim(), true, out ImageVectorTraceMode mode) && Enum.IsDefined(mode)
                    ? mode
                    : throw new InvalidDataException("Unknown trace mode: " + spec.Mode);
            ImageVectorTraceResult trace = ImageVectorTracer.TraceFile(image, spec.WidthMm, spec.HeightMm, new ImageProcessParams(), options);
            result["image"] = image;
            result["mode"] = trace.SelectedMode.ToString();
            result["sourceWidth"] = trace.SourceWidth;
            result["sourceHeight"] = trace.SourceHeight;
            result["paths"] = trace.Paths.Count;
            result["segments"] = trace.SegmentCount;
            result["nodes"] = trace.NodeCount;
            result["foregroundPixels"] = trace.ForegroundPixelCount;
            result["passed"] = trace.Paths.Count > 0;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or UnauthorizedAccessException)
        {
            result["passed"] = false;
            result["error"] = ex.Message;
        }
        File.WriteAllText(report, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        HardwareRuntimeLog.Write("Verify.ImageVector.Completed", "Image-vector verification finished.", result);
        return report;
    }
}
