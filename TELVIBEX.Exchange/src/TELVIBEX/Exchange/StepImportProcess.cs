/*
 * Imports STEP models by running the conversion in a separate worker process that talks to the
 * parent only through files in a fresh per-job temporary directory. The parent writes the source
 * path and preview triangle budget, starts the worker, polls it, relays stage text as progress,
 * and decodes exact geometry as soon as a ready marker appears. After the worker exits, the parent
 * checks result.json and the display payloads, attaches the display previews and builds a body.
 * PrepareDisplayFromExact reruns the same worker over exact bytes and uses a SHA-256 hash to prove
 * the worker left them unchanged. The remaining types bound in-memory reads and validate import
 * requests.
 */
using System.IO;
using System.Diagnostics;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Exchange; public static class StepImportProcess { 
/// <summary>
/// Import(request) uses this budget, and PrepareDisplayFromExact always uses it; the value written
/// for the worker is clamped to at least 1.
/// </summary>
public const int DefaultPreviewTriangleBudget = 80000;
/// <summary>
/// Reply mirrors result.json. A negative DisplayMissingFaces is rejected, and a positive one
/// requires boundary previews and produces a warning diagnostic.
/// </summary>
public const string WorkerArgument="--step-import-worker"; sealed class Reply{public bool Success{get;set;} public string? Error{get;set;} public int DisplayMissingFaces{get;set;}} 
/// <summary>
/// RunWorker returns these exit codes, and GetWorkerStartupFailure maps them back in the parent.
/// Any worker exiting with 2 or 3 is therefore reported as a startup rejection.
/// </summary>
private const int InvalidWorkerArguments=2;
private const int InvalidWorkerJobDirectory=3;
/// <summary>
/// This must be set before either import path runs, because WorkerExecutable and
/// CreateWorkerStartInfo dereference it with the null-forgiving operator.
/// </summary>
public static string? ExecutablePath{get;set;}
// Diagnostics live beside the already owned STEP job files. The job directory
// itself preserves the delete-only-owned-output safety boundary below.
static string JobRoot=>Path.Combine(Path.GetTempPath(),"SOLROVIA-StepImport");
/// <summary>
/// The match is loose, accepting any position and any case, while RunWorker enforces the exact
/// shape. For example, the flag in upper case reaches RunWorker and gets exit code 2.
/// </summary>
public static bool IsWorkerRequest(string[] args)=>Array.Exists(args,arg=>string.Equals(arg,WorkerArgument,StringComparison.OrdinalIgnoreCase));
/// <summary>
/// Exactly two arguments are required, with the ordinal flag first. The directory must then pass
/// IsOwnedJob, or the exit code is 3; otherwise the exit code comes from the isolated import
/// worker.
/// </summary>
public static int RunWorker(string[] args){if(args.Length!=2||args[0]!=WorkerArgument)return InvalidWorkerArguments; return IsOwnedJob(args[1])?TELVIBEX.Occt.Helper.StepReader.RunIsolatedImportWorker(Path.GetFullPath(args[1])):InvalidWorkerJobDirectory;}
/// <summary>
/// A host named SOLROVIA.exe starts its sibling SOLROVIA.StepWorker.exe; any other host starts itself
/// again. ExecutablePath must be set before import.
/// </summary>
static string WorkerExecutable=>string.Equals(Path.GetFileName(ExecutablePath),"SOLROVIA.exe",StringComparison.OrdinalIgnoreCase)?Path.Combine(Path.GetDirectoryName(ExecutablePath!)!,"SOLROVIA.StepWorker.exe"):ExecutablePath!;
/// <summary>
/// tempRoot is the grandparent of the job directory, which is the parent's own temp path. Setting
/// TMP and TEMP to it makes the worker's JobRoot resolve to the same folder, so IsOwnedJob succeeds
/// in the child; without this a differing temp path would make the worker exit with 3.
/// </summary>
static ProcessStartInfo CreateWorkerStartInfo(string directory){ProcessStartInfo start=new(WorkerExecutable){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Path.GetDirectoryName(ExecutablePath!)!,ArgumentList={WorkerArgument,directory}};string tempRoot=Path.GetDirectoryName(Path.GetDirectoryName(directory))!;start.Environment["TMP"]=tempRoot;start.Environment["TEMP"]=tempRoot;return start;}
// Only this narrow range describes a command-line contract violation. Exact
// STEP decoding failures remain ordinary import failures for the user.
static (string? Code, string? Key, string? Detail) GetWorkerStartupFailure(int exitCode)=>exitCode switch{
InvalidWorkerArguments=>("STEP_WORKER_ARGUMENTS","Exchange_StepWorkerArguments",$"STEP worker rejected its startup arguments (0x{exitCode:X8})."),
InvalidWorkerJobDirectory=>("STEP_WORKER_TEMP_DIRECTORY","Exchange_StepWorkerTempDirectory",$"STEP worker rejected its temporary job directory (0x{exitCode:X8})."),
_=>default};
/// <summary>
/// Convenience overload that uses the default budget with the conversion cache enabled.
/// </summary>
public static ModelImportResult Import(ModelImportRequest request)=>Import(request,DefaultPreviewTriangleBudget);
/// <summary>
/// The job directory name is an N-format GUID so that IsOwnedJob later recognises it.
/// ReadExactWhenReady does nothing once data is set, and it reads model.brep only after
/// exact-ready.txt appears, which lets decoding overlap the worker's remaining display work. It
/// runs in each poll tick and again after exit. success keeps prepared alive for the body. The
/// budget is clamped, so 0 or -5 becomes 1.
/// </summary>
public static ModelImportResult Import(ModelImportRequest request,int previewTriangleBudget,bool useConversionCache=true){request.CancellationToken.ThrowIfCancellationRequested();string directory=Path.Combine(JobRoot,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);string operation=MarkPipelineTimingLog.NewOperationId("step-import");Stopwatch elapsed=Stopwatch.StartNew();Process? process=null;byte[]? data=null;TELVIBEX.Occt.TopoDS_Shape? prepared=null;void ReadExactWhenReady(){if(data!=null||!File.Exists(Path.Combine(directory,"exact-ready.txt"))) return;var sw=Stopwatch.StartNew();data=File.ReadAllBytes(Path.Combine(directory,"model.brep"));RecordPhase(directory,"ParentReadExact",elapsed,sw);request.CancellationToken.ThrowIfCancellationRequested();sw.Restart();prepared=TELVIBEX.Occt.Helper.BRepExchange.ReadBinary(data);RecordPhase(directory,"ParentDecodeExact",elapsed,sw);}void Log(string status,string? detail){var data=new Dictionary<string,object?>{["file"]=request.FileName,["detail"]=detail,["workerId"]=process?.Id,["isolated"]=true};MarkPipelineTimingLog.Write(operation,"Completed","Step.Import",elapsed.ElapsedMilliseconds,status,data);HardwareRuntimeLog.Write("StepImport."+status,$"elapsedMs={elapsed.ElapsedMilliseconds}",data);}bool success=false;StepConversionCache? cache=null;try{cache=useConversionCache?StepConversionCache.TryOpen(request.FileName,request.CancellationToken):null;File.WriteAllText(Path.Combine(directory,"source.txt"),Path.GetFullPath(request.FileName));string budgetFile=Path.Combine(directory,"preview-budget.txt");int workerBudget=Math.Max(1,previewTriangleBudget);File.WriteAllText(budgetFile,workerBudget.ToString(System.Globalization.CultureInfo.InvariantCulture));
// Cache acquisition and restart stay in the parent; the owned worker receives a copy.
var start=CreateWorkerStartInfo(directory);bool restored=cache?.Restore(directory)??false;
// The loop polls every 25 ms. A stage file caught mid-write raises IOException, which is skipped
// and retried on the next tick. Progress is reported only when the stage text changes, and that
// text is a localization key. Cancellation throws out of the loop, and the finally block kills the
// worker.
process=Process.Start(start)??throw new IOException("STEP worker could not start.");string? lastStage=null;while(!process.WaitForExit(25)){request.CancellationToken.ThrowIfCancellationRequested();ReadExactWhenReady();string stageFile=Path.Combine(directory,"stage.txt");if(File.Exists(stageFile)){string stage;try{using var stageStream=OpenStageReader(stageFile);stage=stageStream.ReadToEnd();}catch(IOException){continue;}if(stage!=lastStage){lastStage=stage;request.Progress?.Report(Tr.T(stage));}}}
// A missing or unsuccessful reply fails just like a nonzero exit. Startup rejections are checked
// first. A failed run that used restored cache data invalidates the cache and retries once without
// the cache; the retry uses its own job directory. Coverage rule: for example, 3 missing faces
// combined with display.mesh, or with no global display, throws.
request.CancellationToken.ThrowIfCancellationRequested();string resultFile=Path.Combine(directory,"result.json");Reply? reply=File.Exists(resultFile)?System.Text.Json.JsonSerializer.Deserialize<Reply>(File.ReadAllText(resultFile)):null;if(process.ExitCode!=0||reply?.Success!=true){var startupFailure=GetWorkerStartupFailure(process.ExitCode);if(startupFailure.Code!=null){Log("Failed",startupFailure.Detail!);return ModelImportResult.Failure(startupFailure.Code,Tr.T(startupFailure.Key!));}if(restored){cache?.Invalidate();Log("CacheRejected",reply?.Error??$"Cached geometry worker exited 0x{process.ExitCode:X8}; retrying original STEP conversion.");return Import(request,previewTriangleBudget,useConversionCache:false);}Log("Failed",reply?.Error??$"STEP worker exited without a completed model (0x{process.ExitCode:X8}).");return ModelImportResult.Failure("STEP_READ_FAILED",Tr.T("Exchange_StepReadFailed"));}request.Progress?.Report(Tr.T("Exchange_StepPreparing"));ReadExactWhenReady();if(data==null||prepared==null||prepared.IsNull())throw new InvalidDataException("STEP worker returned no complete exact geometry.");var auxStart=Stopwatch.StartNew();string displayFile=Path.Combine(directory,"display.global.brep"),meshFile=Path.Combine(directory,"display.mesh"),carrierFile=Path.Combine(directory,"display.brep");bool hasDisplayGlobal=File.Exists(displayFile),hasDisplayMesh=File.Exists(meshFile),hasDisplayCarrier=hasDisplayMesh||File.Exists(carrierFile);if(reply.DisplayMissingFaces<0||reply.DisplayMissingFaces>0&&(!hasDisplayGlobal||!hasDisplayCarrier||hasDisplayMesh))throw new InvalidDataException("STEP worker returned inconsistent boundary preview coverage.");
// display.mesh takes precedence over display.brep. Mesh data is applied directly to the exact
// shape, while a carrier BRep is decoded and mapped using the missing-face count.
if(hasDisplayCarrier){if(!hasDisplayMesh&&!File.Exists(carrierFile))throw new InvalidDataException("STEP worker returned no display preview.");byte[] displayData=File.ReadAllBytes(hasDisplayMesh?meshFile:carrierFile);RecordPhase(directory,"ParentReadDisplay",elapsed,auxStart);auxStart.Restart();if(hasDisplayMesh){if(!TELVIBEX.Occt.Helper.StepReader.ApplyDisplayData(prepared,displayData))throw new InvalidDataException("STEP display data does not match the exact geometry.");}else{using var mapped=TELVIBEX.Occt.Helper.BRepExchange.ReadBinary(displayData);if(mapped==null||!TELVIBEX.Occt.Helper.StepReader.ApplyDisplayCarrier(prepared,mapped,reply.DisplayMissingFaces))throw new InvalidDataException("STEP display topology or declared mesh coverage does not match the exact geometry.");}RecordPhase(directory,"ParentDecodeDisplay",elapsed,auxStart);File.AppendAllText(Path.Combine(directory,"timing.log"),"parentRead: "+TELVIBEX.Occt.Helper.StepReader.DisplayMeshStatistics(prepared)+"; reusable="+TELVIBEX.Occt.Helper.StepReader.IsDisplayMeshReusable(prepared,0.1,0.5).ToString()+"\\n");}else{
// Both phases are still recorded, with near-zero durations, so parent-timing.log has the same
// entries on every path.
RecordPhase(directory,"ParentReadDisplay",elapsed,auxStart);auxStart.Restart();RecordPhase(directory,"ParentDecodeDisplay",elapsed,auxStart);File.AppendAllText(Path.Combine(directory,"timing.log"),"; parentReadDisplay=skipped; globalDisplay=preferred\\n");}
// The exact bytes are cached only after a fresh conversion, never after a restored one. The
// success log concatenates both timing logs, which exist by now because the parent appended to
// each. success is set before returning so the finally block leaves prepared to the body. Only
// cancellation is logged here; other exceptions propagate unlogged.
var shape=Solid.CreateFromImportedData(data,prepared);if(hasDisplayGlobal){var global=TELVIBEX.Occt.Helper.BRepExchange.ReadBinary(File.ReadAllBytes(displayFile));if(global==null||global.IsNull())throw new InvalidDataException("STEP global display mesh could not be decoded.");string globalStats=TELVIBEX.Occt.Helper.StepReader.DisplayMeshStatistics(global);shape.ApplyPreparedDisplayPreview(ref global,previewTriangleBudget);File.AppendAllText(Path.Combine(directory,"timing.log"),"; globalDisplay="+globalStats+"\n");}request.CancellationToken.ThrowIfCancellationRequested();if(!restored)cache?.Store(Path.Combine(directory,"model.brep"));request.CancellationToken.ThrowIfCancellationRequested();var body=Body.CreateForImport(shape,Path.GetFileNameWithoutExtension(request.FileName));Log("Success",File.ReadAllText(Path.Combine(directory,"timing.log"))+File.ReadAllText(Path.Combine(directory,"parent-timing.log")));var diagnostics=new List<ModelImportDiagnostic>();if(reply.DisplayMissingFaces>0)diagnostics.Add(new ModelImportDiagnostic(ModelImportDiagnosticSeverity.Warning,"STEP_PREVIEW_BOUNDARIES",string.Format(System.Globalization.CultureInfo.CurrentCulture,Tr.T("Exchange_StepBoundaryPreview"),reply.DisplayMissingFaces)));success=true;return new ModelImportResult([body],diagnostics,null,null,request.BodyDefaults);}catch(OperationCanceledException){Log("Cancelled",null);throw;}finally{// Transfer ownership to the body only on the success path.
// Kill exceptions are swallowed only when the worker exited in the meantime. The directory is
// deleted only if it still passes the ownership check, and IO or access errors leave it in place.
if(!success)prepared?.Dispose();cache?.Dispose();if(process!=null){try{if(!process.HasExited){try{process.Kill();}catch(InvalidOperationException) when(process.HasExited){}catch(System.ComponentModel.Win32Exception) when(process.HasExited){}process.WaitForExit();}}finally{process.Dispose();}}if(IsOwnedJob(directory)){try{Directory.Delete(directory,true);}catch(IOException){}catch(UnauthorizedAccessException){}}}}
/// <summary>
/// Appends one line per phase with its own duration, the total elapsed time and resource usage,
/// such as "phase=ParentReadExact; durationMs=12; elapsedMs=340; ...".
/// </summary>
static void RecordPhase(string directory,string phase,Stopwatch elapsed,Stopwatch duration)=>File.AppendAllText(Path.Combine(directory,"parent-timing.log"),$"phase={phase}; durationMs={duration.ElapsedMilliseconds}; elapsedMs={elapsed.ElapsedMilliseconds}; {TELVIBEX.Occt.Helper.StepReader.ProcessResourceUsage()}\n");
// Treat this executable's deterministic N-format job directory as a second
// owned-root segment. Do not use GUID.Parse, which accepts braces and other
// accidental aliases; Directory.Delete also keeps reparse-point safety.
static bool IsOwnedJob(string directory){try{string parent=Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(directory))!);return string.Equals(parent,Path.GetFullPath(JobRoot),StringComparison.OrdinalIgnoreCase)&&Guid.TryParseExact(Path.GetFileName(Path.GetFullPath(directory)),"N",out _)&&Directory.Exists(directory);}catch(Exception ex) when(ex is ArgumentException or NotSupportedException){return false;}}
// A strict share mode rejects a valid incremental write.
internal static StreamReader OpenStageReader(string fileName)=>new(new FileStream(fileName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete));
// Atomically publish a complete UTF-8 stage so the parent never observes a
// truncated payload or a transient share conflict from the child process.
internal static void WriteAtomic(string fileName,string text){string temporary=fileName+".tmp";File.WriteAllText(temporary,text);if(File.Exists(fileName))File.Replace(temporary,fileName,null);else File.Move(temporary,fileName);}
 /// <summary>
 /// Reconstructs the same owned-worker display proof after an x86 cache hit.
 /// The original STEP file is not consulted; exact data alone identifies both payloads.
 /// </summary>
 // The source path is the owned worker copy; it is never the original input.
 public static PreparedOrdinarySolidPreview PrepareDisplayFromExact(byte[] exactData,CancellationToken cancellation=default,IProgress<string>? progress=null){ArgumentNullException.ThrowIfNull(exactData);cancellation.ThrowIfCancellationRequested();string expectedHash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(exactData));string directory=Path.Combine(JobRoot,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);Process? process=null;TELVIBEX.Occt.TopoDS_Shape? display=null,carrier=null;bool success=false;var elapsed=Stopwatch.StartNew();try{string exactFile=Path.Combine(directory,"cached-model.brep");File.WriteAllBytes(exactFile,exactData);File.WriteAllText(Path.Combine(directory,"source.txt"),exactFile);string budgetFile=Path.Combine(directory,"preview-budget.txt");int budget=DefaultPreviewTriangleBudget;File.WriteAllText(budgetFile,budget.ToString(System.Globalization.CultureInfo.InvariantCulture));
// The worker reads source.txt, which points at the cached-model.brep copy written above. Polling
// matches Import except that no exact geometry is read during the wait.
var start=CreateWorkerStartInfo(directory);process=Process.Start(start)??throw new IOException("Display preview worker could not start.");string? lastStage=null;while(!process.WaitForExit(25)){cancellation.ThrowIfCancellationRequested();string stageFile=Path.Combine(directory,"stage.txt");if(File.Exists(stageFile)){string stage;try{using var stream=OpenStageReader(stageFile);stage=stream.ReadToEnd();}catch(IOException){continue;}if(stage!=lastStage){lastStage=stage;progress?.Report(Tr.T(stage));}}}
// result.json is parsed only when it is 16 KiB or smaller. Failure details prefer the startup
// message, then the worker error, then the exit code. The model.brep written back must hash to the
// input's hash, and a missing file makes ReadAllBytes throw.
cancellation.ThrowIfCancellationRequested();string resultFile=Path.Combine(directory,"result.json");Reply? reply=File.Exists(resultFile)&&new FileInfo(resultFile).Length<=16*1024?System.Text.Json.JsonSerializer.Deserialize<Reply>(File.ReadAllText(resultFile)):null;if(process.ExitCode!=0||reply?.Success!=true){string detail=GetWorkerStartupFailure(process.ExitCode).Detail??(reply?.Error??$"Display preview worker exited without a result (0x{process.ExitCode:X8}).");throw new InvalidDataException(detail);}string restoredFile=Path.Combine(directory,"model.brep");if(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(restoredFile)))!=expectedHash)throw new InvalidDataException("Preview worker changed exact CAD data.");
// This check is stricter than Import: a global display and a carrier are both mandatory. The
// payload cap is checked before reading, so 100 MiB plus 30 MiB is rejected. A BRep carrier is
// decoded and its raw bytes dropped, while mesh bytes are kept as they are.
string displayFile=Path.Combine(directory,"display.global.brep"),meshFile=Path.Combine(directory,"display.mesh"),carrierFile=Path.Combine(directory,"display.brep");bool hasMesh=File.Exists(meshFile);if(reply.DisplayMissingFaces<0||!File.Exists(displayFile)||(!hasMesh&&!File.Exists(carrierFile))||reply.DisplayMissingFaces>0&&hasMesh)throw new InvalidDataException("Preview worker returned inconsistent boundary coverage.");string carrierPath=hasMesh?meshFile:carrierFile;long carrierLength=new FileInfo(carrierPath).Length,displayLength=new FileInfo(displayFile).Length;if(carrierLength<=0||displayLength<=0||carrierLength+displayLength>128L*1024*1024)throw new InvalidDataException("Optional preview payload exceeds the x86 cache budget.");byte[] carrierData=File.ReadAllBytes(carrierPath);if(!hasMesh){carrier=TELVIBEX.Occt.Helper.BRepExchange.ReadBinary(carrierData);carrierData=[];if(carrier==null||carrier.IsNull())throw new InvalidDataException("Preview selection carrier could not be decoded.");}
// When faces are missing, the display must contain at least one edge.
cancellation.ThrowIfCancellationRequested();display=TELVIBEX.Occt.Helper.BRepExchange.ReadBinary(File.ReadAllBytes(displayFile));if(display==null||display.IsNull()||!TELVIBEX.Occt.Helper.StepReader.HasCompleteDisplayMesh(display)||reply.DisplayMissingFaces>0&&!display.Edges(true).Any())throw new InvalidDataException("Preview display could not be decoded.");
// Ownership of display, carrier and mesh bytes passes to the result, and success is set so the
// finally block does not dispose them.
cancellation.ThrowIfCancellationRequested();var prepared=new PreparedOrdinarySolidPreview(expectedHash,DefaultPreviewTriangleBudget,reply.DisplayMissingFaces,display,carrier,hasMesh?carrierData:null);HardwareRuntimeLog.Write("StepStoredPreview.Success",$"elapsedMs={elapsed.ElapsedMilliseconds}; isolated=True; workerId={process.Id}; "+File.ReadAllText(Path.Combine(directory,"timing.log")));success=true;return prepared;}catch(OperationCanceledException){HardwareRuntimeLog.Write("StepStoredPreview.Cancelled",$"elapsedMs={elapsed.ElapsedMilliseconds}; isolated=True; workerId={process?.Id}");throw;}finally{if(!success){display?.Dispose();carrier?.Dispose();}if(process!=null){try{if(!process.HasExited){try{process.Kill();}catch(InvalidOperationException) when(process.HasExited){}catch(System.ComponentModel.Win32Exception) when(process.HasExited){}process.WaitForExit();}}finally{process.Dispose();}}if(IsOwnedJob(directory)){try{Directory.Delete(directory,true);}catch(IOException){}catch(UnauthorizedAccessException){}}}}
}

