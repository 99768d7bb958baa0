/*
 * Declares the contract between the calibration wizard and the run behind it. Most calls take the
 * wizard state object. Some return a replacement state, which the caller has to keep:
 * CreateDefaultState, RestoreSession, ApplyGridPhoto and ImportForTrial. The stage methods build
 * and run trials, record measurements and commit or invalidate stages. The laser runs are
 * asynchronous and cancellable, and StopAsync halts them. The barrel-grid and bow sub-flows each
 * create a session object that is later accepted, abandoned or applied. The interface extends
 * IDisposable, so whoever owns an implementation must dispose it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;
using Core = TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// What the calibration wizard and its dialogs ask of the calibration run behind them (rows,
/// trials, stage commits, photo and focus analysis, packages and sessions).
/// Mm3dCalibrationWorkflow implements it.
/// </summary>
internal interface IMm3dCalibrationWizardBackend : IDisposable
{
    /// <summary>
    /// The session is nullable, so abandoning is allowed even when no barrel-grid session was
    /// created.
    /// </summary>
    void AbandonBarrelGridSession(Mm3dBarrelGridSession? session);
    /// <summary>
    /// Takes the child run's resulting package and returns the package that the parent keeps.
    /// </summary>
    Mm3dLensPackage AcceptBarrelGridSession(Mm3dBarrelGridSession session, Mm3dLensPackage childResult, Mm3dCalibrationWizardState state);
    void AcceptNativeHeightReference(Mm3dCalibrationWizardState state, bool natureReference);
    /// <summary>
    /// The image is passed as raw gray bytes with its width and height. brightMarks defaults to
    /// false and the token is optional.
    /// </summary>
    PhotoFocusAnalysisResult AnalyzePhotoFocus(Mm3dCalibrationWizardState state, PhotoFocusTrial trial, byte[] rectifiedGray, int width, int height, bool brightMarks = false, CancellationToken cancellationToken = default);
    Mm3dLensPackage ApplyBowSession(Mm3dBowApproximationSession session, Mm3dCalibrationWizardState state);
    /// <summary>
    /// Returns a state rather than updating one, so the caller must replace its reference with the
    /// result.
    /// </summary>
    Mm3dCalibrationWizardState ApplyGridPhoto(Mm3dCalibrationWizardState state, string token, Core.GridPhotoMeasurement result, bool nextRound);
    void ApplyManualFocusChoice(Mm3dCalibrationWizardState state, PhotoFocusTrial trial, int sampleIndex);
    void ApplyNativeFocusSettings(Core.Mm3dFocusConfigValues values, Mm3dCalibrationWizardState state);
    void ApplyNativeOutputK(Mm3dCalibrationWizardState state);
    /// <summary>
    /// CanApplyPhotoFocus takes the same three arguments, so a caller can test a result before
    /// applying it.
    /// </summary>
    void ApplyPhotoFocus(Mm3dCalibrationWizardState state, PhotoFocusTrial trial, PhotoFocusAnalysisResult result);
    /// <summary>
    /// The options come from GetPhotoFocusTrialOptions for the same row id.
    /// </summary>
    PhotoFocusTrial BuildPhotoFocusTrial(Mm3dCalibrationWizardState state, int rowId, PhotoFocusTrialOptions options);
    Mm3dWizardTrialPlan BuildTrial(Mm3dWizardStage stage, Mm3dCalibrationWizardState s);
    bool CanApplyPhotoFocus(Mm3dCalibrationWizardState state, PhotoFocusTrial trial, PhotoFocusAnalysisResult result);
    /// <summary>
    /// These capability flags let the caller enable or hide export, photo import and
    /// correction-table saving.
    /// </summary>
    bool CanExport { get; }
    bool CanImportPhoto300 { get; }
    bool CanSaveCorrectionTable { get; }
    /// <summary>
    /// The height step has its own commit, separate from CommitStage, and both return a stage
    /// result.
    /// </summary>
    Mm3dWizardStageResult CommitHeightStep(Mm3dCalibrationWizardState s);
    Mm3dWizardStageResult CommitStage(Mm3dWizardStage stage, Mm3dCalibrationWizardState s);
    void ConfigurePlaneFocus(Mm3dCalibrationWizardState state, Mm3dPlaneFocusMethod method, Mm3dDirectionalFocusSettings? directional);
    Mm3dBarrelGridSession CreateBarrelGridSession(Mm3dCalibrationWizardState state);
    Mm3dBowApproximationSession CreateBowSession(Mm3dCalibrationWizardState state);
    Mm3dCalibrationWizardState CreateDefaultState();
    Mm3dLensPackage ExportCandidatePackage(Mm3dCalibrationWizardState state, string outputDirectory);
    void ExportCorrectionTable(string path, Mm3dCalibrationWizardState state);
    void ExportForTrial(string path, Mm3dWizardStage stage, Mm3dCalibrationWizardState state, bool nextRound);
    Mm3dLensPackage ExportPackage(string outputDirectory, Mm3dCalibrationWizardState state);
    void ExportPattern(string path, Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state);
    void GenerateRows(Mm3dWizardStage stage, Mm3dCalibrationWizardState s);
    /// <summary>
    /// Both the state argument and the returned revision may be null here, unlike the output-K
    /// revision below.
    /// </summary>
    string? GetAcceptedNativeHeightRevision(Mm3dCalibrationWizardState? state);
    string GetAcceptedNativeOutputKRevision(Mm3dCalibrationWizardState state);
    Mm3dWizardFocusDomain GetFocusDomain(Mm3dCalibrationWizardState state);
    Mm3dCalibrationZControlSession GetNativeZControlSession();
    string GetGridPhotoToken(Mm3dCalibrationWizardState state, bool nextRound);
    Mm3dPlaneFocusTuning GetPlaneFocusTuning(Mm3dCalibrationWizardState state, int rowId);
    PhotoFocusTrialOptions GetPhotoFocusTrialOptions(Mm3dCalibrationWizardState state, int rowId);
    bool HasFocusXy { get; }
    /// <summary>
    /// visualKind defaults to null when no visual input kind is given.
    /// </summary>
    Mm3dCalibrationWizardState ImportForTrial(string path, Mm3dWizardStage stage, Mm3dCalibrationWizardState state, bool nextRound, Mm3dWizardXyInputKind? visualKind = null);
    void InvalidateFrom(Mm3dWizardStage stage, Mm3dCalibrationWizardState s);
    string LensName { get; }
    string LensPath { get; }
    string? PendingSaveError(Mm3dCalibrationWizardState state);
    void PrepareNativeOutputKForSave(Mm3dCalibrationWizardState state);
    void PrepareNativeXyRound(Mm3dCalibrationWizardState state, bool retainCandidate);
    /// <summary>
    /// Preview takes no laser-authorization flag, while RunTrialAsync and RunPhotoFocusTrialAsync
    /// both require one.
    /// </summary>
    Task PreviewAsync(Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state, CancellationToken ct);
    void PreviousHeightPosition(Mm3dCalibrationWizardState s);
    void ResetCorrection(Mm3dCalibrationWizardState state, bool resetFocus);
    /// <summary>
    /// RestoreSession pairs with SaveSession by path and hands back a fresh state object.
    /// </summary>
    Mm3dCalibrationWizardState RestoreSession(string path);
    PhotoFocusTrial? RestorePhotoFocusTrial(Mm3dCalibrationWizardState state);
    void RevisitHeightPosition(int index, Mm3dCalibrationWizardState s);
    /// <summary>
    /// The bow trial takes separate preview and authorization flags plus a cancellation token.
    /// </summary>
    Task RunBowTrialAsync(Mm3dBowApproximationSession session, Mm3dCalibrationWizardState state, bool preview, bool authorization, CancellationToken token);
    Task RunPhotoFocusTrialAsync(Mm3dCalibrationWizardState state, PhotoFocusTrial trial, bool explicitLaserAuthorization, CancellationToken cancellationToken);
    Task RunTrialAsync(Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state, bool explicitLaserAuthorization, CancellationToken ct);
    void SaveSession(string path, Mm3dCalibrationWizardState state);
    void SaveTrial(Mm3dCalibrationWizardState state, Mm3dWizardTrialDraft draft, Mm3dWizardMeasurementSupport support);
    void SelectNativeHeightMode(Mm3dCalibrationWizardState state);
    /// <summary>
    /// StopAsync takes no token, so a stop cannot itself be cancelled through this interface.
    /// </summary>
    Task StopAsync();
    bool SupportsFocus { get; }
    void UpdateNativeHeightStartOptions(Mm3dCalibrationWizardState state, bool startChoice);
    void UseExistingXyForFocus(Mm3dCalibrationWizardState state);
}
