/*
 * Shows live readings from a rotary encoder input. The selected input and the active flag decide
 * whether a ReadSession exists. Each RefreshAsync call opens that session's reader on first use,
 * takes one sample, validates it, and stores it as Current, which raises change notifications for
 * the derived text properties. Changing the input, activating or deactivating discards the old
 * session, cancelling its token and disposing its reader. A per-session Reading flag blocks
 * overlapping refreshes, and results from a replaced session are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

public sealed class RotaryEncoderReadoutViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Func<RotaryEncoderInput, IRotaryEncoderReadoutSession?> _openSession;
    private RotaryEncoderInput _input = RotaryEncoderInput.General;
    /// <summary>
    /// Placeholder until ResetSession runs; it matches the initial General input in the Reading
    /// state.
    /// </summary>
    private RotaryEncoderReadout _current = new(RotaryEncoderInput.General, RotaryEncoderReadState.Reading, null, null);
    private ReadSession? _session;
    private bool _disposed;
    public IReadOnlyList<RotaryEncoderInputOption> InputOptions { get; } =
        [
            new(RotaryEncoderInput.None, TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryEncoderNotSelected")),
            new(RotaryEncoderInput.X, "X"), new(RotaryEncoderInput.Y, "Y"), new(RotaryEncoderInput.Z, "Z"),
            new(RotaryEncoderInput.General, TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryEncoderGeneral"))
        ];
    /// <summary>
    /// Without a factory, readers come from the current RotaryCc3dOutputHost; a null from either
    /// source is reported as Unavailable by RefreshAsync.
    /// </summary>
    public RotaryEncoderReadoutViewModel(Func<RotaryEncoderInput, IRotaryEncoderReadoutSession?>? openSession = null) =>
        _openSession = openSession ?? (input => RotaryCc3dOutputHost.Current?.CreateEncoderReadout(input));
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsActive { get; private set; }
    public RotaryEncoderReadout Current => _current;
    public RotaryEncoderInput Input
    {
        get => _input;
        set
        {
            if (_disposed || _input == value) return;
            // Rejects undefined values such as a cast integer before any state changes.
            if (!Enum.IsDefined(typeof(RotaryEncoderInput), value)) throw new ArgumentOutOfRangeException(nameof(value));
            _input = value;
            // Runs after _input is assigned, so the new session and placeholder readout use the
            // new input.
            ResetSession();
            Changed(nameof(Input));
            Changed(nameof(InputHint));
        }
    }
    public string CountText => Current.State == RotaryEncoderReadState.Available && Current.Count is { } count
        ? count.ToString(CultureInfo.InvariantCulture) : "—";
    public string StatusText => Current.State switch
    {
        RotaryEncoderReadState.Idle => TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryEncoderNotSelected"),
        RotaryEncoderReadState.Unavailable => TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryEncoderDisconnected"),
        RotaryEncoderReadState.Reading => TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryEncoderReading"),
        RotaryEncoderReadState.Busy => TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryEncoderBusy"),
        RotaryEncoderReadState.Failed => TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryEncoderFailed"),
        RotaryEncoderReadState.Available => TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryEncoderReady"),
        _ => TELVIBEX.Resources.Localization.AxisSettingsText.T("RotaryEncoderFailed")
    };
    /// <summary>
    /// Converts the timestamp to local time with milliseconds; a dash is shown unless the sample is
    /// Available.
    /// </summary>
    public string UpdatedAtText => Current.State == RotaryEncoderReadState.Available && Current.SampledAt is { } time
        ? time.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture) : "—";
    public string InputHint => TELVIBEX.Resources.Localization.AxisSettingsText.T(Input == RotaryEncoderInput.General
        ? "RotaryEncoderGeneralHint" : "RotaryEncoderInputHint");
    public void Activate()
    {
        if (_disposed || IsActive) return;
        IsActive = true;
        Changed(nameof(IsActive));
        ResetSession();
    }
    public void Deactivate()
    {
        // Has no guard, so repeated calls each reset the session and raise IsActive changed.
        IsActive = false;
        ResetSession();
        Changed(nameof(IsActive));
    }
    private void ResetSession()
    {
        var previous = _session; _session = null;
        if (previous is not null)
        {
            previous.Cancellation.Cancel();
            try { previous.Reader?.Dispose(); } catch { }
            // Disposes the token source only when no refresh is running; otherwise the finally
            // block in RefreshAsync disposes it once it sees the session was replaced.
            if (Volatile.Read(ref previous.Reading) == 0) previous.Cancellation.Dispose();
        }
        // Publishes Idle for None and Reading otherwise, even while inactive.
        Apply(new RotaryEncoderReadout(Input, Input == RotaryEncoderInput.None ? RotaryEncoderReadState.Idle : RotaryEncoderReadState.Reading, null, null));
        // The reader is not opened here; RefreshAsync opens it lazily.
        if (IsActive && !_disposed && Input != RotaryEncoderInput.None) _session = new(Input);
    }
    public async Task RefreshAsync()
    {
        var session = _session;
        // CompareExchange flips Reading from 0 to 1; a second concurrent call sees 1 and returns
        // without reading.
        if (_disposed || !IsActive || session is null ||
            Interlocked.CompareExchange(ref session.Reading, 1, 0) != 0) return;
        try
        {
            session.Reader ??= _openSession(session.Input);
            var sample = session.Reader is null
                ? new RotaryEncoderReadout(session.Input, RotaryEncoderReadState.Unavailable, null, null)
                : await session.Reader.ReadAsync(session.Cancellation.Token);
            // A sample that finishes after the input changed or the panel deactivated is
            // discarded.
            if (IsCurrent(session)) Apply(ValidateSample(sample));
        }
        catch (OperationCanceledException) when (session.Cancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            // Any failure other than cancellation of this session becomes Failed for the current
            // input.
            if (IsCurrent(session)) Apply(new RotaryEncoderReadout(Input, RotaryEncoderReadState.Failed, null, null));
        }
        finally
        {
            Volatile.Write(ref session.Reading, 0);
            // Covers the case ResetSession skipped because Reading was still 1.
            if (!ReferenceEquals(_session, session)) session.Cancellation.Dispose();
        }
    }
    private bool IsCurrent(ReadSession session) =>
        !_disposed && IsActive && ReferenceEquals(_session, session) && session.Input == Input
        && !session.Cancellation.IsCancellationRequested;
    /// <summary>
    /// A null sample, a mismatched input or an undefined state becomes Failed. Other non-Available
    /// states keep only Error. Available needs both count and time; General accepts 0 to 65535, so
    /// a count of 70000 becomes Failed.
    /// </summary>
    private RotaryEncoderReadout ValidateSample(RotaryEncoderReadout? sample)
    {
        if (sample is null || sample.Input != Input
            || !Enum.IsDefined(typeof(RotaryEncoderReadState), sample.State))
            return new RotaryEncoderReadout(Input, RotaryEncoderReadState.Failed, null, null);
        if (sample.State != RotaryEncoderReadState.Available)
            return new RotaryEncoderReadout(Input, sample.State, null, null) { Error = sample.Error };
        if (sample.Count is null || sample.SampledAt is null
            || Input == RotaryEncoderInput.General && sample.Count is < 0 or > ushort.MaxValue
            || Input != RotaryEncoderInput.General && sample.Count is < int.MinValue or > int.MaxValue)
            return new RotaryEncoderReadout(Input, RotaryEncoderReadState.Failed, null, null);
        return sample;
    }
    private void Apply(RotaryEncoderReadout sample)
    {
        _current = sample;
        // InputHint is not raised here because it depends only on Input.
        Changed(nameof(Current)); Changed(nameof(CountText)); Changed(nameof(StatusText)); Changed(nameof(UpdatedAtText));
    }
    private void Changed(string property) => PropertyChanged?.Invoke(this, new(property));
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // _disposed is set first, so ResetSession creates no new session.
        Deactivate();
    }
    private sealed class ReadSession
    {
        public readonly CancellationTokenSource Cancellation = new();
        public readonly RotaryEncoderInput Input;
        public IRotaryEncoderReadoutSession? Reader;
        /// <summary>
        /// Is 1 while a RefreshAsync on this session runs; it is accessed only through Interlocked
        /// and Volatile.
        /// </summary>
        public int Reading;
        public ReadSession(RotaryEncoderInput input) => Input = input;
    }
}
