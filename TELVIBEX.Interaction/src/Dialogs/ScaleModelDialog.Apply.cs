namespace TELVIBEX.Interaction.Dialogs;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using TELVIBEX.Core.Topology;

/// <summary>
/// The dialog's construction and its apply: the captured session prepares the scaled geometry off
/// the UI thread and publishes it as one undo step.
/// </summary>
internal sealed partial class ScaleModelDialog
{
    private ScaleModelDialog()
    {
        // GetOrCreateForSelection checks CanOpen first; a target that cannot be captured has no
        // dialog.
        _session = ModelScaleSession.CaptureSelection()
            ?? throw new InvalidOperationException("The selected model cannot be scaled.");
        Title = Text("Title");
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        BuildContent();
        LoadDraft();
        RefreshAvailability();
    }

    /// <summary>
    /// Takes the target's current dimensions as the baseline: ratios 1 and sizes equal to the
    /// extents. Without dimensions there is no draft and Apply stays disabled.
    /// </summary>
    private void LoadDraft()
    {
        if (!TryDimensions(Target.Shape, out var dimensions))
        {
            SetStatus(Text("NoDimensions"), true);
            return;
        }

        if (_draft is null)
        {
            _draft = new ModelScaleInputDraft(dimensions);
        }
        else
        {
            _draft.Reset(dimensions);
        }

        RenderDraft();
    }

    private async Task<bool> ApplyAsync()
    {
        ClearErrors();
        if (_draft is null || !_session.IsAvailable)
        {
            RefreshAvailability();
            return false;
        }

        if (!_draft.TryGetFactors(out var factors, out int badAxis, out bool badSize))
        {
            // The box the factor was read from is marked, so the user is pointed back to it.
            var input = _inputs[badAxis, badSize ? 1 : 0];
            input.BorderBrush = Brushes.Firebrick;
            input.Focus();
            SetStatus(Text("InvalidValue"), true);
            return false;
        }

        var pivot = (_pivot.SelectedItem as ComboBoxItem)?.Tag is ModelScalePivot selected
            ? selected
            : ModelScalePivot.LocalBoundsCenter;
        int version = _draftVersion;
        ModelScaleSession.ScaleRequest request;
        try
        {
            request = _session.BeginPrepare(factors[0], factors[1], factors[2], pivot);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.IO.InvalidDataException)
        {
            SetStatus(ex.Message, true);
            RefreshAvailability();
            return false;
        }

        _busy = true;
        SetStatus(Text("Applying"), false);
        RefreshAvailability();
        PreparedModelScaleGeometry result;
        try
        {
            result = await request.PrepareAsync();
        }
        catch (OperationCanceledException)
        {
            _busy = false;
            if (!_closed)
            {
                SetStatus(string.Empty, false);
                RefreshAvailability();
            }
            return false;
        }
        catch (Exception ex)
        {
            _busy = false;
            if (!_closed)
            {
                SetStatus(Text("ApplyFailed") + ex.Message, true);
                RefreshAvailability();
            }
            return false;
        }

        _busy = false;
        // A dialog closed while the worker ran has disposed its session, and with it the result.
        if (_closed)
        {
            return false;
        }

        bool applied;
        try
        {
            applied = _session.Apply(request, result);
        }
        catch (Exception ex)
        {
            // A failed publication may have left the target half written: no further apply is
            // offered from this dialog.
            _publicationFailed = true;
            SetStatus(Text("PublishFailed") + ex.Message, true);
            RefreshAvailability();
            return false;
        }

        if (!applied)
        {
            SetStatus(Text("TargetUnavailable"), true);
            RefreshAvailability();
            return false;
        }

        // The applied size is the new baseline, unless the user edited the boxes meanwhile.
        if (version == _draftVersion && _session.IsAvailable)
        {
            LoadDraft();
        }

        SetStatus(Text("Applied"), false);
        RefreshAvailability();
        return true;
    }
}
