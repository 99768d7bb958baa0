/*
 * Guides the user through calibrating one axis of a mechanical XY stage against physical
 * measurements, working on a cloned draft of the settings. A stable reading first fixes a
 * reference pulse count and the scale, direction and channel it was taken under. Uncompensated
 * moves from that reference are then paired with measured distances to build a candidate profile,
 * and compensated retest moves check that profile. Every hardware step goes through Run, so only
 * one runs at a time and it can be cancelled. Apply methods rewrite the draft axis so that program
 * origins and travel limits stay on the same pulse counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Window;
internal sealed class MechanicalXYCalibrationWorkflow
{
/// <summary>
/// Reads the current position for the given settings; when null the workflow is offline and any
/// hardware step throws.
/// </summary>
private readonly Func<TiledMarkingSettings,CancellationToken,
    Task<CC3DXYPosition>>? _read;
/// <summary>
/// Jogs by the given X and Y millimetre amounts and returns the position afterwards; CanMove also
/// needs the reader, because every move reads a stable position first.
/// </summary>
private readonly Func<TiledMarkingSettings,double,double,CancellationToken,
    Task<CC3DXYPosition>>? _jog;
/// <summary>
/// Non-null only while a Run operation is in progress, which is what IsBusy reports.
/// </summary>
private CancellationTokenSource? _cancellation;
/// <summary>
/// Scale, direction, channel and connection in force when the reference was taken;
/// RequireReferenceBasis compares the first three against the current axis before moves and
/// Compute.
/// </summary>
private double _referenceScale; private bool _referenceReverse;
private int _referenceChannel; private double? _completedRetest;
private string? _referenceConnection;
/// <summary>
/// Set only by the last successful move: the requested sample distance and the distance actually
/// achieved in pulses, so AddMeasurement can substitute the achieved value.
/// </summary>
private double? _completedSampleRequested, _completedSampleCommand;
internal double? LastSampleCommand=>_completedSampleCommand;

internal MechanicalXYCalibrationWorkflow(TiledMarkingSettings settings,bool isX,
    Func<TiledMarkingSettings,CancellationToken,Task<CC3DXYPosition>>? read=null,
    Func<TiledMarkingSettings,double,double,CancellationToken,Task<CC3DXYPosition>>? jog=null)
{
    Draft=settings.Clone();IsX=isX;_read=read;_jog=jog;
    // Reopens an existing stored profile as the candidate, restoring its samples and reference
    // basis.
    if(Axis.PositionCalibration!=null)LoadProfile(Axis.PositionCalibration);
}
internal TiledMarkingSettings Draft{get;private set;}
internal bool IsX{get;}
/// <summary>
/// Maps the logical axis to a controller channel: X gives 0 and Y gives 1 unless SwapAxes is set,
/// which exchanges them.
/// </summary>
internal int NativeAxis=>IsX!=Draft.Positioning.SwapAxes?0:1;
internal CC3DXYAxisSettings Axis=>IsX?Draft.XAxis:Draft.YAxis;
internal bool CanRead=>_read!=null;
internal bool CanMove=>_read!=null&&_jog!=null;
internal bool IsBusy=>_cancellation!=null;
/// <summary>
/// Samples, retests or a computed profile that the dialog has not handed back yet.
/// </summary>
internal bool IsDirty=>Samples.Count>0||Retests.Count>0||Candidate!=null;
internal Exception? LastFailure{get;private set;}
internal CC3DXYPosition? LastPosition{get;private set;}
internal List<CC3DLinearCalibrationSample> Samples{get;}=[];
internal List<(double Target,double Measured)> Retests{get;}=[];
internal int? ReferencePulses{get;private set;}
internal double ReferenceMachineMm{get;private set;}
internal CC3DLinearPositionCalibration? Candidate{get;private set;}
internal string CommandText{get;set;}="10";
internal string MeasuredText{get;set;}="";
internal string NoteText{get;set;}="";
internal bool PhysicalBoundsPreserved{get;private set;}=true;
internal bool PauseBlockCompensation{get;set;}=true;
internal Task CurrentOperation{get;private set;}=Task.CompletedTask;
/// <summary>
/// Builds a changed copy by round-tripping through JSON, so the source object is not modified;
/// PulsesPerMm changes only when a value is passed.
/// </summary>
internal static CC3DXYAxisSettings WithCalibration(CC3DXYAxisSettings source,
    CC3DLinearPositionCalibration? profile,bool enabled,double? pulsesPerMm=null)
{
    var node=JsonSerializer.SerializeToNode(source)!.AsObject();
    node["PositionCalibration"]=JsonSerializer.SerializeToNode(profile);
    node["PositionCalibrationEnabled"]=enabled;
    if(pulsesPerMm.HasValue)node["PulsesPerMm"]=pulsesPerMm.Value;
    return JsonSerializer.Deserialize<CC3DXYAxisSettings>(node)!;
}
/// <summary>
/// Converts the old limits to pulses with the old axis and back to millimetres with the new one, so
/// the limits stay on the same pulse counts; Min and Max restore their order when the new axis
/// reverses direction.
/// </summary>
internal static CC3DXYAxisSettings PreservePulseLimits(
    CC3DXYAxisSettings before,CC3DXYAxisSettings after)
{
    var node=JsonSerializer.SerializeToNode(after)!.AsObject();
    double lower=after.ToMillimeters(before.ToPulses(before.MinimumMm));
    double upper=after.ToMillimeters(before.ToPulses(before.MaximumMm));
    node["MinimumMm"]=Math.Min(lower,upper);node["MaximumMm"]=Math.Max(lower,upper);
    return JsonSerializer.Deserialize<CC3DXYAxisSettings>(node)!;
}
private void SetAxis(TiledMarkingSettings settings,CC3DXYAxisSettings axis)
{
    if(IsX)settings.XAxis=axis;else settings.YAxis=axis;
}
internal void UpdateSettings(TiledMarkingSettings settings)
{
    EnsureIdle();
    var before=Axis;int nativeBefore=NativeAxis;Draft=settings.Clone();
    // A new scale, direction or channel makes the reference pulse count and candidate meaningless,
    // so they are dropped; samples are kept.
    if(before.PulsesPerMm!=Axis.PulsesPerMm||before.Reverse!=Axis.Reverse
        ||nativeBefore!=NativeAxis)
    {
        Candidate=null;ReferencePulses=null;Retests.Clear();ClearCompletedEvidence();
    }
}
internal Task CaptureReferenceAsync()=>Run(async token=>
{
    // The zero/zero sample added below anchors the new reference; RemoveMeasurement never deletes
    // it.
    var p=await ReadStable(Draft,token);ReferencePulses=Pulses(p);
    ReferenceMachineMm=Axis.ToMillimeters(ReferencePulses.Value);
    _referenceScale=Axis.PulsesPerMm;_referenceReverse=Axis.Reverse;
    _referenceChannel=NativeAxis;_referenceConnection=Draft.LastReadDeviceId;
    Samples.Clear();
    Samples.Add(new CC3DLinearCalibrationSample{CommandedDistanceMm=0,MeasuredDistanceMm=0});
    Retests.Clear();
    Candidate=null;ClearCompletedEvidence();
});
internal Task RebaseKnownReferenceAsync()=>Run(async token=>
{
    // Keeps the profile's origin and samples but anchors them to the pulse count read now, for
    // when the stage sits at the known physical reference again.
    var profile=Candidate??Axis.PositionCalibration
        ??throw new InvalidOperationException(AxisSettingsText.T("CalibrationNeedPreview"));
    profile.ValidateFor(Axis.PulsesPerMm,Axis.Reverse,NativeAxis);
    var p=await ReadStable(Draft,token);
    var rebased=CC3DLinearPositionCalibration.Create(Axis,NativeAxis,Pulses(p),
        profile.PositionOriginMm,profile.Samples,NoteText);
    LoadProfile(rebased);_referenceConnection=Draft.LastReadDeviceId;
    Retests.Clear();
});
internal Task MoveSampleAsync(double commandedDistanceMm)
    =>Move(commandedDistanceMm,false);
internal Task MoveRetestAsync(double physicalDistanceMm)
    =>Move(physicalDistanceMm,true);
/// <summary>
/// Uncompensated sample moves target the raw millimetre position of the reference plus the
/// distance, with calibration off; compensated retests target the calibrated reference position
/// plus the distance, using the candidate.
/// </summary>
private Task Move(double distance,bool compensated)=>Run(async token=>
{
    if(_jog==null)throw new InvalidOperationException(AxisSettingsText.T("CalibrationOffline"));
    if(!double.IsFinite(distance))throw new ArgumentOutOfRangeException(nameof(distance));
    if(ReferencePulses==null)throw new InvalidOperationException(AxisSettingsText.T("CalibrationNeedReference"));
    RequireReferenceBasis();ClearCompletedEvidence();var settings=Draft.Clone();
    CC3DXYAxisSettings moving;double target;
    if(compensated)
    {
        if(Candidate==null)throw new InvalidOperationException(AxisSettingsText.T("CalibrationNeedPreview"));
        Candidate.ValidateFor(Axis.PulsesPerMm,Axis.Reverse,NativeAxis);
        moving=WithCalibration(Axis,Candidate,true);
        target=ReferenceMachineMm+distance;
    }
    else
    {
        moving=WithCalibration(Axis,Axis.PositionCalibration,false);
        target=moving.ToRawMillimeters(ReferencePulses.Value)+distance;
    }
    // Limits are carried over in pulses so the altered conversion does not shift the travel limits
    // in the temporary settings.
    moving=PreservePulseLimits(Axis,moving);SetAxis(settings,moving);moving.Validate();
    var initial=await ReadStable(settings,token);
    // A null reference connection, as after LoadProfile, skips this check.
    if(_referenceConnection!=null&&!string.Equals(_referenceConnection,
        settings.LastReadDeviceId,StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException(AxisSettingsText.T("CalibrationConnectionChanged"));
    settings.CapturedDatumPosition=initial;
    settings.CapturedDatumDeviceId=settings.LastReadDeviceId;
    settings.IsCalibrationMove=true;
    // The request is relative to where the stage is now, and its sign is flipped when jogging on
    // this axis is configured as reversed.
    double request=(target-moving.ToMillimeters(Pulses(initial)))
        *((IsX?settings.JogReverseX:settings.JogReverseY)?-1:1);
    var after=await _jog(settings,IsX?request:0,IsX?0:request,token);
    token.ThrowIfCancellationRequested();
    // The move counts only if the motor reports status 0, it landed within 2 pulses of the target
    // and the other axis did not move; the long casts keep the subtraction from overflowing int.
    if(after.MotorStatus!=0||Math.Abs((long)Pulses(after)-(long)moving.ToPulses(target))>2
        ||OtherPulses(after)!=OtherPulses(initial))
        throw new InvalidOperationException(AxisSettingsText.T("CalibrationNotSettled"));
    LastPosition=after;
    // For a sample, the achieved distance is recomputed from pulses: with 100 pulses/mm, reference
    // 1000 and landing at 2001, a requested 10 mm becomes 10.01 mm.
    if(compensated)_completedRetest=distance;
    else {_completedSampleRequested=distance;_completedSampleCommand=((long)Pulses(after)-(long)ReferencePulses.Value)
        /Axis.PulsesPerMm*(Axis.Reverse?-1:1);}
});
/// <summary>
/// Reads twice, at least 20 ms apart or SettleMilliseconds if longer, and accepts the position only
/// if both reads show motor status 0, identical pulses, matching feedback and an unchanged device
/// id.
/// </summary>
private async Task<CC3DXYPosition> ReadStable(TiledMarkingSettings settings,CancellationToken token)
{
    if(_read==null)throw new InvalidOperationException(AxisSettingsText.T("CalibrationOffline"));
    var first=await _read(settings,token);string? connection=settings.LastReadDeviceId;
    await Task.Delay(Math.Max(20,settings.SettleMilliseconds),token);
    var second=await _read(settings,token);
    if(!string.Equals(connection,settings.LastReadDeviceId,StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException(AxisSettingsText.T("CalibrationConnectionChanged"));
    if(first.MotorStatus!=0||second.MotorStatus!=0||first.XPulses!=second.XPulses
        ||first.YPulses!=second.YPulses
        ||!TiledMarkingDatum.FeedbackMatches(settings,first,second))
        throw new InvalidOperationException(AxisSettingsText.T("CalibrationNotSettled"))
            ;LastPosition=second;return second;
}
private int Pulses(CC3DXYPosition p)=>IsX?p.XPulses:p.YPulses;
private int OtherPulses(CC3DXYPosition p)=>IsX?p.YPulses:p.XPulses;
private void EnsureIdle()
{if(IsBusy)throw new InvalidOperationException(AxisSettingsText.T("CalibrationBusy"));}
/// <summary>
/// Rejects a second operation while one runs, then stores the task so StopAsync can await it.
/// </summary>
private Task Run(Func<CancellationToken,Task> operation)
{
    EnsureIdle();
    var source=new CancellationTokenSource();_cancellation=source;LastFailure=null;
    return CurrentOperation=RunCore(operation,source);
}
private async Task RunCore(Func<CancellationToken,Task> operation,
    CancellationTokenSource cancellation)
{
    try{await operation(cancellation.Token);}
    catch(Exception ex){LastFailure=ex;LastPosition=null;ClearCompletedEvidence();throw;}
    finally{_cancellation=null;cancellation.Dispose();}
}
/// <summary>
/// Awaiting the captured operation rethrows its failure, including cancellation, to the caller.
/// </summary>
internal async Task StopAsync()
{
    var operation=CurrentOperation;
    _cancellation?.Cancel();
    await operation;
}
internal void AddMeasurement(double commanded,double measured)
{
    EnsureIdle();
    // When the commanded value equals the distance just moved, the achieved distance replaces it
    // so the sample reflects the real pulse travel.
    if(_completedSampleRequested==commanded&&_completedSampleCommand!=null)
        commanded=_completedSampleCommand.Value;
    // Zero is reserved for the reference sample, and a measurement opposite in direction to the
    // command is rejected.
    if(!double.IsFinite(commanded)||!double.IsFinite(measured)
        ||commanded==0||measured==0||Math.Sign(commanded)!=Math.Sign(measured))
        throw new ArgumentException(AxisSettingsText.T("CalibrationInvalidMeasurement"));
    // A repeated commanded distance replaces the earlier sample rather than adding a duplicate.
    Samples.RemoveAll(s=>s.CommandedDistanceMm==commanded);
    Samples.Add(new CC3DLinearCalibrationSample
    {CommandedDistanceMm=commanded,MeasuredDistanceMm=measured});
    Retests.Clear();Candidate=null;ClearCompletedEvidence();
}
internal void RemoveMeasurement(double commanded)
{
    EnsureIdle();
    if(commanded==0)return;
    Samples.RemoveAll(s=>s.CommandedDistanceMm==commanded);Retests.Clear();Candidate=null;ClearCompletedEvidence();
}
internal void AddRetest(double target,double measured)
{
    EnsureIdle();
    if(!double.IsFinite(target)||!double.IsFinite(measured))throw new ArgumentOutOfRangeException(nameof(measured));
    // A retest is accepted only for the distance of the last compensated move, and that move can
    // be recorded only once.
    if(_completedRetest!=target)throw new InvalidOperationException(
        AxisSettingsText.T("CalibrationRetestRequired"));
    Retests.Add((target,measured));_completedRetest=null;
}
internal CC3DLinearPositionCalibration Compute()
{
    EnsureIdle();
    if(ReferencePulses==null)throw new InvalidOperationException(AxisSettingsText.T("CalibrationNeedReference"));
    // A new candidate makes earlier retests stale, so they are cleared before building it.
    RequireReferenceBasis();Retests.Clear();ClearCompletedEvidence();
    return Candidate=CC3DLinearPositionCalibration.Create(Axis,NativeAxis,
        ReferencePulses.Value,ReferenceMachineMm,Samples,NoteText);
}
internal double RatioPreview(double commanded,double measured)
{
    if(!double.IsFinite(commanded)||!double.IsFinite(measured)||commanded==0||measured==0
        ||Math.Sign(commanded)!=Math.Sign(measured))
        throw new ArgumentException(AxisSettingsText.T("CalibrationInvalidMeasurement"));
    // Scales the current factor by commanded over measured: with 100 pulses/mm, 10 mm commanded
    // and 10.5 mm measured, the result is about 95.24 pulses/mm.
    double value=Axis.PulsesPerMm*commanded/measured;
    if(!double.IsFinite(value)||value<=0)throw new ArgumentOutOfRangeException(nameof(measured));
    return value;
}
private void ReplaceAxisPreservingPhysicalBasis(CC3DXYAxisSettings after)
{
    // The program origin is converted to pulses with the old axis and back with the new one, so it
    // stays on the same physical spot.
    var before=Axis;double datum=IsX?Draft.Positioning.ProgramOriginX:Draft.Positioning.ProgramOriginY;
    double machine=after.ToMillimeters(before.ToPulses(datum));
    after=PreservePulseLimits(before,after);
    if(IsX)Draft.Positioning.ProgramOriginX=machine;
    else Draft.Positioning.ProgramOriginY=machine;
    SetAxis(Draft,after);
    UpdateDriveFactor(IsX?Draft.XReference:Draft.YReference,after.PulsesPerMm);
}
internal static void UpdateDriveFactor(MechanicalXYReferenceParameters reference,
    double effectivePulsesPerMm)
{
    // Stores the effective factor relative to the nominal one; 95.24 pulses/mm with 10000 pulses
    // per 100 mm revolution gives a factor of about 0.9524. Missing or non-positive drive data
    // leaves the factor unchanged.
    if(reference.PulsesPerRevolution is double pulses
        &&reference.MillimetersPerRevolution is double millimeters
        &&double.IsFinite(pulses)&&double.IsFinite(millimeters)
        &&pulses>0&&millimeters>0)
    {
        reference.DriveCalibrationFactor=effectivePulsesPerMm/(pulses/millimeters);
    }
}
internal void ApplyRatio(double commanded,double measured)
{
    EnsureIdle();
    ReplaceAxisPreservingPhysicalBasis(WithCalibration(Axis,Axis.PositionCalibration,
        false,RatioPreview(commanded,measured)));
    // The new scale invalidates the reference pulse count, so a fresh reference must be captured
    // before more samples.
    Candidate=null;ReferencePulses=null;Retests.Clear();ClearCompletedEvidence();
    if(PauseBlockCompensation)Draft.Split.CompensationEnabled=false;
}
internal void ApplyCandidate(bool enabled)
{
    EnsureIdle();
    if(Candidate==null)throw new InvalidOperationException(AxisSettingsText.T("CalibrationNeedPreview"));
    // Only an enabled profile must match the current scale, direction and channel.
    if(enabled)Candidate.ValidateFor(Axis.PulsesPerMm,Axis.Reverse,NativeAxis);
    ReplaceAxisPreservingPhysicalBasis(WithCalibration(Axis,
        Candidate.Clone(),enabled));
    if(!enabled)Retests.Clear();
    if(PauseBlockCompensation)Draft.Split.CompensationEnabled=false;
}
internal void DisableExisting()
{
    EnsureIdle();
    var disabled=WithCalibration(Axis,Axis.PositionCalibration,false);
    // If the origin and limits cannot be converted, the disabled axis is stored anyway and
    // PhysicalBoundsPreserved reports that origin and limits were left unconverted.
    try{ReplaceAxisPreservingPhysicalBasis(disabled);}
    catch(Exception ex)when(ex is ArgumentException or InvalidOperationException
        or OverflowException)
    {
        SetAxis(Draft,disabled);PhysicalBoundsPreserved=false;
    }
    Retests.Clear();ClearCompletedEvidence();
    if(PauseBlockCompensation)Draft.Split.CompensationEnabled=false;
}
private void ClearCompletedEvidence()
{_completedRetest=_completedSampleRequested=_completedSampleCommand=null;}
private void RequireReferenceBasis()
{
    if(_referenceScale!=Axis.PulsesPerMm||_referenceReverse!=Axis.Reverse
        ||_referenceChannel!=NativeAxis)
        throw new InvalidOperationException(AxisSettingsText.T("CalibrationBasisMismatch"));
}
private void LoadProfile(CC3DLinearPositionCalibration profile)
{
    // Samples are copied into new objects, so editing them later does not change the profile's own
    // list.
    Retests.Clear();ClearCompletedEvidence();Candidate=profile.Clone();Samples.Clear();
    if(profile.Samples!=null)Samples.AddRange(profile.Samples.Select(s=>new
        CC3DLinearCalibrationSample{CommandedDistanceMm=s.CommandedDistanceMm,
        MeasuredDistanceMm=s.MeasuredDistanceMm}));
    ReferencePulses=profile.ReferencePulses;ReferenceMachineMm=profile.PositionOriginMm;
    _referenceScale=profile.BasisPulsesPerMm;_referenceReverse=profile.BasisReverse;
    // The connection is unknown for a loaded profile, so Move skips its connection check until a
    // new reference is captured or rebased.
    _referenceChannel=profile.NativeAxisIndex;_referenceConnection=null;
    NoteText=profile.ReferenceNote??"";
}
internal void Import(string json)
{
    EnsureIdle();
    var profile=JsonSerializer.Deserialize<CC3DLinearPositionCalibration>(json)
        ??throw new ArgumentException(AxisSettingsText.T("CalibrationNeedPreview"));
    // The profile is validated before any workflow state is replaced.
    profile.Validate();LoadProfile(profile);
}
internal string Export()
{
    EnsureIdle();
    // A candidate not yet applied takes precedence over the profile stored on the axis.
    var profile=Candidate??Axis.PositionCalibration
        ??throw new InvalidOperationException(AxisSettingsText.T("CalibrationNeedPreview"));
    profile.Validate();
    return JsonSerializer.Serialize(profile,new JsonSerializerOptions{WriteIndented=true});
}
}
