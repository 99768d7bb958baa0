using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Components;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    public bool LoadPhotoSource(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException(Tr.T("ReliefVm_Error_EmptyImagePath"), nameof(path));

            string fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath))
                throw new FileNotFoundException(Tr.T("ReliefVm_Error_ImageFileNotFound"), fullPath);
            // Files over 268435456 bytes (256 MiB) are refused before the image header is read.
            if (new FileInfo(fullPath).Length > 268435456L)
                throw new InvalidOperationException(Tr.T("ReliefVm_Error_ImageTooLarge"));

            (int pixelWidth, int pixelHeight) = PhotoPointCloudSlicer.ReadEncodedImageSize(fullPath);
            // _restoring stays set while the photo inputs change.
            // _InvalidatePhotoPreviewOnInputChange then neither writes the settings to a body nor
            // queues a slice for each property. The previous value is put back, not false, so a
            // caller that is already restoring stays in that state.
            bool restoring = _restoring;
            _restoring = true;
            try
            {
                // Height per width is taken from the pixel size, so a 4000×3000 image gives 0.75.
                // PhotoHeightMm depends on it, so its change is raised by hand.
                _photoHeightPerWidth = (double)pixelHeight / pixelWidth;
                RaisePropertyChanged(nameof(PhotoHeightMm));
                PhotoPath = fullPath;
                SetTransientPanelMode(3, -1);
            }
            finally
            {
                _restoring = restoring;
            }
            // Bumping the revision makes any preview still running see a mismatch and drop its
            // result. Cancelling stops it early, and a source that was already disposed is
            // ignored.
            Interlocked.Increment(ref _photoInputRevision);
            try { _photoPreviewCts?.Cancel(); }
            catch (ObjectDisposedException) { }
            PhotoPointCloudPreviewWindow.CloseCurrent();
            // The body must exist before the preview is queued, because
            // _TriggerPhotoDocumentPreviewAsync reads _photoBody when it starts.
            _photoBody = _CreatePhotoDocumentBody(fullPath);
            _TriggerPhotoDocumentPreviewAsync(announceCompletion: true);
            // A null body means no document was open, so the status reports only the load and no
            // generation.
            Status = _photoBody == null
                ? string.Format(Tr.T("ReliefVm_Status_PhotoLoaded"), PhotoFileName, pixelWidth, pixelHeight, PhotoWidthMm, PhotoHeightMm)
                : string.Format(Tr.T("ReliefVm_Status_PhotoAddedGenerating"), PhotoFileName, pixelWidth, pixelHeight, PhotoWidthMm, PhotoHeightMm);
            return true;
        }
        catch (Exception ex)
        {
            Status = string.Format(Tr.T("ReliefVm_Status_PhotoLoadFailed"), ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Inputs that change the dot cloud re-slice the preview. Dot duration and order are only
    /// stored on the body. The revision bump, the cancel and the window close also run while
    /// restoring, so a stale preview never survives a restore.
    /// </summary>
    private void _InvalidatePhotoPreviewOnInputChange(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        bool slice;
        switch (e.PropertyName)
        {
            case nameof(PhotoPath):
            case nameof(PhotoWidthMm):
            case nameof(PhotoDotPitchMm):
            case nameof(PhotoBlackPoint):
            case nameof(PhotoWhitePoint):
            case nameof(PhotoInvert):
            case nameof(PhotoGamma):
            case nameof(PhotoMinInkThreshold):
            case nameof(PhotoDensityGain):
                slice = true;
                Interlocked.Increment(ref _photoInputRevision);
                try { _photoPreviewCts?.Cancel(); }
                catch (ObjectDisposedException) { }
                PhotoPointCloudPreviewWindow.CloseCurrent();
                break;
            case nameof(PhotoDotDurationMs):
            case nameof(PhotoDotOrderIndex):
                slice = false;
                break;
            default:
                return;
        }
        // During a restore nothing is written to the body and nothing is queued.
        if (_restoring)
            return;
        // Only a width edit keeps the body centred in place; every other change keeps its
        // position.
        _StorePhotoSettingsAndSize(e.PropertyName == nameof(PhotoWidthMm));
        if (slice)
            _TriggerPhotoDocumentPreviewAsync(announceCompletion: false);
    }

    private TELVIBEX.Core.Topology.Body? _CreatePhotoDocumentBody(string sourcePath)
    {
        InteractiveContext? context = InteractiveContext.Current;
        Model? document = context?.Document;
        if (document == null)
            return null;

        ReliefPhotoViewportPreview.Hide();
        // The body shows a placeholder texture until the first preview render replaces it.
        string transientTexture = PhotoPointCloudPreviewRenderer.GetPlaceholderPath();
        var body = TELVIBEX.Core.Topology.Body.Create(new ImageGeneratedShape
        {
            ImagePath = sourcePath,
            FillMode = ImageFillMode.None,
            PhysicalWidth = PhotoWidthMm,
            PhysicalHeight = PhotoHeightMm,
            TextureOverridePath = transientTexture
        });
        string stem = Path.GetFileNameWithoutExtension(sourcePath);
        body.Name = document.AddNextNameSuffix(string.IsNullOrWhiteSpace(stem)
            ? Tr.T("ReliefVm_PhotoEngravingBodyName")
            : string.Format(Tr.T("ReliefVm_PhotoEngravingBodyNameWithStem"), stem));
        // With the crystal workspace active and a finite, positive depth, the photo sits at half
        // the depth. Otherwise it sits at z = 0.
        double z = IsCrystalWorkspaceActive && double.IsFinite(CrystalSizeZMm) && CrystalSizeZMm > 0
            ? CrystalSizeZMm * 0.5
            : 0;
        // Position is the lower-left corner, so offsetting by half the size centres the image on
        // the origin. A 100×75 mm photo gets (-50, -37.5, z).
        body.Position = new Pnt(-PhotoWidthMm * 0.5, -PhotoHeightMm * 0.5, z);
        body.IsVisible = true;
        var photoSettings = new PhotoEngravingComponent();
        body.AddComponent(photoSettings);
        _SeedPhotoComponent(photoSettings);
        // The preview fields are set after seeding and reset to the placeholder with no points
        // until the render completes.
        photoSettings.PreviewTexturePath = transientTexture;
        photoSettings.PreviewPointCount = 0L;
        document.Add(body, true);
        // context is non-null here because document came from it. The commit follows the add, so
        // the undo step contains the new body.
        context!.UndoHandler?.Commit();
        document.MarkAsUnsaved();
        context.WorkspaceController?.Selection?.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
        context.WorkspaceController?.Invalidate(false, false);
        return body;
    }

    private void _SeedPhotoComponent(PhotoEngravingComponent settings)
    {
        if (settings == null)
            return;
        settings.SourcePath = PhotoPath;
        settings.DotPitchMm = PhotoDotPitchMm;
        settings.DotDurationMs = PhotoDotDurationMs;
        settings.InvertGray = PhotoInvert;
        settings.BlackPoint = PhotoBlackPoint;
        settings.WhitePoint = PhotoWhitePoint;
        settings.Gamma = PhotoGamma;
        settings.MinInkThreshold = PhotoMinInkThreshold;
        settings.DensityGain = PhotoDensityGain;
        settings.DotOrderMode = PhotoDotOrderIndex;
        // This seed equals Seed in the preview options, so the seeded body and its preview place
        // the same dots.
        settings.DotSeed = 12345;
    }

    private void _StorePhotoSettingsAndSize(bool preserveCenter)
    {
        Model? doc = InteractiveContext.Current?.Document;
        Body? body = _photoBody;
        // Only a body that still belongs to the current document is updated. A body left in a
        // closed or different document is ignored.
        if (body == null || !ReferenceEquals(body.OwnerDocument, doc))
            return;
        PhotoEngravingComponent? settings = body.FindComponent<PhotoEngravingComponent>();
        if (settings == null)
            return;
        _SeedPhotoComponent(settings);

        if (body.Shape is not ImageGeneratedShape image)
            return;
        double width = PhotoWidthMm;
        double height = PhotoHeightMm;
        // Sizes within 1e-9 count as equal, which avoids a needless redraw.
        if (Math.Abs(image.PhysicalWidth - width) <= 1e-9 &&
            Math.Abs(image.PhysicalHeight - height) <= 1e-9)
            return;

        // The old centre is taken in world space before the size changes, and the new centre
        // after. The position then moves by their difference, so rotation and placement are kept.
        // For example, 100×75 to 120×90 without rotation moves the position by (-10, -7.5).
        Pnt oldCenter = default;
        if (preserveCenter)
            oldCenter = new Pnt(image.PhysicalWidth * 0.5, image.PhysicalHeight * 0.5, 0).Transformed(body.GetTransformation());
        image.PhysicalWidth = width;
        image.PhysicalHeight = height;
        if (preserveCenter)
        {
            Pnt newCenter = new Pnt(width * 0.5, height * 0.5, 0).Transformed(body.GetTransformation());
            body.Position = new Pnt(
                body.Position.X + oldCenter.X - newCenter.X,
                body.Position.Y + oldCenter.Y - newCenter.Y,
                body.Position.Z + oldCenter.Z - newCenter.Z);
        }

        InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false);
    }

#if false // repeat of _TriggerPhotoDocumentPreviewAsync (ReliefMarkPanelViewModel.PhotoPreview.cs), which the callers run
    /// <summary>
    /// Every input is copied to a local on the calling thread before Task.Run, so the background
    /// slice sees one consistent snapshot. Being async void, this method handles all of its own
    /// errors.
    /// </summary>
    private async void _QueuePhotoDocumentPreviewUpdate(bool announceCompletion)
    {
        long revision = Interlocked.Increment(ref _photoInputRevision);
        try
        {
            _photoPreviewCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        CancellationTokenSource cts = new();
        _photoPreviewCts = cts;
        Body? body = _photoBody;
        string sourcePath = PhotoPath;
        double widthMm = PhotoWidthMm;
        double heightMm = PhotoHeightMm;
        double pitchMm = PhotoDotPitchMm;
        double durationMs = PhotoDotDurationMs;
        bool invert = PhotoInvert;
        double blackPoint = PhotoBlackPoint;
        double whitePoint = PhotoWhitePoint;
        double gamma = PhotoGamma;
        double minInkThreshold = PhotoMinInkThreshold;
        double densityGain = PhotoDensityGain;
        int orderMode = PhotoDotOrderIndex;

        Status = string.Format(CultureInfo.InvariantCulture, Tr.T("Relief_PhotoPreview_LoadingFormat"),
                 PhotoFileName,
                 widthMm,
                 heightMm,
                 pitchMm);
        try
        {
            PhotoPointCloudPreviewResult result = await Task.Run(() =>
            {
                PhotoPointCloudPreviewOptions options = new()
                {
                    ImagePath = sourcePath,
                    PhysicalWidth = widthMm,
                    PhysicalHeight = heightMm,
                    DotPitchMm = pitchMm,
                    DotDurationMs = durationMs,
                    InvertGray = invert,
                    BlackPoint = blackPoint,
                    WhitePoint = whitePoint,
                    DotOrderMode = (PhotoOrderMode)orderMode,
                    DotGamma = 1,
                    // Stage 2 paper-parity defaults — mirror the component seed
                    // so the document preview matches the seeded body exactly.
                    MinInkThreshold = minInkThreshold,
                    DensityGain = densityGain,
                    IncludeAllPixels = false,
                    Seed = 12345,
                    KeepFinest = true,
                };
                // Gamma is used only when it is positive and differs from 1. Zero, negative or
                // unit gamma gives 1.
                options.DotGamma = gamma > 0 && Math.Abs(gamma - 1) > 1e-9 ? gamma : 1.0;
                // The slice writes a preview file whose path goes to the renderer. Only the render
                // observes the token.
                PhotoPointCloudSlicer.SlicePreview(options, out string previewPath);
                return PhotoPointCloudPreviewRenderer.Render(options, previewPath, cts.Token);
            }, cts.Token);

            // A result is dropped if it was cancelled or superseded by a newer revision, or if
            // there is no body because no document was open.
            if (cts.IsCancellationRequested || revision != _photoInputRevision || body == null)
                return;
            InteractiveContext? context = InteractiveContext.Current;
            // The texture and count are written only if the body is still in the current document.
            if (context?.Document != null && ReferenceEquals(body.OwnerDocument, context.Document))
            {
                PhotoEngravingComponent? settings = body.FindComponent<PhotoEngravingComponent>();
                if (settings != null)
                {
                    settings.PreviewTexturePath = result.PreviewPath;
                    settings.PreviewPointCount = result.Previewed;
                }
            }

            Status = string.Format(Tr.T("ReliefVm_Status_PhotoPreviewUpdated"),
                PhotoFileName,
                result.ActualWidthMm,
                result.ActualHeightMm,
                result.Generated,
                _PhotoSlicePointCountText(result));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Status = string.Format(Tr.T("ReliefVm_Status_PhotoPreviewFailed"), ex.Message);
        }
    }
#endif
    private void _ApplyShellOnly()
    {
        // Shell-only resets just the dot surface. Other settings are kept and copied to the
        // selected body when it has relief settings.
        DotSurfaceIndex = 0;
        Body? body = _TargetBody();
        ReliefSettingsComponent? component = body?.FindComponent<ReliefSettingsComponent>();
        if (component is not null)
            SeedComponent(component);
        Status = Tr.T(component is not null ? "ReliefVm_Status_ShellOnlyAppliedAndSynced" : "ReliefVm_Status_ShellOnlyApplied");
    }

    private void _ApplyPreset(string key)
    {
        // The selection is synced before any preset field is written.
        SyncWithSelection();
        // Continuous-scan presets are refused when continuous scan is unavailable, and nothing
        // changes.
        if (_IsContinuousScanPreset(key) && !CanUseContinuousScan)
        {
            Status = Tr.T("Relief_PointSourceRequiresPointMode");
            return;
        }
        // Every preset starts from point-by-point scanning with no jump override. Dot presets set
        // their own override afterwards, and scan presets turn continuous scanning back on.
        DotScanContinuous = false;
        _SetDotJumpOverride(null, null, null);
        // The specific keys are checked before the IsDotMode fallback. "dotdefault" and
        // "dotbalanced" both map to balanced.
        if (key is "dotfine" or "dotbalanced" or "dotdefault" or "dotfast")
        {
            _ApplyPointQualityPreset(key switch
            {
                "dotfine" => "fine",
                "dotfast" => "fast",
                _ => "balanced"
            });
            return;
        }
        if (key == "dotsharp")
        {
            _ApplyPointQualityPreset("fine");
            return;
        }
        if (key == "dotsparkle")
        {
            _ApplySparklePreset();
            return;
        }
        if (key == "scan-uv")
        {
            _ApplyScanQualityPreset("fast");
            return;
        }
        if (key == "k9")
        {
            _ApplyK9CrystalPreset();
            return;
        }
        if (key == "white")
        {
            _ApplyWhitePreset();
            return;
        }
        if (key == "sparkle")
        {
            _ApplySparklePreset();
            return;
        }
        if (key is "scanfast" or "scanbalanced" or "scandefault" or "scanfine")
        {
            _ApplyScanQualityPreset(key switch
            {
                "scanfast" => "fast",
                "scanfine" => "fine",
                _ => "balanced"
            });
            return;
        }
        if (key == "fastcrystal")
        {
            _ApplyScanQualityPreset("fast");
            return;
        }
        if (key == "uv5wsharp")
        {
            _ApplyUv5wSharpPreset();
            return;
        }
        if (key == "uv5wfastsharp")
        {
            _ApplyUv5wFastSharpPreset();
            return;
        }
        // In dot mode, any other key goes to _ApplyDotPreset, where everything but "fast" and
        // "fine" takes the default values.
        if (IsDotMode)
        {
            _ApplyDotPreset(key);
            return;
        }
        string preset;
        double lh, sp, hatch, p, dotDur;
        int interLayerTopMs;
        // Unknown keys fall to the default process values.
        switch (key)
        {
            case "fast":
                preset = Tr.T("Relief_Quality_Fast");
                lh = 0.1; sp = 2000.0; hatch = 0.1; p = 95.0; dotDur = 0.2;
                interLayerTopMs = 0;
                break;
            case "fine":
                preset = Tr.T("Relief_Quality_Fine");
                lh = DefaultCrystalLayerHeightMm; sp = 1000.0; hatch = DefaultCrystalLayerHeightMm; p = 75.0; dotDur = 0.5;
                interLayerTopMs = 500;
                break;
            default:
                preset = Tr.T("Relief_Quality_Default");
                lh = 0.075; sp = 1500.0; hatch = 0.08; p = 85.0; dotDur = 0.3;
                interLayerTopMs = 250;
                break;
        }
        var type = LaserDeviceState.CurrentType;
        double freqKHz;
        string laserName;
        switch (type)
        {
            // On UV, power drops by 5 points with a floor of 50, so fast goes 95 to 90 and fine 75
            // to 70. UV also slows the fast preset to 1500 mm/s.
            case LaserPhysicalType.UV:
                freqKHz = 40.0;
                p = Math.Max(50.0, p - 5.0);
                laserName = "UV";
                if (key == "fast") sp = 1500.0;
                break;
            case LaserPhysicalType.CO2:
                freqKHz = 10.0;
                laserName = "CO2";
                break;
            case LaserPhysicalType.YAG:
                freqKHz = 10.0;
                laserName = "YAG";
                break;
            default:
                freqKHz = 30.0;
                // Any other type, including MOPA, uses 30 kHz. Only MOPA keeps its own name in the
                // status.
                laserName = type == LaserPhysicalType.MOPA ? "MOPA" : Tr.T("ReliefVm_Laser_Fiber");
                break;
        }
        LayerHeightMm = lh;
        SpeedMmPerS = sp;
        HatchMm = hatch;
        Power = p;
        FreqKHz = freqKHz;
        PassesPerLayer = 1;
        InterLayerDelayMs = 0;
        InterLayerDelayTopMs = interLayerTopMs;
        DotDurationMs = dotDur;
        FollowPen = false;

        // Only the hatch is written to the body's settings component. The other values stay on the
        // panel, and the status says which case applied.
        var hatchUpdate = _TargetBody()?.FindComponent<ReliefSettingsComponent>();
        if (hatchUpdate is not null)
            hatchUpdate.HatchMm = hatch;

        Status = string.Format(Tr.T("ReliefVm_Status_ProcessPresetApplied"), preset, laserName, lh, sp, hatch, p, freqKHz, dotDur,
            interLayerTopMs > 0 ? string.Format(Tr.T("ReliefVm_Qualifier_TopCoolingDelay"), interLayerTopMs) : "",
            hatchUpdate is not null ? Tr.T("ReliefVm_Qualifier_SyncedSettings") : Tr.T("ReliefVm_Qualifier_HatchPanelOnly"));
    }

    private void _ApplyPointQualityPreset(string quality)
    {
        // Dot mode and its layout fields are forced before the quality values. The component is
        // seeded last, so it receives the final values.
        ProcessModeIndex = (int)ReliefProcessMode.Dot;
        Relief = false;
        BottomUp = true;
        DotSurfaceIndex = 0;
        DotScanContinuous = false;
        DotOrderIndex = 3;
        RefractionIndex = 1.52;
        MechanicalZStepModeIndex = 0;
        MoveEveryNLayers = 1;
        _ApplyDotPreset(quality);
        ReliefSettingsComponent? updateModel = _TargetBody()?.FindComponent<ReliefSettingsComponent>();
        if (updateModel is not null)
            SeedComponent(updateModel);
    }
    private void _ApplyDotPreset(string key)
    {
        string qualityName;
        double pitchMm, layerHeightMm, dotDurationMs, powerPercent;
        int interLayerDelayTopMs;

        switch (key)
        {
            case "fast":
                qualityName = Tr.T("Relief_Quality_Fast");
                pitchMm = 0.16;
                layerHeightMm = 0.1;
                dotDurationMs = 0.2;
                powerPercent = DotPresetJumpDelayUs;
                interLayerDelayTopMs = 0;
                break;
            case "fine":
                qualityName = Tr.T("Relief_Quality_Fine");
                pitchMm = 0.08;
                layerHeightMm = 0.08;
                dotDurationMs = 0.2;
                powerPercent = 90.0;
                interLayerDelayTopMs = 200;
                break;
            default:
                qualityName = Tr.T("Relief_Quality_Default");
                pitchMm = 0.10;
                layerHeightMm = 0.1;
                dotDurationMs = 0.2;
                powerPercent = 90.0;
                interLayerDelayTopMs = 100;
                break;
        }

        DotPitchMm = pitchMm;
        LayerHeightMm = layerHeightMm;
        DotDurationMs = dotDurationMs;
        Power = powerPercent;
        FreqKHz = 5.0;
        SpeedMmPerS = 2000.0;
        PassesPerLayer = 1;
        InterLayerDelayMs = 0;
        InterLayerDelayTopMs = interLayerDelayTopMs;
        FollowPen = false;
        // This override is set after _ApplyPreset cleared it, so it survives for dot presets.
        _SetDotJumpOverride(DotPresetJumpSpeedMmPerS, DotPresetJumpDelayUs, DotPresetJumpDistanceDelayUsPerMm);

        // Density is dots per mm²: a pitch of 0.1 gives 100, 0.08 gives 156.25 and 0.16 gives
        // 39.0625.
        double densityPerMm2 = 1.0 / (pitchMm * pitchMm);
        Status = string.Format(Tr.T("ReliefVm_Status_PointCloudPresetApplied"),
            qualityName,
            pitchMm,
            densityPerMm2,
            layerHeightMm,
            dotDurationMs,
            powerPercent,
            interLayerDelayTopMs > 0 ? string.Format(Tr.T("ReliefVm_Qualifier_ProgressiveTopCooling"), interLayerDelayTopMs) : "");
    }

    /// <summary>
    /// The K9 values are fixed for every laser type. Only the appended laser note depends on the
    /// type.
    /// </summary>
    private void _ApplyK9CrystalPreset()
    {
        ProcessModeIndex = (int)ReliefProcessMode.Dot;
        Relief = false;
        BottomUp = true;
        DotSurfaceIndex = 0;
        DotOrderIndex = 1;
        DotPitchMm = 0.08;
        LayerHeightMm = 0.15;
        RefractionIndex = 1.52;
        DotDurationMs = 0.2;
        Power = 90;
        FreqKHz = 5;
        SpeedMmPerS = 2000.0;
        PassesPerLayer = 1;
        InterLayerDelayMs = 0;
        InterLayerDelayTopMs = 800;
        MechanicalZStepModeIndex = (int)ReliefMechanicalZStepMode.EveryLayer;
        MoveEveryNLayers = 1;
        FollowPen = false;
        ReliefSettingsComponent? component = _TargetBody()?.FindComponent<ReliefSettingsComponent>();
        if (component is not null)
            SeedComponent(component);
        Status = string.Format(Tr.T("ReliefVm_Status_K9PresetApplied"), component is not null ? Tr.T("ReliefVm_Qualifier_SyncedSettings") : Tr.T("ReliefVm_Qualifier_WillSyncWhenSelected"), _CrystalLaserTypeNote());
    }

    /// <summary>
    /// UV and YAG get their own notes; every other type uses one note formatted with its name.
    /// </summary>
    private static string _CrystalLaserTypeNote()
    {
        LaserPhysicalType type = LaserDeviceState.CurrentType;
        if (type == LaserPhysicalType.UV)
            return Tr.T("ReliefVm_LaserNote_Uv");
        if (type == LaserPhysicalType.YAG)
            return Tr.T("ReliefVm_LaserNote_Yag");
        string laserName = type switch
        {
            LaserPhysicalType.CO2 => "CO2",
            LaserPhysicalType.MOPA => "MOPA",
            _ => Tr.T("ReliefVm_Laser_Fiber")
        };
        return string.Format(Tr.T("ReliefVm_LaserNote_NotUv"), laserName);
    }

    /// <summary>
    /// Shared by the white and sparkle effects. The component is seeded only after all fields are
    /// set.
    /// </summary>
    private void _ApplyCrystalEffectPreset(string label, double pitch, double layerH,
                                           double dotMs, double power, int orderIdx,
                                           int delayBase, int delayTop, double freqKHz, string note)
    {
        ProcessModeIndex = (int)ReliefProcessMode.Dot;
        Relief = false;
        BottomUp = true;
        DotSurfaceIndex = 0;
        DotOrderIndex = orderIdx;
        DotPitchMm = pitch;
        LayerHeightMm = layerH;
        RefractionIndex = 1.52;
        DotDurationMs = dotMs;
        Power = power;
        FreqKHz = freqKHz;
        SpeedMmPerS = 2000.0;
        PassesPerLayer = 1;
        InterLayerDelayMs = delayBase;
        InterLayerDelayTopMs = delayTop;
        MechanicalZStepModeIndex = (int)ReliefMechanicalZStepMode.EveryLayer;
        MoveEveryNLayers = 1;
        FollowPen = false;
        ReliefSettingsComponent? component = _TargetBody()?.FindComponent<ReliefSettingsComponent>();
        if (component is not null)
            SeedComponent(component);
        Status = string.Format(Tr.T("ReliefVm_Status_CrystalEffectPresetApplied"),
            label,
            note,
            pitch,
            layerH,
            dotMs,
            power,
            freqKHz,
            orderIdx == (int)ReliefDotOrderMode.Random ? Tr.T("ReliefVm_DotOrder_Random") : Tr.T("ReliefVm_DotOrder_Optimized"),
            delayTop,
            component is not null ? Tr.T("ReliefVm_Qualifier_SyncedModel") : "",
            _CrystalLaserTypeNote());
    }

    private void _ApplyWhitePreset()
    {
        _ApplyCrystalEffectPreset(
            Tr.T("ReliefVm_Effect_White"),
            pitch: 0.08, layerH: 0.15,
            dotMs: 0.2, power: DotPresetJumpDelayUs, orderIdx: 3,
            delayBase: 120, delayTop: 1200,
            freqKHz: 5,
            note: Tr.T("ReliefVm_Effect_WhiteNote"));
    }

    private void _ApplySparklePreset()
    {
        _ApplyCrystalEffectPreset(
            Tr.T("ReliefVm_Effect_Sparkle"),
            pitch: 0.25, layerH: 0.25,
            dotMs: 0.4, power: DotPresetJumpDelayUs, orderIdx: (int)ReliefDotOrderMode.Random,
            delayBase: 0, delayTop: 300,
            freqKHz: 5,
            note: Tr.T("ReliefVm_Effect_SparkleNote"));
    }

    private void _ApplyScanQualityPreset(string quality)
    {
        // The "scan-uv" and "fastcrystal" keys also route here. When continuous scan is
        // unavailable, they change nothing.
        if (!CanUseContinuousScan)
        {
            Status = Tr.T("Relief_PointSourceRequiresPointMode");
            return;
        }

        string qualityName;
        double pitchMm;
        double layerHeightMm;
        double speedMmPerS;
        double pulseWidthUs;
        int interLayerDelayTopMs;

        switch (quality)
        {
            case "fine":
                qualityName = Tr.T("Relief_Quality_Fine");
                // Fine reuses the default crystal layer height as the dot pitch, with a thinner
                // 0.025 mm layer.
                pitchMm = DefaultCrystalLayerHeightMm;
                layerHeightMm = 0.025;
                speedMmPerS = 250;
                pulseWidthUs = 6;
                interLayerDelayTopMs = 200;
                break;
            case "balanced":
                qualityName = Tr.T("Relief_Quality_Default");
                pitchMm = 0.08;
                layerHeightMm = DefaultCrystalLayerHeightMm;
                speedMmPerS = 300;
                pulseWidthUs = 8.0;
                interLayerDelayTopMs = 125;
                break;
            default:
                qualityName = Tr.T("Relief_Quality_Fast");
                pitchMm = 0.2;
                layerHeightMm = 0.1;
                speedMmPerS = 360;
                pulseWidthUs = 10.0;
                interLayerDelayTopMs = 75;
                break;
        }

        ProcessModeIndex = (int)ReliefProcessMode.Dot;
        Relief = false;
        BottomUp = true;
        DotSurfaceIndex = 0;
        // This turns continuous scanning back on after _ApplyPreset reset it.
        DotScanContinuous = true;
        DotOrderIndex = 3;
        DotPitchMm = pitchMm;
        LayerHeightMm = layerHeightMm;
        RefractionIndex = 1.52;
        DotDurationMs = 0.1;
        SpeedMmPerS = speedMmPerS;
        Power = DotPresetJumpDelayUs;
        FreqKHz = 40;
        PulseWidthUs = pulseWidthUs;
        PassesPerLayer = 1;
        InterLayerDelayMs = 0;
        InterLayerDelayTopMs = interLayerDelayTopMs;
        MechanicalZStepModeIndex = (int)ReliefMechanicalZStepMode.EveryLayer;
        MoveEveryNLayers = 1;
        FollowPen = false;

        ReliefSettingsComponent? component = _TargetBody()?.FindComponent<ReliefSettingsComponent>();
        if (component is not null)
            SeedComponent(component);
        Status = string.Format(Tr.T("ReliefVm_Status_ScanPresetApplied"),
            qualityName,
            pitchMm,
            layerHeightMm,
            speedMmPerS,
            pulseWidthUs,
            component is not null ? Tr.T("ReliefVm_Qualifier_SyncedModel") : "",
            _CrystalLaserTypeNote());
    }

    private void _ApplyFastCrystalPreset()
    {
        _ApplyScanQualityPreset("fast");
    }

    private void _ApplyUv5wSharpPreset()
    {
        ProcessModeIndex = (int)ReliefProcessMode.Dot;
        Relief = false;
        BottomUp = true;
        DotSurfaceIndex = 0;
        DotScanContinuous = false;
        DotOrderIndex = 3;
        DotPitchMm = 0.10;
        LayerHeightMm = 0.1;
        RefractionIndex = 1.52;
        DotDurationMs = 0.2;
        Power = DotPresetJumpDelayUs;
        FreqKHz = 5.0;
        SpeedMmPerS = 2000.0;
        PassesPerLayer = 1;
        InterLayerDelayMs = 0;
        InterLayerDelayTopMs = 200;
        MechanicalZStepModeIndex = (int)ReliefMechanicalZStepMode.EveryLayer;
        MoveEveryNLayers = 1;
        FollowPen = false;
        ReliefSettingsComponent? component = _TargetBody()?.FindComponent<ReliefSettingsComponent>();
        if (component is not null)
            SeedComponent(component);
        Status = string.Format(Tr.T("ReliefVm_Status_Uv5wSharpApplied"), component is not null ? Tr.T("ReliefVm_Qualifier_SyncedModel") : "", _CrystalLaserTypeNote());
    }

    private void _ApplyUv5wFastSharpPreset()
    {
        ProcessModeIndex = (int)ReliefProcessMode.Dot;
        Relief = false;
        BottomUp = true;
        DotSurfaceIndex = 0;
        DotScanContinuous = false;
        DotOrderIndex = 3;
        DotPitchMm = 0.16;
        LayerHeightMm = 0.1;
        RefractionIndex = 1.52;
        DotDurationMs = 0.2;
        Power = DotPresetJumpDelayUs;
        FreqKHz = 5.0;
        SpeedMmPerS = 2000.0;
        PassesPerLayer = 1;
        InterLayerDelayMs = 0;
        InterLayerDelayTopMs = 200;
        MechanicalZStepModeIndex = (int)ReliefMechanicalZStepMode.EveryLayer;
        MoveEveryNLayers = 1;
        FollowPen = false;
        ReliefSettingsComponent? component = _TargetBody()?.FindComponent<ReliefSettingsComponent>();
        if (component is not null)
            SeedComponent(component);
        Status = string.Format(Tr.T("ReliefVm_Status_Uv5wFastSharpApplied"), component is not null ? Tr.T("ReliefVm_Qualifier_SyncedModel") : "", _CrystalLaserTypeNote());
    }

    /// <summary>
    /// Linking a body refreshes the source capabilities and slice commands. The contour estimate is
    /// re-queued only when triangles are loaded.
    /// </summary>
    public void SetLinkedBody(TELVIBEX.Core.Topology.Body? body)
    {
        _linkedBody = body;
        _RaiseModelSourceCapabilities();
        RefreshSliceCommands();
        if (_triangles is { Count: > 0 })
            _QueueAverageContourEstimate();
    }
}