/// <summary>
/// Reads a bounded import source into one exact in-memory buffer.
/// </summary>
internal static class BoundedImportBuffer
{
    /// <summary>Reads 1..max bytes into an apparently fresh allocation.</summary>
    public static bool TryRead(Stream source,long maximumBytes,out byte[]? bytes,CancellationToken cancellationToken)
    {
        // bytes stays null on every false return.
        bytes=null;
        // A null source also fails the pattern. Capping maximumBytes at Array.MaxLength makes the
        // later int cast safe.
        if(source is not {CanRead:true}||maximumBytes<=0||maximumBytes>Array.MaxLength)return false;
        if(source.CanSeek)
        {
            // Only the bytes remaining from the current position count; for example, Length 1000
            // at Position 200 gives 800.
            long length=source.Length-source.Position;
            // Empty or oversized content is rejected before any read.
            if(length<=0||length>maximumBytes)return false;
            // Uninitialized memory is acceptable because the loop overwrites every byte before the
            // buffer is published.
            byte[] payload=GC.AllocateUninitializedArray<byte>((int)length);
            int filled=0;
            while(filled<payload.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int read=source.Read(payload,filled,payload.Length-filled);
                // A stream that ends before its reported length fails instead of returning a
                // partly filled buffer.
                if(read==0)return false;
                filled+=read;
            }
            // The extra ReadByte confirms that nothing follows the reported length. The assignment
            // inside the expression sets bytes only when the stream has ended.
            return source.ReadByte()==-1&&(bytes=payload)!=null;
        }
        // A non-seekable stream cannot be sized, so chunks are accumulated until the end.
        using var probe=new MemoryStream();
        byte[] buffer=new byte[64*1024];
        while(true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each read asks for at most one byte beyond the remaining budget. For example, with a
            // maximum of 100 and 90 already read, it requests 11, and receiving all 11 proves
            // overflow without reading a whole chunk.
            int read=source.Read(buffer,0,(int)Math.Min((long)buffer.Length,maximumBytes-probe.Length+1));
            if(read==0)break;
            // Written as a subtraction to avoid adding: 90 > 100 - 11 fails the read.
            if(probe.Length>maximumBytes-read)return false;
            probe.Write(buffer,0,read);
        }
        // An empty stream fails, which keeps the 1..max range.
        if(probe.Length==0)return false;
        // ToArray returns exactly the accumulated length.
        bytes=probe.ToArray();
        return true;
    }
}

