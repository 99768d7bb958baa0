/*
 * Checks a bench calibration save request against the host session and the lens package on disk,
 * imports the package into the lens settings store, and can then activate it. The checks run
 * first: no trial is running, the scene still matches, the path is under the session root, and the
 * field and hash match. Diagnostic packages are imported but never activated. The work runs
 * synchronously and returns a completed task.
 */
using System.IO;
using TELVIBEX.Common;
using TELVIBEX.Window;

namespace SOLROVIA.CalibrationBench;

internal sealed record BenchSaveReceipt(string PresetId,string LensSerialNumber,int ProcessingFieldMm,bool Applied,bool DiagnosticOnly,string Message);
internal sealed class HostedCalibrationSaveService
{
    private readonly LensSettingsStore _store;private readonly BenchWizardHostContext _host;
    internal HostedCalibrationSaveService(LensSettingsStore store,BenchWizardHostContext host){_store=store??throw new ArgumentNullException(nameof(store));_host=host??throw new ArgumentNullException(nameof(host));}
    internal Task<BenchSaveReceipt> SaveAsync(BenchSaveRequest request,CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);ct.ThrowIfCancellationRequested();
        if(LaserOperationLaunchGate.IsHeld)throw new InvalidOperationException("先停止当前试刻，再保存校正。");
        // Both the store's active scene and the request's scene must equal the scene captured in
        // the host context.
        if(!string.Equals(_store.ReadSettings().ActiveOpticalScene.ToString(),_host.LaserScene,StringComparison.Ordinal)||request.LaserScene!=_host.LaserScene)throw new InvalidOperationException("当前光学镜头设置已改变，请重新打开手动校正。");
        // The trailing separator on root makes a sibling folder fail the prefix check:
        // C:\Results2\a.mm3d does not start with C:\Results\.
        string serial=BenchWizardHostContext.LensSerialNumberNormalized(request.LensSerialNumber);string path=Path.GetFullPath(request.LensPath);string root=Path.GetFullPath(_host.ResultRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(!path.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("校正结果不属于当前会话。");
        // The processing field must lie between 1 and the package's field size.
        var package=Mm3dLensPackageService.Inspect(path);if(package.FieldSizeMm!=request.CalibrationFieldMm||request.ProcessingFieldMm<1||request.ProcessingFieldMm>package.FieldSizeMm||!string.Equals(package.Grid.SourceSha256,request.CandidateSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("校正结果已改变，请重新保存。");
        ct.ThrowIfCancellationRequested();
        var entry=_store.ImportCalibrationResult(path,serial,request.WorkingDistanceMm,request.ProcessingFieldMm);bool diagnostic=request.DiagnosticOnly||package.IsDiagnosticOnly;bool applied=request.ApplyRequested&&!diagnostic;string message=diagnostic?"已保存诊断档，未用于加工。":"已保存到镜头管理。";
        // The import has already happened, so an activation failure only sets applied to false and
        // appends the exception message.
        if(applied){ct.ThrowIfCancellationRequested();try{_store.Activate(entry);message="已保存并使用。";}catch(Exception ex){applied=false;message="已保存，尚未使用："+ex.Message;}}
        return Task.FromResult(new BenchSaveReceipt(entry.Id,serial,entry.FieldMm,applied,diagnostic,message));
    }
}
