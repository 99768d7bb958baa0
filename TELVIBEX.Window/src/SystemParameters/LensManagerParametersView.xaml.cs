/*
 * Shows the 3D lens packages stored for each physical field size of the active optical scene and
 * lets the user stage imported or edited packages and choose which field becomes current.
 * ReloadSettings loads the settings and scene. RefreshRows merges the stored calibration slots
 * with the staged paths into the grid rows. Imports and edits go through OpenCorrectionEditor and
 * then RegisterPendingPackage, and SetCurrentButton stages only an activation. All staged state
 * sits in three fields guarded by PendingGate. PreparePending later re-inspects each staged
 * package, checks it against the version recorded at staging, and gathers the replacement files;
 * DiscardPending clears everything and makes the view ignore further staging.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;
public partial class LensManagerParametersView
{
    /// <summary>
    /// Field size staged to become current on apply; null when no change of the current field is
    /// staged.
    /// </summary>
    private double? PendingActiveField;
    /// <summary>
    /// Set once by DiscardPending and never reset; while true, HasPending reports false and
    /// RegisterPendingPackage and SetCurrentButton_OnClick return without staging.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Assigned by ReloadSettings, which the constructor calls, so it is non-null after
    /// construction.
    /// </summary>
    private ConfigParametersSettings _settings = null!;
    /// <summary>
    /// Scene whose calibration is listed and applied; re-read from ActiveOpticalScene on every
    /// reload.
    /// </summary>
    private LaserDeviceType _scene;
    private readonly object PendingGate = new();
    /// <summary>
    /// Keyed by the exact field size in mm, with the staged lens path as value. Keys are compared
    /// exactly, so 110 and 110.0001 are separate slots.
    /// </summary>
    private readonly Dictionary<double, string> PendingLensPaths = new();
    /// <summary>
    /// Package snapshots recorded at staging, which VerifyPendingVersion compares against at apply.
    /// SetCurrentButton can add an entry here without a matching path in PendingLensPaths.
    /// </summary>
    private readonly Dictionary<double, Mm3dLensPackage> _pendingVersions = new();
    /// <summary>
    /// Bound once to LensGrid; RefreshRows clears and refills it in place.
    /// </summary>
    private readonly ObservableCollection<LensManagerRow> _rows = new();

    /// <summary>
    /// Parameterless entry point; with null settings, ReloadSettings loads them through AppContext
    /// or falls back to defaults.
    /// </summary>
    public LensManagerParametersView() : this(null) { }

    internal LensManagerParametersView(ConfigParametersSettings? initialSettings)
    {
        // Must run first, because ReloadSettings writes to SceneText, LensGrid, EmptyHint and
        // DetailsBox.
        InitializeComponent();
        LensGrid.ItemsSource = _rows;
        var initial = initialSettings;
        ReloadSettings(initialSettings: initial);
    }

    internal void DiscardPending()
    {
        // The flag stays set after the clear, so later RegisterPendingPackage calls are dropped.
        _closed = true;
        lock (PendingGate)
        {
            PendingLensPaths.Clear();
            _pendingVersions.Clear();
            PendingActiveField = null;
        }
    }

    internal bool HasPending
    {
        get
        {
            // Does not count _pendingVersions on its own, so a recorded version without a path or
            // active field is not reported.
            return !_closed && (PendingLensPaths.Count > 0 || PendingActiveField != null);
        }
    }

    /// <summary>
    /// Mutates and returns the given settings, together with the files to write keyed by path and
    /// the staged active field. Throws InvalidDataException if a staged file no longer matches its
    /// slot or its recorded hashes.
    /// </summary>
    internal (ConfigParametersSettings Settings, Dictionary<string, byte[]> Files, double? ActiveField)
        PreparePending(ConfigParametersSettings settings, string? profileFolder = null)
    {
        var calibration = settings.GetCalibrationScene(_scene);
        var packages = new List<(Mm3dLensPackage Package, bool Activate)>();
        // Walked in ascending field order, so packages and their files are added in a stable
        // order.
        foreach (var pending in PendingLensPaths.OrderBy(item => item.Key))
        {
            // A staged package for the slot that is already current and holds files is left out
            // unless that same field is the staged active one. Example: the current area is 110
            // with stored files, 110 is staged and 160 is chosen active, so 110 is skipped.
            if (ShouldSkipInactiveReplacement(calibration, pending.Key, PendingActiveField))
            {
                continue;
            }

            var package = Mm3dLensPackageService.Inspect(pending.Value);
            // The file is read again here, so a file edited after staging to a different field
            // size is rejected.
            if (package.PhysicalFieldSizeMm != pending.Key)
            {
                throw new InvalidDataException("The pending lens field changed before it was applied.");
            }

            VerifyPendingVersion(pending.Key, package);
            // Only the package for the staged active field is marked for activation and must pass
            // RequireProductionUse.
            var activate = PendingActiveField == pending.Key;
            if (activate)
            {
                package.RequireProductionUse();
            }
            packages.Add((package, activate));
        }

        // Covers an activation staged through SetCurrentButton with no replacement for that field.
        // The lens stored in that slot is inspected and added as the package to activate.
        if (PendingActiveField is double activeField && packages.All(item => !item.Activate))
        {
            var package = Mm3dLensPackageService.Inspect(calibration.GetThreeDLensFilePath(activeField));
            if (package.PhysicalFieldSizeMm != activeField)
            {
                throw new InvalidDataException("The selected lens no longer matches its slot.");
            }

            VerifyPendingVersion(activeField, package);
            package.RequireProductionUse();
            packages.Add((package, true));
        }

        // Paths are compared ignoring case. Add throws ArgumentException if two packages yield the
        // same path.
        var replacements = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in packages)
        {
            foreach (var file in Mm3dLensPackageService.PrepareApply(settings, _scene, item.Package, profileFolder, item.Activate))
            {
                replacements.Add(file.Key, file.Value);
            }

            if (item.Activate)
            {
                // The calibration is fetched again after PrepareApply, so the binding is built
                // from the lens path the settings now hold for that field.
                var calibrationAfterReplacement = settings.GetCalibrationScene(_scene);
                var activatedPackage = Mm3dLensPackageService.Inspect(
                    calibrationAfterReplacement.GetThreeDLensFilePath(item.Package.PhysicalFieldSizeMm));
                calibrationAfterReplacement.ActiveOpticalBinding = OpticalLensBindingSnapshot.Create(activatedPackage);
                // The flat settings are reloaded only when this scene is the active optical scene.
                if (settings.ActiveOpticalScene == _scene)
                {
                    settings.LoadCalibrationSceneIntoFlat(_scene);
                }
            }
        }

        return (settings, replacements, PendingActiveField);
    }

    /// <summary>
    /// Fields with no recorded version are not checked. Otherwise the lens, grid, source-grid, STF
    /// and focus-config hashes must all equal those recorded at staging.
    /// </summary>
    private void VerifyPendingVersion(double field, Mm3dLensPackage current)
    {
        if (!_pendingVersions.TryGetValue(field, out var expected))
        {
            return;
        }

        if (current.Lens.SourceSha256 != expected.Lens.SourceSha256 ||
            current.Grid.SourceSha256 != expected.Grid.SourceSha256 ||
            current.SourceGrid.SourceSha256 != expected.SourceGrid.SourceSha256 ||
            current.StfFileSha256 != expected.StfFileSha256 ||
            current.FocusConfigFileSha256 != expected.FocusConfigFileSha256)
        {
            throw new InvalidDataException("The selected lens bundle changed after selection. Select it again before saving.");
        }
    }

    private void ReloadSettings(double? selectedField = null, ConfigParametersSettings? initialSettings = null)
    {
        // Precedence: given settings, then locally stored settings, then defaults. The chosen
        // settings then pass through ResolveRuntimeSettings.
        _settings = (initialSettings ??
            AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings")
            ?? new ConfigParametersSettings()).ResolveRuntimeSettings();
        // Runs before GetCalibrationScene is used in RefreshRows and PreparePending.
        _settings.EnsureCalibrationScenes();
        _scene = _settings.ActiveOpticalScene;
        SceneText.Text = Tr.F("LensManager_ActiveScene", SceneLabel(_scene));
        RefreshRows(selectedField);
    }

    /// <summary>
    /// Rebuilds every row and then reselects one; selectedField names the row to prefer.
    /// </summary>
    private void RefreshRows(double? selectedField = null)
    {
        _rows.Clear();
        var calibration = _settings.GetCalibrationScene(_scene);
        Dictionary<double, string> pendingSnapshot;
        double? pendingActiveField;
        // The staged state is copied under the lock, and the rows are built from the copies.
        lock (PendingGate)
        {
            pendingSnapshot = new Dictionary<double, string>(PendingLensPaths);
            pendingActiveField = PendingActiveField;
        }
        var currentField = ResolveExactField(calibration.AreaSizeMm);
        // Rows cover the union of stored field sizes and staged keys, deduplicated and sorted, so
        // a staged package for a new field gets its own row.
        foreach (var field in calibration.GetThreeDLensFieldSizesExact()
                     .Concat(pendingSnapshot.Keys)
                     .Distinct()
                     .OrderBy(field => field)
                     .ToArray())
        {
            if (pendingSnapshot.TryGetValue(field, out var pendingPath))
            {
                try
                {
                    var package = Mm3dLensPackageService.Inspect(pendingPath);
                    // The status marks the staged active field as pending current, and a package
                    // PreparePending would skip as select-to-replace. Any other staged package is
                    // shown as pending.
                    _rows.Add(FromPackage(package,
                        pendingActiveField == field
                            ? Tr.T("LensManager_PendingCurrent")
                            : ShouldSkipInactiveReplacement(calibration, field, pendingActiveField) ? Tr.T("LensManager_SelectToReplace") : Tr.T("LensManager_Pending"),
                        isImported: true));
                }
                catch (Exception ex)
                {
                    // Any failure to read a staged package becomes an unusable row that shows the
                    // exception message.
                    _rows.Add(InvalidRow(field, pendingPath, ex.Message));
                }

                continue;
            }

            var gridPath = calibration.GetThreeDCorrectionFilePath(field);
            // A stored slot without a correction grid path gets no row.
            if (string.IsNullOrWhiteSpace(gridPath))
            {
                continue;
            }

            var lensPath = calibration.GetThreeDLensFilePath(field);
            // The status shows the staged active field first, then the calibration's current
            // field, and otherwise Ready.
            _rows.Add(BuildStoredRow(field, gridPath, lensPath, ResolveStatus(field, Tr.T("LensManager_Ready"), currentField, pendingActiveField)));
        }

        EmptyHint.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Selection order: the requested field, then the staged active or current field, then the
        // first imported row, then the first row.
        LensManagerRow? row = null;
        if (selectedField != null)
        {
            row = _rows.FirstOrDefault(item => item.FieldSizeMm == selectedField.Value);
        }
        else if ((pendingActiveField ?? currentField) is double active)
        {
            row = _rows.FirstOrDefault(item => item.FieldSizeMm == active);
        }

        if (row == null)
        {
            row = _rows.FirstOrDefault(item => item.IsImported) ?? _rows.FirstOrDefault();
        }
        LensGrid.SelectedItem = row;
        // Called directly, so the details and button also update when SelectedItem does not
        // change, for example when it stays null.
        UpdateSelectedRow(row);
    }

    private static LensManagerRow BuildStoredRow(double fieldSizeMm, string gridPath, string lensPath, string status)
    {
        if (string.IsNullOrWhiteSpace(lensPath))
        {
            // With no lens path stored, the lens is looked for next to the grid, as in "f110.cor"
            // becoming "f110.lens".
            lensPath = Path.ChangeExtension(gridPath, ".lens");
        }

        try
        {
            var package = Mm3dLensPackageService.Inspect(lensPath);
            // A lens whose field size disagrees with its slot is shown as invalid rather than
            // usable.
            if (package.PhysicalFieldSizeMm != fieldSizeMm)
            {
                throw new InvalidDataException("The stored lens field does not match its slot.");
            }

            return FromPackage(package, status, isImported: true);
        }
        catch (Exception ex)
        {
            return InvalidRow(fieldSizeMm, lensPath, ex.Message);
        }
    }

    /// <summary>
    /// IsUsable false keeps SetCurrentButton disabled for this row.
    /// </summary>
    private static LensManagerRow InvalidRow(double fieldSizeMm, string lensPath, string details) => new()
    {
        FieldSizeMm = fieldSizeMm,
        FieldText = $"{fieldSizeMm} × {fieldSizeMm}",
        LensName = Path.GetFileNameWithoutExtension(lensPath),
        LensPath = lensPath,
        GridText = "—",
        FocusText = "—",
        StatusText = Tr.T("LensManager_Invalid"),
        Details = details,
        IsImported = true,
        IsUsable = false,
    };

    /// <summary>
    /// The standard scanner-and-CoRef method alone allows correction editing and shows "SCX→COR";
    /// any other method shows "COR XYZ".
    /// </summary>
    private static LensManagerRow FromPackage(Mm3dLensPackage package, string status, bool isImported) => new()
    {
        FieldSizeMm = package.PhysicalFieldSizeMm,
        FieldText = $"{package.PhysicalFieldSizeMm} × {package.PhysicalFieldSizeMm}",
        LensName = package.LensName,
        LensPath = package.LensPath,
        CanEditCorrection = package.Lens.CorrectionMethod == Core.Laser.Calibration.Mm3dLensCorrectionMethod.StandardScannerAndCoref,
        GridText = package.Lens.CorrectionMethod == Core.Laser.Calibration.Mm3dLensCorrectionMethod.StandardScannerAndCoref
            ? "SCX→COR"
            : "COR XYZ",
        FocusText = package.HasFocusMapping
            ? Tr.F("LensManager_FocusRows", package.Stf.Rows.Count)
            : Tr.T("LensManager_FocusMissing"),
        StatusText = status,
        Details = package.BuildDetails(),
        IsImported = isImported,
        IsUsable = true,
    };

    private void LensGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedRow(LensGrid.SelectedItem as LensManagerRow);
    }

    private void UpdateSelectedRow(LensManagerRow? row)
    {
        DetailsBox.Text = row?.Details ?? string.Empty;
        // Disabled when no row is selected.
        SetCurrentButton.IsEnabled = row?.IsUsable == true;
    }

    private void LegacyGeometry_OnClick(object sender, RoutedEventArgs e)
    {
        // With no row selected the path is null, so OpenCorrectionEditor falls back to the file
        // chooser.
        OpenCorrectionEditor((LensGrid.SelectedItem as LensManagerRow)?.LensPath);
    }

    /// <summary>Imports a lens file: it is chosen, opened in the correction editor and staged.</summary>
    private void ImportButton_OnClick(object sender, RoutedEventArgs e) => OpenCorrectionEditor(null);

    private static string? ChooseCalibrationSource()
    {
        var dialog = new OpenFileDialog
        {
            Title = Tr.T("LensManager_ChooseTitle"),
            Filter = "MM3D lens (*.lens)|*.lens",
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns bool?; only true yields the chosen path, while cancel and close yield
        // null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Staging again for the same field replaces the earlier path and version. With makeCurrent
    /// false, an activation already staged for that field is cleared.
    /// </summary>
    internal void RegisterPendingPackage(Mm3dLensPackage package, bool makeCurrent = false)
    {
        if (_closed)
        {
            return;
        }

        lock (PendingGate)
        {
            PendingLensPaths[package.PhysicalFieldSizeMm] = package.LensPath;
            _pendingVersions[package.PhysicalFieldSizeMm] = package;
            if (makeCurrent)
            {
                PendingActiveField = package.PhysicalFieldSizeMm;
            }
            else if (PendingActiveField == package.PhysicalFieldSizeMm)
            {
                PendingActiveField = null;
            }
        }
        RefreshRows(package.PhysicalFieldSizeMm);
    }

    private void OpenCorrectionEditor(string? lensPath)
    {
        // A missing path opens the chooser, and cancelling it ends the import with nothing staged.
        if (string.IsNullOrWhiteSpace(lensPath))
        {
            lensPath = ChooseCalibrationSource();
            if (lensPath == null)
            {
                return;
            }
        }

        try
        {
            // Lens files with an explicit coordinate span are not opened in the editor; only a
            // warning is shown.
            if (Mm3dCalibrationEditorAccess.HasExplicitCoordinateSpan(
                    Core.Laser.Calibration.Mm3dLensConfigParser.Load(lensPath)))
            {
                MessageBox.Show(
                    System.Windows.Window.GetWindow(this),
                    CalibrationText.T("Mm3dWizard_LegacySpanBlocked"),
                    CalibrationText.T("Mm3dWizard_LegacyGeometry"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var dialog = new Mm3dLensCorrectionDialog(lensPath)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            // Only an accepted dialog that produced a package stages anything, and it is staged
            // without making it current.
            if (dialog.ShowDialog() == true && dialog.ResultPackage != null)
            {
                RegisterPendingPackage(dialog.ResultPackage);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException
            or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException
            or OverflowException)
        {
            MessageBox.Show(System.Windows.Window.GetWindow(this), Tr.F("Mm3dEdit_Error", ex.Message),
                Tr.T("Mm3dEdit_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SetCurrentButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Ignores clicks after DiscardPending, with no selection, or on an invalid row.
        if (_closed || LensGrid.SelectedItem is not LensManagerRow row || !row.IsUsable)
        {
            return;
        }

        Mm3dLensPackage package;
        try
        {
            package = Mm3dLensPackageService.Inspect(row.LensPath);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException
            or InvalidOperationException or UnauthorizedAccessException or InvalidDataException)
        {
            DetailsBox.Text = Tr.F("LensManager_ImportFailed", ex.Message);
            return;
        }

        lock (PendingGate)
        {
            // Only a version and the active field are staged, not a path. PreparePending then
            // activates the stored lens for this slot and checks it against this snapshot.
            _pendingVersions[row.FieldSizeMm] = package;
            PendingActiveField = row.FieldSizeMm;
        }
        RefreshRows(row.FieldSizeMm);
    }

    private static string SceneLabel(LaserDeviceType scene)
    {
        // Any scene other than UV, CO2 or YAG is labelled as fiber.
        return scene switch
        {
            LaserDeviceType.UV => Tr.T("Config_Scene_Uv"),
            LaserDeviceType.CO2 => Tr.T("Config_Scene_Co2"),
            LaserDeviceType.YAG => Tr.T("Config_Scene_Yag"),
            _ => Tr.T("Config_Scene_Fiber")
        };
    }

    /// <summary>
    /// Yields null when the calibration's area size is not a valid MM3D field size, so no row is
    /// marked current.
    /// </summary>
    private static double? ResolveExactField(double areaSizeMm) =>
        Core.Laser.Calibration.Mm3dFieldSize.IsValid(areaSizeMm) ? areaSizeMm : null;

    /// <summary>
    /// True only when the pending field is the calibration's current field, that slot already has a
    /// lens or correction path, and a different field or none is staged active. A null calibration
    /// yields false.
    /// </summary>
    internal static bool ShouldSkipInactiveReplacement(
        CalibrationSet? calibration,
        double pendingField,
        double? selectedActiveField)
    {
        if (calibration == null || selectedActiveField == pendingField)
        {
            return false;
        }

        var activeField = ResolveExactField(calibration.AreaSizeMm);
        return activeField == pendingField &&
               (!string.IsNullOrWhiteSpace(calibration.GetThreeDLensFilePath(pendingField)) ||
                !string.IsNullOrWhiteSpace(calibration.GetThreeDCorrectionFilePath(pendingField)));
    }

    /// <summary>
    /// A staged activation outranks the calibration's current field, and both outrank the fallback
    /// text.
    /// </summary>
    private static string ResolveStatus(double fieldSizeMm, string fallback, double? currentField, double? pendingActiveField)
    {
        if (pendingActiveField == fieldSizeMm) return Tr.T("LensManager_PendingCurrent");
        if (currentField == fieldSizeMm) return Tr.T("LensManager_Current");
        return fallback;
    }

    /// <summary>
    /// Immutable grid row; every value is set once when the row is built.
    /// </summary>
    private sealed class LensManagerRow
    {
        public double FieldSizeMm { get; init; }
        public string FieldText { get; init; } = string.Empty;
        public string LensName { get; init; } = string.Empty;
        public string LensPath { get; init; } = string.Empty;
        public bool CanEditCorrection { get; init; }
        public string GridText { get; init; } = string.Empty;
        public string FocusText { get; init; } = string.Empty;
        public string StatusText { get; init; } = string.Empty;
        public string Details { get; init; } = string.Empty;
        public bool IsImported { get; init; }
        public bool IsUsable { get; init; }
    }
}
