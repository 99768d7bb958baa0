/*
 * Advances the calibration bench wizard by one stage, committing what the current stage collected
 * before calling Flow.Next with the device's connected state. Leaving an unverified calibration
 * first shows a warning and returns. The lens stage rebuilds the geometry, asks before discarding
 * finished work, reconfigures the flow and clears per-session draft state when the session id
 * changes. The focus, plane and bow stages record pending picks and throw while required values
 * are missing, and the save stage calls SaveToHost instead of advancing.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;

namespace SOLROVIA.CalibrationBench;

internal sealed partial class BenchWizardWindow : Window
{
    private async Task Next()
    {
        // The warning shows once per UnverifiedKey. The first press stores the key and returns, so
        // a second press with the same key skips this block and goes on.
        if (LeavingUnverified && _unverifiedWarned != UnverifiedKey)
        {
            _unverifiedWarned = UnverifiedKey;
            // A failed dimension check gets the correct-and-remeasure text. Any other state gets
            // the verify-first text.
            _message.Text = Session.DimensionCheck is { Passed: false }
                ? "复测超过允许误差。先点“按复测修正尺寸”，再用新校正打一次、量一次。确定带着误差往下，再点一次“下一步”。"
                : "新校正还没验过：先在本页用新校正打十字、量长度、点“算误差”。确定不验，再点一次“下一步”。";
            UpdateNavigation();
            ShowVerify();
            return;
        }
        if (Flow.Stage == BenchWizardStage.Lens)
        {
            _lensSerialNumber = BenchWizardHostContext.LensSerialNumberNormalized(_lensSerialNumber);
            // The "field" number is passed as both the first and the last constructor argument.
            var geometry = new BenchGeometry(
                Number("field"),
                Number("span"),
                Number("k"),
                _gridSize,
                Number("field"));
            // A flow that is not yet configured never counts as changed. The preserve-plane
            // comparison uses the effective value, which is forced false for a new lens.
            var changedGeometry = Flow.Configured &&
                (geometry != Session.Geometry ||
                 _method != Session.Method ||
                 _newLens != Flow.NewLens ||
                 !_newLens && _existingLens != Session.BaselinePath ||
                 (!_newLens && _preservePlane) != Flow.PreservePlane);
            // Confirmation is asked only when a marked measurement or a confirmed focus sample
            // would be lost. Declining returns before anything is reconfigured.
            if (changedGeometry &&
                (Session.MeasurementMarked || Session.Focus?.Samples.Any(r => r.Confirmed) == true) &&
                MessageBox.Show(this, "改了镜头或范围，后面已经做的测量会作废。继续？", "重新开始",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // The id is captured before Configure so that a replaced session can be detected
            // afterwards.
            var oldId = Session.Id;
            Flow.Configure(_newLens, _existingLens, _draft["name"].Trim(), geometry,
                _method, !_newLens && _preservePlane);
            if (oldId != Session.Id)
            {
                // A new session resets the phone-side observations and the
                // search ranges along with the session's own measurements, so a
                // changed lens does not replay the previous lens' ladder.
                _draft["focusStep"] = Session.DefaultCentreFocusStep.ToString(CultureInfo.InvariantCulture);
                _draft["planeStep"] = Session.DefaultPlaneFocusStep.ToString(CultureInfo.InvariantCulture);
                _draft["focusCenter"] = _draft["planeCenter"] = "0";
                Session.UseGeometricFocusLadder();
                _photoRows = null;
                _checkRows = null;
                _photo = new PhoneMeasurement();
                _checkPhoto = new PhoneMeasurement();
                _focusChoice = -1;
                _planePicks = [];
                _lastExport = null;
            }
            // The board is refreshed only when exactly one device is enumerated. Binding and
            // advancing both use the connected state after that refresh.
            var detected = Device.Enumerate().Length == 1;
            if (detected) { await EnsureCurrentBoardAsync(); }
            if (Device.Connected) { Session.BindBoard(Device.Serial); }
            Flow.Next(Device.Connected);
        }
        else if (Flow.Stage == BenchWizardStage.CenterFocus)
        {
            if (_focusChoice >= 0)
            {
                // The chosen index reads from the values of the last fired focus ladder, so
                // nothing can be chosen before firing.
                var values = Session.LastFocusValues ?? throw new InvalidOperationException("先打线再选。");
                var value = values[_focusChoice];
                Session.ConfirmFocus(_focusChoice);
                _draft["focusCenter"] = value.ToString(CultureInfo.InvariantCulture);
                // One perpendicular centre position has one Z, so both surfaces
                // start from the same chosen point; later corrections may diverge.
                _draft["planeCenter"] = _draft["focusCenter"];
                // Resetting the choice to -1 keeps a later press from confirming it again.
                _focusChoice = -1;
            }
            Flow.Next(Device.Connected);
        }
        else if (Flow.Stage == BenchWizardStage.PlaneFocus)
        {
            // Picks are recorded only if some group with fired values has a pick or is marked
            // unclear. HasFullFocus then rejects any group still missing a value.
            if (Session.LastPlaneValues is not null && _planePicks.Length > 0 &&
                Enumerable.Range(0, _planePicks.Length).Any(group =>
                    Session.LastPlaneValues[group] is not null &&
                    (_planePicks[group] >= 0 || _planeUnclear[group])))
            { RecordPlanePicks(); }
            if (!Session.HasFullFocus)
            { throw new InvalidOperationException("还有组没有记到值：每组点一条，或选“看不清”后重打。"); }
            Flow.Next(Device.Connected);
        }
        else if (Flow.Stage == BenchWizardStage.EdgeBow)
        {
            // The same rule applies to the four edges, but an explicit skip also lets the stage
            // advance.
            if (Session.LastBowValues is not null &&
                Enumerable.Range(0, 4).Any(edge =>
                    Session.LastBowValues[edge] is not null &&
                    (_bowPicks[edge] >= 0 || _bowUnclear[edge])))
            { RecordBowPicks(); }
            if (!Session.HasBow && !Flow.BowSkipped)
            { throw new InvalidOperationException("四边各点最直的一条，或点“这步跳过”。"); }
            Flow.Next(Device.Connected);
        }
        else if (Flow.Stage == BenchWizardStage.Save)
        {
            // The save stage does not call Flow.Next here. It passes the negation of
            // DiagnosticResult.
            await SaveToHost(!DiagnosticResult);
        }
        else
        { Flow.Next(Device.Connected); }
        // Early returns and thrown exceptions skip this scroll reset.
        _scroll.ScrollToTop();
        await Task.CompletedTask;
    }
}
