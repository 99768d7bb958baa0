/*
 * Backs the auto-backup options page, which loads document storage preferences through an
 * ApplicationOptionsSession and shows the effective timer and the close policy. If the saved file
 * cannot be read, the page locks its fields and never proposes a replacement. CapturePendingEdits
 * builds an edited copy and exposes it as PendingPreferences only when its encoding differs from
 * the loaded one.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public partial class AutoBackupParametersView : System.Windows.Controls.UserControl
{
    private readonly WorkspaceOptionsSession _session;
    private readonly DocumentStoragePreferences _initial;
    /// <summary>
    /// Set when loading failed; the page then contributes nothing to a save.
    /// </summary>
    private readonly bool _enabled, _unreadable;
    private readonly int _minutes;
    private bool _useTimedSave;
    private readonly OptionsNumberInput _interval;
    internal DocumentStoragePreferences? PendingPreferences { get; private set; }

    public AutoBackupParametersView()
        : this(new(TELVIBEX.Interaction.InteractiveContext.Current?.WorkspaceController),
            new(null, null, null, null, null, null)) { }

    internal AutoBackupParametersView(WorkspaceOptionsSession session, ApplicationOptionsSession application)
    {
        _session = session;
        InitializeComponent();
        try { _initial = application.LoadStoragePreferences(); }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or
            UnauthorizedAccessException or ArgumentException)
        {
            // Never overwrite an unreadable file merely by opening this page.
            _initial = new(); _unreadable = true;
            StorageReadError.Visibility = Visibility.Visible;
            StorageFields.IsEnabled = false;
        }
        (_enabled, _minutes) = _initial.EffectiveTimer(session.Workspace);
        EnableAutoBackupCheckBox.IsChecked = _enabled;
        // A legacy per-document timer that is switched on keeps its own wording until
        // UseTimedSave_OnClick switches it.
        if (!_initial.UseSharedTimerSettings && _enabled)
        {
            // An enabled per-document timer is shown as such until the
            // operator explicitly switches to the shared timer.
            EnableAutoBackupCheckBox.Content = Tr.T("SystemParameters_Cat_AutoBackup");
            TimerScopeHint.Visibility = Visibility.Collapsed;
            LegacyTimerNotice.Visibility = Visibility.Visible;
        }
        _interval = new(IntervalTextBox, _minutes, "F0",
            v => v == Math.Truncate(v) && v is >= 1 and <= int.MaxValue);
        ClosePolicyCombo.SelectedValue = _initial.ClosePolicy.ToString();
    }

    private void UseTimedSave_OnClick(object sender, RoutedEventArgs e)
    {
        // Forces the next capture to move to the shared timer even if no value changes.
        _useTimedSave = true;
        EnableAutoBackupCheckBox.IsChecked = true;
        EnableAutoBackupCheckBox.Content = Tr.T("Storage_Timer");
        TimerScopeHint.Visibility = Visibility.Visible;
        LegacyTimerNotice.Visibility = Visibility.Collapsed;
    }

    internal bool CapturePendingEdits()
    {
        if (_session.Closed) { return false; }
        if (_unreadable) { PendingPreferences = null; return true; }
        bool enabled = EnableAutoBackupCheckBox.IsChecked == true;
        bool valid = _interval.Capture(out double? parsed);
        // A bad interval blocks the capture only while the timer is enabled.
        if (enabled && !valid) { return false; }
        var edited = _initial.Copy();
        // Timer fields are rewritten only on an explicit switch, a toggle, or a new minute count;
        // otherwise the stored per-document settings are kept.
        if (_useTimedSave || enabled != _enabled || (valid && parsed is not null && (int)parsed != _minutes))
        {
            edited.UseSharedTimerSettings = true;
            edited.TimerEnabled = enabled;
            // Example: initial enabled at 10 minutes, the box is unchecked and the text is
            // invalid: TimerEnabled becomes false and IntervalMinutes stays 10.
            edited.IntervalMinutes = valid && parsed is { } p ? (int)p : Math.Max(1, _minutes);
        }
        edited.ClosePolicy = Enum.TryParse(ClosePolicyCombo.SelectedValue as string,
            out DocumentClosePolicy p2) ? p2 : DocumentClosePolicy.AskOne;
        edited.Validate();
        // An unchanged result yields null, so nothing is written for this page.
        PendingPreferences = ApplicationOptionsSession.Encode(edited).AsSpan()
            .SequenceEqual(ApplicationOptionsSession.Encode(_initial)) ? null : edited;
        return true;
    }

    private void Interval_OnClick(object sender, RoutedEventArgs e)
    {
        if (_session.Closed || !_interval.Capture(out double? parsed)) { return; }
        // Each button's Tag holds its signed step as an invariant-culture integer.
        int delta = int.Parse((string)((FrameworkElement)sender).Tag, CultureInfo.InvariantCulture);
        // Computed in long so a step past int.MaxValue cannot overflow; an empty box starts from
        // the loaded minutes. Example: 1 with a step of -5 gives -4, which is clamped to 1.
        long next = (long)(parsed ?? _minutes) + delta;
        IntervalTextBox.Text = Math.Clamp(next, 1, int.MaxValue).ToString(CultureInfo.InvariantCulture);
    }
}
