using System;
using System.Globalization;
using System.Windows.Input;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>View model for the offline disc rotary-follow panel.</summary>
    public sealed class RotaryFollowMarkViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _continuousMark;
        private bool _selectMark;
        private object _documentIdentity;
        private int _objectCount;
        private double _artworkWidth;
        private double _artworkHeight;
        private double _previewElapsedSeconds;
        private RotaryFollowPreview _previewFrame;
        private readonly FollowCommand _startPreview;
        private readonly FollowCommand _stopPreview;
        private readonly FollowCommand _startMark;
        private string _diameterText = "40";
        private string _rpmText = "6";
        private string _startAngleText = "0";
        private bool _clockwise = true;
        private string _jogStepText = "10";
        private int _totalCount = 1;
        private string _geometrySignature = string.Empty;

        public RotaryFollowMarkViewModel()
        {
            _startPreview = new FollowCommand(
                StartPreview,
                () => CanPreview && !IsOfflinePreviewPlaying);
            _stopPreview = new FollowCommand(
                StopPreview,
                () => IsOfflinePreviewPlaying);
            // No predicate is given, so this command can always execute, and it always evaluates
            // the gate without a continuous-mode licence.
            _startMark = new FollowCommand(() => RequestMark());
            // The commands are built first so the refresh at the end of the first rebuild reaches
            // them.
            RebuildAndInvalidate();
        }

        /// <summary>Raised when panel state changes.</summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>Gets or sets disc diameter text in millimetres.</summary>
        public string DiameterText
        {
            get { return _diameterText; }
            set { SetText(ref _diameterText, value, nameof(DiameterText)); }
        }

        /// <summary>Gets or sets disc speed text.</summary>
        public string RpmText
        {
            get { return _rpmText; }
            set { SetText(ref _rpmText, value, nameof(RpmText)); }
        }

        /// <summary>Gets or sets disc zero-angle text in degrees.</summary>
        public string StartAngleText
        {
            get { return _startAngleText; }
            set { SetText(ref _startAngleText, value, nameof(StartAngleText)); }
        }

        /// <summary>Gets or sets the clockwise rotation selection.</summary>
        public bool Clockwise
        {
            get { return _clockwise; }
            set
            {
                if (_clockwise == value)
                    return;
                _clockwise = value;
                RebuildAndInvalidate();
                Changed(nameof(Clockwise));
            }
        }

        /// <summary>Document identity associated with the artwork summary.</summary>
        public object ArtworkDocumentIdentity
        {
            get { return _documentIdentity; }
        }

        /// <summary>Step text used by the offline rotary jog controls.</summary>
        public string JogStepText
        {
            get { return _jogStepText;}
            // The jog step is not part of the plan, so changing it never rebuilds or cancels a
            // replay. The same holds for ContinuousMark and TotalCount.
            set
            {
                _jogStepText = value ?? string.Empty;
                Changed(nameof(JogStepText));
            }
        }

        /// <summary>Whether this panel selects the mark target for the main mark command.</summary>
        public bool SelectMark
        {
            get { return _selectMark; }
            set
            {
                if (_selectMark == value)
                    return;
                // Unlike the other mark options, this toggle rebuilds and so discards a running or
                // confirmed preview.
                _selectMark = value;
                RebuildAndInvalidate();
                Changed(nameof(SelectMark));
            }
        }

        /// <summary>Geometry signature associated with the artwork summary.</summary>
        public string GeometrySignature
        {
            get { return _geometrySignature; }
        }

        /// <summary>Number of artwork objects summarized for preview.</summary>
        public int ArtworkObjectCount
        {
            get { return _objectCount; }
        }

        /// <summary>Artwork width in millimetres summarized for preview.</summary>
        public double ArtworkWidthMm
        {
            get { return _artworkWidth; }
        }

        /// <summary>Artwork height in millimetres summarized for preview.</summary>
        public double ArtworkHeightMm
        {
            get { return _artworkHeight; }
        }

        /// <summary>Whether valid artwork is available for offline preview.</summary>
        public bool HasArtwork
        {
            // All three are needed before the planner is asked for a plan.
            get { return _documentIdentity != null && _objectCount > 0 && !string.IsNullOrWhiteSpace(_geometrySignature); }
        }

        /// <summary>Validated offline preview plan, or null.</summary>
        public RotaryFollowPlan Plan { get; private set; }

        /// <summary>Last validation result.</summary>
        public RotaryFollowValidation ValidationField { get; private set; }

        /// <summary>Current local offline state.</summary>
        public RotaryFollowStatus Status { get; private set; }

        /// <summary>Current actionable mark block.</summary>
        public RotaryFollowMarkBlockCode MarkBlockCode { get; private set; }

        /// <summary>Whether a valid replay plan exists.</summary>
        public bool CanPreview
        {
            get { return Plan != null; }
        }

        /// <summary>Whether the current local preview is running.</summary>
        public bool IsOfflinePreviewPlaying { get; private set; }

        /// <summary>Whether a completed local preview satisfies the offline checkpoint.</summary>
        public bool PreviewConfirmed { get; private set; }

        /// <summary>Current interpolated preview frame.</summary>
        public RotaryFollowPreview PreviewFrame
        {
            get { return _previewFrame; }
        }

        /// <summary>Current normalized replay progress.</summary>
        public double PreviewProgress
        {
            get { return _previewFrame.Progress; }
        }

        /// <summary>Current replay angle in degrees.</summary>
        public double PreviewAngleDegrees
        {
            get { return _previewFrame.AngleDegrees; }
        }

        /// <summary>Unwrapped local replay angle in degrees.</summary>
        public double PreviewUnwrappedAngleDegrees
        {
            get { return _previewFrame.UnwrappedAngleDegrees; }
        }

        /// <summary>Elapsed time within the current validated replay.</summary>
        public double PreviewElapsedSeconds
        {
            get { return _previewElapsedSeconds; }
        }

        /// <summary>This mode never connects to hardware or runs the rotary axis.</summary>
        public bool IsOfflineOnly { get { return true; } }

        /// <summary>Never permits hardware connection in this local workstream.</summary>
        public bool MayConnectHardware { get { return false; } }

        /// <summary>Hardware is never reported ready by this offline workstream.</summary>
        public bool HardwareReady { get { return false; } }

        /// <summary>Whether continuous marking is selected.</summary>
        public bool ContinuousMark
        {
            get { return _continuousMark; }
            set
            {
                if (_continuousMark == value)
                    return;
                _continuousMark = value;
                Changed(nameof(ContinuousMark));
            }
        }

        /// <summary>Local dry-run repetition count; no machine count is inferred.</summary>
        public int TotalCount
        {
            get { return _totalCount; }
            set
            {
                if (_totalCount == value)
                    return;
                _totalCount = value;
                Changed(nameof(TotalCount));
            }
        }

        /// <summary>No completed machine count is available offline.</summary>
        public int? TotalMarkCount { get { return null; } }

        /// <summary>No machine timing is synthesized.</summary>
        public string TotalTimeText { get { return null; } }

        /// <summary>Explicitly reports that no machine count is inferred.</summary>
        public string CounterStatusText
        {
            get { return RotaryFollowText.T("NoMachineCount"); }
        }

        /// <summary>Starts offline preview.</summary>
        public ICommand StartPreviewCommand { get { return _startPreview; } }

        /// <summary>Stops offline preview.</summary>
        public ICommand StopPreviewCommand { get { return _stopPreview; } }

        /// <summary>Blocked action for real rotary-follow marking.</summary>
        public ICommand StartMarkCommand { get { return _startMark; } }

        /// <summary>Replaces the artwork summary and invalidates dependent state.</summary>
        public void SetArtwork(object documentIdentity, string geometrySignature, int objectCount,
            double width, double height)
        {
            if (geometrySignature == null)
                geometrySignature = string.Empty;
            // Document identity is compared by reference. double.Equals treats NaN as equal to
            // NaN, so repeating a NaN size does not rebuild.
            if (_documentIdentity == documentIdentity &&
                string.Equals(_geometrySignature, geometrySignature, StringComparison.Ordinal) &&
                _objectCount == objectCount &&
                _artworkWidth.Equals(width) && _artworkHeight.Equals(height)) return;
            _documentIdentity = documentIdentity;
            _geometrySignature = geometrySignature;
            _objectCount = objectCount;
            _artworkWidth = width;
            _artworkHeight = height;
            RebuildAndInvalidate();
            // These names are raised after the rebuild so that listeners read the new plan and
            // status.
            foreach (var name in new[]{"ArtworkDocumentIdentity","GeometrySignature","ArtworkObjectCount",
                "ArtworkWidthMm","ArtworkHeightMm","HasArtwork"}) Changed(name);
        }

        /// <summary>Creates a detached immutable form snapshot.</summary>
        public RotaryFollowDraft SnapshotDraft()
        {
            return new RotaryFollowDraft(
                _diameterText, _rpmText, _startAngleText, _clockwise)
            {
                JogStepText = _jogStepText,
                ContinuousMark = _continuousMark,
                TotalCount = _totalCount,
                SelectMark = _selectMark
            };
        }

        /// <summary>Replaces form values from a draft and invalidates dependent state.</summary>
        public void LoadDraft(RotaryFollowDraft draft)
        {
            // A null draft throws instead of resetting the form.
            System.ArgumentNullException.ThrowIfNull(draft, nameof(draft));
            _diameterText = draft.DiameterText ?? string.Empty;
            _rpmText = draft.RpmText ?? string.Empty;
            _startAngleText = draft.StartAngleText ?? string.Empty;
            _clockwise = draft.Clockwise;
            // A missing jog step falls back to the default step, while missing form texts become
            // empty and then fail validation.
            _jogStepText = draft.JogStepText ?? "10";
            _continuousMark = draft.ContinuousMark;
            _totalCount = draft.TotalCount;
            _selectMark = draft.SelectMark;
            RebuildAndInvalidate();
            Changed(nameof(DiameterText)); Changed(nameof(RpmText)); Changed(nameof(StartAngleText));
            Changed(nameof(Clockwise)); Changed(nameof(JogStepText));
            Changed(nameof(ContinuousMark));
            Changed(nameof(TotalCount));
            Changed(nameof(SelectMark));
        }

        /// <summary>Starts a valid offline replay without machine motion.</summary>
        public void StartPreview()
        {
            // Rebuilding first re-validates the form and resets elapsed time and frame to the
            // start, so every start replays from zero. If the plan is rejected, nothing starts
            // playing.
            RebuildAndInvalidate();
            if (Plan == null) return;
            IsOfflinePreviewPlaying = true;
            Status = RotaryFollowStatus.Previewing;
            NotifyState();
        }

        /// <summary>Stops any offline replay.</summary>
        public void StopPreview()
        {
            if (!IsOfflinePreviewPlaying) return;
            IsOfflinePreviewPlaying = false;
            // A replay stopped before its end never counts as confirmed.
            PreviewConfirmed = false;
            Status = RotaryFollowStatus.PreviewStopped;
            NotifyState();
        }

        /// <summary>Advances a local replay by elapsed application/test time.</summary>
        public void AdvancePreview(TimeSpan elapsed)
        {
            AdvancePreview(elapsed.TotalSeconds);
        }

        /// <summary>
        /// Advances a local replay by elapsed seconds. No clock is started,
        /// no device is contacted, and no mark/count is synthesized.
        /// </summary>
        public void AdvancePreview(double elapsedSeconds)
        {
            // Returns before the argument check, so an invalid elapsed value is ignored rather
            // than thrown while no replay is running or no plan exists.
            if (!IsOfflinePreviewPlaying || Plan == null) return;
            if (!double.IsFinite(elapsedSeconds) || elapsedSeconds < 0)
                throw new System.ArgumentOutOfRangeException(nameof(elapsedSeconds));
            // A zero step changes nothing and raises no notifications.
            if (elapsedSeconds == 0) return;
            // A step that reaches or passes the end clamps elapsed time to the plan duration and
            // uses progress 1.0 exactly, so the final frame never carries a rounding remainder.
            // For example, a duration of 10 s, 9.5 s elapsed and a 0.7 s step give remaining 0.5,
            // so elapsed becomes 10 and progress 1.0.
            var remaining = Plan.DurationSeconds - _previewElapsedSeconds;
            var finishing = elapsedSeconds >= remaining;
            _previewElapsedSeconds = finishing
                ? Plan.DurationSeconds
                : _previewElapsedSeconds + elapsedSeconds;
            // The division only runs when not finishing. A zero duration leaves remaining at 0, so
            // any positive step finishes and this never divides by zero.
            _previewFrame = Plan.PreviewAt(
                finishing ? 1.0 : _previewElapsedSeconds / Plan.DurationSeconds);
            // Only a replay advanced to its end sets PreviewConfirmed. Stopping or any rebuild
            // clears it again.
            if (finishing)
            {
                IsOfflinePreviewPlaying = false;
                PreviewConfirmed = true;
                Status = RotaryFollowStatus.PreviewCompleted;
            }
            NotifyState();
        }

        /// <summary>Records that real mark execution was requested and is unavailable.</summary>
        public RotaryFollowExecutionDecision RequestMark(bool continuousModeLicensed = false)
        {
            // Stops any replay but keeps the plan and PreviewConfirmed. The error feedback is
            // raised whatever code the gate returns.
            var decision = RotaryFollowExecutionGate.Evaluate(continuousModeLicensed);
            IsOfflinePreviewPlaying = false;
            MarkBlockCode = decision.Code;
            Status = RotaryFollowStatus.MarkBlocked;
            RotaryOperationFeedback.Error(RotaryFollowText.T("StartUnavailable"));
            NotifyState();
            return decision;
        }

        /// <summary>
        /// Null is stored as empty text. An ordinal match with the current text returns early, so
        /// an unchanged value does not throw away the preview.
        /// </summary>
        private void SetText(ref string storage, string value, string propertyName)
        {
            if (value == null)
                value = string.Empty;
            if (string.Equals(storage, value, StringComparison.Ordinal))
                return;
            storage = value;
            RebuildAndInvalidate();
            Changed(propertyName);
        }

        private void RebuildAndInvalidate()
        {
            // Any rebuild discards the replay, its confirmation and any mark block, so an edited
            // form can never keep a preview made for earlier values.
            IsOfflinePreviewPlaying = false;
            PreviewConfirmed = false;
            _previewElapsedSeconds = 0;
            _previewFrame = default(RotaryFollowPreview);
            MarkBlockCode = RotaryFollowMarkBlockCode.None;
            Plan = null;
            ValidationField = RotaryFollowValidation.Success;
            // Fields are checked in this order and only the first failure is reported. If all
            // three parse but there is no artwork, the result stays Success with no plan, which
            // gives NeedsArtwork.
            if (!TryReadNumber(_diameterText, out double diameter))
                ValidationField = RotaryFollowValidation.InvalidDiameter;
            else if (!TryReadNumber(_rpmText, out double rpm))
                ValidationField = RotaryFollowValidation.InvalidSpeed;
            else if (!TryReadNumber(_startAngleText, out double angle))
                ValidationField = RotaryFollowValidation.InvalidStartAngle;
            else if (HasArtwork)
            {
                if (RotaryFollowPlanner.TryCreate(
                    new RotaryFollowSettings
                    {
                        DiameterMm = diameter,
                        SpeedRpm = rpm,
                        StartAngleDegrees = angle,
                        Clockwise = _clockwise
                    },
                    _artworkWidth, _artworkHeight,
                    out RotaryFollowPlan plan,
                    out RotaryFollowValidation result))
                {
                    Plan = plan;
                    _previewFrame = plan.PreviewAt(0.0);
                }
                // The planner's result is kept even when it refuses to build a plan, so the
                // specific reason reaches the view.
                ValidationField = result;
            }
            Status = ValidationField != RotaryFollowValidation.Success
                ? RotaryFollowStatus.InvalidInput
                : Plan != null ? RotaryFollowStatus.ReadyToPreview : RotaryFollowStatus.NeedsArtwork;
            NotifyState();
        }

        /// <summary>
        /// Tries the current culture first, then the invariant one. For example, "1.5" fails under
        /// a comma-decimal culture (Float style does not allow group separators) and then parses
        /// invariantly as 1.5. The finite check rejects "NaN" and "Infinity", which both parse
        /// successfully.
        /// </summary>
        private static bool TryReadNumber(string text, out double value)
        {
            return (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                && double.IsFinite(value);
        }

        private void NotifyState()
        {
            // These strings must match the property names exactly, or bound views miss the update.
            foreach (var name in new[]{"Plan","ValidationField","Status","MarkBlockCode","CanPreview",
                "IsOfflinePreviewPlaying","PreviewConfirmed","PreviewFrame",
                "PreviewProgress","PreviewAngleDegrees","PreviewUnwrappedAngleDegrees",
                "PreviewElapsedSeconds"}) Changed(name);
            _startPreview?.Refresh();
            _stopPreview?.Refresh();
            _startMark?.Refresh();
        }

        private void Changed(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private sealed class FollowCommand : ICommand
        {
            private readonly Action execute;
            private readonly Func<bool> can;

            public FollowCommand(Action execute, Func<bool> canExecute = null)
            {
                this.execute = execute;
                can = canExecute;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                // A command without a predicate is always executable.
                return can?.Invoke() ?? true;
            }

            public void Execute(object parameter)
            {
                // Rechecks the predicate so a direct call while disabled does nothing.
                if (CanExecute(parameter))
                    execute();
            }

            internal void Refresh()
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
