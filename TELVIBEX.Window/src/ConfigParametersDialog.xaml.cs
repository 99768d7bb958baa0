/*
 * Edits a deep-cloned draft of the laser parameter settings and manages the 3D lens packages bound
 * to it. The draft holds one calibration set per laser scene. The set of the edited scene is
 * copied into flat fields that the area page shows. Scene switches, wizard launches and staging
 * first capture the page and save those fields back into the set. Lens packages that are picked,
 * created or returned by calibration wizards are staged, then re-inspected and retained into the
 * profile's LensPackages folder only when TryConfirmSettings succeeds. Confirmation validates the
 * pages, prepares the packages on another clone, saves, and then applies the settings to the
 * hardware service.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TELVIBEX;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Window.SystemParameters;
using SOLROVIA.CalibrationBench;

namespace TELVIBEX.Window
{
    public partial class ConfigParametersDialog
    {
        /// <summary>
        /// Tabs the public Tab constructor can open on. Calibration also switches that constructor
        /// into lens-manager mode, and Area into the optics-only adjustment editor. Any value
        /// without its own case, LaserControl included, selects the laser control tab.
        /// </summary>
        public enum Tab
        {
            Area,
            LaserControl,
            WiringGuide,
            Port,
            Other,
            RedLight,
            Calibration
        }

        /// <summary>
        /// Key under which these settings are read from and written to the application's local
        /// settings. LoadSettings, AppliedSettings, SynchronizeWorkspaceSizeFromPersistedSettings
        /// and ApplyAndPersistSettingsCore all use the same key.
        /// </summary>
        private const string _SettingsKey = "ConfigParametersSettings";

        /// <summary>
        /// Fixes the index of each scene in SceneCombo and in the SceneLabels array, so both arrays
        /// must keep the same order. For example, index 2 is CO2 in this array and the
        /// Config_Scene_Co2 label in SceneLabels.
        /// </summary>
        private static readonly LaserDeviceType[] _sceneOrder =
        {
            LaserDeviceType.Fiber, LaserDeviceType.UV, LaserDeviceType.CO2, LaserDeviceType.YAG
        };
        /// <summary>
        /// Scene whose calibration set is currently loaded into the flat fields of _settings. Each
        /// SaveFlatIntoCalibrationScene / LoadCalibrationSceneIntoFlat pair passes this value. If
        /// it changed between a save and the matching load, one scene's page values would be
        /// written into another scene.
        /// </summary>
        private LaserDeviceType _editScene = LaserDeviceType.Fiber;

        /// <summary>镜头预设只在确认参数成功后生效，避免关闭对话框时被迫接受新几何。</summary>
        private readonly Dictionary<(LaserDeviceType Scene, double Field), Mm3dLensPackage> _pendingCalibrationPackages = new();
        /// <summary>
        /// Scenes whose area size, correction checkbox or correction path differed from the stored
        /// calibration set when CaptureAreaFromUi ran. PreparePendingCalibrationPackages
        /// re-verifies the lens binding of each of these scenes before saving.
        /// </summary>
        private readonly HashSet<LaserDeviceType> _changedCalibrationSelections = new();
        /// <summary>
        /// Starts true so that text changes raised while the XAML loads and while ApplyAreaToUi
        /// writes the area box do not run SwitchCorrectionPathForArea. Only user typing should move
        /// the displayed correction path between fields.
        /// </summary>
        private bool _suppressAreaSizeTracking = true;
        /// <summary>
        /// Correction path shown while the area box holds no finite positive field.
        /// SwitchCorrectionPathForArea keeps the box text here because there is then no field under
        /// which the scene could record it.
        /// </summary>
        private string _genericCorrectionFilePath = string.Empty;
        /// <summary>添加的镜头配置属于当前确认事务，关闭对话框时随输入内容一起丢弃。</summary>
        private readonly Dictionary<string, Mm3dLensPackage> _addedParameterLenses = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last package per scene that TryValidateCorrectionFile accepted. A later validation, and
        /// PreparePendingCalibrationPackages, require unchanged content when the field and lens
        /// path are the same, so a file edited between validation and saving is rejected.
        /// </summary>
        private readonly Dictionary<LaserDeviceType, Mm3dLensPackage> _validatedAreaCorrectionPackages = new();
        /// <summary>
        /// Field and result package each wizard held when StageNativeNewLens staged its new lens.
        /// AcceptParametersCalibrationReturn compares them with the wizard's final state. If they
        /// still match, the lens has already been staged, and staging it again is skipped.
        /// </summary>
        private readonly Dictionary<Mm3dCalibrationWizard, (double Field, Mm3dLensPackage Package)> _nativeNewLensSelections = new();
        /// <summary>
        /// Scene and inspected package a parameters calibration wizard was opened on.
        /// StageCalibrationPackage uses it to carry the area correction remembered for that package
        /// over to the package the wizard returns.
        /// </summary>
        private sealed record ParametersCalibrationSource(
            LaserDeviceType Scene,
            Mm3dLensPackage Package);
        /// <summary>
        /// Weak table keyed by wizard, so an entry does not keep a closed wizard alive. Add is
        /// called at most once per wizard, right after CreateParametersCalibration constructs it.
        /// </summary>
        private readonly ConditionalWeakTable<Mm3dCalibrationWizard, ParametersCalibrationSource> _calibrationEditSources = new();
        /// <summary>
        /// Temporary folder for blank lens packages. It is created lazily on the first blank
        /// package and shared by every blank package this dialog instance creates.
        /// </summary>
        private string? _parameterLensDraftRoot;
        /// <summary>
        /// Optical field of the active scene from the last successful
        /// PreparePendingCalibrationPackages call. A non-null value makes
        /// SavePreparedCalibrationField record the optical selection. The value is reset to null
        /// when saving the settings throws.
        /// </summary>
        private double? _preparedCalibrationField;
        /// <summary>
        /// Field whose correction path CorrectionFileBox currently shows, or null when the area
        /// text is not a finite positive number. SwitchCorrectionPathForArea compares the newly
        /// typed field with it, and TryValidateCorrectionFile uses it to decide whether a 3D grid
        /// is required.
        /// </summary>
        private double? _displayedThreeDCorrectionFieldSize;
        /// <summary>
        /// True only when the public Tab constructor opens on the Calibration tab. Every other
        /// constructor path leaves PrepareDisabledLensUpgrade a no-op.
        /// </summary>
        private readonly bool _prepareDisabledLens;

        /// <summary>
        /// One row of ParameterLensGrid. A null Package marks a file that failed inspection. Such a
        /// row has only Path, Name, Kind and an empty Status, so its FieldText stays null, and
        /// UpdateParameterLensDetails disables the buttons that need a package.
        /// </summary>
        internal sealed class ParameterLensChoice
        {
            public Mm3dLensPackage? Package { get; init; }
            public string Path { get; init; }
            public string Name { get; init; }
            public string FieldText { get; init; }
            public string Kind { get; init; }
            public string Status { get; init; }
        }

        // === 初始化 ===
        public ConfigParametersDialog() : this(prepareDisabledLens: false)
        {
        }

        /// <summary>
        /// The switch runs after the private constructor has laid out the tabs, so it overrides the
        /// tab that constructor selected. In lens-manager mode only Calibration reaches this
        /// constructor, and for Area the optics-only editor has already selected the same tab.
        /// </summary>
        public ConfigParametersDialog(Tab initialTab)
            : this(initialTab == Tab.Calibration, initialTab == Tab.Calibration, null, null, initialTab == Tab.Area)
        {
            MainTabs.SelectedItem = initialTab switch
            {
                Tab.Area => LegacyAreaTab,
                Tab.WiringGuide => WiringGuideTab,
                Tab.Port => PortTab,
                Tab.Other => OtherTab,
                Tab.RedLight => RedLightTab,
                Tab.Calibration => CalibrationTab,
                _ => LaserControlTab
            };
        }

        /// <summary>
        /// The three readonly fields must be set before InitializeComponent and LoadSettings,
        /// because LoadSettings reads _initialEditorSettings. Three layouts follow: lens manager
        /// (calibration and area tabs only), the optics-only editor when openAdjustment or a save
        /// callback is given, and otherwise the plain dialog without calibration and area tabs. The
        /// correction browse button stays visible only in lens-manager mode.
        /// </summary>
        private ConfigParametersDialog(
            bool prepareDisabledLens,
            bool lensManager = false,
            ConfigParametersSettings? initialSettings = null,
            Action<ConfigParametersSettings>? saveSettings = null,
            bool openAdjustment = false)
        {
            _prepareDisabledLens = prepareDisabledLens;
            _initialEditorSettings = initialSettings;
            _saveEditorSettings = saveSettings;
            InitializeComponent();
            // LoadSettings already fills every page and, through ApplyToUi, refreshes the lens
            // list and may prepare a blank lens. This happens before the tab layout below is
            // decided.
            LoadSettings();
            if (lensManager)
            {
                Title = Tr.T("LensManager_Title");
                AutomationProperties.SetAutomationId(this, "LensManagerDialog");
                foreach (TabItem tab in MainTabs.Items)
                    tab.Visibility = ReferenceEquals(tab, CalibrationTab) || ReferenceEquals(tab, LegacyAreaTab)
                        ? Visibility.Visible : Visibility.Collapsed;
                // In lens-manager mode the area tab is kept visible and renamed, and the remaining
                // tabs are only collapsed, not removed. HasAreaEditor therefore stays true, so
                // capture and confirmation still cover the area page and every settings view.
                LegacyAreaTab.Header = CalibrationText.T("QuickAdjustment");
                MainTabs.SelectedItem = CalibrationTab;
                return;
            }
            // Outside lens-manager mode the calibration tab is removed from Items.
            // TryApplyPendingCalibrationPackages then reports failures in a dialog instead of
            // switching to that tab.
            MainTabs.Items.Remove(CalibrationTab);
            BrowseCorrectionFileButton.Visibility = Visibility.Collapsed;
            // A save callback shows the head-direction row, while openAdjustment alone hides it.
            // Both give a window titled as the quick adjustment that only edits the area page.
            if (openAdjustment || _saveEditorSettings != null)
            {
                ConfigureOpticsOnlyEditor(_saveEditorSettings != null);
                Title = CalibrationText.T("QuickAdjustment");
                return;
            }
            // Removing the area tab turns HasAreaEditor false. CaptureFromUi and
            // TryConfirmSettings then skip area capture and validation, and the hardware apply no
            // longer forces a correction download.
            MainTabs.Items.Remove(LegacyAreaTab);
            MainTabs.SelectedItem = LaserControlTab;
        }

        /// <summary>
        /// Plain layout, because neither lensManager, openAdjustment nor a save callback is set,
        /// seeded with the given settings. When settings is null, LoadSettings falls back to the
        /// stored ones.
        /// </summary>
        internal static ConfigParametersDialog CreateLensConfigurationImport(ConfigParametersSettings? settings)
            => new(false, initialSettings: settings);

        /// <summary>
        /// The save callback makes this an optics-only editor with the head-direction row. On
        /// confirmation the prepared settings go to the callback instead of user settings, and the
        /// hardware apply step is skipped.
        /// </summary>
        internal static ConfigParametersDialog CreateDetachedHeadCorrection(
            ConfigParametersSettings settings,
            Action<ConfigParametersSettings> save)
        {
            ArgumentNullException.ThrowIfNull(settings);
            ArgumentNullException.ThrowIfNull(save);
            return new ConfigParametersDialog(false, initialSettings: settings, saveSettings: save);
        }

        private void LoadSettings()
        {
            // Source order: the caller's settings, else the stored settings resolved through
            // ResolveExternalConfigFile, else new defaults.
            _settings = _initialEditorSettings
                ?? ConfigParametersSettingsExtensions.ResolveExternalConfigFile(
                    AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(_SettingsKey) ?? new ConfigParametersSettings());
            // The clone keeps edits away from the caller's object and any cached instance until
            // confirmation. The ensure calls make every scene set exist before the active optical
            // scene becomes the edited scene.
            _settings = CloneSettingsDraft(_settings);
            _settings.EnsureCalibrationScenes();
            _settings.EnsureOpticalScene();
            _editScene = _settings.ActiveOpticalScene;
            _settings.LoadCalibrationSceneIntoFlat(_editScene);
            ApplyToUi();
        }

        internal Mm3dLensPackage CreateEmptyParameterLens(string name, double fieldMm, short focusS)
        {
            // The Guid gives each dialog instance its own temporary root. The root is computed
            // once, so all blank packages of this dialog share it.
            _parameterLensDraftRoot ??= Path.Combine(Path.GetTempPath(), "solrovia-parameters-lenses-" + Guid.NewGuid().ToString("N"));
            Mm3dLensPackage package = EmptyLensPackageFactory.CreateExact(_parameterLensDraftRoot, name, fieldMm, focusS);
            // The new blank package is staged at once, so the caller receives a package that is
            // already pending. Factory or staging exceptions propagate to the click handlers,
            // which show them in the status text.
            StageCalibrationPackage(package);
            return package;
        }

        private string CurrentCalibrationLensPath()
        {
            // Reads the flat AreaSizeMm of the draft, not the text box, so a field typed but not
            // yet captured is not seen. With AreaSizeMm 0 or NaN the result is an empty string.
            double? field = ResolveThreeDCorrectionField(_settings.AreaSizeMm);
            if (!field.HasValue)
                return string.Empty;
            return _settings.GetCalibrationScene(_editScene).GetThreeDLensFilePath(field.Value);
        }

        private void RefreshCalibrationPage()
        {
            // Returns early while the draft or the page controls do not exist yet, because this
            // runs during initialization.
            if (_settings == null || CalibrationSceneText == null)
                return;
            // The scene label is picked by the index of _editScene in _sceneOrder, which matches
            // the order of SceneLabels.
            CalibrationSceneText.Text = SceneLabels()[Array.IndexOf(_sceneOrder, _editScene)];
            string lensPath = CurrentCalibrationLensPath();
            CalibrationLensText.Text = string.IsNullOrWhiteSpace(lensPath)
                ? CalibrationText.T("ParametersNoLens")
                : Path.GetFileNameWithoutExtension(lensPath);
            CalibrationLensText.ToolTip = lensPath;
            CalibrationFieldText.Text = string.Format(CultureInfo.CurrentCulture,
                CalibrationText.T("ParametersField"), _settings.AreaSizeMm);
            // When the grid refresh runs, its details update overwrites the lens text, tooltip and
            // field text set above with the selected row's values.
            RefreshParameterLenses();
        }

        private string SelectedOrCurrentLensPath()
            => (ParameterLensGrid.SelectedItem as ParameterLensChoice)?.Package?.LensPath ?? CurrentCalibrationLensPath();

        private void StartCalibration_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the parameters calibration wizard on the XY tool instead of the guided start.
            OpenParametersCalibration(SelectedOrCurrentLensPath(), Mm3dCalibrationTool.Xy);
        }

        private void QuickAdjustment_OnClick(object sender, RoutedEventArgs e)
        {
            // The selected lens is adjusted in the lens adjustment dialog; without a lens file the
            // area tab stays the quick adjustment.
            string lensPath = SelectedOrCurrentLensPath();
            if (string.IsNullOrWhiteSpace(lensPath) || !File.Exists(lensPath))
            {
                MainTabs.SelectedItem = LegacyAreaTab;
                return;
            }
            try
            {
                // These are the stored settings resolved for the runtime, so the trial runner
                // checks the laser type as last saved, not as edited in this draft.
                var applied = AppliedSettings();
                // The same candidates folder goes to the first session and to
                // ConnectLensAdjustment, so sessions created later inside the adjustment dialog
                // write candidates to the same place.
                string candidates = Path.Combine(AppContext.Current!.LocalAppDataDirectory, "CalibrationCandidates");
                var dialog = new Mm3dLensAdjustmentDialog(new Mm3dLensAdjustmentSession(lensPath, candidates),
                    TrialPenSettings(applied)) { Owner = this };
                ConnectLensAdjustment(dialog, applied.LaserType, candidates);
                dialog.ShowDialog();
                // Only a requested save with a result package is staged and then confirmed at once
                // through the full TryConfirmSettings path. Closing the dialog any other way
                // changes nothing here.
                if (dialog.ResultSaveRequested && dialog.ResultPackage != null) ApplyCalibrationAndSave(dialog.ResultPackage);
            }
            catch (Exception ex)
            {
                CalibrationStatusText.Text = Mm3dCalibrationErrorText.Format(ex);
            }
        }

        /// <summary>
        /// Joins the lens adjustment dialog to this dialog's routines: trials and stop go through
        /// the calibration trial runner, the correction, height and bow pages open the calibration
        /// wizard on the session's working package, Save-as writes a lens package file, and a new
        /// lens is a blank package staged here.
        /// </summary>
        private void ConnectLensAdjustment(Mm3dLensAdjustmentDialog dialog, LaserDeviceType appliedLaserType, string candidates)
        {
            // One runner serves the trials, the stop request and every child wizard, so a stop
            // reaches whichever trial is running. Its device check compares with the laser type
            // captured here.
            var runner = CreateTrialRunner(appliedLaserType);
            // Before any edit the draft exports nothing, and the trial marks the lens as loaded.
            dialog.TrialRequested = async (preview, token) =>
            {
                // Once the user has edited something the result package is used, otherwise the
                // session's current package.
                var package = dialog.ResultPackage ?? dialog.Session.CurrentPackage;
                var settings = dialog.TrialSettings;
                // The trace is compiled off the UI thread under the same token, and the runner is
                // started only after compilation finishes.
                var trace = await Task.Run(() => Mm3dLensAdjustmentTrial.Compile(package, settings, preview), token);
                await runner.RunAsync(trace, preview, true, token);
            };
            dialog.StopRequested = runner.StopAsync;
            // Each child wizard goes through CreateParametersCalibration, which again captures the
            // area page into the draft. Owning the wizard by the adjustment dialog keeps it modal
            // above that dialog rather than this one.
            Mm3dCalibrationWizard Child(Mm3dLensAdjustmentDialog owner, Mm3dLensPackage working, Mm3dCalibrationTool tool)
            {
                var wizard = CreateParametersCalibration(working.LensPath, runner, tool: tool, nativePresentation: true);
                wizard.ConfigureOuterLensTools();
                wizard.Owner = owner;
                return wizard;
            }
            // The result is handed back to the owner whatever ShowDialog returned. The task is
            // already complete because ShowDialog blocks until the wizard closes.
            Task OpenChild(Mm3dLensAdjustmentDialog owner, Mm3dLensPackage working, Mm3dCalibrationTool tool)
            {
                var wizard = Child(owner, working, tool);
                wizard.ShowDialog();
                owner.AcceptCalibrationChildResult(wizard);
                return Task.CompletedTask;
            }
            // Correction edits a correction-editor package with the XY tool, and height edits a
            // child working package with the Height tool.
            dialog.OpenCorrectionRequested = owner => OpenChild(owner, owner.Session.CreateCorrectionEditorPackage(), Mm3dCalibrationTool.Xy);
            dialog.OpenHeightRequested = owner => OpenChild(owner, owner.Session.CreateChildWorkingPackage(), Mm3dCalibrationTool.Height);
            // The bow wizard itself is never shown. Only its bow approximation dialog opens, built
            // on the current bow geometry draft and preview flag, and its result goes back through
            // AdoptBowGeometryResult.
            dialog.OpenBowRequested = owner =>
            {
                var wizard = Child(owner, owner.Session.CreateOuterBowWorkingPackage(owner.ReadBowGeometryDraft(),
                    owner.PreviewCorrectionFileEnabled), Mm3dCalibrationTool.Guided);
                var bow = wizard.CreateBowApproximationDialog(owner.AdoptBowGeometryResult);
                bow.Owner = owner;
                bow.ShowDialog();
                return Task.CompletedTask;
            };
            // Only .scx and .cor files are offered. Cancelling the picker leaves the session
            // unchanged.
            dialog.ImportCorrectionRequested = owner =>
            {
                var file = new OpenFileDialog { Filter = "SCX/COR (*.scx;*.cor)|*.scx;*.cor", CheckFileExists = true };
                if (file.ShowDialog(owner) == true)
                    owner.Session.ImportCorrectionFile(file.FileName);
                return Task.CompletedTask;
            };
            // The preset has an empty serial number and takes its field from the package. An
            // archive path goes through MultiLensPackageService, any other path through the native
            // lens archive. The returned session is opened on the exported package's lens path, so
            // editing continues on the saved copy.
            dialog.SaveAsRequested = (owner, name, remarks, path) =>
            {
                var package = owner.Session.ExportNamedPackage(name, remarks);
                var preset = new LensPreset
                {
                    Id = Mm3dLensPackageService.LibraryIdentity(package, package.LensPath),
                    Name = package.LensName,
                    SerialNumber = string.Empty,
                    ProcessingFieldMm = package.PhysicalFieldSizeMm,
                    Package = package
                };
                if (LensPackageFileFormat.IsArchivePath(path!))
                    MultiLensPackageService.Export(path!, package.LensName, [preset]);
                else
                    Mm3dNativeLensArchive.Export(path!, [preset]);
                return new Mm3dLensAdjustmentSession(package.LensPath, candidates);
            };
            // Returns null without saving when the package lies outside the session's height
            // parameter domain. Otherwise the exported package is staged and confirmed. A failed
            // confirmation becomes an IOException carrying the status text the failed confirmation
            // wrote.
            dialog.HeightParametersSaveRequested = (owner, package) =>
            {
                if (!owner.Session.MatchesHeightParameterDomain(package))
                    return null;
                var saved = owner.Session.ExportWithHeightParameters(package);
                if (!ApplyCalibrationAndSave(saved))
                    throw new IOException(CalibrationStatusText.Text);
                return saved;
            };
            // Either PrepareForNewLens returning false or a cancelled configuration dialog stops
            // here, with the session unchanged. Trial settings are captured before the session is
            // replaced and restored after it, so the new lens keeps the same trial pen. The blank
            // package is already staged by CreateEmptyParameterLens.
            dialog.NewLensRequested = owner =>
            {
                if (!owner.PrepareForNewLens())
                    return Task.CompletedTask;
                var configuration = new NewLensConfigurationDialog(owner.NewLensFieldSuggestion, 0, null) { Owner = owner };
                if (configuration.ShowDialog() != true)
                    return Task.CompletedTask;
                var trial = owner.CaptureNewLensTrialSettings();
                var package = CreateEmptyParameterLens(configuration.LensName, configuration.FieldMm, configuration.FixedFocusS);
                owner.ReplaceSession(new Mm3dLensAdjustmentSession(package.LensPath, candidates));
                owner.UpdateTrialSettings(trial);
                owner.MarkAsNewLens();
                return Task.CompletedTask;
            };
        }

        private void DetailedAdjustment_OnClick(object sender, RoutedEventArgs e)
        {
            // Only shows the panel of detailed calibration methods.
            DetailedCalibrationMethods.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The lens preset the active optical scene uses (null when none is recorded), with the
        /// lens store and settings it was read from.
        /// </summary>
        private static (LensSettingsStore Store, ConfigParametersSettings Settings, LensSettingsStore.Entry? Entry) ActiveLensPreset()
        {
            // Reads the lens store's own settings, not this dialog's draft, so unconfirmed edits
            // here do not change which preset is returned.
            var store = new LensSettingsStore();
            var settings = store.ReadSettings();
            string id = settings.GetOpticalCalibration().ActiveLensPresetId;
            // A preset matches only when both its scene equals the stored active optical scene and
            // its id equals the recorded active preset id. Otherwise Entry is null.
            return (store, settings, store.ListPresets().FirstOrDefault(entry =>
                entry.Scene == settings.ActiveOpticalScene && entry.Id == id));
        }

        /// <summary>
        /// The manual calibration bench runs over the current board and the active lens preset;
        /// its result is saved to the lens store.
        /// </summary>
        private void ManualCalibration_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var (store, settings, entry) = ActiveLensPreset();
                // With no active preset the bench starts without an initial lens, an empty serial
                // number and no working distance.
                var host = new BenchWizardHostContext
                {
                    InitialLens = entry is null ? null : store.Inspect(entry),
                    LaserType = LaserDeviceState.CurrentType,
                    LensSerialNumber = entry?.SerialNumber ?? string.Empty,
                    LaserScene = settings.ActiveOpticalScene.ToString(),
                    StorageRoot = store.StorageRoot,
                    WorkingDistanceMm = entry?.WorkingDistanceMm
                };
                // The scope is entered before the bench window opens and disposed when ShowDialog
                // returns, because of the using declaration. It therefore covers all device use
                // inside the bench.
                using var scope = ManualCalibrationSessionScope.Enter();
                new BenchWizardWindow(host, new HostedCalibrationDevice(scope, this),
                    new HostedCalibrationSaveService(store, host).SaveAsync) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                CalibrationStatusText.Text = Mm3dCalibrationErrorText.Format(ex);
            }
        }

        private void GalvoCalibration_OnClick(object sender, RoutedEventArgs e)
        {
            // Hands over to the galvo calibration tool. This dialog takes no further part.
            CommandHelper.StartTool(new CalibrationTool());
        }

        /// <summary>The portal lists the calibration files of the active lens's serial.</summary>
        private void WebsiteCalibration_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without an active preset the link is built from an empty serial number.
                var link = CalibrationPortalLink.Create(ActiveLensPreset().Entry?.SerialNumber ?? string.Empty);
                // UseShellExecute lets the operating system open the URI with its default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
                CalibrationStatusText.Text = CalibrationText.T("LensSettingsWebsiteOpened");
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                          or InvalidDataException or IOException)
            {
                CalibrationStatusText.Text = CalibrationText.T("LensSettingsWebsiteOpenFailed");
            }
        }

        private void PlaneAdjustment_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the parameters calibration wizard directly on the plane tool.
            OpenParametersCalibration(SelectedOrCurrentLensPath(), Mm3dCalibrationTool.Plane);
        }

        private void HeightAdjustment_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the parameters calibration wizard directly on the height tool.
            OpenParametersCalibration(SelectedOrCurrentLensPath(), Mm3dCalibrationTool.Height);
        }

        /// <summary>
        /// Re-entry guard. Setting ItemsSource and SelectedItem raises selection changes, and those
        /// would otherwise run UpdateParameterLensDetails on a half-built list.
        /// </summary>
        private bool _refreshingParameterLenses;

        private void RefreshParameterLenses()
        {
            if (ParameterLensGrid == null || _refreshingParameterLenses)
                return;
            _refreshingParameterLenses = true;
            try {
                var scene = _settings.GetCalibrationScene(_editScene);
                // Candidates are the lenses staged in this dialog, plus each lens bound to a field
                // of the edited scene, plus the .lens files found by the folder scan below.
                var paths = new HashSet<string>(_addedParameterLenses.Keys, StringComparer.OrdinalIgnoreCase);
                foreach (var field in scene.GetThreeDLensFieldSizesExact())
                {
                    string lens = scene.GetThreeDLensFilePath(field);
                    if (!string.IsNullOrWhiteSpace(lens))
                        paths.Add(lens);
                }
                string defaultDirectory = Path.Combine(ProfileManager.GetThreeDProfileDirectory(), "LensPackages");
                var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { defaultDirectory };
                foreach (string path in paths)
                {
                    // Takes the parent of the file's folder. For example, a lens at
                    // …/LensPackages/Name/Name.lens has LensPackages as that grandparent, so that
                    // library folder is scanned too.
                    DirectoryInfo? parent = Directory.GetParent(Path.GetDirectoryName(Path.GetFullPath(path))!);
                    if (parent?.Name == "LensPackages")
                        directories.Add(parent.FullName);
                }
                foreach (string directory in directories.Where(Directory.Exists))
                {
                    // The recursive scan skips reparse points and inaccessible entries and stops
                    // after 1000 files per root, which bounds refresh time on large folders.
                    foreach (string path in Directory.EnumerateFiles(directory, "*.lens", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        AttributesToSkip = FileAttributes.ReparsePoint,
                        IgnoreInaccessible = true
                    }).Take(1000))
                        paths.Add(path);
                }
                string current = CurrentCalibrationLensPath();
                var rows = new List<ParameterLensChoice>();
                foreach (string path in paths)
                {
                    // Checked twice: first by path alone before reading the file, then with the
                    // package, because the library identity can differ once the package content is
                    // known.
                    if (IsRemovedParameterLens(null, path))
                        continue;
                    try
                    {
                        // Allowing a missing final correction file keeps packages that are still
                        // being edited in the list.
                        var package = Mm3dLensPackageService.Inspect(path, allowMissingFinalCorForEditing: true);
                        if (IsRemovedParameterLens(package, path))
                            continue;
                        string name = package.LensName;
                        // A blank package named "Lens_A" is shown as "A", because the
                        // five-character prefix is cut off.
                        if (package.Lens.IsBlank && name.StartsWith("Lens_", StringComparison.Ordinal))
                            name = name[5..];
                        rows.Add(new ParameterLensChoice
                        {
                            Package = package,
                            Path = path,
                            Name = name,
                            FieldText = $"{package.PhysicalFieldSizeMm} × {package.PhysicalFieldSizeMm}",
                            Kind = package.Lens.IsBlank ? "空白 / 未校正" : package.HasFocusMapping ? "XYZ + 高度" : "XYZ 平面",
                            Status = string.Equals(path, current, StringComparison.OrdinalIgnoreCase) && scene.UseCorrectionFile
                                ? (_pendingCalibrationPackages.ContainsKey((_editScene, package.PhysicalFieldSizeMm)) ? "待应用" : "当前") : ""
                        });
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException
                                                  or InvalidOperationException or UnauthorizedAccessException)
                    {
                        // 列表只做无重解析的浅扫描；坏包保留明确标记，导入/新建时仍会完整校验。
                        rows.Add(new ParameterLensChoice
                        {
                            Path = path,
                            Name = Path.GetFileNameWithoutExtension(path),
                            Kind = "文件不可用",
                            Status = ""
                        });
                    }
                }
                // Rows with a package are grouped by lens hash plus grid hash, so copies of one
                // package at different paths appear once. Unreadable rows group by path. In each
                // group the row at the current path is kept, and rows with a status sort before
                // the others, then by name.
                rows = rows
                    .GroupBy(x => x.Package == null ? x.Path : x.Package.Lens.SourceSha256 + x.Package.Grid.SourceSha256)
                    .Select(group => group.FirstOrDefault(x => string.Equals(x.Path, current, StringComparison.OrdinalIgnoreCase)) ?? group.First())
                    .OrderByDescending(x => x.Status.Length > 0).ThenBy(x => x.Name).ToList();
                ParameterLensGrid.ItemsSource = rows;
                ParameterLensEmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Prefers the row with a status, else the first row, and selects nothing when the
                // list is empty.
                ParameterLensGrid.SelectedItem = rows.FirstOrDefault(x => x.Status.Length > 0) ?? rows.FirstOrDefault();
            } finally {
                _refreshingParameterLenses = false;
            }
            // Runs once after the guard is released, because selection events raised during the
            // refresh were ignored.
            UpdateParameterLensDetails();
        }

        private void ParameterLensSelection_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made by RefreshParameterLenses are skipped, because that method
            // updates the details itself at the end.
            if (!_refreshingParameterLenses)
                UpdateParameterLensDetails();
        }

        private void UpdateParameterLensDetails()
        {
            // Returns early while the controls are not created yet.
            if (UseParameterLensButton == null)
                return;
            var row = ParameterLensGrid.SelectedItem as ParameterLensChoice;
            // Use and start require an inspected package, delete accepts any row, and edit only a
            // blank package.
            UseParameterLensButton.IsEnabled = row?.Package != null;
            DeleteParameterLensButton.IsEnabled = row != null;
            EditParameterLensButton.IsEnabled = row?.Package?.Lens.IsBlank == true;
            StartCalibrationButton.IsEnabled = row?.Package != null;
            CalibrationLensText.Text = row?.Name ?? "尚未选择镜头配置";
            ParameterLensDetails.Visibility = row == null ? Visibility.Collapsed : Visibility.Visible;
            CalibrationLensText.ToolTip = row?.Path;
            CalibrationFieldText.Text = row?.Package == null ? "" : "幅面：" + row.FieldText + " mm";
            // The fixed-focus text appears whenever the lens has a fixed focus value. Other
            // inspected packages get the generic text, and rows without a package get none.
            ParameterLensFocusText.Text = row?.Package?.Lens.FixedFocusS is { } focus
                ? $"固定焦点 S：{focus} · XYZ 补偿为空"
                : (row?.Package is null ? "" : "使用该配置中的校正与聚焦参数");
        }

        private bool IsRemovedParameterLens(Mm3dLensPackage? package, string path)
        {
            // The list is created on first use, so callers can Add to RemovedThreeDLensEntries
            // after this check. Matching ignores case.
            var removed = _settings.RemovedThreeDLensEntries ??= new List<string>();
            return removed.Contains(Mm3dLensPackageService.LibraryIdentity(package, path), StringComparer.OrdinalIgnoreCase);
        }

        private void DeleteParameterLens_OnClick(object sender, RoutedEventArgs e)
        {
            if (ParameterLensGrid.SelectedItem is not ParameterLensChoice row)
                return;
            // The default answer is No, and only Yes deletes.
            if (MessageBox.Show(this, $"从镜头管理中删除“{row.Name}”？{System.Environment.NewLine}点击本窗口“确定”后保存删除。原始校正文件保留，可重新导入。", "删除镜头", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            DeleteSelectedParameterLens();
        }

        internal bool DeleteSelectedParameterLens()
        {
            if (ParameterLensGrid.SelectedItem is not ParameterLensChoice row)
                return false;
            // Page values are written into the scene first, so the binding comparisons below see
            // the current edits.
            CaptureAreaFromUi();
            _settings.SaveFlatIntoCalibrationScene(_editScene);
            string identity = Mm3dLensPackageService.LibraryIdentity(row.Package, row.Path);
            // Both the package identity and the bare path identity are recorded, so
            // RefreshParameterLenses hides the lens whether it checks before or after inspecting
            // it.
            if (!IsRemovedParameterLens(row.Package, row.Path))
                _settings.RemovedThreeDLensEntries.Add(identity);

            string pathIdentity = Mm3dLensPackageService.LibraryIdentity(null, row.Path);
            if (!_settings.RemovedThreeDLensEntries.Contains(pathIdentity, StringComparer.OrdinalIgnoreCase))
                _settings.RemovedThreeDLensEntries.Add(pathIdentity);

            // Every scene is searched, not only the edited one. A binding is forgotten when its
            // path matches, or when both its lens and grid hashes match the package, which also
            // catches copies at other paths. Null scene entries are skipped.
            foreach (var scene in _settings.CalibrationScenes.Where(x => x != null))
                foreach (var field in scene.GetThreeDLensFieldSizesExact())
                {
                    bool samePath = string.Equals(scene.GetThreeDLensFilePath(field), row.Path, StringComparison.OrdinalIgnoreCase);
                    bool sameContent = row.Package != null &&
                        string.Equals(scene.GetThreeDLensFileSha256(field), row.Package.Lens.SourceSha256, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(scene.GetThreeDCorrectionFileSha256(field), row.Package.Grid.SourceSha256, StringComparison.OrdinalIgnoreCase);
                    if (samePath || sameContent)
                        scene.ForgetThreeDLensBinding(field);
                }

            // 同步清掉待保存的同一配置，避免刷新后残留指向已删除项的选择。
            bool MatchesRemoved(Mm3dLensPackage package, string path) =>
                string.Equals(Mm3dLensPackageService.LibraryIdentity(package, path), identity, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, row.Path, StringComparison.OrdinalIgnoreCase);
            // Staged and pending entries of the same lens are dropped too. Otherwise confirmation
            // would retain and bind the deleted lens again.
            foreach (var staged in _addedParameterLenses.Where(x => MatchesRemoved(x.Value, x.Key)).ToArray())
                _addedParameterLenses.Remove(staged.Key);
            foreach (var pending in _pendingCalibrationPackages.Where(x => MatchesRemoved(x.Value, x.Value.LensPath)).ToArray())
                _pendingCalibrationPackages.Remove(pending.Key);
            // Only the draft changes; nothing on disk is deleted here. Reloading the flat fields
            // shows any binding that was forgotten on the edited scene.
            _settings.LoadCalibrationSceneIntoFlat(_editScene);
            ApplyAreaToUi();
            RefreshCalibrationPage();
            CalibrationStatusText.Text = $"已从列表移除“{row.Name}”。点击“确定”保存；关闭则保留原配置。";
            // Warns when, after the removal, the optical calibration no longer uses a correction
            // file.
            if (!_settings.GetOpticalCalibration().UseCorrectionFile)
                CalibrationStatusText.Text += " 当前没有启用的镜头，请新建或选择配置后再打标。";
            return true;
        }

        private void EditParameterLens_OnClick(object sender, RoutedEventArgs e)
        {
            // Only blank packages pass this pattern. The dialog is opened with the package's
            // field, fixed focus and name, and FixedFocusS! relies on blank lenses carrying a
            // fixed focus.
            if (ParameterLensGrid.SelectedItem is not ParameterLensChoice { Package.Lens.IsBlank: true } row)
                return;
            try
            {
                var dialog = new NewLensConfigurationDialog(row.Package!.PhysicalFieldSizeMm, row.Package.Lens.FixedFocusS!.Value, row.Name)
                { Owner = this };
                if (dialog.ShowDialog() == true)
                    CreateEmptyParameterLens(dialog.LensName, dialog.FieldMm, dialog.FixedFocusS);
            }
            catch (Exception ex)
            {
                CalibrationStatusText.Text = Mm3dCalibrationErrorText.Format(ex);
            }
        }

        /// <summary>
        /// 当前幅面的校正已停用但仍有镜头绑定时，先准备同名空白镜头；原校正文件不会移动。
        /// 绑定无法确认时不做改写。
        /// </summary>
        internal bool PrepareDisabledLensUpgrade()
        {
            // Guards in order: the dialog was opened for this, the scene's correction is disabled,
            // the scene has a finite positive field, and that field still has a lens path. Any
            // failed guard returns false without a message.
            if (!_prepareDisabledLens)
                return false;
            var scene = _settings.GetCalibrationScene(_editScene);
            if (scene.UseCorrectionFile)
                return false;
            var field = ResolveThreeDCorrectionField(scene.AreaSizeMm);
            if (field is not double currentField)
                return false;
            string currentLens = scene.GetThreeDLensFilePath(currentField);
            if (string.IsNullOrWhiteSpace(currentLens))
                return false;
            try
            {
                var package = Mm3dLensPackageService.Inspect(currentLens, allowMissingFinalCorForEditing: true);
                // The package on disk must still have the recorded field, lens hash and grid hash.
                // Otherwise the binding cannot be confirmed, and the catch below reports it
                // without rewriting anything.
                if (package.PhysicalFieldSizeMm != currentField ||
                    !string.Equals(package.Lens.SourceSha256, scene.GetThreeDLensFileSha256(currentField), StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(package.Grid.SourceSha256, scene.GetThreeDCorrectionFileSha256(currentField), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The previous lens binding changed.");
                }
                // The original package is listed for this dialog so it stays selectable. A blank
                // lens is staged as it is; any other lens gets a new blank package for the same
                // field with focus 0, named from the field, for example 254 gives a name
                // containing "254 mm".
                _addedParameterLenses[package.LensPath] = package;
                if (package.Lens.IsBlank)
                    StageCalibrationPackage(package);
                else
                    CreateEmptyParameterLens($"空白 {currentField} mm", currentField, 0);
                CalibrationStatusText.Text = "原校正已停用，已准备空白镜头。点击“确定”保存后可直接 F2；原机配置仍保留。";
                return true;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
            {
                CalibrationStatusText.Text = "原校正已停用。请选择已有镜头，或新建空白配置并填写固定焦点。";
                return false;
            }
        }

        private void UseParameterLens_OnClick(object sender, RoutedEventArgs e)
        {
            if (ParameterLensGrid.SelectedItem is not ParameterLensChoice row || row.Package == null)
                return;
            try {
            // Staging re-inspects the file, so a package changed since the list was built fails
            // here and is shown in the status text.
            StageCalibrationPackage(row.Package);
            } catch (Exception ex) {
                CalibrationStatusText.Text = Mm3dCalibrationErrorText.Format(ex);
            }
        }

        /// <summary>
        /// The order must match _sceneOrder. The labels are translated again at each call.
        /// </summary>
        private static string[] SceneLabels() => new[]
        {
            Tr.T("Config_Scene_Fiber"),
            Tr.T("Config_Scene_Uv"),
            Tr.T("Config_Scene_Co2"),
            Tr.T("Config_Scene_Yag")
        };

        // === 状态/数据 ===
        private ConfigParametersSettings _settings;
        /// <summary>
        /// Set while code fills SceneCombo or sets its index, so SceneCombo_OnSelectionChanged does
        /// not treat that as a user scene switch.
        /// </summary>
        private bool _suppressSceneEvents;

        private void NewCalibrationLens_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A confirmed dialog creates and stages a blank package. Its errors are shown in
                // the status text.
                var dialog = CreateNewParameterLensDialog();
                dialog.Owner = this;
                if (dialog.ShowDialog() == true)
                    CreateEmptyParameterLens(dialog.LensName, dialog.FieldMm, dialog.FixedFocusS);
            }
            catch (Exception ex)
            {
                CalibrationStatusText.Text = Mm3dCalibrationErrorText.Format(ex);
            }
        }

        internal NewLensConfigurationDialog CreateNewParameterLensDialog()
        {
            // The suggested field comes from the area box, falls back to the draft's area when the
            // text does not parse, and becomes 300 when that is not a finite positive value. For
            // example, text "abc" with AreaSizeMm 0 gives 300. Focus starts at 0 with no name.
            return new NewLensConfigurationDialog(
                ResolveThreeDCorrectionField(ParseDouble(AreaSizeBox.Text, _settings.AreaSizeMm)) ?? 300.0, 0, null);
        }

        private void ChooseCalibrationLens_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = CalibrationText.T("ParametersChooseLens"),
                Filter = "MM3D lens (*.lens)|*.lens",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != true)
                return;
            try
            {
                // Inspected once here and again inside StageCalibrationPackage. Either step throws
                // on an invalid package, which shows up in the status text.
                StageCalibrationPackage(Mm3dLensPackageService.Inspect(dialog.FileName, allowMissingFinalCorForEditing: true));
            }
            catch (Exception ex)
            {
                CalibrationStatusText.Text = Mm3dCalibrationErrorText.Format(ex);
            }
        }

        /// <summary>
        /// The stored settings as the runtime applies them (this dialog's when none are stored).
        /// </summary>
        private ConfigParametersSettings AppliedSettings()
            => ConfigParametersSettingsExtensions.ResolveRuntimeSettings(
                AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(_SettingsKey) ?? _settings);

        /// <summary>
        /// The trial settings of a pen under the applied laser. An explicit trial pen wins;
        /// otherwise the current pen of the current document is used.
        /// </summary>
        private static Mm3dWizardTrialSettings TrialPenSettings(ConfigParametersSettings applied, PenConfig? trialPen = null)
            => Mm3dCalibrationPenSnapshot.Create(
                trialPen
                    ?? TELVIBEX.Interaction.InteractiveContext.Current?.Document?.Pens?.GetPen(
                        TELVIBEX.Interaction.InteractiveContext.Current.Document.Pens.CurrentIndex),
                Mm3dCalibrationPenSnapshot.ResolveType(applied.LaserType, applied.FiberModel),
                applied.FiberPrrHighWidthUs,
                applied.Cc3dFiberPrrContinuous,
                applied.MoOpenDelayMs,
                applied.Cc3dFiberPowerLatchUs);

        internal Mm3dCalibrationWizard CreateParametersCalibration(string lensPath,
            IMm3dCalibrationTrialRunner? runner = null, PenConfig? trialPen = null,
            Mm3dCalibrationTool tool = Mm3dCalibrationTool.Guided, bool nativePresentation = false)
        {
            // The page is captured first, so the wizard reads the current area size from the
            // draft.
            CaptureAreaFromUi();
            _settings.SaveFlatIntoCalibrationScene(_editScene);
            var applied = AppliedSettings();
            var appliedLaserType = applied.LaserType;
            // Without a caller's runner, a new runner checks the device against the applied laser
            // type.
            runner ??= CreateTrialRunner(appliedLaserType);
            // Unlike the other inspections in this dialog, this call omits
            // allowMissingFinalCorForEditing.
            Mm3dLensPackage? loaded = string.IsNullOrWhiteSpace(lensPath)
                ? null
                : Mm3dLensPackageService.Inspect(lensPath);
            var wizard = new Mm3dCalibrationWizard(
                new Mm3dCalibrationWorkflow(lensPath, runner, new Mm3dCalibrationZMotion(), true), null);
            if (loaded != null)
            {
                // The source package is recorded so that a result applied later carries over its
                // area correction.
                _calibrationEditSources.Add(wizard, new ParametersCalibrationSource(_editScene, loaded));
            }
            wizard.NewLensRequested = source =>
            {
                // The lens settings dialog is only used as a helper for the new native lens and is
                // closed in every case. The created package is staged through StageNativeNewLens.
                var dialog = new LensSettingsDialog();
                try
                {
                    return dialog.OpenNewNativeLensFromCorrection(source, runner, null,
                        package => StageNativeNewLens(source, package));
                }
                finally
                {
                    dialog.Close();
                }
            };
            // The pen is resolved at each use.
            wizard.ConfigureTrialPen(() => TrialPenSettings(applied, trialPen));
            // 未选择已有配置时，打标范围本身就是新包的几何语义；开始新事务前先同步参数页当前值。
            if (string.IsNullOrWhiteSpace(lensPath))
            {
                // Without a lens the new session takes field, calibration span and centre-line
                // command from the draft's area size. For example, 300 sets all three to 300.
                wizard.SessionState.FieldMm = _settings.AreaSizeMm;
                wizard.SessionState.CalibrationSpanMm = _settings.AreaSizeMm;
                wizard.SessionState.CenterLineCommandMm = _settings.AreaSizeMm;
            }
            // Re-reads the lens configuration to test whether it is blank. For an empty path or a
            // blank lens, the method combo picks Grid at index 1 and Proportional otherwise.
            if (string.IsNullOrWhiteSpace(lensPath) || Mm3dLensConfigParser.Load(lensPath).IsBlank)
                wizard.SessionState.Method = CalibrationMethodChoice.SelectedIndex == 1
                    ? Mm3dWizardMethod.Grid
                    : Mm3dWizardMethod.Proportional;
            wizard.RefreshAllSessionFields();
            // A tool other than Guided is opened directly. Native presentation applies only when
            // the caller asks for it and the session uses native factory geometry.
            if (tool != Mm3dCalibrationTool.Guided)
            {
                wizard.SelectTool(tool);
                if (nativePresentation && wizard.SessionState.NativeFactoryGeometry)
                    wizard.ConfigureNativeLensPresentation();
            }
            return wizard;
        }

        private static Mm3dCalibrationTrialRunner CreateTrialRunner(LaserDeviceType appliedLaserType)
            => new(() => appliedLaserType switch
            {
                LaserDeviceType.UV => LaserDeviceState.CurrentType == LaserPhysicalType.LaserUv,
                LaserDeviceType.YAG => LaserDeviceState.CurrentType == LaserPhysicalType.LaserUv355,
                LaserDeviceType.CO2 => LaserDeviceState.CurrentType == LaserPhysicalType.LaserCO2,
                _ => LaserDeviceState.CurrentType is LaserPhysicalType.LaserFiber or LaserPhysicalType.LaserFiberCO2
            });

        internal void OpenOpticalHeightCalibration()
        {
            try
            {
                // Uses the lens bound to the current field, not the grid selection, and limits the
                // wizard to optical height.
                string lensPath = CurrentCalibrationLensPath();
                var wizard = CreateParametersCalibration(lensPath, tool: Mm3dCalibrationTool.Height,
                    nativePresentation: true);
                wizard.ConfigureOpticalOnlyHeight();
                wizard.Owner = this;
                bool? result = wizard.ShowDialog();
                AcceptParametersCalibrationReturn(wizard, lensPath, result);
            }
            catch (Exception ex)
            {
                CalibrationStatusText.Text = Mm3dCalibrationErrorText.Format(ex);
            }
        }

        internal void StageNativeNewLens(Mm3dCalibrationWizard source, Mm3dLensPackage package)
        {
            // The package is staged first. The wizard's field and result package are then
            // recorded, and ResultPackage! relies on the wizard already holding that result.
            StageCalibrationPackage(package);
            _nativeNewLensSelections[source] = (source.SessionState.FieldMm, source.ResultPackage!);
        }

        private void OpenParametersCalibration(string lensPath, Mm3dCalibrationTool tool = Mm3dCalibrationTool.Guided)
        {
            try
            {
                var wizard = CreateParametersCalibration(
                    lensPath,
                    tool: tool,
                    nativePresentation: true);
                wizard.Owner = this;
                bool? result = wizard.ShowDialog();
                // The return is handled the same way for every tool.
                AcceptParametersCalibrationReturn(wizard, lensPath, result);
            }
            catch (Exception ex)
            {
                CalibrationStatusText.Text = Mm3dCalibrationErrorText.Format(ex);
            }
        }

        internal void AcceptParametersCalibrationReturn(
            Mm3dCalibrationWizard wizard, string lensPath, bool? result)
        {
            // Remove drops the entry in every case. When the wizard still holds the same field and
            // the same result instance, the new lens was already staged, so nothing more is done.
            if (_nativeNewLensSelections.Remove(wizard, out var selected) &&
                selected.Field == wizard.SessionState.FieldMm &&
                ReferenceEquals(selected.Package, wizard.ResultPackage))
            {
                return;
            }
            _calibrationEditSources.TryGetValue(wizard, out var source);
            // An applied result is staged and saved at once when the wizard returned true, or when
            // it uses native factory geometry. The wizard must also ask for applying and hold a
            // result package.
            if ((result == true || wizard.SessionState.NativeFactoryGeometry) &&
                wizard.ResultApplyRequested && wizard.ResultPackage != null)
            {
                ApplyCalibrationAndSave(wizard.ResultPackage, source);
                return;
            }
            double field = wizard.SessionState.FieldMm;
            // Without an applied result, an edited native working field is kept as a new package
            // exported with that field and only staged. For example, changing 300 to 175 stages a
            // 175 mm package and asks for confirmation. A non-finite or non-positive field, or an
            // empty lens path, stages nothing.
            if (wizard.NativeWorkingFieldEdited &&
                double.IsFinite(field) && field > 0 && !string.IsNullOrWhiteSpace(lensPath))
            {
                var candidateSession = new Mm3dLensAdjustmentSession(
                    lensPath,
                    Path.Combine(AppContext.Current!.LocalAppDataDirectory, "CalibrationCandidates"));
                candidateSession.Geometry.FieldMm = field;
                StageCalibrationPackage(candidateSession.ExportNewPackage(), source);
                CalibrationStatusText.Text = "打标范围已更新；点击确定保存，关闭则保留原配置。";
            }
        }

        internal bool ApplyCalibrationAndSave(Mm3dLensPackage package)
        {
            // Applies without a calibration source, so no area correction is carried over.
            return ApplyCalibrationAndSave(package, null);
        }

        private bool ApplyCalibrationAndSave(Mm3dLensPackage package, ParametersCalibrationSource? source)
        {
            // Staging throws on a changed package before any saving happens. The full
            // TryConfirmSettings then validates, prepares and saves everything pending, not only
            // this package.
            StageCalibrationPackage(package, source);
            bool confirmed = TryConfirmSettings();
            if (confirmed)
                MainWindow.Current?.RefreshNormalThreeDFieldFromRuntimeSettings(
                    true, true);
            return confirmed;
        }

        internal void StageCalibrationPackage(Mm3dLensPackage package)
            => StageCalibrationPackage(package, null);

        private void StageCalibrationPackage(
            Mm3dLensPackage package,
            ParametersCalibrationSource? source)
        {
            ArgumentNullException.ThrowIfNull(package);
            // Re-reading the package from disk and comparing content rejects a file that changed
            // since the caller inspected it.
            var checkedPackage = Mm3dLensPackageService.Inspect(package.LensPath, allowMissingFinalCorForEditing: true);
            RequireSameCalibrationContent(package, checkedPackage);
            CaptureAreaFromUi();
            _settings.SaveFlatIntoCalibrationScene(_editScene);
            // Staging makes the edited scene the optical scene of the draft.
            _settings.OpticalScene = _editScene;
            // Only a source from the same scene carries area correction. The live capture is used
            // when the scene's current field still binds the source's lens and grid hashes;
            // otherwise the correction remembered for those hashes is used. It is then remembered
            // under the new package's hashes.
            if (source is { } original && original.Scene == _editScene)
            {
                var originalScene = _settings.GetCalibrationScene(_editScene);
                string originalLensSha = original.Package.Lens.SourceSha256;
                string originalGridSha = original.Package.Grid.SourceSha256;
                var previousArea = string.Equals(
                    originalScene.GetThreeDLensFileSha256(originalScene.AreaSizeMm), originalLensSha,
                    StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(
                    originalScene.GetThreeDCorrectionFileSha256(originalScene.AreaSizeMm), originalGridSha,
                    StringComparison.OrdinalIgnoreCase)
                    ? originalScene.CaptureAreaCorrection()
                    : originalScene.ReadAreaCorrectionForBinding(originalLensSha, originalGridSha);
                if (previousArea is not null)
                    originalScene.RememberAreaCorrectionForBinding(
                        checkedPackage.Lens.SourceSha256, checkedPackage.Grid.SourceSha256, previousArea);
            }
            // The scene is bound and the optical binding snapshot is set right away, so the draft
            // already shows the new lens. Retention into the profile waits for confirmation.
            Mm3dLensPackageService.StageBinding(_settings, _editScene, checkedPackage, true);
            _settings.GetCalibrationScene(_editScene).ActiveOpticalBinding =
                OpticalLensBindingSnapshot.Create(checkedPackage, null, null, null);
            // The key uses the checked package's own field, so a later package for the same scene
            // and field replaces this one.
            _pendingCalibrationPackages[(_editScene, checkedPackage.PhysicalFieldSizeMm)] = checkedPackage;
            _addedParameterLenses[checkedPackage.LensPath] = checkedPackage;
            // Staging may have changed the edited scene, so the flat fields and the page are
            // reloaded from it.
            _settings.LoadCalibrationSceneIntoFlat(_editScene);
            ApplyAreaToUi();
            RefreshCalibrationPage();
            CalibrationStatusText.Text = CalibrationText.T("ParametersPending");
        }

        private bool TryApplyPendingCalibrationPackages(bool showErrorDialogs)
        {
            try
            {
                // Preparation works on a clone. Only on success does the prepared clone replace
                // the draft.
                var prepared = PreparePendingCalibrationPackages();
                _settings = prepared.Settings;
                _preparedCalibrationField = prepared.OpticalField;
                return true;
            }
            catch (Exception ex)
            {
                string message = Mm3dCalibrationErrorText.Format(ex);
                // With the calibration tab present, the failure is shown on that tab without a
                // dialog.
                if (MainTabs.Items.Contains(CalibrationTab))
                {
                    MainTabs.SelectedItem = CalibrationTab;
                    CalibrationStatusText.Text = message;
                    return false;
                }
                // Without the calibration tab the failure is reported like any other confirmation
                // error.
                return ReportConfirmationFailure(message, Tr.T("Config_SaveFailed"), showErrorDialogs);
            }
        }

        internal (ConfigParametersSettings Settings, double? OpticalField) PreparePendingCalibrationPackages(
            string? profileFolder = null,
            Func<Mm3dLensPackage, string, Mm3dLensPackage>? retain = null)
        {
            // Works on a clone, so _settings is unchanged if any check below throws. The optional
            // folder and retain function let callers choose where and how packages are retained.
            var settings = CloneSettingsDraft(_settings);
            // Covers scenes whose selection changed and scenes whose correction file was
            // validated, each once.
            var selected = _changedCalibrationSelections.Concat(_validatedAreaCorrectionPackages.Keys).Distinct().ToArray();
            foreach (var scene in selected)
            {
                var sceneSettings = settings.GetCalibrationScene(scene);
                // Scenes that do not use a correction file need no lens check.
                if (!sceneSettings.UseCorrectionFile)
                    continue;
                string lensPath = sceneSettings.GetThreeDLensFilePath(sceneSettings.AreaSizeMm);
                // A missing lens is accepted only for a field the scene has never bound, and then
                // the lens preset is cleared. Any other field without a lens blocks saving.
                if (string.IsNullOrWhiteSpace(lensPath))
                {
                    if (!IsUnassignedCalibrationField(sceneSettings, sceneSettings.AreaSizeMm, sceneSettings.CorrectionFilePath))
                        throw new InvalidDataException("The selected physical field has no verified lens package. Select its lens package before saving.");
                    sceneSettings.ClearLensPreset();
                    continue;
                }
                var package = Mm3dLensPackageService.Inspect(lensPath, allowMissingFinalCorForEditing: true);
                package.RequireProductionUse();
                // The scene's field, grid path, lens hash and grid hash must all still match the
                // package on disk. For example, a field of 300 bound to a package that now reports
                // 254 throws.
                if (sceneSettings.AreaSizeMm != package.PhysicalFieldSizeMm ||
                    !string.Equals(sceneSettings.CorrectionFilePath, package.GridPath, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(sceneSettings.GetThreeDLensFileSha256(sceneSettings.AreaSizeMm), package.Lens.SourceSha256, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(sceneSettings.GetThreeDCorrectionFileSha256(sceneSettings.AreaSizeMm), package.Grid.SourceSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The selected lens bundle no longer matches the field, path or recorded hashes.");
                // A package validated earlier for the same field and lens path must still have
                // identical content.
                if (_validatedAreaCorrectionPackages.TryGetValue(scene, out var validated) &&
                    validated.PhysicalFieldSizeMm == sceneSettings.AreaSizeMm &&
                    string.Equals(validated.LensPath, lensPath, StringComparison.OrdinalIgnoreCase))
                    RequireSameCalibrationContent(validated, package);
                sceneSettings.ActiveOpticalBinding?.ValidatePackage(package, true);
                // A scene without a binding and without a legacy preset field gets a fresh binding
                // built from the checked package.
                if (sceneSettings.ActiveOpticalBinding == null && sceneSettings.ActiveLensPresetFieldMm == 0)
                {
                    sceneSettings.ClearLensPreset();
                    sceneSettings.ActiveOpticalBinding = OpticalLensBindingSnapshot.Create(package, null, null, null);
                }
            }
            var ordered = new List<(LaserDeviceType Scene, Mm3dLensPackage Package, bool Optical)>();
            foreach (var pending in _pendingCalibrationPackages)
            {
                var sceneSettings = settings.GetCalibrationScene(pending.Key.Scene);
                // A pending package whose scene now binds another lens at that field is skipped
                // and never retained.
                if (!string.Equals(sceneSettings.GetThreeDLensFilePath(pending.Key.Field), pending.Value.LensPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                var checkedPackage = Mm3dLensPackageService.Inspect(pending.Value.LensPath, allowMissingFinalCorForEditing: true);
                RequireSameCalibrationContent(pending.Value, checkedPackage);
                // A package counts as optical only when its scene uses its correction file at
                // exactly this field with this grid path. Only optical packages must pass the
                // production-use check.
                bool isOptical = sceneSettings.UseCorrectionFile &&
                    sceneSettings.AreaSizeMm == pending.Key.Field &&
                    string.Equals(sceneSettings.CorrectionFilePath, pending.Value.GridPath, StringComparison.OrdinalIgnoreCase);
                if (isOptical)
                    checkedPackage.RequireProductionUse();
                ordered.Add((pending.Key.Scene, checkedPackage, isOptical));
            }
            var ordinaryPackages = new List<Mm3dLensPackage>();
            // Lenses added in this dialog but not pending are still re-checked and retained,
            // without being bound.
            var selectedPaths = new HashSet<string>(ordered.Select(x => x.Package.LensPath), StringComparer.OrdinalIgnoreCase);
            foreach (var added in _addedParameterLenses.Values)
            {
                if (!selectedPaths.Contains(added.LensPath))
                {
                    var checkedPackage = Mm3dLensPackageService.Inspect(added.LensPath, allowMissingFinalCorForEditing: true);
                    RequireSameCalibrationContent(added, checkedPackage);
                    ordinaryPackages.Add(checkedPackage);
                }
            }
            retain ??= Mm3dLensPackageService.RetainFullCalibrationPackage;
            double? optical = null;
            foreach (var item in ordered)
            {
                // Retained copies go to the LensPackages folder of the chosen profile. Each
                // retained copy must have the same content as the checked package before it is
                // bound.
                string profileDirectory = ProfileManager.GetThreeDProfileDirectory(profileFolder);
                var retained = retain(item.Package, Path.Combine(profileDirectory, "LensPackages"));
                RequireSameCalibrationContent(item.Package, retained);
                Mm3dLensPackageService.StageBinding(settings, item.Scene, retained, item.Optical);
                if (item.Optical)
                    settings.GetCalibrationScene(item.Scene).ActiveOpticalBinding =
                        OpticalLensBindingSnapshot.Create(retained, null, null, null);
                // The field of the active scene's optical package is returned for
                // SavePreparedCalibrationField.
                if (item.Optical && item.Scene == settings.ActiveOpticalScene)
                    optical = retained.PhysicalFieldSizeMm;
            }
            foreach (var package in ordinaryPackages)
            {
                string profileDirectory = ProfileManager.GetThreeDProfileDirectory(profileFolder);
                var retained = retain(package, Path.Combine(profileDirectory, "LensPackages"));
                RequireSameCalibrationContent(package, retained);
            }
            // Reloads the clone's flat fields from the edited scene, so they match the bindings
            // staged above.
            settings.LoadCalibrationSceneIntoFlat(_editScene);
            return (settings, optical);
        }

        private static void RequireSameCalibrationContent(Mm3dLensPackage expected, Mm3dLensPackage actual)
        {
            // Compares the field and six hashes: grid, source grid, lens, and the optional STF and
            // focus config, where null on both sides counts as equal. These comparisons are
            // case-sensitive ordinal, unlike the path and hash checks elsewhere that ignore case.
            // A null actual package also throws.
            if (actual == null ||
                actual.PhysicalFieldSizeMm != expected.PhysicalFieldSizeMm ||
                actual.Grid.SourceSha256 != expected.Grid.SourceSha256 ||
                actual.SourceGrid.SourceSha256 != expected.SourceGrid.SourceSha256 ||
                actual.Lens.SourceSha256 != expected.Lens.SourceSha256 ||
                actual.Stf?.SourceSha256 != expected.Stf?.SourceSha256 ||
                actual.FocusConfig?.SourceSha256 != expected.FocusConfig?.SourceSha256)
            {
                throw new InvalidDataException("The source lens bundle changed before applying parameters.");
            }
        }

        private void SavePreparedCalibrationField()
        {
            // Runs only when preparation found an optical package for the active scene. It records
            // the optical calibration of the already prepared draft.
            if (_preparedCalibrationField.HasValue)
                Mm3dLensPackageService.SaveCurrentOpticalSelection(_settings.GetOpticalCalibration(), null);
        }

        // === 应用 ===

        private void ApplyToUi()
        {
            // The area page comes first and the lens-upgrade step last, so the upgrade reads the
            // loaded scene and its status text is not overwritten by the refresh before it.
            ApplyAreaToUi();

            LaserControlView.Load(_settings);

            // The wiring guide is driven by the connected board model and the laser-type suffix of
            // the draft.
            LaserWiringGuideView.Load(
                LaserDeviceState.BoardModelCode,
                LaserSuffixOf(_settings.LaserType));

            PortView.Load(_settings);
            OtherView.Load(_settings);
            RedLightView.Load(_settings);
            RefreshCalibrationPage();
            PrepareDisabledLensUpgrade();
        }

        private void ApplyAreaToUi()
        {
            EnsureSceneComboPopulated();
            // The scene index is set under suppression, so SceneCombo_OnSelectionChanged does not
            // treat it as a user switch.
            _suppressSceneEvents = true;
            SceneCombo.SelectedIndex = Array.IndexOf(_sceneOrder, _editScene);
            _suppressSceneEvents = false;

            _suppressAreaSizeTracking = true;
            try
            {
                // The round-trip "R" format with the invariant culture lets ParseDouble read back
                // exactly the stored value. The finally block clears the suppression flag even
                // when writing throws.
                AreaSizeBox.Text = _settings.AreaSizeMm.ToString("R", CultureInfo.InvariantCulture);
            }
            finally
            {
                _suppressAreaSizeTracking = false;
            }
            // Other values use fixed decimals in the invariant culture, so the parsers read them
            // back regardless of the user's locale.
            OffsetXBox.Text = _settings.OffsetXMm.ToString("F4", CultureInfo.InvariantCulture);
            OffsetYBox.Text = _settings.OffsetYMm.ToString("F4", CultureInfo.InvariantCulture);
            AngleBox.Text = _settings.AngleDeg.ToString("F4", CultureInfo.InvariantCulture);
            UseCorrectionFileCheck.IsChecked = _settings.UseCorrectionFile;
            // 每个幅面只显示自己的独立校正文件路径，切换幅面时不会把旧路径带到新场景。
            _genericCorrectionFilePath = _settings.CorrectionFilePath ?? string.Empty;
            // The box shows the correction path the scene records for this field, or the generic
            // path when the field is not valid.
            _displayedThreeDCorrectionFieldSize = ResolveThreeDCorrectionField(_settings.AreaSizeMm);
            CorrectionFileBox.Text = ResolveCorrectionPathForDisplayedArea(_displayedThreeDCorrectionFieldSize);
            UpdateCorrectionFileToolTip();

            SwapXYCheck.IsChecked = _settings.SwapXY;
            ReverseXCheck.IsChecked = _settings.ReverseX;
            ReverseYCheck.IsChecked = _settings.ReverseY;

            XScaleBox.Text = _settings.XScalePercent.ToString("F6", CultureInfo.InvariantCulture);
            XBarrelBox.Text = _settings.XBarrelCoef.ToString("F6", CultureInfo.InvariantCulture);
            XPincushionBox.Text = _settings.XPincushionCoef.ToString("F6", CultureInfo.InvariantCulture);
            XTrapezoidBox.Text = _settings.XTrapezoidCoef.ToString("F6", CultureInfo.InvariantCulture);

            YScaleBox.Text = _settings.YScalePercent.ToString("F6", CultureInfo.InvariantCulture);
            YBarrelBox.Text = _settings.YBarrelCoef.ToString("F6", CultureInfo.InvariantCulture);
            YPincushionBox.Text = _settings.YPincushionCoef.ToString("F6", CultureInfo.InvariantCulture);
            YTrapezoidBox.Text = _settings.YTrapezoidCoef.ToString("F6", CultureInfo.InvariantCulture);
            XBarrelR4Box.Text = _settings.XBarrelR4Coef.ToString("F6", CultureInfo.InvariantCulture);
            YBarrelR4Box.Text = _settings.YBarrelR4Coef.ToString("F6", CultureInfo.InvariantCulture);

            UseConfigFileCheck.IsChecked = _settings.UseConfigFile;
            ConfigFileBox.Text = _settings.ConfigFilePath ?? string.Empty;

            // Positions 0 and 2 to 6 have their own buttons. Any other value, 1 included, selects
            // the galvo centre.
            switch (_settings.PostProcessPosition)
            {
                case 0:
                    PostRb_NoMove.IsChecked = true;
                    break;
                case 2:
                    PostRb_TopLeft.IsChecked = true;
                    break;
                case 3:
                    PostRb_TopRight.IsChecked = true;
                    break;
                case 4:
                    PostRb_BottomRight.IsChecked = true;
                    break;
                case 5:
                    PostRb_BottomLeft.IsChecked = true;
                    break;
                case 6:
                    PostRb_Custom.IsChecked = true;
                    break;
                default:
                    PostRb_GalvoCenter.IsChecked = true;
                    break;
            }
            PostXBox.Text = _settings.PostProcessX.ToString("F3", CultureInfo.InvariantCulture);
            PostYBox.Text = _settings.PostProcessY.ToString("F3", CultureInfo.InvariantCulture);
        }

        private void CaptureFromUi()
        {
            // The area page is captured and scene presets are checked only when the area tab is
            // part of the dialog.
            if (HasAreaEditor)
            {
                CaptureAreaFromUi();
                _settings.SaveFlatIntoCalibrationScene(_editScene);
                ClearChangedLensPresetDraft();
            }
            // The optics-only editor stops here, so the other settings pages are never saved from
            // it.
            if (_opticsOnlyEditor)
                return;
            LaserControlView.Save(_settings);
            PortView.Save(_settings);
            OtherView.Save(_settings);
            RedLightView.Save(_settings);
        }

        private void ClearChangedLensPresetDraft()
        {
            // With a binding, the preset is cleared when the correction is off, the area differs
            // from the bound field, the grid path differs, or the lens hash for that field
            // differs. For example, a binding for 300 with the area changed to 200 is cleared.
            var scene = _settings.GetCalibrationScene(_editScene);
            var binding = scene.ActiveOpticalBinding;
            if (binding != null)
            {
                if (!scene.UseCorrectionFile || scene.AreaSizeMm != binding.PhysicalFieldMm ||
                    !string.Equals(scene.CorrectionFilePath, binding.GridPath, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(scene.GetThreeDLensFileSha256(binding.PhysicalFieldMm), binding.LensSha256, StringComparison.OrdinalIgnoreCase))
                    scene.ClearLensPreset();
                return;
            }
            // Without a binding, a legacy preset (non-zero field) is checked the same way against
            // its calibration field and source hash.
            if (scene.ActiveLensPresetFieldMm != 0 &&
                (!scene.UseCorrectionFile || scene.AreaSizeMm != scene.ActiveLensPresetCalibrationFieldMm ||
                 !string.Equals(scene.GetThreeDLensFileSha256(scene.ActiveLensPresetCalibrationFieldMm),
                     scene.ActiveLensPresetSourceSha256, StringComparison.OrdinalIgnoreCase)))
                scene.ClearLensPreset();
        }

        private void CaptureAreaFromUi()
        {
            var selectedScene = _settings.GetCalibrationScene(_editScene);
            // Compared with the stored scene set before the flat fields are overwritten; comparing
            // afterwards would always find them equal. The correction path comparison ignores
            // case.
            bool selectionChanged = ParseDouble(AreaSizeBox.Text, _settings.AreaSizeMm) != selectedScene.AreaSizeMm ||
                (UseCorrectionFileCheck.IsChecked == true) != selectedScene.UseCorrectionFile ||
                !string.Equals(CorrectionFileBox.Text ?? string.Empty, selectedScene.CorrectionFilePath, StringComparison.OrdinalIgnoreCase);
            if (selectionChanged)
                _changedCalibrationSelections.Add(_editScene);
            // Text that does not parse keeps the previous value through the ParseDouble fallback.
            _settings.AreaSizeMm = ParseDouble(AreaSizeBox.Text, _settings.AreaSizeMm);
            _settings.OffsetXMm = ParseDouble(OffsetXBox.Text, _settings.OffsetXMm);
            _settings.OffsetYMm = ParseDouble(OffsetYBox.Text, _settings.OffsetYMm);
            _settings.AngleDeg = ParseDouble(AngleBox.Text, _settings.AngleDeg);
            _settings.UseCorrectionFile = UseCorrectionFileCheck.IsChecked == true;
            _settings.CorrectionFilePath = CorrectionFileBox.Text ?? string.Empty;
            _settings.SwapXY = SwapXYCheck.IsChecked == true;
            _settings.ReverseX = ReverseXCheck.IsChecked == true;
            _settings.ReverseY = ReverseYCheck.IsChecked == true;

            _settings.XScalePercent = ParseDouble(XScaleBox.Text, _settings.XScalePercent);
            _settings.XBarrelCoef = ParseDouble(XBarrelBox.Text, _settings.XBarrelCoef);
            _settings.XPincushionCoef = ParseDouble(XPincushionBox.Text, _settings.XPincushionCoef);
            _settings.XTrapezoidCoef = ParseDouble(XTrapezoidBox.Text, _settings.XTrapezoidCoef);

            _settings.YScalePercent = ParseDouble(YScaleBox.Text, _settings.YScalePercent);
            _settings.YBarrelCoef = ParseDouble(YBarrelBox.Text, _settings.YBarrelCoef);
            _settings.YPincushionCoef = ParseDouble(YPincushionBox.Text, _settings.YPincushionCoef);
            _settings.YTrapezoidCoef = ParseDouble(YTrapezoidBox.Text, _settings.YTrapezoidCoef);
            _settings.XBarrelR4Coef = ParseDouble(XBarrelR4Box.Text, _settings.XBarrelR4Coef);
            _settings.YBarrelR4Coef = ParseDouble(YBarrelR4Box.Text, _settings.YBarrelR4Coef);

            _settings.UseConfigFile = UseConfigFileCheck.IsChecked == true;
            _settings.ConfigFilePath = ConfigFileBox.Text ?? string.Empty;

            // With no radio button checked, the previous position stays.
            if (PostRb_NoMove.IsChecked == true)
                _settings.PostProcessPosition = 0;
            else if (PostRb_GalvoCenter.IsChecked == true)
                _settings.PostProcessPosition = 1;
            else if (PostRb_TopLeft.IsChecked == true)
                _settings.PostProcessPosition = 2;
            else if (PostRb_TopRight.IsChecked == true)
                _settings.PostProcessPosition = 3;
            else if (PostRb_BottomRight.IsChecked == true)
                _settings.PostProcessPosition = 4;
            else if (PostRb_BottomLeft.IsChecked == true)
                _settings.PostProcessPosition = 5;
            else if (PostRb_Custom.IsChecked == true)
                _settings.PostProcessPosition = 6;

            _settings.PostProcessX = ParseDouble(PostXBox.Text, _settings.PostProcessX);
            _settings.PostProcessY = ParseDouble(PostYBox.Text, _settings.PostProcessY);
        }

        private void AreaSizeBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressAreaSizeTracking)
                return;
            // The NaN fallback turns unparsable text into a null field in
            // SwitchCorrectionPathForArea.
            double fieldSizeMm = ParseDouble(AreaSizeBox.Text, double.NaN);
            SwitchCorrectionPathForArea(fieldSizeMm);
        }

        private static double? ResolveThreeDCorrectionField(double areaSizeMm)
        {
            // A finite positive area is its own field: 300 gives 300, while 0, -5, NaN and
            // infinity give null.
            if (!double.IsFinite(areaSizeMm) || areaSizeMm <= 0)
                return null;
            return areaSizeMm;
        }

        private string ResolveCorrectionPathForDisplayedArea(double? fieldSizeMm)
        {
            // A valid field shows the path the scene records for it, or an empty string; no field
            // shows the generic path.
            return fieldSizeMm is { } field
                ? _settings.GetCalibrationScene(_editScene).GetThreeDCorrectionFilePath(field) ?? string.Empty
                : _genericCorrectionFilePath ?? string.Empty;
        }

        private void SwitchCorrectionPathForArea(double areaSizeMm)
        {
            double? newField = ResolveThreeDCorrectionField(areaSizeMm);
            // Typing that leaves the resolved field unchanged keeps the box as it is.
            if (newField == _displayedThreeDCorrectionFieldSize)
                return;
            var scene = _settings.GetCalibrationScene(_editScene);
            // The path in the box is saved under the old field, or into the generic slot, before
            // the new one is shown. For example, with 300 showing A.cor and the text changed to
            // "abc", A.cor is remembered for 300 and the generic path appears.
            if (_displayedThreeDCorrectionFieldSize is { } oldField)
                scene.RememberThreeDCorrectionFilePath(oldField, CorrectionFileBox.Text);
            else
                _genericCorrectionFilePath = CorrectionFileBox.Text ?? string.Empty;
            _displayedThreeDCorrectionFieldSize = newField;
            CorrectionFileBox.Text = ResolveCorrectionPathForDisplayedArea(newField);
            UpdateCorrectionFileToolTip();
        }

        private void UpdateCorrectionFileToolTip()
        {
            // The tooltip names the field that the shown path belongs to, or asks for a valid
            // field first.
            CorrectionFileBox.ToolTip = _displayedThreeDCorrectionFieldSize is { } field
                ? $"MM3D SCX/COR: independent {field} mm 65x65 XYZ grid"
                : "请先输入有效的物理幅面；每个镜头文件独立保存。";
        }

        internal static bool TryValidateCc3dArea(CalibrationSet scene, out string? error)
        {
            try
            {
                // The correction object is built only to run its validation on the scene's
                // captured area values and size. Only InvalidDataException and ArgumentException
                // are turned into an error message.
                _ = new Cc3dAreaCorrection(scene.CaptureAreaCorrection(), scene.AreaSizeMm);
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
            {
                error = ex.Message;
                return false;
            }
        }

        internal static ConfigParametersSettings CloneSettingsDraft(ConfigParametersSettings source)
        {
            ArgumentNullException.ThrowIfNull(source);
            var context = new SerializationContext(SerializationScope.Settings);
            // Serializing and deserializing under the settings scope gives an independent copy. A
            // null result throws.
            string json = Serializer.Serialize(source, context);
            return Serializer.Deserialize<ConfigParametersSettings>(json, new SerializationContext(SerializationScope.Settings))
                ?? throw new InvalidDataException("Could not create a parameters draft.");
        }

        /// <summary>保存前验证区域页的所有数值输入。</summary>
        internal bool TryValidateAreaEditor(out string? error)
        {
            // Unlike ParseDouble, this check rejects text that does not parse or is not finite
            // instead of falling back, and names the first failing field. It checks numbers only,
            // not ranges or paths.
            var checks = new[]
            {
                ("区域尺寸", AreaSizeBox),
                ("偏移 X", OffsetXBox), ("偏移 Y", OffsetYBox), ("角度", AngleBox),
                ("X 比例", XScaleBox), ("Y 比例", YScaleBox),
                ("X 桶形", XBarrelBox), ("Y 桶形", YBarrelBox),
                ("X 平行四边形", XPincushionBox), ("Y 平行四边形", YPincushionBox),
                ("X 梯形", XTrapezoidBox), ("Y 梯形", YTrapezoidBox),
                ("X 高阶畸变", XBarrelR4Box), ("Y 高阶畸变", YBarrelR4Box),
                ("结束位置 X", PostXBox), ("结束位置 Y", PostYBox)
            };
            foreach (var check in checks)
            {
                if (!double.TryParse(check.Item2.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ||
                    !double.IsFinite(v))
                {
                    error = check.Item1 + " 请输入有效数值，当前内容不会被静默替换为旧参数。";
                    return false;
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// True whenever the area tab is still in Items, whether visible or collapsed.
        /// </summary>
        private bool HasAreaEditor => MainTabs.Items.Contains(LegacyAreaTab);

        private void EnsureSceneComboPopulated()
        {
            // Fills the combo only when its item count differs from the scene count, which here
            // means the first call.
            if (SceneCombo.Items.Count == _sceneOrder.Length)
                return;
            _suppressSceneEvents = true;
            SceneCombo.Items.Clear();
            foreach (var label in SceneLabels())
                SceneCombo.Items.Add(label);
            _suppressSceneEvents = false;
        }

        private void SceneCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores programmatic changes, indexes out of range, and re-selection of the same
            // scene.
            if (_suppressSceneEvents) return;
            int idx = SceneCombo.SelectedIndex;
            if (idx < 0 || idx >= _sceneOrder.Length) return;
            var next = _sceneOrder[idx];
            if (next == _editScene) return;
            // The old scene must be captured and saved before _editScene changes. Otherwise the
            // page values would be saved into the newly selected scene.
            CaptureAreaFromUi();
            _settings.SaveFlatIntoCalibrationScene(_editScene);
            ClearChangedLensPresetDraft();
            _editScene = next;
            _settings.LoadCalibrationSceneIntoFlat(_editScene);
            ApplyAreaToUi();
            RefreshCalibrationPage();
            PrepareDisabledLensUpgrade();
        }

        private void OpenLensTab_OnClick(object sender, RoutedEventArgs e)
        {
            // Does nothing while the laser operation launch gate is held.
            if (LaserOperationLaunchGate.IsHeld)
                return;
            var dlg = new LensSettingsDialog { Owner = this };
            dlg.ShowDialog();
            // After the lens dialog closes the draft is reloaded from storage, so unconfirmed
            // edits on the pages are replaced.
            LoadSettings();
        }

        private void MainTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events bubble up from controls inside the tabs. Only changes raised by
            // MainTabs itself are handled.
            if (!ReferenceEquals(e.Source, MainTabs))
                return;
            if (_settings is not null && MainTabs.SelectedItem == CalibrationTab)
            {
                // Entering the calibration tab first writes the page into the scene, so the lens
                // list reflects the current field.
                CaptureAreaFromUi();
                _settings.SaveFlatIntoCalibrationScene(_editScene);
                ClearChangedLensPresetDraft();
                RefreshCalibrationPage();
                return;
            }
            if (_settings is null || MainTabs.SelectedItem != WiringGuideTab)
                return;
            // 激光控制页里用户可能临时调整板型 / 主机：切到接线角标时
            // 把编辑中的 _settings 采集一次，再用最新状态驱动接线角标。
            LaserControlView.Save(_settings);
            // Reloads the guide from the laser control values just saved into the draft.
            LaserWiringGuideView.Load(
                LaserDeviceState.BoardModelCode,
                LaserSuffixOf(_settings.LaserType));
        }

        private static string LaserSuffixOf(LaserDeviceType type)
            => type switch
            {
                LaserDeviceType.CO2 => "CO2",
                LaserDeviceType.YAG => "UV",
                LaserDeviceType.UV => "UV",
                _ => "Fiber"
            };

        private static double ParseDouble(string text, double fallback)
        {
            // Parses with the invariant culture. "1,5" does not parse, and "NaN" parses but is not
            // finite, so both return the fallback.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return fallback;
            return double.IsFinite(v) ? v : fallback;
        }

        private void BrowseCorrectionFile_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "MM3D XYZ correction grid",
                Filter = "MM3D XYZ grid (*.scx;*.cor)|*.scx;*.cor|SCX (*.scx)|*.scx|COR (*.cor)|*.cor|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (!string.IsNullOrEmpty(CorrectionFileBox.Text))
                dlg.FileName = CorrectionFileBox.Text;
            if (dlg.ShowDialog(this) == true)
            {
                // An invalid or mismatched file leaves the previous path and checkbox unchanged. A
                // successful check also shows the grid summary.
                if (!TryValidateCorrectionFile(dlg.FileName, showSuccess: true))
                    return; // 不能替换已有路径，也不能默默激活一个未校验/不可运行的文件。

                CorrectionFileBox.Text = dlg.FileName;
                UseCorrectionFileCheck.IsChecked = true;
            }
        }

        private void BrowseConfigFile_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Config file",
                Filter = "Config (*.cfg;*.ini)|*.cfg;*.ini|All files (*.*)|*.*",
                CheckFileExists = true
            };
            // Config files are taken as chosen, without validation.
            if (!string.IsNullOrEmpty(ConfigFileBox.Text))
                dlg.FileName = ConfigFileBox.Text;
            if (dlg.ShowDialog(this) == true)
            {
                ConfigFileBox.Text = dlg.FileName;
            }
        }

        internal static SaveFileDialog CreateConfigSaveDialog(string? configuredPath)
        {
            // Only the file stem is kept, and the extension becomes .cfg. For example, "head1.ini"
            // suggests "head1.cfg", while an empty stem or one with invalid characters suggests
            // "default.cfg".
            string stem = Path.GetFileNameWithoutExtension(configuredPath?.Trim() ?? string.Empty);
            if (string.IsNullOrWhiteSpace(stem) || stem.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                stem = "default";

            return new SaveFileDialog
            {
                Title = Tr.T("CfgParam_SaveAs"),
                FileName = stem + ".cfg",
                Filter = "Config (*.cfg)|*.cfg|All files (*.*)|*.*",
                DefaultExt = ".cfg"
            };
        }

        private void SaveAs_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = CreateConfigSaveDialog(ConfigFileBox.Text);
            if (dlg.ShowDialog(this) != true)
                return;

            // 同 OK：把 UI 状态采集起来，写到用户选定的 .cfg 文件。
            CaptureFromUi();
            try
            {
                string json = Serializer.Serialize(
                    _settings, new SerializationContext(SerializationScope.Settings));
                if (string.IsNullOrEmpty(json))
                {
                    MessageBox.Show(this, Tr.T("Config_SerializeEmpty"),
                        Tr.T("Config_SaveFailed"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The JSON is formatted and written as UTF-8. Any exception is reported in an
                // error dialog.
                File.WriteAllText(dlg.FileName, Serializer.Format(json), System.Text.Encoding.UTF8);
                // 记录新路径到 UI；下次点击 OK 不会重复写到老位置。
                ConfigFileBox.Text = dlg.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, string.Format(Tr.T("Config_WriteFailed"),
                    OperatorErrorText.Format(ex, null)),
                    Tr.T("Config_SaveFailed"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ComputeRecommended_OnClick(object sender, RoutedEventArgs e)
        {
            // Pages are captured first, so the recommendation starts from the current values.
            CaptureFromUi();
            var dlg = new RecommendedValuesDialog(
                _settings.ToCalibrationParams(_editScene))
                { Owner = this };

            if (dlg.ShowDialog() != true || dlg.Recommended == null)
                return;

            var rec = dlg.Recommended.Value;
            // Only the eight scale and distortion boxes are filled. They reach the draft at the
            // next capture.
            XScaleBox.Text = rec.ScaleXPercent.ToString("F6", CultureInfo.InvariantCulture);
            XBarrelBox.Text = rec.BucketX.ToString("F6", CultureInfo.InvariantCulture);
            XPincushionBox.Text = rec.PrrlX.ToString("F6", CultureInfo.InvariantCulture);
            XTrapezoidBox.Text = rec.TrapeX.ToString("F6", CultureInfo.InvariantCulture);

            YScaleBox.Text = rec.ScaleYPercent.ToString("F6", CultureInfo.InvariantCulture);
            YBarrelBox.Text = rec.BucketY.ToString("F6", CultureInfo.InvariantCulture);
            YPincushionBox.Text = rec.PrrlY.ToString("F6", CultureInfo.InvariantCulture);
            YTrapezoidBox.Text = rec.TrapeY.ToString("F6", CultureInfo.InvariantCulture);
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The window closes only after a successful confirmation.
            if (!TryConfirmSettings())
                return;
            DialogResult = true;
            Close();
        }

        internal bool TryConfirmSettings()
            => TryConfirmSettings(showErrorDialogs: true);

        internal bool TryConfirmSettings(bool showErrorDialogs)
        {
            // The optics-only editor refuses to save while the multi-head workspace is busy.
            if (_opticsOnlyEditor && MainWindow.IsMultiHeadWorkspaceBusy)
            {
                return ReportConfirmationFailure(Tr.T("MultiHeadDock_Busy"),
                    Tr.T("Config_SaveFailed"), showErrorDialogs);
            }
            // A pinned target must still match the current board. _editorCurrentBoard! relies on
            // PinToBoard setting both fields together.
            string? targetProblem = _pinnedBoardTarget?.FailureReason(_editorCurrentBoard!());
            if (targetProblem != null)
            {
                return ReportConfirmationFailure(targetProblem, Tr.T("Config_SaveFailed"), showErrorDialogs);
            }
            if (HasAreaEditor)
            {
                if (!TryValidateAreaEditor(out string? invalidValue))
                {
                    return ReportConfirmationFailure(invalidValue!, Tr.T("Config_ParamOutOfRange"), showErrorDialogs);
                }
                // An empty box on a field the scene has never bound is being cleared, not
                // assigned, so file validation is skipped for it.
                bool reassigningStaleField = _displayedThreeDCorrectionFieldSize is double field &&
                    IsUnassignedCalibrationField(_settings.GetCalibrationScene(_editScene), field, CorrectionFileBox.Text);
                if (UseCorrectionFileCheck.IsChecked == true && !reassigningStaleField &&
                    !TryValidateCorrectionFile(CorrectionFileBox.Text ?? string.Empty, showSuccess: false, showErrorDialogs: showErrorDialogs))
                    return false;
            }

            // Capture happens only after the strict text checks, so the fallback parsing cannot
            // hide an invalid entry.
            CaptureFromUi();
            if (HasAreaEditor && !TryValidateCc3dArea(_settings.GetCalibrationScene(_editScene), out var areaError))
            {
                return ReportConfirmationFailure(
                    string.Format(Tr.T("Config_SceneErrorPrefix"), SceneLabels()[Array.IndexOf(_sceneOrder, _editScene)])
                        + System.Environment.NewLine + areaError,
                    Tr.T("Config_ParamOutOfRange"), showErrorDialogs);
            }
            // Port and speed checks apply only to the full editor. For example, a maximum speed of
            // 10 with a minimum of 20 fails.
            if (!_opticsOnlyEditor && !PortView.TryValidate(_settings, out List<string> issues))
            {
                return ReportConfirmationFailure(string.Join(System.Environment.NewLine, issues),
                    Tr.T("Config_PortParamError"), showErrorDialogs);
            }
            if (!_opticsOnlyEditor && _settings.MaxSpeedMmPerS <= 0)
            {
                return ReportConfirmationFailure(Tr.T("Config_MaxSpeedPositive"), Tr.T("Config_ParamError"), showErrorDialogs);
            }
            if (!_opticsOnlyEditor && _settings.MinSpeedMmPerS <= 0)
            {
                return ReportConfirmationFailure(Tr.T("Config_MinSpeedPositive"), Tr.T("Config_ParamError"), showErrorDialogs);
            }
            if (!_opticsOnlyEditor && _settings.MaxSpeedMmPerS < _settings.MinSpeedMmPerS)
            {
                return ReportConfirmationFailure(Tr.T("Config_MaxLessThanMin"), Tr.T("Config_ParamError"), showErrorDialogs);
            }

            // Kept to restore the draft if saving throws, because the call below replaces
            // _settings with the prepared clone.
            var committedSettings = _settings;
            if (!TryApplyPendingCalibrationPackages(showErrorDialogs))
                return false;
            try
            {
                // Saving goes to the callback, then to the pinned board's stable-id store, and
                // otherwise to the active board's user settings.
                if (_saveEditorSettings != null)
                    _saveEditorSettings(_settings);
                else if (_pinnedBoardTarget != null)
                {
                    _pinnedBoardTarget.Save(_settings, _editorCurrentBoard!,
                        (settings, stableId) => CalibrationSettingsPersistence.SaveForStableId(
                            AppContext.Current!.CalibrationDataDirectory, settings, stableId));
                }
                else
                    PersistUserSettings(_settings);
            }
            catch (Exception ex)
            {
                _settings = committedSettings;
                _preparedCalibrationField = null;
                bool reported = ReportConfirmationFailure(
                    string.Format(Tr.T("Config_WriteFailed"), OperatorErrorText.Format(ex, null)),
                    Tr.T("Config_SaveFailed"), showErrorDialogs);
                // With pending packages, the calibration tab shows whether recovery is needed
                // (AggregateException) or the save simply failed.
                if (_pendingCalibrationPackages.Count > 0)
                {
                    CalibrationStatusText.Text = CalibrationText.T(ex is AggregateException
                        ? "ParametersRecoveryRequired" : "ParametersSaveFailed");
                    MainTabs.SelectedItem = CalibrationTab;
                }
                return reported;
            }
            try
            {
                // The hardware apply is skipped for callback editors and for pinned targets that
                // no longer match. The area editor forces a correction download, and a pinned
                // target's own service is used when there is one.
                if (_saveEditorSettings == null &&
                    (_pinnedBoardTarget == null || _pinnedBoardTarget.FailureReason(_editorCurrentBoard!()) == null))
                    ApplyAndPersistSettingsCore(_settings, alreadyPersisted: true,
                        forceCorrectionDownload: HasAreaEditor, targetService: _pinnedBoardTarget?.Board.Service);
            }
            catch (Exception ex)
            {
                return ReportConfirmationFailure(OperatorErrorText.Format(ex, null),
                    Tr.T("Config_SaveFailed"), showErrorDialogs);
            }
            // Recorded only after saving and applying succeeded.
            SavePreparedCalibrationField();

            return true;
        }

        private static bool IsUnassignedCalibrationField(
            CalibrationSet scene, double field, string? displayedCorrectionPath)
            => double.IsFinite(field) && field > 0 &&
               string.IsNullOrWhiteSpace(displayedCorrectionPath) &&
               string.IsNullOrWhiteSpace(scene.GetThreeDCorrectionFilePath(field)) &&
               string.IsNullOrWhiteSpace(scene.GetThreeDLensFilePath(field)) &&
               string.IsNullOrWhiteSpace(scene.GetThreeDCorrectionFileSha256(field)) &&
               string.IsNullOrWhiteSpace(scene.GetThreeDLensFileSha256(field)) &&
               (scene.ActiveOpticalBinding == null || scene.ActiveOpticalBinding.PhysicalFieldMm != field);

        private bool ReportConfirmationFailure(string message, string title, bool showErrorDialogs)
        {
            // The status text is always set and the dialog is optional. The method always returns
            // false, so callers can return its result directly.
            CalibrationStatusText.Text = message;
            if (showErrorDialogs)
                MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// 验证 MM3D XYZ 文件及其同名镜头清单，再记录其 SHA-256；
        /// 用户尚未明确接受前，全局校正指针保持不变。
        /// </summary>
        private bool TryValidateCorrectionFile(string path, bool showSuccess, bool showErrorDialogs = true)
        {
            // Parse issues are joined into one message. A plain text table yields no grid.
            if (!CorrectionFileParser.TryParse(path, out _, out _, out _, out _, out Mm3dCorGrid? grid, out List<string> issues))
            {
                return ReportConfirmationFailure("校正文件无效：" + System.Environment.NewLine + string.Join(System.Environment.NewLine, issues), "COR 校正文件", showErrorDialogs);
            }
            // With a valid 3D field only a binary XYZ grid is accepted. Without a field, any file
            // that parses is accepted and nothing is bound.
            if (_displayedThreeDCorrectionFieldSize.HasValue && grid is null)
            {
                return ReportConfirmationFailure(
                    $"{_displayedThreeDCorrectionFieldSize.Value} mm 的 3D 镜头幅面只能选择 MM3D SCX/COR 65×65 XYZ 二进制网格；旧文本 1-D 校正表不能提供 3D 聚焦轴补偿。",
                    "3D COR 校正文件", showErrorDialogs);
            }
            if (_displayedThreeDCorrectionFieldSize.HasValue && grid is not null)
            {
                // The lens manifest next to the grid must exist, be fit for production use, and
                // select exactly this grid for the displayed field.
                string lensPath = Mm3dLensConfigParser.GetSiblingLensPath(path);
                string lensHash;
                try
                {
                    if (!File.Exists(lensPath))
                        throw new InvalidDataException("缺少同名镜头清单 " + Path.GetFileName(lensPath) + "；无法确认物理幅面以及应选择 SCX 还是 COR。");
                    var lensConfig = Mm3dLensConfigParser.Load(lensPath);
                    lensConfig.RequireProductionUse();
                    lensConfig.ValidateDeviceGridSelection(path, _displayedThreeDCorrectionFieldSize.Value);
                    lensHash = lensConfig.SourceSha256;

                    var package = Mm3dLensPackageService.Inspect(lensPath, allowMissingFinalCorForEditing: true);
                    package.RequireProductionUse();
                    // The grid read through the package must have the same hash as the one just
                    // parsed.
                    if (package.Grid.SourceSha256 != grid.SourceSha256)
                        throw new InvalidDataException("The selected COR changed while its lens bundle was being validated.");

                    var scene = _settings.GetCalibrationScene(_editScene);
                    double activeField = _displayedThreeDCorrectionFieldSize.Value;
                    // Re-choosing the path already recorded for this field requires the recorded
                    // hashes, when present, to still match.
                    if (string.Equals(scene.GetThreeDCorrectionFilePath(activeField), path, StringComparison.OrdinalIgnoreCase))
                    {
                        string? previousGridHash = scene.GetThreeDCorrectionFileSha256(activeField);
                        string? previousLensHash = scene.GetThreeDLensFileSha256(activeField);
                        if ((!string.IsNullOrEmpty(previousGridHash) &&
                                !string.Equals(previousGridHash, package.Grid.SourceSha256, StringComparison.OrdinalIgnoreCase)) ||
                            (!string.IsNullOrEmpty(previousLensHash) &&
                                !string.Equals(previousLensHash, package.Lens.SourceSha256, StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidDataException("The previously selected lens or COR changed. Select the intended lens package again.");
                    }

                    var opticalBinding = scene.ActiveOpticalBinding;
                    if (opticalBinding is not null &&
                        opticalBinding.PhysicalFieldMm == activeField &&
                        string.Equals(opticalBinding.GridPath, path, StringComparison.OrdinalIgnoreCase))
                        opticalBinding.ValidatePackage(package, true);
                    // The package is compared with the last one validated for this scene and then
                    // becomes the new reference.
                    if (_validatedAreaCorrectionPackages.TryGetValue(_editScene, out var previousPackage) &&
                        previousPackage.PhysicalFieldSizeMm == package.PhysicalFieldSizeMm &&
                        string.Equals(previousPackage.LensPath, package.LensPath, StringComparison.OrdinalIgnoreCase))
                        RequireSameCalibrationContent(previousPackage, package);
                    _validatedAreaCorrectionPackages[_editScene] = package;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException
                                               or UnauthorizedAccessException or NotSupportedException
                                               or System.Security.SecurityException or InvalidOperationException)
                {
                    return ReportConfirmationFailure(
                        "MM3D 镜头清单与所选 XYZ 网格不匹配：" + System.Environment.NewLine + OperatorErrorText.Format(ex, null),
                        "3D SCX/COR 校正文件", showErrorDialogs);
                }
                // Stage only after the lens proves it owns this exact COR.
                _settings.GetCalibrationScene(_editScene).RememberThreeDCorrectionFileBinding(
                    _displayedThreeDCorrectionFieldSize.Value,
                    path,
                    grid.SourceSha256,
                    lensHash,
                    lensPath);
            }

            // The success message appears only when asked for and only for a binary grid.
            if (showSuccess && grid is not null)
            {
                MessageBox.Show(this,
                    "已识别 MM3D SCX/COR XYZ 网格：65×65，2D 使用 XY，3D 使用 XYZ。" + System.Environment.NewLine +
                    "Z 校正：" + (grid.HasZ ? "有" : "无") + "，SHA-256：" + grid.SourceSha256,
                    "COR 校正文件", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return true;
        }

        /// <summary>
        /// 工作区幅面是导入/显示、加载与打标范围判定的共同运行时状态。
        /// 确认参数成功或启动时恢复配置后都使用这个快照，避免两个来源的值不一致。
        /// </summary>
        internal static bool SynchronizeWorkspaceSizeFromArea(Core.Workspace? workspace, double areaSizeMm)
        {
            // The workspace limit is made square at the area size. The method returns true only
            // when it actually changed; 300 against an existing 300 × 300 gives false.
            if (workspace is null || !double.IsFinite(areaSizeMm) || areaSizeMm <= 0)
                return false;
            if (workspace.LimitRectWidth == areaSizeMm && workspace.LimitRectHeight == areaSizeMm)
                return false;
            workspace.LimitRectWidth = areaSizeMm;
            workspace.LimitRectHeight = areaSizeMm;
            return true;
        }

        internal static bool SynchronizeWorkspaceSizeFromSettings(Core.Workspace? workspace, ConfigParametersSettings? settings)
        {
            if (settings is null)
                return false;
            // Uses the optical calibration's processing field. The multi-head layout is
            // synchronized in every case, because it is the left operand of the OR.
            var optical = settings.GetOpticalCalibration();
            bool sceneChanged = SynchronizeWorkspaceSizeFromArea(workspace, optical.ProcessingFieldSizeMm);
            var store = MultiHeadLayoutStore.Load();
            return MultiHeadLayoutStore.SynchronizeWorkspace(workspace, store, optical.ProcessingFieldSizeMm)
                || sceneChanged;
        }

        internal static bool SynchronizeWorkspaceSizeFromPersistedSettings(Core.Workspace? workspace)
        {
            // Any failure to load or resolve the stored settings gives false instead of throwing.
            try
            {
                var settings = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(_SettingsKey);
                return SynchronizeWorkspaceSizeFromSettings(workspace, ConfigParametersSettingsExtensions.ResolveRuntimeSettings(settings));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 只保存本机硬件设置，不触碰板卡也不修改工作区。
        /// </summary>
        internal static void PersistUserSettings(ConfigParametersSettings settings)
        {
            // Saves for the board that is active at the time of the call.
            PersistUserSettingsForBoard(settings, global::TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.BoardManager.ActiveBoard);
        }

        internal static void PersistUserSettingsForBoard(
            ConfigParametersSettings settings, LaserBoardConnection board)
        {
            // The optical scene is ensured before saving. Without an application context the
            // method throws.
            settings.EnsureOpticalScene();
            var context = AppContext.Current ?? throw new InvalidOperationException("No application settings store is available.");
            CalibrationSettingsPersistence.Save(context.CalibrationDataDirectory, settings, board);
        }

        /// <summary>成功路径的参数 Apply：保存用户配置并下发 SDK。</summary>
        internal static void ApplyAndPersistUserSettings(ConfigParametersSettings settings)
        {
            // Saves first, then applies without saving again, always forcing a correction
            // download.
            PersistUserSettings(settings);
            ApplyAndPersistSettingsCore(settings, alreadyPersisted: true, forceCorrectionDownload: true);
        }

        internal static void ApplyPersistedOptionsSettings(
            ConfigParametersSettings settings,
            LaserBoardConnection board,
            bool forceCorrectionDownload = true)
        {
            // Nothing is saved here. The hardware is written only when the board has a service,
            // and apply exceptions propagate.
            ReliefOpticalFocusHost.Current?.Invalidate();
            MultiFileMarkManager.NotifyHardwareConfigurationApplied();
            ConfigParametersSettingsExtensions.SyncLaserUiState(settings);
            if (board?.Service != null)
            {
                ConfigParametersSettingsExtensions.ApplyToHardwareService(
                    settings, board.Service, forceCorrectionDownload);
            }
            MainWindow.Current?.RefreshNormalThreeDFieldFromRuntimeSettings(
                false, false);
        }

        /// <summary>
        /// 成功路径的参数 Apply：保存用户配置、同步运行时工作区并下发 SDK。
        /// </summary>
        internal static void ApplyAndPersistSettings(ConfigParametersSettings settings)
        {
            // Saves and applies in one call, with no forced correction download.
            ApplyAndPersistSettingsCore(settings, alreadyPersisted: false);
        }

        private static void ApplyAndPersistSettingsCore(
            ConfigParametersSettings settings, bool alreadyPersisted, bool forceCorrectionDownload = false,
            global::TELVIBEX.Laser.Protocol.ILaserHardwareService? targetService = null)
        {
            // The focus host is invalidated even when settings is null.
            ReliefOpticalFocusHost.Current?.Invalidate();
            if (settings == null)
                return;
            settings.EnsureOpticalScene();
            MultiFileMarkManager.NotifyHardwareConfigurationApplied();

            // When not saved yet, the settings go to local storage and the active board's profile.
            // A failure there is ignored, so the apply still runs.
            if (!alreadyPersisted)
            {
                try
                {
                    AppContext.Current?.SaveLocalSettings(_SettingsKey, settings);

                    BoardConfigProfileStore.Save(LaserHardwareServiceFactory.BoardManager.ActiveBoard, settings);
                }
                catch
                {
                    // 配置持久失败不阻断本次参数下发
                }
            }

            ConfigParametersSettingsExtensions.SyncLaserUiState(settings);
            // The workspace is resized from the optical field before the hardware apply.
            SynchronizeWorkspaceSizeFromSettings(InteractiveContext.Current?.WorkspaceController?.Workspace, settings);

            var service = targetService ?? global::TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance;
            try
            {
                ConfigParametersSettingsExtensions.ApplyToHardwareService(settings, service, forceCorrectionDownload);
            }
            catch (Exception ex)
            {
                // Only SOLROVIA write failures are raised. For other services the failure is
                // swallowed.
                if (service is SOLROVIALaserHardwareService)
                    throw new InvalidOperationException("参数已保存，但镜头档尚未确认写入板卡："
                        + ex.Message, ex);
            }
        }

        // === 关闭 ===

        /// <summary>
        /// 创建只保留「激光控制参数」与接线指南 Tab 的简化对话框窗口，
        /// 供设置面板当前模块的「参数设置」按钮调用。
        /// </summary>
        public static System.Windows.Window CreateLaserControlOnlyDialog()
        {
            // Starts from the full layout, then keeps only the laser control and wiring guide
            // tabs.
            var dlg = new ConfigParametersDialog();
            dlg.KeepOnlyLaserControlTab();
            dlg.Title = global::TELVIBEX.Resources.Localization.Tr.T("CfgParam_Tab_LaserControl");
            return dlg;
        }

        /// <summary>激光系统设置每个模块只保留本板卡的一页参数，并绑定该页加载时的板身份。</summary>
        internal void PinToBoard(
            LaserBoardConnection board,
            Func<LaserBoardConnection?> current)
        {
            // The target keeps the board identity loaded here, and the delegate supplies the
            // current board for each later comparison.
            _pinnedBoardTarget = new(board);
            _editorCurrentBoard = current ?? throw new ArgumentNullException(nameof(current));
            ConfigureOpticsOnlyEditor(showHeadDirection: true);
        }

        /// <summary>
        /// When set, confirmation is refused while FailureReason reports a problem, and saving goes
        /// through the target.
        /// </summary>
        private PinnedBoardEditorTarget? _pinnedBoardTarget;
        private Func<LaserBoardConnection?>? _editorCurrentBoard;
        private readonly ConfigParametersSettings? _initialEditorSettings;
        private readonly Action<ConfigParametersSettings>? _saveEditorSettings;
        /// <summary>
        /// Set by ConfigureOpticsOnlyEditor. Capture then stops after the area page, and the port
        /// and speed checks are skipped.
        /// </summary>
        private bool _opticsOnlyEditor;

        private void ConfigureOpticsOnlyEditor(bool showHeadDirection)
        {
            _opticsOnlyEditor = true;
            // The other tabs are collapsed rather than removed, so HasAreaEditor stays true.
            foreach (TabItem tab in MainTabs.Items)
                tab.Visibility = ReferenceEquals(tab, LegacyAreaTab) ? Visibility.Visible : Visibility.Collapsed;
            HeadDirectionRow.Visibility = showHeadDirection ? Visibility.Visible : Visibility.Collapsed;
            LegacyAreaTab.Header = CalibrationText.T("QuickAdjustment");
            MainTabs.SelectedItem = LegacyAreaTab;
        }

        /// <summary>把除「激光控制」和接线指南以外的所有 Tab
        /// 从 TabControl.Items 中移除，以简化对话框。</summary>
        private void KeepOnlyLaserControlTab()
        {
            // Iterates backwards, so RemoveAt does not shift items that have not been visited yet.
            for (int i = MainTabs.Items.Count - 1; i >= 0; i--)
            {
                object item = MainTabs.Items[i];
                if (!ReferenceEquals(item, LaserControlTab) && !ReferenceEquals(item, WiringGuideTab))
                    MainTabs.Items.RemoveAt(i);
            }
            // 切换到保留的激光控制 Tab，避免因原 SelectedItem 被移除而空白
            MainTabs.SelectedItem = LaserControlTab;
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Returns false without saving. Staged packages and other draft edits stay in this
            // instance only.
            DialogResult = false;
            Close();
        }

        internal void OpenLaserAlarmPortDialog()
        {
            // The dialog receives the draft itself, not a clone.
            var dlg = new LaserAlarmPortDialog(_settings) { Owner = this };
            dlg.ShowDialog();
        }

        // ------------------ X/Y 比例等级 "高级" 按钮处理 ------------------

        private void XScaleAdv_OnClick(object sender, RoutedEventArgs e)
        {
            // The X and Y buttons share OpenScaleAdv.
            OpenScaleAdv(isX: true);
        }

        private void YScaleAdv_OnClick(object sender, RoutedEventArgs e)
        {
            OpenScaleAdv(isX: false);
        }

        private void OpenScaleAdv(bool isX)
        {
            var box = isX ? XScaleBox : YScaleBox;
            // A box that does not parse starts the dialog at 100. A confirmed value is written
            // back with six decimals, and it reaches the draft at the next capture.
            double oldValue = double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? parsed : 100.0;
            var dlg = new ScaleAdvancedDialog(isX ? "X" : "Y", oldValue)
            {
                Owner = this
            };
            if (dlg.ShowDialog() == true)
            {
                box.Text = dlg.NewScalePercent.ToString("F6", CultureInfo.InvariantCulture);
            }
        }

    }
}