/// <summary>
/// Base for local import implementations. The base owns request validation and
/// preflight.
/// </summary>
public abstract class ModelImporterBase : IModelImporter, IBodyImporter, IExchanger
{
    public abstract string Description { get; }
    public abstract string[] Extensions { get; }
    public abstract ModelImportCapabilities Capabilities { get; }

    /// <summary>
    /// Implementations return a ModelImportResult. DoImport adapts it to the older out-parameter
    /// shape.
    /// </summary>
    public abstract ModelImportResult Import(ModelImportRequest request);

    /// <summary>
    /// Default: no settings, and assignments are ignored.
    /// </summary>
    public virtual IExchangerSettings? Settings { get => null; set { } }
    /// <summary>
    /// Clipboard exchange is off unless a subclass overrides these.
    /// </summary>
    public virtual bool CanExportToClipboard() => false;
    public virtual bool CanImportFromClipboard(Clipboard clipboard) => false;

    /// <summary>
    /// The request carries only the file name. A null result yields an empty body sequence and
    /// false.
    /// </summary>
    public bool DoImport(string fileName, out IEnumerable<Body> bodies)
    {
        var result = Import(new ModelImportRequest(fileName));
        bodies = result?.Bodies ?? [];
        return result?.Success ?? false;
    }

    /// <summary>
    /// Preflight runs in this order: path, cancellation, limits, then file existence, size and
    /// access. On false only failure is set; on true only source is set.
    /// </summary>
    protected internal static bool TryValidateRequest(ModelImportRequest request, out FileInfo? source, out ModelImportResult? failure)
    {
        source = null;
        failure = null;
        // This test comes first because a null request has no token to check.
        if (request == null || string.IsNullOrWhiteSpace(request.FileName))
        {
            failure = ModelImportResult.Failure("IMPORT_PATH_EMPTY", Tr.T("Exchange_ImportPathEmpty"));
            return false;
        }

        var cancellationToken = request.CancellationToken;
        // Cancellation throws rather than being reported as a failure result.
        cancellationToken.ThrowIfCancellationRequested();
        // All five limits must be positive and Limits must be present, although only
        // MaximumSourceBytes is used below.
        if (request.Limits == null || request.Limits.MaximumSourceBytes <= 0 || request.Limits.MaximumMetadataBytes <= 0 ||
            request.Limits.MaximumVertexCount <= 0 || request.Limits.MaximumTriangleCount <= 0 || request.Limits.MaximumPartCount <= 0)
        {
            failure = ModelImportResult.Failure("IMPORT_LIMITS_INVALID", Tr.T("Exchange_ImportLimitsInvalid"));
            return false;
        }

        try
        {
            // FileInfo access may raise IO, access or NotSupported errors, which the catch below
            // turns into a failure.
            source = new FileInfo(request.FileName!);
            if (!source.Exists)
            {
                failure = ModelImportResult.Failure("IMPORT_FILE_NOT_FOUND", Tr.T("Exchange_ImportFileNotFound"));
                return false;
            }
            // A zero-length file is rejected separately from one that is too large.
            if (source.Length <= 0)
            {
                failure = ModelImportResult.Failure("IMPORT_FILE_EMPTY", Tr.T("Exchange_ImportFileEmpty"));
                return false;
            }
            // A file exactly at the limit passes: with a limit of 1000, 1000 bytes is accepted and
            // 1001 is not.
            if (source.Length > request.Limits.MaximumSourceBytes)
            {
                failure = ModelImportResult.Failure("IMPORT_FILE_TOO_LARGE", string.Format(Tr.T("Exchange_ImportFileTooLarge"), request.Limits.MaximumSourceBytes));
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The exception message is passed through unlocalized.
            failure = ModelImportResult.Failure("IMPORT_FILE_UNAVAILABLE", ex.Message);
            return false;
        }

        // source now refers to an existing, non-empty file within the limit.
        return true;
    }
}
