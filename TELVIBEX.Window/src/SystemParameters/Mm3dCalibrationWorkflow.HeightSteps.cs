/*
 * Runs the height calibration stage and the checks that tie measurement tables to the data they
 * were generated from. InitializeHeight validates the reference endpoints, builds the layer plan
 * and picks a baseline STF: it keeps a preserved one, reuses an existing file, or writes a minimal
 * one. It then records the configuration digest. CommitHeightStep moves the session through
 * position, focus and scale/offset substeps layer by layer, and SyncHeight copies the session's
 * progress back into the wizard state after each change. MeasurementRevision, ValidateTargets and
 * the row checks reject tables whose inputs or targets changed after they were generated.
 */
using System.IO;
using TELVIBEX.Core.Laser.Calibration;
namespace TELVIBEX.Window.SystemParameters;
internal sealed partial class Mm3dCalibrationWorkflow:IMm3dCalibrationWizardBackend{
private void InitializeHeight(Mm3dCalibrationWizardState s){
    if(!s.HeightReferenceMeasured)throw new InvalidDataException("Confirm the measured working distance and Z0 / focus endpoints first.");
    // Captured before _height is replaced. The current baseline bytes survive only for the native
    // sequence, and only once native working has been accepted or the previous session was already
    // native manual.
    var preservedHeightBaseBytes=s.NativeHeightSequence&&(s.NativeHeightWorkingAccepted||_height?.NativeManualSequence==true)?_heightBaseBytes:null;
    // Any mode other than LargeField or NonLargeField becomes Custom.
    _height=Mm3dHeightCalibrationSession.Create(s.HeightMode==Mm3dWizardHeightMode.LargeField?Mm3dHeightCalibrationMode.LargeField:s.HeightMode==Mm3dWizardHeightMode.NonLargeField?Mm3dHeightCalibrationMode.NonLargeField:Mm3dHeightCalibrationMode.Custom,s.CustomNaturePosition);
    _height.NativeManualSequence=s.NativeHeightSequence;
    // The endpoints are checked before the int casts below, so a value like 1000.5 or 40000 is
    // rejected instead of being truncated or wrapped.
    if(!double.IsFinite(s.SMin)||!double.IsFinite(s.SMax)||s.SMin!=Math.Truncate(s.SMin)||s.SMax!=Math.Truncate(s.SMax)||s.SMin<-32768||s.SMin>32767||s.SMax<-32768||s.SMax>32767)throw new InvalidDataException("Focus S endpoints must be signed 16-bit integers.");
    _height.ConfigureReference(s.WorkingDistanceMm,s.Z0Mm,s.ZMinMm,s.ZMaxMm,(int)s.SMin,(int)s.SMax,s.XZFactor,s.YZFactor);
    if(s.NativeHeightSequence){
        if(!s.NativeHeightStartAcknowledged)throw new InvalidDataException("Confirm the manual Z start position before beginning the sequence.");
        _height.ConfigureNativeLayers(s.NativeHeightStartZ,s.ZStepMm);
    } else {
        // The non-native plan starts at ZMin stepping upward by |ZStepMm|, or at ZMax stepping
        // downward. A step too coarse to leave an intermediate layer fails the three-layer check.
        _height.ConfigureLayers(s.HeightStartFromMinimum?_height.Configuration.ZMin:_height.Configuration.ZMax,Math.Sign(s.HeightStartFromMinimum?1:-1)*Math.Abs(s.ZStepMm),false);
        if(_height.Layers.Count<3)throw new InvalidDataException("The runtime STF requires at least three measured heights. Reduce the height step to include an intermediate layer.");
    }
    // The mechanical position is not live until a layer position is confirmed; the native sequence
    // switches it on after the baseline is parsed.
    _heightPositionLive=false;
    // Baseline priority: preserved bytes, then the existing STF when requested and the original
    // has a focus mapping, and otherwise a synthesized file.
    if(preservedHeightBaseBytes!=null)_heightBaseBytes=(byte[])preservedHeightBaseBytes.Clone();
    else if(s.UseExistingHeightBaseline&&_original?.HasFocusMapping==true)_heightBaseBytes=(byte[])_sources[_original.StfPath].Clone();
    else {
        var c=_height.Configuration;
        // When ZMax is 0 (Zmax equals Z0), SMax must equal NaturePosition and SMin must differ
        // from it. Otherwise NaturePosition must lie strictly between SMin and SMax in either
        // direction. Example: SMin −1000, nature 0 and SMax 1500 give 1000·1500 > 0 and pass. The
        // long casts keep products of up to about 65535² from overflowing int.
        if((c.ZMax==0?c.SMax!=c.NaturePosition||c.SMin==c.NaturePosition:(long)(c.NaturePosition-c.SMin)*(long)(c.SMax-c.NaturePosition)<=0))throw new InvalidDataException("新建高度基线的 S 端点与自然焦点不一致。Smin 是 Zmin 对应信号，Smax 是 Zmax 对应信号；大幅面 Zmax=Z0，Smax 必须等于 NaturePos。请重新确认端点试刻。");
        // Writes a V3 text file with (SMin, ZMin), (NaturePosition, 0) and, only when ZMax > 0,
        // (SMax, ZMax). Each row has unit multipliers and zero offsets, formatted with invariant
        // round-trip numbers.
        var rows=new List<Mm3dStfV3Row>{new((double)c.SMin,c.ZMin,1,1,1,1,0,0),new(c.NaturePosition,0,1,1,1,1,0,0)};if(c.ZMax>0)rows.Add(new((double)c.SMax,c.ZMax,1,1,1,1,0,0));_heightBaseBytes=System.Text.Encoding.ASCII.GetBytes("EasternLogic STF FileFormat V3.0\n"+string.Join("\n",rows.Select(r=>FormattableString.Invariant($"{r.FocusS:R} {r.Z:R} 1 1 1 1 0 0"))));
    }
    _heightBase=Mm3dStfV3Parser.Parse(_heightBaseBytes); if(s.NativeHeightSequence&&_heightBase.Rows.Count<3)throw new InvalidDataException("The native manual sequence needs an existing runtime STF with at least three reference rows.");
    foreach(var l in _height.Layers)Mm3dHeightCalibrationSession.InterpolateOriginal(_heightBase,l.TargetZMm);
    if(s.NativeHeightSequence)_heightPositionLive=true;
    // Maps the start Z to an option index written into the configuration: 0 for Z=0, 1 for ZMin,
    // and 2 for ZMax outside large field or for any other large-field start. Any remaining value
    // gets 3.
    if(s.NativeHeightSequence&&_cfg!=null) { int start=s.NativeHeightStartZ==0 ? 0 : s.NativeHeightStartZ==s.ZMinMm ? 1 : s.HeightMode!=Mm3dWizardHeightMode.LargeField&&s.NativeHeightStartZ==s.ZMaxMm ? 2 : s.HeightMode==Mm3dWizardHeightMode.LargeField ?2 : 3; _cfg=Mm3dNativeStfEditor.SetWizardOptions(_cfg,null,start,s.NativeAutomaticZ,null); }
    // The digest is stored only after every check above has passed, so a failed initialization
    // leaves no matching configuration behind.
    _heightConfiguration=HeightConfiguration(s);
}
/// <summary>
/// Any session stage other than the three named ones shows as the XY-scale substep. In the native
/// manual sequence, each row's FocusS is refreshed from the baseline at its target Z.
/// </summary>
private void SyncHeight(Mm3dCalibrationWizardState s){s.CurrentHeightLayerIndex=_height!.CurrentIndex;s.HeightSubstep=_height.Stage==Mm3dHeightCalibrationStage.MechanicalPosition?Mm3dWizardHeightSubstep.Position:_height.Stage==Mm3dHeightCalibrationStage.Focus?Mm3dWizardHeightSubstep.Focus:_height.Stage==Mm3dHeightCalibrationStage.Complete?Mm3dWizardHeightSubstep.Complete:Mm3dWizardHeightSubstep.XyScale;
 if(_height.NativeManualSequence)foreach(var r in s.HeightRows)r.FocusS=Mm3dHeightCalibrationSession.InterpolateOriginal(_heightBase!,r.TargetZ).FocusS;}
/// <summary>
/// The height plan must still match the current reference settings; any edit to them requires
/// regenerating the rows.
/// </summary>
public Mm3dWizardStageResult CommitHeightStep(Mm3dCalibrationWizardState s){Check(s,true);RequirePrevious(Mm3dWizardStage.Height,s);if(_height is null||_heightConfiguration!=HeightConfiguration(s))throw new InvalidOperationException("Rebuild the height plan after changing its reference.");
 // Committing scale and offsets moves to the next layer (except on the last one), so Z arrival is
 // checked for that next index rather than the current one.
 var targetIndex=s.CurrentHeightLayerIndex;if(_height.Stage==Mm3dHeightCalibrationStage.ScaleAndOffsets&&targetIndex<s.HeightRows.Count-1)targetIndex++;RequireNativeZArrival(s,targetIndex);
var row=s.HeightRows.Single(r=>r.Id==_height.CurrentIndex);if(_height.Stage!=Mm3dHeightCalibrationStage.MechanicalPosition)EnsureCurrentHeightRowPosition(s);
// The mechanical substep skips the position check because it is the step that confirms the
// position. Focus stores whatever S the session returns. Scale and offsets confirm the layer and
// advance unless the plan is complete; outside native mode the new layer then needs its position
// confirmed again.
if(_height.Stage==Mm3dHeightCalibrationStage.MechanicalPosition){if(!row.PositionConfirmed)throw new InvalidDataException("Confirm the actual mechanical Z position.");_height.ConfirmMechanicalPosition(Required(row.MechanicalPositionMm,"mechanical Z"),0.01);_heightPositionLive=true;}
else if(_height.Stage==Mm3dHeightCalibrationStage.Focus){row.FocusS=_height.SetFocusCompensationS(Required(row.FocusCompensationS,"focus compensation S"),_heightBase!);_height.ConfirmFocus();}
else if(_height.Stage==Mm3dHeightCalibrationStage.ScaleAndOffsets){_height.SetScaleAndOffsets(Required(row.ValueA,"+X multiplier"),Required(row.ValueB,"+Y multiplier"),Required(row.ValueC,"-X multiplier"),Required(row.ValueD,"-Y multiplier"),Required(row.OffsetXmm,"X offset delta"),Required(row.OffsetYmm,"Y offset delta"));_height.ConfirmLayer();if(_height.Stage!=Mm3dHeightCalibrationStage.Complete){_height.MoveNext();if(!_height.NativeManualSequence)_heightPositionLive=false;}}
// Every committed substep clears the validation result. The message shows the layer 1-based.
SyncHeight(s);_validationPassed=false;return new(true,$"Layer {_height.CurrentIndex+1}/{_height.Layers.Count}: {_height.Stage}");}
/// <summary>
/// The arrival index is clamped at 0 so the first layer can be checked. Stepping back drops
/// acceptance of Height and every later stage.
/// </summary>
public void PreviousHeightPosition(Mm3dCalibrationWizardState s){Check(s,true);RequireNativeZArrival(s,Math.Max(0,s.CurrentHeightLayerIndex-1));_height?.MovePrevious();if(_height?.NativeManualSequence!=true)_heightPositionLive=false;if(_height!=null)SyncHeight(s);InvalidateFrom(Mm3dWizardStage.Height,s);}
/// <summary>
/// The revisited row loses its position confirmation, so that layer must be confirmed again before
/// it can be committed.
/// </summary>
public void RevisitHeightPosition(int index,Mm3dCalibrationWizardState s){Check(s,true);RequirePrevious(Mm3dWizardStage.Height,s);if(_height is null||_heightConfiguration!=HeightConfiguration(s))throw new InvalidOperationException("Create the current height plan first.");_height.SelectLayer(index);if(!_height.NativeManualSequence)_heightPositionLive=false;s.HeightRows.Single(r=>r.Id==index).PositionConfirmed=false;SyncHeight(s);InvalidateFrom(Mm3dWizardStage.Height,s);}
/// <summary>
/// Each row stores this digest as its ReferenceRevision, and RequireRowsRevision compares against
/// it. Directional planes and stages after a loaded focus XY use the focus basis. Otherwise the COR
/// hashed is _xyBase up to Xy, _xyCor (or base) for PlaneFocus, and _planeCor, then _xyCor, then
/// base afterwards. Validation also hashes the STF, the configuration and the test Z.
/// </summary>
string MeasurementRevision(Mm3dWizardStage stage,Mm3dCalibrationWizardState s) {
    if(stage==Mm3dWizardStage.PlaneFocus&&IsDirectionalPlane(s))return Digest(new{stage,s.BaselineRevision,focusBasis=FocusBasisStamp(),cor=Hash(FocusXyCor!),domain=GetFocusDomain(s),directional=DirectionalPlaneStamp(s)});
    if(_focusXy!=null&&stage>=Mm3dWizardStage.PlaneFocus)return Digest(new{stage,s.BaselineRevision,focusBasis=FocusBasisStamp(),cor=Hash((stage==Mm3dWizardStage.PlaneFocus?FocusXyCor!:_planeCor??FocusXyCor!)),stf=stage==Mm3dWizardStage.Validation&&_stf!=null?Hash(_stf):"",cfg=stage==Mm3dWizardStage.Validation&&_cfg!=null?Hash(_cfg):"",validationZ=stage==Mm3dWizardStage.Validation?s.Trial.TestZMm:0d,sparsePlane=stage==Mm3dWizardStage.PlaneFocus&&s.SparsePlaneFit});
    var revision=Digest(new{stage,s.BaselineRevision,s.K,s.FieldMm,s.CalibrationSpanMm,template=stage==Mm3dWizardStage.Xy?new{s.Method,s.RingCount,s.GridSize}:null,cor=Hash((stage<=Mm3dWizardStage.Xy?_xyBase!:stage==Mm3dWizardStage.PlaneFocus?_xyCor??_xyBase!:_planeCor??_xyCor??_xyBase!)),stf=stage==Mm3dWizardStage.Validation&&_stf!=null?Hash(_stf):"",cfg=stage==Mm3dWizardStage.Validation&&_cfg!=null?Hash(_cfg):"",validationZ=stage==Mm3dWizardStage.Validation?s.Trial.TestZMm:0d});
    // Sparse fits wrap the plain revision with their algorithm tag, so switching a sparse fit on
    // or off invalidates existing rows.
    return stage==Mm3dWizardStage.Xy&&s.SparseXyFit?Digest(new{original=revision,algorithm="SPARSE_XY_QUADRATIC_RADIAL_QR/1"}):stage==Mm3dWizardStage.PlaneFocus&&s.SparsePlaneFit?Digest(new{original=revision,algorithm="SPARSE_FOCUS_QUADRATIC_QR/1"}):revision;
}
/// <summary>
/// A ring count of 0 takes the focus XY ring count, or else s.RingCount, clamped to 1..min(16,
/// HalfGridIntervals); for example, 20 rings with 10 half intervals gives 10. Explicit counts must
/// be valid for the current K.
/// </summary>
Mm3dPlanarFocusSession CreatePlane(Mm3dCalibrationWizardState s) { var d=FocusDomain(s);int r=s.PlaneRingCount==0?Math.Clamp(_focusXy?.RingCount??s.RingCount,1,Math.Min(16,d.HalfGridIntervals)):s.PlaneRingCount;if(s.PlaneRingCount!=0&&!Mm3dCalibrationSetupPreferences.IsPlaneRingCountValid(r,d.K,s.ExistingXyForFocus))throw new InvalidDataException("Select a supported plane-focus ring count for the current K.");var plane=Mm3dPlanarFocusSession.Create(d.AddressSpanMm,d.AddressSpanMm,r,d.K);plane.NativeStoredValues=s.NativeFactoryGeometry;return plane; }
/// <summary>
/// Corner rows carry a diagonal radius, so it is divided by √2 and used for both axes. Millimetres
/// map to a 65×65 vertex index as 32+64·x/span, clamped to 0..64 (x = span/4 gives 48). The value
/// is read as a 32-bit integer 8 bytes into a 12-byte vertex record and divided by 10.
/// </summary>
double InitialNativePlaneFocusS(Mm3dCalibrationWizardState state,Mm3dWizardMeasurementRow row) { if(FocusXyCor is null)return 0; if(IsDirectionalPlane(state))return CreateDirectionalPlane(state,true).Samples.Single(sample=>sample.Index==row.Id).FocusS;double localX=row.Label=="Corner"?row.TargetX/Math.Sqrt(2):row.TargetX,localY=row.Label=="Corner"?localX:row.TargetY;double span=FocusDomain(state).AddressSpanMm;int vx=Math.Clamp((int)Math.Round(32+64*localX/span),0,64),vy=Math.Clamp((int)Math.Round(32+64*localY/span),0,64);return BitConverter.ToInt32(FocusXyCor,(vy*65+vx)*12+8)/10.0; }
/// <summary>
/// Focus S at Z=0 from the current STF, truncated toward zero; 0 when no STF is loaded.
/// </summary>
double ReferenceFocusS(){ if(_stf is not null){var rows=Mm3dStfV3Parser.Parse(_stf);return Math.Truncate(Mm3dHeightCalibrationSession.InterpolateOriginal(rows,0).FocusS);}return 0; }
/// <summary>
/// Rebuilds the expected targets from the current settings. Stages without a template, such as
/// Height, return without checks.
/// </summary>
void ValidateTargets(Mm3dWizardStage stage,Mm3dCalibrationWizardState s){
    var expected=new List<(int id,double x,double y,double z)>();
    if(stage==Mm3dWizardStage.Xy&&s.Method==Mm3dWizardMethod.Proportional){Domain(s).ValidateRingCount(s.RingCount);expected.AddRange(Enumerable.Range(1,s.RingCount).Select(i=>(i,s.CalibrationSpanMm*i/(2.0*s.RingCount),0d,0d)));}
    else if(stage==Mm3dWizardStage.Xy)expected.AddRange(Domain(s).CreateGridTargets(s.GridSize).Select(r=>(r.Index,r.MeasuredXmm,r.MeasuredYmm,0d)));
    else if(stage==Mm3dWizardStage.PlaneFocus) {
        if(IsDirectionalPlane(s))expected.AddRange(CreateDirectionalPlane(s).Samples.Select(r=>(r.Index,r.Xmm,r.Ymm,0d)));
        else if(s.SparsePlaneFit)expected.AddRange(Mm3dSparseFocusFit.Positions(GetFocusDomain(s).WorkingFieldMm).Select(r=>(r.Id,r.Xmm,r.Ymm,0d)));
        else expected.AddRange(CreatePlane(s).Samples.Select(r=>(r.Index,r.RadiusMm,0d,0d)));
    } else if(stage==Mm3dWizardStage.Validation){double half=GetFocusDomain(s).WorkingFieldMm;expected.AddRange(Enumerable.Range(0,16).Select(i=>(i+1,half*((i%4+.5)/4-.5),half*((i/4+.5)/4-.5),s.Trial.TestZMm)));} else return;
    // The row count must match and ids must be unique, which is checked before ToDictionary so
    // duplicates give this message instead of an exception from the dictionary. Targets must match
    // exactly, with no tolerance.
    var rows=Rows(stage,s); if(stage==Mm3dWizardStage.PlaneFocus&&s.SparsePlaneFit&&rows.Any(r=>r.Label!=(r.Id<9?"FitPoint":"CheckPoint")))throw new InvalidDataException("The spatial focus training/validation roles changed. Rebuild the round.");if(rows.Count!=expected.Count||rows.Select(r=>r.Id).Distinct().Count()!=rows.Count)throw new InvalidDataException("Measurement template targets changed. Rebuild the current round.");var byId=rows.ToDictionary(row=>row.Id);if(expected.Any(e=>!byId.TryGetValue(e.id,out var row)||row.TargetX!=e.x||row.TargetY!=e.y||row.TargetZ!=e.z))throw new InvalidDataException("Measurement template targets changed. Rebuild the current round.");
}
/// <summary>
/// Every row must equal its session layer exactly; outside the native sequence each row must also
/// have a confirmed position.
/// </summary>
void ValidateConfirmedHeightRows(Mm3dCalibrationWizardState s){if(s.HeightRows.Count!=_height!.Layers.Count)throw new InvalidDataException("The height plan changed.");for(int i=0;i<_height.Layers.Count;i++){var l=_height.Layers[i];var r=s.HeightRows.Single(x=>x.Id==i);if(!(_height.NativeManualSequence||r.PositionConfirmed)||r.TargetZ!=l.TargetZMm||r.MechanicalPositionMm!=l.ConfirmedMechanicalMm||r.FocusCompensationS!=l.FocusCompensationS||r.ValueA!=l.ScaleXPositiveMultiplier||r.ValueB!=l.ScaleYPositiveMultiplier||r.ValueC!=l.ScaleXNegativeMultiplier||r.ValueD!=l.ScaleYNegativeMultiplier||r.OffsetXmm!=l.OffsetXDeltaMm||r.OffsetYmm!=l.OffsetYDeltaMm)throw new InvalidDataException("A confirmed height measurement changed. Revisit and reconfirm that layer.");}}
/// <summary>
/// The native sequence needs only a live, acknowledged start with matching index and Z. Otherwise
/// the row's confirmed mechanical position must also equal the session's.
/// </summary>
void EnsureCurrentHeightRowPosition(Mm3dCalibrationWizardState s){if(_height?.CurrentLayer is null)throw new InvalidOperationException("Create the height plan first.");var row=s.HeightRows.Single(r=>r.Id==_height.CurrentIndex);if(_height.NativeManualSequence){if(!_heightPositionLive||!s.NativeHeightStartAcknowledged||s.CurrentHeightLayerIndex!=_height.CurrentIndex||row.TargetZ!=_height.CurrentLayer.TargetZMm)throw new InvalidOperationException("Confirm the manual start and use the current native calibration position.");return;}if(!_heightPositionLive||s.CurrentHeightLayerIndex!=_height.CurrentIndex||row.TargetZ!=_height.CurrentLayer.TargetZMm|| !row.PositionConfirmed||row.MechanicalPositionMm!=_height.CurrentLayer.ConfirmedMechanicalMm)throw new InvalidOperationException("The mechanical height confirmation changed. Revisit this position and confirm it again.");}
/// <summary>
/// An empty table is rejected just like a table with a stale revision.
/// </summary>
static void RequireRowsRevision(IEnumerable<Mm3dWizardMeasurementRow> rows,string revision){if(!rows.Any()||rows.Any(r=>r.ReferenceRevision!=revision))throw new InvalidDataException("The measurement table belongs to an older trial/table revision. Start a new round.");}
static bool IsDirectionalPlane(Mm3dCalibrationWizardState state)=>state.PlaneFocusMethod==Mm3dPlaneFocusMethod.Directional;
static Mm3dDirectionalFocusSettings DirectionalSettings(Mm3dCalibrationWizardState state)=>state.DirectionalFocus ?? new();
/// <summary>
/// The baseline build reads from the focus COR. Stored focus values are restored only when the
/// algorithm tag, COR hash (case-insensitive), span, K, settings and sample count all match, and
/// every value is finite within ±65535.
/// </summary>
Mm3dDirectionalFocusSession CreateDirectionalPlane(Mm3dCalibrationWizardState state,bool readBaseline=false){var d=GetFocusDomain(state);var settings=DirectionalSettings(state);var session=readBaseline?Mm3dDirectionalFocusSession.FromCor(d.AddressSpanMm,settings.RingCount,d.K,settings.AngleStepDegrees,settings.StartAngleDegrees,FocusXyCor!):Mm3dDirectionalFocusSession.Create(d.AddressSpanMm,settings.RingCount,d.K,settings.AngleStepDegrees,settings.StartAngleDegrees);var stored=state.StoredDirectionalFocus;if(readBaseline&&stored?.FocusValues is not null&&stored.Settings is not null&&stored.Algorithm=="DIRECTIONAL_NATURAL_CUBIC_ANGULAR_LINEAR/1"&&string.Equals(stored.CorSha256,Hash(FocusXyCor!),StringComparison.OrdinalIgnoreCase)&&stored.AddressSpanMm==d.AddressSpanMm&&stored.K==d.K&&stored.Settings.RingCount==settings.RingCount&&stored.Settings.AngleStepDegrees==settings.AngleStepDegrees&&stored.Settings.StartAngleDegrees==settings.StartAngleDegrees&&stored.FocusValues.Length==session.Samples.Count&&stored.FocusValues.All(value=>double.IsFinite(value)&&value>=-65535d&&value<=65535d))for(int i=0;i<stored.FocusValues.Length;i++)session.SetFocusS(i,stored.FocusValues[i]);return session;}
}
