/*
 * Commits one wizard stage at a time: each branch checks that stage's inputs, builds or keeps the
 * candidate correction, STF or CFG data, and then records an acceptance stamp so that resubmitting
 * an unchanged stage is detected. The branches read and write shared fields (_xyBase, _xyCor,
 * _planeCor, _stf, _cfg, _accepted, _planeReferenceFocusS and the XY snapshots), so accepting an
 * earlier stage can reset or rewrite what a later one produced. A new baseline clears the derived
 * XY and plane tables. Plane-focus acceptance can replace the XY tables and re-stamp the XY stage.
 * Any rejection is thrown as an exception, and every returned result reports success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// The acceptance stamp in _accepted is written only after all checks pass, at the shared tail
    /// or in the visual XY shortcut, so a throw anywhere leaves the stage unaccepted.
    /// </summary>
    public Mm3dWizardStageResult CommitStage(Mm3dWizardStage stage, Mm3dCalibrationWizardState s)
    {
        // The flag passed to Check is true only for stages before PlaneFocus. RequirePrevious runs
        // before the stamp comparison, so a stage that is already accepted still needs its
        // predecessors.
        Check(s, stage < Mm3dWizardStage.PlaneFocus); RequirePrevious(stage,s); if(_accepted.TryGetValue(stage,out var old)&&old==Stamp(stage,s)) return new(true,"This unchanged stage is already accepted; no correction was applied twice.");
        var message="Stage accepted.";
        if(stage==Mm3dWizardStage.Baseline)
        {
            if(!double.IsFinite(s.FieldMm)||s.FieldMm<=0) throw new InvalidDataException("Working field must be finite and positive.");
            if(_original?.HasFocusMapping==true&&!s.NativeFactoryGeometry)
            {
                var rows=_original.Stf.Rows.Where(r=>r.Z==0).ToArray();
                // The STF must have exactly one row at Z=0, with all four scales within 1e-12 of 1
                // and both offsets within 1e-12 of 0. Having no Z=0 row, or two of them, is
                // rejected the same way as a non-neutral row.
                if(rows.Length!=1||new[]{rows[0].ScaleXPositive,rows[0].ScaleXNegative,rows[0].ScaleYPositive,rows[0].ScaleYNegative}.Any(v=>Math.Abs(v-1)>1e-12)||Math.Abs(rows[0].OffsetX)>1e-12||Math.Abs(rows[0].OffsetY)>1e-12)
                    throw new InvalidDataException("Precision XY calibration requires a neutral reference-height STF XY transform (four scales = 1, offsets = 0). Select its original neutral baseline, or start a blank full recalibration; a nonzero reference Focus S is allowed.");
            }
            if(!ContinueStoredFocusBaseline(s))
            {
                // Leaving reset mode drops the cached reset basis, so a later reset starts again
                // from a zero-filled table.
                if(!s.ResetBase) _resetXyBasis=null;
                // Reset uses the cached reset basis or a zero-filled 50700-byte table. Otherwise
                // the original correction is cloned, so later edits never touch _originalCor.
                byte[] basis=s.ResetBase ? (_resetXyBasis==null ? new byte[50700] : (byte[])_resetXyBasis.Cor.Clone()) : (byte[])_originalCor.Clone();
                if(!s.ResetBase&&!string.IsNullOrWhiteSpace(s.BaseFilePath))
                {
                    // The file is rejected above 64 MiB before it is read. A path already read in
                    // this session must return identical bytes or the commit fails. The bytes
                    // stored here become the reference for later commits and for the baseline
                    // revision.
                    var path=Path.GetFullPath(s.BaseFilePath); if(new FileInfo(path).Length>64L*1024*1024) throw new InvalidDataException("Base correction file is too large."); var data=File.ReadAllBytes(path); basis=Mm3dCorrectionBaseImport.Import(Path.GetExtension(path),data,s.GcdZOffset); if(_sources.TryGetValue(path,out var previous)&&!previous.AsSpan().SequenceEqual(data)) throw new InvalidDataException("Base file changed."); _sources[path]=data; s.BaselineRevision=SourceRevision();
                }
                // A reset or imported basis gets the neutral formula for the working field.
                // Otherwise a null geometry stays null, and an existing one is rebuilt from the
                // original lens, or made neutral when there is no original.
                _bowGeometry=s.ResetBase || !string.IsNullOrWhiteSpace(s.BaseFilePath) ? NeutralWorkingFormula(s.FieldMm) : (_bowGeometry==null ? null : (_original==null ? NeutralWorkingFormula(s.FieldMm) : Mm3dLensGeometry.FromLens(_original.Lens)));
                // The new basis clears every derived XY and plane table and the accepted and focus
                // XY snapshots, so both stages must be recomputed against it.
                _baseCor=basis; _xyBase=(byte[])basis.Clone(); _xyCor=_planeCor=null; _acceptedXy=_focusXy=null; _basisXy = s.ResetBase || !string.IsNullOrWhiteSpace(s.BaseFilePath) ? CaptureXy(basis,s) : LoadedXy(s); _xyDomainRecoveryError=null;
            }
            message="Temporary calibration basis captured; normal lens parameters and application settings remain unchanged.";
        }
        else if(stage==Mm3dWizardStage.Range)
        {
            Domain(s);
            // Example: with no shorter value, and X 101 mm and Y 99 mm measured, shortLine is 99.
            // Native geometry without a shorter value uses the calibration span instead.
            double shortLine=s.CenterLineMeasuredShortMm.HasValue ? Required(s.CenterLineMeasuredShortMm,"shorter centre line") : s.NativeFactoryGeometry ? s.CalibrationSpanMm : Math.Min(Required(s.CenterLineMeasuredXmm,"X centre line"),Required(s.CenterLineMeasuredYmm,"Y centre line"));
            // Non-native input needs either an explicit shorter value or a trial measurement,
            // besides a positive length.
            if((!s.NativeFactoryGeometry&&!s.CenterLineMeasuredShortMm.HasValue&&!s.CenterLineTrialMeasured)||shortLine<=0) throw new InvalidDataException("Enter a finite positive measured shorter centre line.");
            message=$"Work {s.FieldMm:G6} mm; measured calibration {s.CalibrationSpanMm:G6} mm; DAC span {Domain(s).AddressSpanMm:G6} mm.";
            // Continuing the example, a 100 mm working field with shortLine 99 adds the
            // extended-coverage note, and so does a calibration span smaller than the field.
            // Acceptance still goes ahead.
            if(shortLine<s.FieldMm||shortLine<s.CalibrationSpanMm||s.CalibrationSpanMm<s.FieldMm) message+=" "+CalibrationText.T("MeasuredCoverageExtended");
            AcceptNativeOutputRange(s);
        }
        else if(stage is Mm3dWizardStage.Xy)
        {
            ValidateBarrelGridInputs(s);
            // Visual inputs take a shortcut: the candidate is stored, the stamp is recorded and
            // the stage is marked complete. It then returns at once, skipping the row revision
            // checks and the shared tail.
            if(s.XyInputKind is Mm3dWizardXyInputKind.Photo300 or Mm3dWizardXyInputKind.Grid150){ _xyCor=BuildVisualCandidate(s);_planeCor=null;_xyStamp=Stamp(stage,s);_accepted[stage]=_xyStamp;RememberAcceptedXy(s);_outputKOnly=false;if(!s.CompletedStages.Contains(stage))s.CompletedStages.Add(stage);return new Mm3dWizardStageResult(true,s.VisualSummary);}
            var rows=s.Method==Mm3dWizardMethod.Proportional ? s.ProportionalRows : s.GridRows;
            RequireRowsRevision(rows,MeasurementRevision(stage,s));ValidateTargets(stage,s);
            // The comparison uses _xyStamp, which plane-focus acceptance can also refresh.
            if(_xyStamp==Stamp(stage,s)) return new(true,"The same measurement round is already computed; no correction was applied twice.");
            // Native grid rows that carry only Z count as an optical height measurement. No XY fit
            // is built, result stays null, and the candidate starts as a copy of _xyBase.
            var hasProvenOpticalZ = !s.BarrelGridXyOnly && s.NativeFactoryGeometry && s.Method==Mm3dWizardMethod.Grid && !s.SparseXyFit && !s.UsePhotoGridInverse && rows.Any(r=>r.MeasuredZ.HasValue) && !rows.Any(r=>r.MeasuredX.HasValue || r.MeasuredY.HasValue);
            // The sparse fit and the photo inverse take no grid size or interpolation. The manual
            // grid also receives the native flag and whether Z is included.
            var result=s.Method==Mm3dWizardMethod.Proportional ? BuildProportionalCandidate(s,rows) : hasProvenOpticalZ ? null : s.SparseXyFit ?
                Mm3dFullFieldCalibration.BuildSparseFit(_xyBase!,Domain(s),rows.Select(r=>new Mm3dGridCalibrationSample(r.Id,Required(r.MeasuredX,"X"),Required(r.MeasuredY,"Y"))).ToArray(),s.ValidationToleranceMm) :
                s.UsePhotoGridInverse ? BuildGridInverseCandidate(s,rows.Select(r=>new Mm3dGridCalibrationSample(r.Id,Required(r.MeasuredX,"X"),Required(r.MeasuredY,"Y"))).ToArray()) :
                Mm3dFullFieldCalibration.BuildManualGrid(_xyBase!,Domain(s),s.GridSize,rows.Select(r=>new Mm3dGridCalibrationSample(r.Id,Required(r.MeasuredX,"X"),Required(r.MeasuredY,"Y"))).ToArray(),GridAlgorithm(s.Interpolation),s.NativeFactoryGeometry,!s.BarrelGridXyOnly);
            // For native proportional results, bytes 8 to 11 of every 12-byte stride are copied
            // back from _xyBase. BuildProportionalCandidate zeroes those bytes before fitting, so
            // the output keeps the base values there.
            var candidate=result?.CorBytes ?? (byte[])_xyBase!.Clone(); if(s.NativeFactoryGeometry && s.Method==Mm3dWizardMethod.Proportional)
                for(int i=8;i<candidate.Length;i+=12) Array.Copy(_xyBase!,i,candidate,i,4);
            if(!s.BarrelGridXyOnly && s.NativeFactoryGeometry && s.Method==Mm3dWizardMethod.Grid && !s.SparseXyFit && !s.UsePhotoGridInverse)
            {
                // Z is converted from table height to Focus S via the CFG ranges. Example: an S
                // range of 20 over a Z range of 10 gives a scale of 2, so a measured Z of 0.5
                // becomes 1.0. Rows without Z contribute 0, ordered by Id.
                if(rows.Any(r=>r.MeasuredZ.HasValue)){ if(_cfg==null) throw new InvalidDataException("Grid optical-height correction requires the lens CFG focus range."); var cfg=Mm3dFocusConfigParser.Parse(_cfg); double scale=(cfg.SMax-cfg.SMin)/(cfg.ZMax-cfg.ZMin); var z=rows.OrderBy(r=>r.Id).Select(r=>(r.MeasuredZ.HasValue?Required(r.MeasuredZ,"Z"):0)*scale).ToArray(); candidate=Mm3dFullFieldCalibration.ApplyManualGridFocus(candidate,Domain(s),s.GridSize,z,FocusAdjustmentAlgorithm(s.Interpolation));}
            }
            _xyCor=candidate; _planeCor=null; _xyStamp=Stamp(stage,s);RememberAcceptedXy(s);
            // Outside the Z-only case, one of the three builders supplied result, and the message
            // reads from it.
            message=hasProvenOpticalZ ? "Optical grid Z saved; the existing XY table is unchanged." : $"{result!.Method}: measured RMS {result.RmsBeforeMm:F4} mm, max {result.MaxBeforeMm:F4} mm; extended nodes {result.ExtrapolatedNodeCount}; inherited non-positive cells outside the work field {result.InheritedNonPositiveCellsOutsideWorkingField} (not validated). Re-mark and independently measure the candidate.";
            if(s.Interpolation==Mm3dWizardInterpolation.Polynomial && !s.BarrelGridXyOnly && !s.SparseXyFit && !s.UsePhotoGridInverse)
            {
                if(rows.Any(r=>r.MeasuredZ.HasValue)) message+=" "+CalibrationText.T("PolynomialFocusApplied");
            }
            // A sparse fit replaces the whole message, including any polynomial note, with the
            // model residuals.
            if(s.SparseXyFit)message=string.Format(CultureInfo.CurrentCulture,CalibrationText.T("SparseXyComputed"),result!.RmsModelResidualMm,result.MaxModelResidualMm);
            // Incomplete coverage takes precedence over extended coverage. Only the incomplete
            // case also logs the diagnostic text.
            if(result?.WorkingFieldCoverageUnresolvedSampleCount>0) { message+=" "+CalibrationText.T("MeasuredCoverageIncomplete"); Messages.Info("Measured coverage diagnostic incomplete",result.WorkingFieldCoverageDiagnosticMessage); }
            else if(result?.HasWorkingFieldExtrapolation==true) message+=" "+CalibrationText.T("MeasuredCoverageExtended");
        }
        else if(stage==Mm3dWizardStage.PlaneFocus)
        {
            if(!s.EnablePlaneFocus)
            {
                // Retention requires an already verified complete plane. Do not turn an old,
                // incompatible selection into a zero command merely because the user skipped it.
                if(_planeReferenceFocusS.HasValue && _planeReferenceFocusS!=ReferenceFocusS()) throw new InvalidOperationException("The reference focus changed; retaining the old plane cannot replace remeasurement.");
                bool nativeFocus=_original?.HasVerifiedZeroPlaneFocus==true && !s.ResetBase && string.IsNullOrWhiteSpace(s.BaseFilePath) &&
                    _original.PhysicalFieldSizeMm==GetFocusDomain(s).WorkingFieldMm && _original.Lens.CoordinateSpanMm==FocusDomain(s).AddressSpanMm;
                bool directionalXyPlane=s.NativeFactoryGeometry && (s.ExistingXyForFocus || HasFocusXy);
                // Because && binds tighter than ||, this throws when retention is not requested,
                // or when none of three grounds holds. The grounds are: the focus XY table has Z;
                // the original has a verified zero plane matching the field and address span with
                // no new basis; or native directional XY.
                if(!s.RetainBaselinePlaneFocus||!Mm3dCorGrid.Parse(FocusXyCor).HasZ&&!nativeFocus&&!directionalXyPlane) throw new InvalidDataException("Measure the centre/rings/corner or explicitly retain a valid baseline focus plane.");
                _planeCor=(byte[])FocusXyCor.Clone();
            }
            else if(IsDirectionalPlane(s))_planeCor=BuildDirectionalPlaneCor(s,true);
            else if(s.SparsePlaneFit)
            {
                RequireRowsRevision(s.PlaneRows,MeasurementRevision(stage,s));ValidateTargets(stage,s);if(s.PlaneRows.Any(r=>!r.PositionConfirmed))throw new InvalidDataException("Confirm the nine focus fit positions and four independent check positions.");
                // Only rows with Id 9 or higher are passed to Validate against FocusFitToleranceS.
                // Its outcome is reported in the message, not tested here.
                var fit=CreateSparsePlaneFit(s);var validation=fit.Validate(s.PlaneRows.Where(r=>r.Id>=9).Select(SpatialFocusSample).ToArray(),s.FocusFitToleranceS);
                _planeCor=fit.BuildCor(FocusXyCor,FocusDomain(s).AddressSpanMm,ReferenceFocusS());
                message=string.Format(CultureInfo.CurrentCulture,CalibrationText.T("SparsePlaneComputed"),fit.MaxTrainingResidualS,validation,s.FocusFitToleranceS);
            }
            else
            {
                // The row count must equal the session's samples, so a sample set built for other
                // settings is rejected before any Focus S is applied.
                RequireRowsRevision(s.PlaneRows,MeasurementRevision(stage,s));var session=CreatePlane(s);if(s.PlaneRows.Count!=session.Samples.Count)throw new InvalidDataException("Rebuild the plane-focus sample set.");ValidateTargets(stage,s);
                if(s.NativeFactoryGeometry && s.PlaneRows.All(r=>r.PositionConfirmed))
                {
                    // Workpiece-plane Z is a real table position, not relative to the lens baseline.
                    // An unchanged XY map plus its retained shared scale is the complete factory Z layer.
                    _planeCor=(byte[])FocusXyCor.Clone();
                }
                else
                {
                    // Rows are applied in Id order. Non-native geometry requires every row to be
                    // confirmed and confirms each sample after setting it, while native geometry
                    // only sets Focus S.
                    foreach(var r in s.PlaneRows.OrderBy(r=>r.Id))
                    {
                        if(!s.NativeFactoryGeometry && !r.PositionConfirmed) throw new InvalidDataException("Trial and confirm every selected focus position.");
                        session.SetFocusS(r.Id,Required(r.FocusS,"plane Focus S")); if(!s.NativeFactoryGeometry) session.ConfirmSample(r.Id);
                    }
                    _planeCor=session.BuildCor(FocusXyCor);
                }
            }
            // The sparse fit keeps its own formatted residual message.
            if(!s.SparsePlaneFit)message="Plane-focus table accepted. It is separate from workpiece-height STF mapping.";
            // The stored reference focus is what retention and the Height stage compare against to
            // detect a changed Z=0 focus.
            _planeReferenceFocusS=ReferenceFocusS();
            // For native or directional plane focus that is enabled and not sparse, the plane
            // table becomes the working XY table as well.
            if((s.NativeFactoryGeometry||IsDirectionalPlane(s))&&(s.EnablePlaneFocus&&!s.SparsePlaneFit))
            {
                // This is captured before any table below is replaced.
                bool hadAcceptedXy=HasAcceptedCurrentXy(s);
                var oldBasis=_xyBase!;var oldCor=_xyCor!;
                // Each snapshot is replaced only when it still matches the table before the plane
                // was applied. Every assignment takes its own clone, so no two fields share one
                // array.
                if(_focusXy==null||_basisXy!.Corresponds(oldBasis))_xyBase=(byte[])_planeCor.Clone();
                if(_focusXy==null||oldCor.AsSpan().SequenceEqual(FocusXyCor)||_acceptedXy!.Corresponds(oldCor))_xyCor=(byte[])_planeCor.Clone();
                if(_acceptedXy!.Corresponds(oldCor))_acceptedXy.Cor=(byte[])_planeCor.Clone();
                if(_basisXy!.Corresponds(oldBasis))_basisXy.Cor=(byte[])_planeCor.Clone();
                if(_focusXy!=null)_focusXy.Cor=(byte[])_planeCor.Clone();
                RememberDirectionalFocusValues(s,FocusXyCor);
                // XY and plane rows are re-stamped with revisions computed from the updated state,
                // so later revision checks compare them with the new tables.
                var xyRevision=MeasurementRevision(Mm3dWizardStage.Xy,s);
                foreach(var r in Rows(Mm3dWizardStage.Xy,s))r.ReferenceRevision=xyRevision;
                var planeRevision=MeasurementRevision(Mm3dWizardStage.PlaneFocus,s);
                foreach(var r in s.PlaneRows)r.ReferenceRevision=planeRevision;
                // XY is re-stamped only if it was already accepted. This keeps it accepted under
                // the new tables without accepting an XY stage that was never completed.
                if(hadAcceptedXy)
                {
                    _xyStamp=Stamp(Mm3dWizardStage.Xy,s);
                    _accepted[Mm3dWizardStage.Xy]=_xyStamp;
                }
            }
        }
        else if(stage==Mm3dWizardStage.Height)
        {
            if(s.EnableHeight)
            {
                // The height session must exist, match the current height configuration and be
                // complete.
                if(_height==null || _heightConfiguration!=HeightConfiguration(s) || _height.Stage!=Mm3dHeightCalibrationStage.Complete) throw new InvalidOperationException("Complete reference, positioning, focus and XY confirmation at every height.");
                // The CFG is built on the existing config, or on an empty array when there is
                // none.
                ValidateConfirmedHeightRows(s); _stf=_height.BuildStf(_heightBase!); _cfg=_height.BuildCfg(_cfg ?? Array.Empty<byte>());
                // Without a native sequence, a changed reference focus invalidates plane focus
                // onward and rejects the commit. A native sequence adopts the new reference
                // instead, so the general check below passes.
                if(_planeReferenceFocusS!=ReferenceFocusS() && !s.NativeHeightSequence) { InvalidateFrom(Mm3dWizardStage.PlaneFocus,s); throw new InvalidOperationException("The measured STF reference focus changed. Remeasure centre/rings/corner at the new Z=0 focus before accepting the final bundle."); }
                if(s.NativeHeightSequence)_planeReferenceFocusS=ReferenceFocusS();
            }
            else if(!s.NativeHeightSequence || !s.NativeHeightWorkingAccepted)
            {
                // With height disabled, the original STF and CFG bytes are restored from _sources
                // when focus mapping exists, and set to null otherwise. This is skipped when a
                // native sequence already accepted its working result.
                _stf=_original?.HasFocusMapping==true?_sources[_original.StfPath]:null;
                _cfg=AcceptedNativeFocusConfig(s,_original?.HasFocusMapping==true?_sources[_original.FocusConfigPath]:null);
            }
            // This applies to every height path, so a focus change from any source forces plane
            // focus to be measured again.
            if(_planeReferenceFocusS!=ReferenceFocusS()){InvalidateFrom(Mm3dWizardStage.PlaneFocus,s);throw new InvalidOperationException("The active reference focus changed. Remeasure the plane at Z=0 before continuing.");}
            message=s.EnableHeight?"Measured CFG and STF generated.":"Existing height mapping retained; no new height calibration is claimed.";
        }
        else
        {
            RequireRowsRevision(s.ValidationRows,MeasurementRevision(stage,s));ValidateTargets(stage,s);
            // Exactly 16 rows and a finite positive tolerance are required.
            if(s.ValidationRows.Count!=16 || !double.IsFinite(s.ValidationToleranceMm) || s.ValidationToleranceMm<=0) throw new InvalidDataException("Enter the independent measured coordinates and tolerance.");
            // Error is the Euclidean distance per row. Example: measured (10.03, -4.96) against
            // target (10, -5) gives 0.05, which fails a tolerance of 0.04.
            double max=s.ValidationRows.Max(r=>Math.Sqrt(Math.Pow(Required(r.MeasuredX,"validation X")-r.TargetX,2)+Math.Pow(Required(r.MeasuredY,"validation Y")-r.TargetY,2)));
            if(max>s.ValidationToleranceMm) throw new InvalidDataException($"Independent max error {max:F4} mm exceeds tolerance. Start another measurement round.");
            _validationPassed=true; message=$"Independent measured validation passed: max {max:F4} mm.";
        }
        // Only XY, plane focus and height clear _outputKOnly. CompletedStages gets each stage only
        // once.
        _accepted[stage]=Stamp(stage,s); if(stage is Mm3dWizardStage.Xy or Mm3dWizardStage.PlaneFocus or Mm3dWizardStage.Height) _outputKOnly=false; if(!s.CompletedStages.Contains(stage)) s.CompletedStages.Add(stage);
        return new(true,message);
    }
    /// <summary>
    /// Each ring's four measured lengths (A to D) make one sample.
    /// </summary>
    private Mm3dFullFieldCalibrationResult BuildProportionalCandidate(Mm3dCalibrationWizardState s,IEnumerable<Mm3dWizardMeasurementRow> rows)
    {var samples=rows.Select(r=>new Mm3dProportionalSample(r.Id,Required(r.ValueA,"A"),Required(r.ValueB,"B"),Required(r.ValueC,"C"),Required(r.ValueD,"D"))).ToArray();var basis=_xyBase!;
        // Native geometry fits against a clone with bytes 8 to 11 of every 12-byte stride zeroed,
        // leaving _xyBase itself untouched.
        if(s.NativeFactoryGeometry){basis=(byte[])_xyBase!.Clone();for(int i=8;i<basis.Length;i+=12)Array.Clear(basis,i,4);}
        // The direct inverse returns without any diagnostic logging.
        if(s.DirectProportional) return Mm3dFullFieldCalibration.BuildProportionalInverse(basis,Domain(s),samples);
        var result=Mm3dFullFieldCalibration.BuildProportional(basis,Domain(s),samples,s.NativeFactoryGeometry);
// A log entry is written only when non-positive cells appear inside the field, new ones appear
// outside it, or a residual diagnostic exists. The result is returned either way.
if(result.NonPositiveCellsInWorkingField>0 || result.NewNonPositiveCellsOutsideWorkingField>0 || result.ModelResidualDiagnosticMessage!=null)
TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("Calibration.ProportionalGridDiagnostic",null,new Dictionary<string,object?>{["nonPositiveCellsInWorkingField"]=result.NonPositiveCellsInWorkingField,["newNonPositiveCellsOutsideWorkingField"]=result.NewNonPositiveCellsOutsideWorkingField,["inheritedNonPositiveCellsOutsideWorkingField"]=result.InheritedNonPositiveCellsOutsideWorkingField,["modelResidualUnavailableReason"]=result.ModelResidualDiagnosticMessage});
return result;}
}
