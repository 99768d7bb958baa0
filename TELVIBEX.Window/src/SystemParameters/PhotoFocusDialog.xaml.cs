/*
 * Plans a focus trial for one plane-focus row, previews or marks it through the backend, then
 * measures the marked result from a photo. The user clicks four corners of the marked frame; these
 * are rectified into a top-down grayscale image, and the backend grades each sample's line width
 * from it. Option edits discard the trial and photo, and each photo, corner or polarity change
 * bumps a revision counter so that a late analysis result is dropped. One operation gate (_busy
 * plus a pending stop task) keeps trials, analysis and edits from overlapping, and RefreshControls
 * derives every button state from the fields. Applying needs a supported analysis the backend
 * accepts and an unchanged photo file hash.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TELVIBEX.Core.Laser.Calibration;
using ResourceText = TELVIBEX.Resources.Localization.CalibrationText;

namespace TELVIBEX.Window.SystemParameters;

public partial class PhotoFocusDialog : System.Windows.Window
{
    /// <summary>
    /// Caps the crop rectangle's pixel count in RectifyPhoto, which also bounds the byte array that
    /// the crop is decoded into.
    /// </summary>
    internal const int MaximumCropPixels = 12_000_000;
    /// <summary>
    /// Caps the rectified output area: the scale is limited to sqrt(4,000,000 / frame area), so a
    /// 100×40 frame gets at most about 31.6 pixels per unit, giving 3162×1264 output.
    /// </summary>
    internal const int MaximumRectifiedPixels = 4_000_000;
    /// <summary>
    /// One ResultsGrid row; Width and Clarity stay null until an analysis fills them, and their
    /// text properties then show a dash.
    /// </summary>
    internal sealed record ResultRow(int Index, double FocusS, int CompensationS, double? Width, double? Clarity, string QualityText)
    {
        public string FocusSText => FocusS.ToString("0.###", CultureInfo.CurrentCulture);
        public string CompensationSText => CompensationS.ToString(CultureInfo.CurrentCulture);
        public string WidthText => Width?.ToString("0.00", CultureInfo.CurrentCulture) ?? "—";
        public string ClarityText => Clarity?.ToString("0.000", CultureInfo.CurrentCulture) ?? "—";
    }
    private readonly IMm3dCalibrationWizardBackend _backend;
    private readonly Mm3dCalibrationWizardState _state;
    private readonly int _rowId;
    /// <summary>
    /// Adopts an analysed candidate; when no callback is passed, it applies through the backend
    /// with this dialog's state.
    /// </summary>
    private readonly Action<PhotoFocusTrial, PhotoFocusAnalysisResult> _apply;
    /// <summary>
    /// Clicked corners in original-photo pixels, in prompt order top-left, top-right, bottom-right,
    /// bottom-left, which must match WorldCorners.
    /// </summary>
    private readonly List<GridPhotoPoint> _corners = new();
    private PhotoFocusTrial? _trial;
    private PhotoFocusAnalysisResult? _analysis;
    /// <summary>
    /// Template for new trials; ReadOptions overrides only the centre offset, step and half count
    /// and keeps every other option.
    /// </summary>
    private PhotoFocusTrialOptions _baseOptions;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Task of the latest stop request; while it is incomplete IsOperationActive stays true, so
    /// nothing new can start.
    /// </summary>
    private Task _stopOperation = Task.CompletedTask;
    /// <summary>
    /// _ready stays false during construction so that change events raised while initial values are
    /// set neither discard the trial nor refresh controls; _runningTrial tells a stop to halt the
    /// backend as well.
    /// </summary>
    private bool _ready, _busy, _runningTrial;
    /// <summary>
    /// _imageRevision rises on every InvalidateAnalysis; the preview size can be smaller than the
    /// original size, and corner clicks are scaled between the two.
    /// </summary>
    private int _imageRevision, _originalWidth, _originalHeight, _previewWidth, _previewHeight;
    private string? _imagePath, _imageHash;
    internal PhotoFocusTrial? Trial => _trial;
    internal PhotoFocusAnalysisResult? Analysis => _analysis;
    internal bool IsOperationActive => _busy || !_stopOperation.IsCompleted;
    internal bool CandidateApplied { get; private set; }
    internal int OriginalWidth => _originalWidth;
    internal int OriginalHeight => _originalHeight;
    internal int PreviewWidth => _previewWidth;
    internal int PreviewHeight => _previewHeight;
    internal IReadOnlyList<GridPhotoPoint> OriginalCorners => _corners.AsReadOnly();
    internal PhotoFocusRectifiedImage? LastRectification { get; private set; }
    internal PhotoFocusDialog(IMm3dCalibrationWizardBackend backend, Mm3dCalibrationWizardState state,
        int rowId, Action<PhotoFocusTrial, PhotoFocusAnalysisResult>? apply = null)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _rowId = rowId;
        _apply = apply ?? ((trial, result) => _backend.ApplyPhotoFocus(_state, trial, result));
        InitializeComponent();
        // Single throws if the row id is missing or appears more than once.
        var row = state.PlaneRows.Single(r => r.Id == rowId);
        PositionText.Text = state.SparsePlaneFit
            ? F("SparsePlaneSelected", row.Id, row.PositionLabel, row.TargetX, row.TargetY)
            : F("PhotoFocusPosition", row.PositionLabel, row.TargetX);
        _baseOptions = backend.GetPhotoFocusTrialOptions(state, rowId);
        PhotoFocusTrial? restored = null;
        var restoreBlocked = false;
        // A stored trial that fails to restore is treated as absent, but the failure is remembered
        // so that the status can say the previous task changed.
        try { restored = backend.RestorePhotoFocusTrial(state); }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException) { restoreBlocked = true; }
        // A restored trial is reused only for the same row, and its options then seed the option
        // boxes.
        if (restored is not null && restored.Metadata.RowId == rowId) { _trial = restored; _baseOptions = restored.Metadata.Options; }
        // Only odd sample counts are offered; HalfCount 3 selects 7, and a value outside the list,
        // such as HalfCount 6 (13), falls back to 7.
        CountBox.ItemsSource = new[] { 3, 5, 7, 9, 11 };
        CentreOffsetBox.Text = _baseOptions.CentreDeltaS.ToString(CultureInfo.CurrentCulture);
        StepBox.Text = _baseOptions.StepS.ToString(CultureInfo.CurrentCulture);
        CountBox.SelectedItem = _baseOptions.HalfCount * 2 + 1;
        if (CountBox.SelectedIndex < 0) CountBox.SelectedItem = 7;
        // Set before BuildTrial because RefreshControls does nothing until the dialog is ready.
        _ready = true;
        if (_trial is null)
        {
            // A failed build leaves _trial null and shows the localized range error instead of
            // throwing out of the constructor.
            try { BuildTrial(); }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
            {
                StatusText.Text = T("PhotoFocusRangeInvalid");
                PlanSummaryText.Text = T("PhotoFocusBuildFirst");
            }
        }
        else ShowPlan();
        if (restoreBlocked && _trial is not null) StatusText.Text = T("PhotoFocusPreviousTaskChanged");
        RefreshControls();
    }
    private static string T(string key) => ResourceText.T(key);
    private static string F(string key, params object[] values) => string.Format(CultureInfo.CurrentCulture, T(key), values);
    /// <summary>
    /// Lowercase hex SHA-256 of the whole file, used to detect the photo changing between load,
    /// rectification and adoption.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// The centre offset may be negative, but the step must be at least 1; a count of 9 gives
    /// HalfCount 4. The thrown message equals a localized sentence, so FormatPhotoFocusError shows
    /// it verbatim.
    /// </summary>
    private PhotoFocusTrialOptions ReadOptions()
    {
        if (!int.TryParse(CentreOffsetBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var centre) ||
            !int.TryParse(StepBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var step) ||
            step < 1 || CountBox.SelectedItem is not int count)
            throw new InvalidDataException(T("PhotoFocusNumbersInvalid"));
        return _baseOptions with { CentreDeltaS = centre, StepS = step, HalfCount = (count - 1) / 2 };
    }
    /// <summary>
    /// The backend builds the trial before any field changes, so a throwing build leaves the
    /// previous trial and options intact; a new trial clears the photo because its corners and
    /// analysis belong to the old plan.
    /// </summary>
    internal void BuildTrial()
    {
        if (IsOperationActive) return;
        var options = ReadOptions();
        var trial = _backend.BuildPhotoFocusTrial(_state, _rowId, options);
        _trial = trial;
        _baseOptions = options;
        ClearPhoto();
        ShowPlan();
        StatusText.Text = T("PhotoFocusImportHint");
        RefreshControls();
    }
    private void Build_OnClick(object sender, RoutedEventArgs e) => Run(BuildTrial);
    /// <summary>
    /// Any option edit discards the trial, photo and results, and the user must build again before
    /// importing or analysing.
    /// </summary>
    private void Option_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || IsOperationActive) return;
        // A manually edited offset or step is no longer the suggested step.
        if (sender == CentreOffsetBox || sender == StepBox) _baseOptions = _baseOptions with { StepIsStfSuggestion = false };
        _trial = null;
        ClearPhoto();
        PlanCanvas.Children.Clear();
        PlanSummaryText.Text = T("PhotoFocusBuildFirst");
        ResultsGrid.ItemsSource = null;
        RefreshControls();
    }
    /// <summary>
    /// Fills pending result rows and draws the plan into PlanCanvas, starting a new polyline at
    /// each stroke start.
    /// </summary>
    private void ShowPlan()
    {
        var trial = _trial!;
        var frame = trial.Metadata.FrameRect;
        PlanSummaryText.Text = F("PhotoFocusPlanSummary", trial.Metadata.Samples.Count, frame.Width, frame.Height);
        ResultsGrid.ItemsSource = trial.Metadata.Samples.Select(s => new ResultRow(
            s.Index, s.ActualFocusS, s.CompensationS, null, null, T("PhotoFocusPending"))).ToArray();
        PlanCanvas.Children.Clear();
        // Fits the frame into a 190×150 box centred at (105, 85); a 100×40 frame gives min(1.9,
        // 3.75) = 1.9.
        var scale = Math.Min(190.0 / frame.Width, 150.0 / frame.Height);
        // World Y points up while canvas Y points down, so Y is subtracted from the centre.
        Point Map(double x, double y) => new(105 + (x - frame.XMin - frame.Width / 2) * scale,
            85 - (y - frame.YMin - frame.Height / 2) * scale);
        System.Windows.Shapes.Polyline? current = null;
        foreach (var point in trial.Plan.Points)
        {
            if (point.StartStroke || current is null)
            {
                current = new System.Windows.Shapes.Polyline
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(44, 101, 190)), StrokeThickness = .8
                };
                PlanCanvas.Children.Add(current);
            }
            current.Points.Add(Map(point.X, point.Y));
        }
    }
    /// <summary>
    /// Resets every photo field and the corner list, then invalidates any analysis.
    /// </summary>
    private void ClearPhoto()
    {
        _imagePath = _imageHash = null; _originalWidth = _originalHeight = _previewWidth = _previewHeight = 0;
        Photo.Source = null; PhotoCanvas.Width = PhotoCanvas.Height = 1; _corners.Clear(); ResolutionText.Text = "";
        InvalidateAnalysis();
    }
    /// <summary>
    /// Bumping the revision here makes any analysis still running discard its result on return.
    /// </summary>
    private void InvalidateAnalysis()
    {
        _imageRevision++; _analysis = null; LastRectification = null; CandidateApplied = false;
        ApplyFocusButton.IsEnabled = false; BestResultText.Text = T("PhotoFocusAwaitPhoto");
        if (_trial is not null) ResultsGrid.ItemsSource = _trial.Metadata.Samples.Select(s => new ResultRow(
            s.Index, s.ActualFocusS, s.CompensationS, null, null, T("PhotoFocusPending"))).ToArray();
        DrawOverlay();
    }
    private void ChooseImage_OnClick(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog { Filter = "照片 (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp", CheckFileExists = true };
        if (picker.ShowDialog(this) == true) Run(() => LoadImage(picker.FileName));
    }
    /// <summary>
    /// The file is hashed before and after decoding, and fields are assigned only when both hashes
    /// agree, so the stored hash matches the decoded pixels.
    /// </summary>
    internal void LoadImage(string path)
    {
        if (IsOperationActive) return;
        if (_trial is null) throw new InvalidOperationException(T("PhotoFocusBuildFirst"));
        var loadedHash = HashFile(path);
        ReadOriginalDimensions(path, out var width, out var height);
        // Limits the preview's longer side to 1800 pixels; a 4000×3000 photo gives scale 0.45 and
        // a 1800×1350 preview, while a 1000-pixel photo stays full size.
        var maximumDimension = 1800.0 / Math.Max(width, height);
        var scale = Math.Min(1, maximumDimension);
        var bitmap = new BitmapImage(); bitmap.BeginInit();
        // OnLoad reads the whole file at EndInit, so the stream is not held afterwards, and
        // IgnoreImageCache forces a fresh read when the same path is loaded again.
        bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        // Optional smaller WPF-oriented preview pixels; the display mapping and rectification still
        // use the decoded original's exact dimensions, never this advisory preview's.
        bitmap.DecodePixelWidth = Math.Max(1, (int)Math.Floor(width * scale));
        // Freezing the bitmap makes it immutable and usable across threads.
        bitmap.UriSource = new Uri(Path.GetFullPath(path)); bitmap.EndInit(); bitmap.Freeze();
        var loadedHashAfter = HashFile(path);
        if (!string.Equals(loadedHash, loadedHashAfter, StringComparison.Ordinal))
            throw new InvalidDataException(T("PhotoFocusPhotoChanged"));
        _imagePath = Path.GetFullPath(path); _imageHash = loadedHashAfter; _originalWidth = width; _originalHeight = height;
        _previewWidth = bitmap.PixelWidth; _previewHeight = bitmap.PixelHeight;
        Photo.Source = bitmap; PhotoCanvas.Width = PhotoOverlay.Width = Photo.Width = _previewWidth;
        PhotoCanvas.Height = PhotoOverlay.Height = Photo.Height = _previewHeight;
        // Fits the preview to the scroll viewer, treating it as at least 350×220 and clamping the
        // result to 0.1–3. For example, a 1800×1350 preview in a 900×600 viewer gives min(0.5,
        // 0.444) = 0.444.
        ZoomSlider.Value = Math.Clamp(Math.Min(Math.Max(350, PhotoScroll.ActualWidth) / _previewWidth,
            Math.Max(220, PhotoScroll.ActualHeight) / _previewHeight), .10, 3);
        _corners.Clear(); InvalidateAnalysis();
        ResolutionText.Text = F("PhotoFocusOriginalSize", width, height, _previewWidth, _previewHeight);
        StatusText.Text = T("PhotoFocusImportHint");
        RefreshControls();
    }
    /// <summary>
    /// Rejects files over 64 MiB, images under 32 pixels on a side, or images over 80 million
    /// pixels, reading only frame 0's pixel size.
    /// </summary>
    private static void ReadOriginalDimensions(string path, out int width, out int height)
    {
        const long MaximumInputBytes = 64L * 1024 * 1024;
        const long MaximumOriginalPixels = 80_000_000;
        if (new FileInfo(path).Length > MaximumInputBytes) throw new InvalidDataException(T("PhotoFocusImageInvalid"));
        using var stream = File.OpenRead(path);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        width = decoder.Frames[0].PixelWidth; height = decoder.Frames[0].PixelHeight;
        if (width < 32 || height < 32 || (long)width * height > MaximumOriginalPixels)
            throw new InvalidDataException(T("PhotoFocusImageInvalid"));
    }
    /// <summary>
    /// Corners must lie inside the original image in pixel units; each accepted corner drops the
    /// current analysis.
    /// </summary>
    internal void AddOriginalCorner(GridPhotoPoint point)
    {
        // The mouse handler and other callers share this path; repeat the complete guard so no
        // caller can add more than four corners or a corner without a loaded photo.
        if (IsOperationActive || _imagePath is null || _corners.Count >= 4) return;
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || point.X < 0 || point.Y < 0 ||
            point.X >= _originalWidth || point.Y >= _originalHeight)
            throw new InvalidDataException(T("PhotoFocusQuadInvalid"));
        _corners.Add(point);
        InvalidateAnalysis();
        RefreshControls();
    }
    /// <summary>
    /// Maps the click from preview pixels to original pixels: a click at (900, 675) on a 1800×1350
    /// preview of a 4000×3000 photo becomes (2000, 1500). The fourth corner starts analysis at
    /// once.
    /// </summary>
    private async void Photo_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (IsOperationActive || _imagePath is null || _corners.Count >= 4) return;
        var p = e.GetPosition(PhotoCanvas);
        try
        {
            AddOriginalCorner(new(p.X * _originalWidth / _previewWidth, p.Y * _originalHeight / _previewHeight));
            if (_corners.Count == 4) await AnalyzePhotoAsync();
        }
        catch (Exception exception) { ShowError(exception); }
    }
    private void UndoCorner_OnClick(object sender, RoutedEventArgs e)
    {
        if (IsOperationActive || _corners.Count == 0) return;
        _corners.RemoveAt(_corners.Count - 1); InvalidateAnalysis(); RefreshControls();
    }
    private void ResetCorners_OnClick(object sender, RoutedEventArgs e)
    {
        if (IsOperationActive) return;
        _corners.Clear(); InvalidateAnalysis(); RefreshControls();
    }
    /// <summary>
    /// Index 1 selects bright lines; a change re-analyses at once if all four corners are placed.
    /// </summary>
    private async void Polarity_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || IsOperationActive) return;
        InvalidateAnalysis(); if (_corners.Count == 4) await AnalyzePhotoAsync();
    }
    /// <summary>
    /// PhotoScale can be null while the XAML is still loading; markers are redrawn because their
    /// size depends on zoom.
    /// </summary>
    private void Zoom_OnChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (PhotoScale is null) return;
        PhotoScale.ScaleX = PhotoScale.ScaleY = e.NewValue; DrawOverlay();
    }
    /// <summary>
    /// Snapshots the trial, corners, path and hash so that later UI changes cannot alter the
    /// background work. Rectification and analysis run on worker threads, and the result is stored
    /// only if the revision and trial are unchanged.
    /// </summary>
    internal async Task AnalyzePhotoAsync()
    {
        if (IsOperationActive || _trial is null || _imagePath is null || _corners.Count != 4) return;
        // Invalidating before capturing the revision means this run's own revision is the one it
        // compares against.
        InvalidateAnalysis();
        var revision = _imageRevision;
        var trial = _trial; var corners = _corners.ToArray(); var path = _imagePath; var hash = _imageHash;
        var bright = PolarityBox.SelectedIndex == 1;
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        SetBusy(true); StatusText.Text = T("PhotoFocusAnalyzeBusy");
        try
        {
            var rectified = await Task.Run(() => RectifyPhoto(path, corners, trial.Metadata.FrameRect, hash, token), token);
            token.ThrowIfCancellationRequested();
            var result = await Task.Run(() => _backend.AnalyzePhotoFocus(_state, trial,
                rectified.Gray, rectified.Width, rectified.Height, bright, token), token);
            token.ThrowIfCancellationRequested();
            // Drops a result that belongs to an older photo, corner set or trial.
            if (revision != _imageRevision || !ReferenceEquals(trial, _trial)) return;
            _analysis = result; LastRectification = rectified;
            // Compensation is looked up from trial metadata by sample index; Clarity is 1 minus
            // the normalized line width, so a ratio of 0.35 shows as 0.650.
            ResultsGrid.ItemsSource = result.Samples.Select(s => new ResultRow(
                s.Index, s.FocusS, trial.Metadata.Samples.Single(item => item.Index == s.Index).CompensationS,
                s.LineWidthPixels, s.NormalizedLineWidth is { } ratio ? 1 - ratio : null,
                s.IsValid ? T(result.BestSampleIndex == s.Index ? "PhotoFocusBestTag" : "PhotoFocusQualityReady")
                          : ExplainIssues(s.Issues))).ToArray();
            // A supported result the backend refuses is shown only as a photo candidate and asks
            // for a trial first.
            var supported = result.IsSupported && _backend.CanApplyPhotoFocus(_state, trial, result);
            BestResultText.Text = result.IsSupported
                ? F(supported ? "PhotoFocusBest" : "PhotoFocusPhotoCandidate", result.BestSampleIndex, result.BestFocusS)
                : F("PhotoFocusInsufficient", ExplainIssues(result.Issues.Concat(result.Samples.SelectMany(s => s.Issues))));
            StatusText.Text = result.IsSupported && !supported ? T("PhotoFocusNeedsTrial") : T("PhotoFocusRetestHint");
            ResolutionText.Text = F("PhotoFocusAnalyzedSize", rectified.CropWidth, rectified.CropHeight,
                rectified.Width, rectified.Height, rectified.PixelsPerMillimetre);
        }
        catch (OperationCanceledException) { StatusText.Text = T("Stopped"); }
        catch (Exception exception) { ShowError(exception); }
        finally
        {
            // Releases the gate whatever the outcome, and redraws so that the best sample's box
            // turns green.
            _cancellation.Dispose(); _cancellation = null; SetBusy(false); DrawOverlay();
        }
    }
    // The interface displays the localized reason in place of the diagnostic token.
    internal static string ExplainIssues(IEnumerable<string> issues)
        => string.Join("；", issues.Distinct()
            .Select(issue => T("PhotoFocusIssue_" + issue) is var text && text != "PhotoFocusIssue_" + issue
                ? text : T("PhotoFocusNoCandidate")).Distinct());
    private async void Preview_OnClick(object sender, RoutedEventArgs e) => await RunTrialAsync(false);
    private async void Mark_OnClick(object sender, RoutedEventArgs e) => await RunTrialAsync(true);
    /// <summary>
    /// Builds a trial first if none exists; marking clears the photo because a new mark makes the
    /// old photo and analysis stale.
    /// </summary>
    internal async Task RunTrialAsync(bool laser)
    {
        // Never start a trial while a photo rectification still owns the single operation gate.
        if (IsOperationActive) return;
        try
        {
            if (_trial is null) BuildTrial(); var trial = _trial!;
            if (laser) ClearPhoto();
            _cancellation = new CancellationTokenSource(); _runningTrial = true; SetBusy(true);
            StatusText.Text = T(laser ? "PhotoFocusEmitting" : "PhotoFocusPreviewing");
            // Lays out the status text before the backend call starts.
            StatusText.UpdateLayout();
            if (laser) await _backend.RunPhotoFocusTrialAsync(_state, trial, true, _cancellation.Token);
            else await _backend.PreviewAsync(trial.Plan, _state, _cancellation.Token);
            StatusText.Text = T(laser ? "PhotoFocusMarked" : "TrialComplete");
        }
        catch (OperationCanceledException) { StatusText.Text = T("Stopped"); }
        catch (Exception exception) { ShowError(exception); }
        finally { _cancellation?.Dispose(); _cancellation = null; _runningTrial = false; SetBusy(false); }
    }
    private async void Stop_OnClick(object sender, RoutedEventArgs e) => await StopAsync();
    /// <summary>
    /// Repeated stop requests share one pending task instead of stopping twice.
    /// </summary>
    internal Task StopAsync()
    {
        if (!_stopOperation.IsCompleted) return _stopOperation;
        _stopOperation = StopCoreAsync(); return _stopOperation;
    }
    /// <summary>
    /// Cancels the token first, then stops the backend only for a trial. RefreshControls is posted
    /// through the dispatcher because this method can finish before StopAsync stores the task, and
    /// a direct refresh would still see the gate open.
    /// </summary>
    private async Task StopCoreAsync()
    {
        _cancellation?.Cancel();
        try
        {
            // Only a running trial stops the hardware/preview execution; a rectification task
            // keeps _busy set until it ends.
            if (_runningTrial) await _backend.StopAsync();
            StatusText.Text = T("Stopped");
        }
        catch (Exception exception) { ShowError(exception); }
        finally { Dispatcher.BeginInvoke(RefreshControls); }
    }
    /// <summary>
    /// Rechecks every adoption condition and rehashes the photo, so a file edited after analysis
    /// invalidates the result instead of being applied.
    /// </summary>
    internal void ApplyCandidate()
    {
        if (IsOperationActive || _trial is null || _analysis is not { IsSupported: true } ||
            !_backend.CanApplyPhotoFocus(_state, _trial, _analysis))
            throw new InvalidOperationException(T("PhotoFocusNoCandidate"));
        if (_imagePath is null || HashFile(_imagePath) != _imageHash)
        {
            InvalidateAnalysis(); throw new InvalidDataException(T("PhotoFocusPhotoChanged"));
        }
        _apply(_trial, _analysis); CandidateApplied = true; ApplyFocusButton.IsEnabled = false;
        StatusText.Text = T("PhotoFocusApplied");
    }
    /// <summary>
    /// DialogResult is set, closing the dialog, only when ApplyCandidate did not throw.
    /// </summary>
    private void Apply_OnClick(object sender, RoutedEventArgs e) => Run(() => { ApplyCandidate(); DialogResult = true; });
    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Closing while busy is cancelled and a stop is requested; the user must close again
    /// afterwards.
    /// </summary>
    private async void Window_OnClosing(object? sender, CancelEventArgs e)
    {
        if (!IsOperationActive) return;
        e.Cancel = true; await StopAsync(); StatusText.Text = T("CloseBusy");
    }
    private void SetBusy(bool busy) { _busy = busy; RefreshControls(); }
    /// <summary>
    /// The corner prompt indexes the four names by the corner count, which is only reached while
    /// fewer than four corners exist; two corners show BottomRight as step 3.
    /// </summary>
    private void RefreshControls()
    {
        if (!_ready) return;
        var active = IsOperationActive;
        OptionsPanel.IsEnabled = !active; PreviewButton.IsEnabled = MarkButton.IsEnabled = !active;
        ChooseImageButton.IsEnabled = !active && _trial is not null; UndoCornerButton.IsEnabled = !active && _corners.Count > 0;
        ResetCornersButton.IsEnabled = !active && _corners.Count > 0; PolarityBox.IsEnabled = !active;
        StopButton.IsEnabled = active;
        ApplyFocusButton.IsEnabled = !active && !CandidateApplied && _trial is not null &&
            _analysis is { IsSupported: true } && _backend.CanApplyPhotoFocus(_state, _trial, _analysis);
        CornerStepText.Text = _imagePath is null ? T("PhotoFocusImportHint")
            : _corners.Count == 4 ? T("PhotoFocusCornersReady")
            : F("PhotoFocusCornerStep", T(new[] { "PhotoFocusTopLeft", "PhotoFocusTopRight", "PhotoFocusBottomRight", "PhotoFocusBottomLeft" }[_corners.Count]), _corners.Count + 1);
    }
    /// <summary>
    /// Maps corners from original to preview pixels and divides sizes by zoom so that markers keep
    /// a constant on-screen size; at zoom 0.5 the radius is 8 preview pixels, or 4 on screen.
    /// </summary>
    private void DrawOverlay()
    {
        Point Display(GridPhotoPoint p) => new(p.X * _previewWidth / _originalWidth, p.Y * _previewHeight / _originalHeight);
        if (PhotoOverlay is null) return;
        // A preview width of zero means no photo, and the mapping would divide by it.
        PhotoOverlay.Children.Clear(); if (_previewWidth == 0) return;
        var viewScale = Math.Max(.1, ZoomSlider.Value);
        var radius = 4.0 / viewScale;
        for (var i = 0; i < _corners.Count; i++)
        {
            var p = Display(_corners[i]);
            var marker = new System.Windows.Shapes.Ellipse
            {
                Width = 2 * radius, Height = 2 * radius,
                Stroke = Brushes.OrangeRed, StrokeThickness = 1.5 / viewScale
            };
            Canvas.SetLeft(marker, p.X - radius); Canvas.SetTop(marker, p.Y - radius);
            PhotoOverlay.Children.Add(marker);
            var label = new TextBlock { Text = (i + 1).ToString(), FontSize = 12 / viewScale,
                Foreground = Brushes.DarkRed, Background = Brushes.White };
            Canvas.SetLeft(label, p.X + radius); Canvas.SetTop(label, p.Y + radius);
            PhotoOverlay.Children.Add(label);
        }
        if (_corners.Count != 4 || _trial is null) return;
        try
        {
            // Maps the trial frame onto the clicked quad and outlines each sample's ROI in the
            // photo, with the best sample in green.
            var homography = PhotoHomography.Create(WorldCorners(_trial.Metadata.FrameRect), _corners);
            foreach (var sample in _trial.Metadata.Samples)
            {
                var polygon = new System.Windows.Shapes.Polygon { Stroke = _analysis?.BestSampleIndex == sample.Index
                    ? Brushes.LimeGreen : Brushes.DodgerBlue, StrokeThickness = 1.3 / viewScale, Fill = Brushes.Transparent };
                foreach (var world in WorldCorners(sample.RoiRect)) polygon.Points.Add(Display(homography.Map(world)));
                PhotoOverlay.Children.Add(polygon);
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException) { }
    }
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception exception) { ShowError(exception); }
    }
    /// <summary>
    /// Any error also disables adoption until controls are refreshed.
    /// </summary>
    private void ShowError(Exception error)
    {
        StatusText.Text = FormatPhotoFocusError(error);
        ApplyFocusButton.IsEnabled = false;
    }
    /// <summary>
    /// Cancellation maps to the stopped text, and a message equal to a localized sentence is kept
    /// as is. Otherwise the first switch arm whose case-insensitive substring matches chooses the
    /// key, and anything unmatched goes to the shared calibration formatter.
    /// </summary>
    internal static string FormatPhotoFocusError(Exception error)
    {
        if (error is OperationCanceledException) return T("Stopped");
        var message = error.Message ?? "";
        bool Has(string text) => message.Contains(text, StringComparison.OrdinalIgnoreCase);
        // Messages that already equal a localized sentence are kept; known backend messages are
        // mapped to CalibrationText keys, everything else goes to the shared error formatter.
        foreach (var key in new[]
        {
            "PhotoFocusImageInvalid", "PhotoFocusPhotoChanged", "PhotoFocusQuadInvalid", "PhotoFocusCropTooLarge",
            "PhotoFocusScaleTooSmall", "PhotoFocusNumbersInvalid", "PhotoFocusRangeInvalid",
            "PhotoFocusBuildFirst", "PhotoFocusSelectRow", "PhotoFocusNoCandidate"
        }) if (message == T(key)) return message;
        return error switch
        {
            System.Text.Json.JsonException => T("PhotoFocusTaskStale"),
            InvalidDataException or InvalidOperationException or ArgumentException
                when Has("signed-16") || Has("out-of-range search") || Has("distinct controller S") ||
                     Has("positive integer S step") || Has("odd levels") => T("PhotoFocusRangeInvalid"),
            InvalidDataException or InvalidOperationException or ArgumentException
                when Has("panel does not fit") || Has("complete sample lies outside") ||
                     Has("compact panel width") => T("PhotoFocusPanelDoesNotFit"),
            InvalidDataException or InvalidOperationException or ArgumentException
                when Has("Adoption requires this completed trial") => T("PhotoFocusTrialRequired"),
            InvalidDataException or InvalidOperationException or ArgumentException
                when Has("photo-focus task") || Has("photo-focus sample") || Has("stored task") ||
                     Has("completed-trial evidence") || Has("focus does not belong") ||
                     Has("source lens bundle changed") || Has("source revision") ||
                     Has("trial pattern or calibration revision changed") || Has("state hash") ||
                     Has("integrity") || Has("metadata") => T("PhotoFocusTaskStale"),
            InvalidDataException or InvalidOperationException or ArgumentException
                when Has("current plane-focus row") || Has("plane-focus adjustment at design Z") =>
                    T("PhotoFocusSelectRow"),
            InvalidDataException or InvalidOperationException or ArgumentException
                when Has("Rectify the whole frame") => T("PhotoFocusQuadInvalid"),
            _ => Mm3dCalibrationErrorText.Format(error)
        };
    }
    /// <summary>
    /// World corners in click order, with Y up: (XMin, YMax) is top-left, then clockwise to
    /// bottom-left.
    /// </summary>
    private static GridPhotoPoint[] WorldCorners(PhotoFocusWorldRect frame) =>
        new[] { new GridPhotoPoint(frame.XMin, frame.YMax), new GridPhotoPoint(frame.XMax, frame.YMax),
            new GridPhotoPoint(frame.XMax, frame.YMin), new GridPhotoPoint(frame.XMin, frame.YMin) };
    /// <summary>
    /// Gray holds Width×Height bytes row by row with row 0 at the frame's YMax; CropWidth and
    /// CropHeight describe the decoded photo crop.
    /// </summary>
    internal sealed record PhotoFocusRectifiedImage(byte[] Gray, int Width, int Height, int CropWidth, int CropHeight,
        double PixelsPerMillimetre);
    /// <summary>
    /// Runs on a worker thread: it validates the file and quad, crops and decodes only the needed
    /// region, then resamples the frame into a grayscale image at a scale no finer than the photo
    /// supports.
    /// </summary>
    internal static PhotoFocusRectifiedImage RectifyPhoto(string path, IReadOnlyList<GridPhotoPoint> corners,
        PhotoFocusWorldRect frame, string? expectedHash = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Re-reads the size so the bounds checks use the file as it is now, not as it was at load.
        ReadOriginalDimensions(path, out var originalWidth, out var originalHeight);
        if (expectedHash is not null && HashFile(path) != expectedHash) throw new InvalidDataException(T("PhotoFocusPhotoChanged"));
        if (corners is null || corners.Count != 4 || !double.IsFinite(frame.Width) || !double.IsFinite(frame.Height) ||
            frame.Width <= 0 || frame.Height <= 0 || corners.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) ||
                p.X < 0 || p.Y < 0 || p.X >= originalWidth || p.Y >= originalHeight))
            throw new InvalidDataException(T("PhotoFocusQuadInvalid"));
        // Walking each corner triple, every side must be at least 12 pixels, every edge cross
        // product at least 1 in size, and all four cross products of one sign. This rejects
        // bow-tie clicks and collinear corners but accepts either winding.
        var sign = 0d;
        for (var index = 0; index < 4; index++)
        {
            var previous = corners[index]; var current = corners[(index + 1) % 4]; var next = corners[(index + 2) % 4];
            var cross = (current.X - previous.X) * (next.Y - current.Y) - (current.Y - previous.Y) * (next.X - current.X);
            if (Math.Sqrt((current.X - previous.X) * (current.X - previous.X) + (current.Y - previous.Y) * (current.Y - previous.Y)) < 12
                || Math.Abs(cross) < 1 || (index > 0 && Math.Sign(cross) != Math.Sign(sign)))
                throw new InvalidDataException(T("PhotoFocusQuadInvalid"));
            sign = cross;
        }
        // Bounding box with 2 pixels of margin before and 3 after, clamped to the image, so the
        // bilinear neighbour at ix+1 stays inside; x from 100.4 to 900.6 gives left 98, right 904
        // and a width of 806.
        var left = Math.Max(0, (int)Math.Floor(corners.Min(p => p.X)) - 2);
        var top = Math.Max(0, (int)Math.Floor(corners.Min(p => p.Y)) - 2);
        var right = Math.Min(originalWidth, (int)Math.Ceiling(corners.Max(p => p.X)) + 3);
        var bottom = Math.Min(originalHeight, (int)Math.Ceiling(corners.Max(p => p.Y)) + 3);
        var cropWidth = right - left; var cropHeight = bottom - top;
        if ((long)cropWidth * cropHeight > MaximumCropPixels) throw new InvalidDataException(T("PhotoFocusCropTooLarge"));
        var homography = PhotoHomography.Create(WorldCorners(frame), corners);
        // On a 9×9 grid over the frame, a finite-difference Jacobian of the homography gives the
        // smallest photo-pixel stretch per world unit. Taking the minimum keeps the output no
        // finer than the photo's least-resolved direction anywhere in the frame.
        var photoPixelsPerWorld = double.PositiveInfinity;
        for (var row = 0; row <= 8; row++) for (var column = 0; column <= 8; column++)
        {
            var point = new GridPhotoPoint(frame.XMin + column * frame.Width / 8, frame.YMin + row * frame.Height / 8);
            var q = homography.Map(point);
            var qx = homography.Map(point with { X = point.X + .001 });
            var qy = homography.Map(point with { Y = point.Y + .001 });
            photoPixelsPerWorld = Math.Min(photoPixelsPerWorld, MinimumSingular(qx.X - q.X, qx.Y - q.Y, qy.X - q.X, qy.Y - q.Y) / .001);
        }
        // Keeps a 10 % margin, then applies the output-area cap.
        photoPixelsPerWorld *= .90;
        photoPixelsPerWorld = Math.Min(photoPixelsPerWorld, Math.Sqrt((double)MaximumRectifiedPixels / (frame.Width * frame.Height)));
        if (!double.IsFinite(photoPixelsPerWorld) || photoPixelsPerWorld <= 0)
            throw new InvalidDataException(T("PhotoFocusScaleTooSmall"));
        // A 100×40 frame at 20 pixels per unit gives 2000×800 output.
        var outputWidth = (int)Math.Floor(frame.Width * photoPixelsPerWorld);
        var outputHeight = (int)Math.Floor(frame.Height * photoPixelsPerWorld);
        if (outputWidth < 12 || outputHeight < 12) throw new InvalidDataException(T("PhotoFocusScaleTooSmall"));
        var source = new byte[checked(cropWidth * cropHeight)];
        // Decode only this rectangular crop at its original dimensions before copying its pixels.
        // The crop limit above bounds the array.
        using (var stream = File.OpenRead(path))
        {
            // Gray8 has one byte per pixel, so the stride equals the crop width.
            var image = new FormatConvertedBitmap(new CroppedBitmap(BitmapDecoder.Create(stream,
                BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default).Frames[0],
                new Int32Rect(left, top, cropWidth, cropHeight)), System.Windows.Media.PixelFormats.Gray8, null, 0);
            image.CopyPixels(source, cropWidth, 0);
        }
        // Every output cell is inverse-mapped separately; never leave an unchecked solid-colour hole.
        var gray = new byte[checked(outputWidth * outputHeight)];
        var sampleWidth = frame.Width / outputWidth; var sampleHeight = frame.Height / outputHeight;
        for (var row = 0; row < outputHeight; row++)
        {
            if ((row & 15) == 0) cancellationToken.ThrowIfCancellationRequested();
            for (var column = 0; column < outputWidth; column++)
            {
                // Samples each output cell's centre, walking Y down from YMax so that output row 0
                // is the frame's top.
                var world = new GridPhotoPoint(frame.XMin + (column + .5) * sampleWidth, frame.YMax - (row + .5) * sampleHeight);
                var q = homography.Map(world);
                var qx = homography.Map(world with { X = world.X + sampleWidth });
                var qy = homography.Map(world with { Y = world.Y - sampleHeight });
                // Rejects the image if one output cell spans less than about one photo pixel in
                // any direction, which would mean upsampling.
                if (MinimumSingular(qx.X - q.X, qx.Y - q.Y, qy.X - q.X, qy.Y - q.Y) < .999)
                    throw new InvalidDataException(T("PhotoFocusScaleTooSmall"));
                var x = q.X - left; var y = q.Y - top;
                var ix = (int)Math.Floor(x); var iy = (int)Math.Floor(y);
                // Both bilinear neighbours must lie in the crop; a point outside means the quad
                // does not cover the frame.
                if (ix < 0 || iy < 0 || ix + 1 >= cropWidth || iy + 1 >= cropHeight) throw new InvalidDataException(T("PhotoFocusQuadInvalid"));
                var dx = x - ix; var dy = y - iy;
                // Bilinear weights: at x = 10.25, y = 4.5 the four pixels get weights 0.375,
                // 0.125, 0.375 and 0.125.
                var value = source[iy * cropWidth + ix] * (1 - dx) * (1 - dy) + source[iy * cropWidth + ix + 1] * dx * (1 - dy)
                          + source[(iy + 1) * cropWidth + ix] * (1 - dx) * dy + source[(iy + 1) * cropWidth + ix + 1] * dx * dy;
                gray[row * outputWidth + column] = (byte)Math.Clamp((int)Math.Round(value), 0, 255);
            }
        }
        // Reject the rectification if the original photo changed while it was being resampled.
        if (expectedHash is not null && HashFile(path) != expectedHash) throw new InvalidDataException(T("PhotoFocusPhotoChanged"));
        // Pixels per millimetre is the smaller of the two axis scales, since flooring can make the
        // axes differ slightly.
        return new PhotoFocusRectifiedImage(gray, outputWidth, outputHeight, cropWidth, cropHeight,
            Math.Min(outputWidth / frame.Width, outputHeight / frame.Height));
    }
    /// <summary>
    /// Smallest singular value of the 2×2 matrix with columns u and v, taken as the root of the
    /// smaller eigenvalue of its Gram matrix; Max(0) absorbs negative rounding. For u = (2, 0) and
    /// v = (0, 3): (13 − 5) / 2 = 4, giving 2.
    /// </summary>
    private static double MinimumSingular(double ux, double uy, double vx, double vy)
    {
        var aa = ux * ux + uy * uy; var bb = ux * vx + uy * vy; var cc = vx * vx + vy * vy;
        return Math.Sqrt(Math.Max(0, (aa + cc - Math.Sqrt((aa - cc) * (aa - cc) + 4 * bb * bb)) / 2));
    }
}
