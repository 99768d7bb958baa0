using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The wizard's trial of the current stage (a laser mark, or a red-light preview) and the
/// barrel-grid child window.
/// </summary>
public partial class Mm3dCalibrationWizard
{
    /// <summary>
    /// Builds the current stage's plan from the committed inputs and runs it on the backend. A
    /// laser trial needs a valid trial power; a preview emits no laser. Stop cancels the run.
    /// </summary>
    private async Task RunTrialAsync(bool laser)
    {
        if (_busy || _focusStopFailed || !_stopOperation.IsCompleted) return;
        try
        {
            CommitTrialBindings(laser);
            ValidateTrialPower(laser);
            var plan = PrepareTrialPlan(false, true);
            LastError = null;
            _trialCancellation = new CancellationTokenSource();
            var token = _trialCancellation.Token;
            SetBusy(true);
            StatusText.Text = T("Busy");
            if (laser)
            {
                await _backend.RunTrialAsync(plan, _state, true, token);
                // A mark of the calculated XY correction is the recheck trial: its measurements wait
                // for the next XY round, which Remeasure starts.
                if (_stage == 2 && _state.CompletedStages.Contains(Mm3dWizardStage.Xy)) _xyTrialRoundPending = true;
            }
            else await _backend.PreviewAsync(plan, _state, token);
            StatusText.Text = laser ? T("TrialComplete") : "";
        }
        catch (OperationCanceledException) { StatusText.Text = T("Stopped"); }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            _trialCancellation?.Dispose();
            _trialCancellation = null;
            SetBusy(false);
        }
    }

    private void OpenBarrelGrid()
    {
        var child = CreateBarrelGridDialog();
        child.Owner = this;
        child.ShowDialog();
    }
}
