/*
 * Holds the process-wide application context that Initialize builds once from the parsed command
 * line and publishes through Current. The sandbox flag redirects pen, laser-profile,
 * extension-axis and user-data folders under a per-process root, and hardware use is gated on the
 * same flags. Local settings are serialized to text files under the per-user data root. Four
 * shape-default types are read strictly, and other settings are read leniently. The background UI
 * test members forward to App and the main window's docking host. Most of them return -1, null or
 * false unless background UI testing or UI pipeline testing is enabled. Initialize must run before
 * Current or any instance member is used.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Tools;
using TELVIBEX.Interaction.Tools.Laser;
using Body = TELVIBEX.Core.Topology.Body;
using Localization = TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// The constructor is private, so Initialize is the path that creates an instance here and stores
/// it in Current.
/// </summary>
public class AppContext : InteractiveContext
{
    /// <summary>
    /// Stays null until Initialize runs, despite the non-nullable type, so reading it earlier
    /// yields null.
    /// </summary>
    public static AppContext Current { get; private set; } = null!;

    /// <summary>
    /// Reads false before Initialize has set CommandLine.
    /// </summary>
    public static bool IsInSandbox => CommandLine?.EnableSandbox ?? false;

    internal static bool HardwareAccessAllowed =>
        CanUseHardware(CommandLine, Core.Diagnostics.MarkPipelineTimingLog.IsHardwareDarkRun);

    /// <summary>
    /// Traced cases: a null command line gives false, and DisableHardware gives false. A sandbox
    /// run without a hardware dark run gives false, while a sandbox run during a dark run gives
    /// true. A run with neither flag gives true.
    /// </summary>
    internal static bool CanUseHardware(CommandLine? commandLine, bool hardwareDarkRun)
    {
        return commandLine is not null &&
            !commandLine.DisableHardware && (!commandLine.EnableSandbox || hardwareDarkRun);
    }

    public static CommandLine? CommandLine { get; private set; }

    /// <summary>
    /// These App forwarders do not check the test flags themselves, unlike the diagnostics further
    /// down.
    /// </summary>
    public bool SuppressBackgroundUiTestWindow(long nativeWindowHandle)
    {
        return App.SuppressBackgroundUiTestWindow(nativeWindowHandle);
    }

    /// <summary>
    /// True only in a test mode when the main window is shown without activation, kept out of the
    /// taskbar and made nearly transparent. For example, opacity 0.005 counts, but 0.0 and 0.02 do
    /// not.
    /// </summary>
    public bool BackgroundUiTestMainWindowSuppressed
    {
        get
        {
            if (CommandLine?.EnableBackgroundUiTest is not true &&
                CommandLine?.EnableUiPipelineTest is not true)
                return false;
            var window = Application.Current?.MainWindow;
            return window is not null &&
                   !window.ShowActivated &&
                   !window.ShowInTaskbar &&
                   window.Opacity > 0.0 &&
                   window.Opacity <= 0.01;
        }
    }

    public bool CommitBackgroundUiTestElementValue(string automationId)
    {
        return App.CommitBackgroundUiTestElementValue(automationId);
    }

    public bool PressBackgroundUiTestElementEnter(string automationId)
    {
        return App.PressBackgroundUiTestElementEnter(automationId);
    }

    public bool RouteBackgroundUiTestElementEnter(string automationId)
    {
        return App.RouteBackgroundUiTestElementEnter(automationId);
    }

    public bool RefreshBackgroundUiTestCommands()
    {
        return App.RefreshBackgroundUiTestCommands();
    }

    /// <summary>
    /// Reports, in a fixed order, whether the controllers exist, the Draw and Edit permissions, the
    /// current tool's type name, whether rectangle creation can run and whether the main window is
    /// enabled.
    /// </summary>
    public string GetBackgroundUiTestCommandDiagnostic()
    {
        if (CommandLine?.EnableBackgroundUiTest is not true &&
            CommandLine?.EnableUiPipelineTest is not true)
            return "Background UI automation is disabled.";
        return
            $"WorkspaceController={WorkspaceController is not null}; " +
            $"ViewportController={ViewportController is not null}; " +
            $"DrawPermission={UserAccessRuntime.HasPermission(UserPermission.Draw)}; " +
            $"EditPermission={UserAccessRuntime.HasPermission(UserPermission.Edit)}; " +
            $"CurrentTool={WorkspaceController?.CurrentTool?.GetType().Name ?? "<null>"}; " +
            $"CreateRectangleCanExecute={ModelCommands.CreateRectangle.CanExecute()}; " +
            $"MainWindowEnabled={MainWindow.Current?.IsEnabled ?? false}.";
    }

    /// <summary>
    /// Needs a test flag plus both Draw and Edit, so holding only one of the two permissions gives
    /// false.
    /// </summary>
    public bool BackgroundUiTestHasDefaultPermissions =>
        (CommandLine?.EnableBackgroundUiTest is true ||
         CommandLine?.EnableUiPipelineTest is true) &&
        UserAccessRuntime.HasPermission(UserPermission.Draw) &&
        UserAccessRuntime.HasPermission(UserPermission.Edit);

    /// <summary>
    /// Shared gate for the diagnostics below. Each count returns -1 when it is off, and also when
    /// the main window or its docking host is missing, so -1 never means an empty count.
    /// </summary>
    private bool _BackgroundUiDiagnosticsEnabled =>
        CommandLine?.EnableBackgroundUiTest is true ||
        CommandLine?.EnableUiPipelineTest is true;

    public int BackgroundUiTestViewportDocumentCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.ViewportDocumentCount ?? -1
            : -1;

    /// <summary>
    /// Combines the gate with the process bitness, so a 32-bit process and a disabled gate both
    /// read false.
    /// </summary>
    public bool BackgroundUiTestIs64BitProcess =>
        _BackgroundUiDiagnosticsEnabled && Environment.Is64BitProcess;

    public int BackgroundUiTestSuspendedViewportDocumentCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.SuspendedViewportDocumentCount ?? -1
            : -1;

    public int BackgroundUiTestResidentViewportDocumentCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.ResidentViewportDocumentCount ?? -1
            : -1;

    public int BackgroundUiTestSelectedViewportDocumentCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.SelectedViewportDocumentCount ?? -1
            : -1;

    public int BackgroundUiTestViewportModelCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.ViewportModelCount ?? -1
            : -1;

    public int BackgroundUiTestDirtyViewportModelCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.DirtyViewportModelCount ?? -1
            : -1;

    public int BackgroundUiTestViewportWorkspaceCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.ViewportWorkspaceCount ?? -1
            : -1;

    public int BackgroundUiTestSuspendedViewportDocumentWithNativeViewCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.SuspendedViewportDocumentWithNativeViewCount ?? -1
            : -1;

    public int BackgroundUiTestNativeWindowViewportDocumentCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.NativeWindowViewportDocumentCount ?? -1
            : -1;

    public int BackgroundUiTestActiveOverlayViewportDocumentCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.ActiveOverlayViewportDocumentCount ?? -1
            : -1;

    public int BackgroundUiTestOverlayWindowViewportDocumentCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.OverlayWindowViewportDocumentCount ?? -1
            : -1;

    public int BackgroundUiTestAttachedNativeWindowViewportDocumentCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.AttachedNativeWindowViewportDocumentCount ?? -1
            : -1;

    /// <summary>
    /// A missing window or docking host reads as not ready.
    /// </summary>
    public bool BackgroundUiTestActiveViewportRulerContentReady =>
        _BackgroundUiDiagnosticsEnabled &&
        (MainWindow.Current?.Docking?.ActiveViewportRulerContentReady ?? false);

    public string? BackgroundUiTestActiveViewportRulerContentDiagnostic =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.ActiveViewportRulerContentDiagnostic
            : null;

    public int BackgroundUiTestVisible2DViewportDocumentCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.Visible2DViewportDocumentCount ?? -1
            : -1;

    /// <summary>
    /// Gives -1 when the gate is off and 0 without a document or AIS context. Otherwise it counts
    /// bodies whose shape is a Model or Cylinder and whose visual is a VisualShape with an AIS
    /// object that the context reports as displayed. Other entities and bodies without such a
    /// visual are skipped.
    /// </summary>
    public int BackgroundUiTestDisplayed3DModelCount
    {
        get
        {
            if (!_BackgroundUiDiagnosticsEnabled)
                return -1;
            var document = Document;
            var workspaceController = WorkspaceController;
            if (document is null || workspaceController?.AisContext is null)
                return 0;

            int count = 0;
            foreach (var interactiveEntity in document)
            {
                if (interactiveEntity is not Body body)
                    continue;
                if (body.Shape?.ShapeType is not
                    (Core.Shapes.ShapeType.Model or Core.Shapes.ShapeType.Cylinder))
                    continue;
                if (workspaceController.VisualObjects.Get(body, false)
                    is not TELVIBEX.Interaction.Visual.VisualShape { AisObject: { } aisObject })
                    continue;
                if (workspaceController.AisContext.IsDisplayed(aisObject))
                    count++;
            }
            return count;
        }
    }

    public int BackgroundUiTestMainWindowViewportPaneCount =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.MainWindowViewportPaneCount ?? -1
            : -1;

    public string? BackgroundUiTestActiveViewportPaneDocumentIndices =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.ActiveViewportPaneDocumentIndices
            : null;

    /// <summary>
    /// Joins twelve values with "|". Booleans become 1 or 0, and the last value is 1 when no
    /// rendering failure text is present. For example, three documents with two resident, one
    /// suspended and a healthy, resident, windowed active view gives "3|2|1|0|0|0|1|0|0|1|1|1". A
    /// missing docking host puts -1 in the count fields.
    /// </summary>
    public string? BackgroundUiTestViewportResidencySignature =>
        _BackgroundUiDiagnosticsEnabled
            ? string.Join(
                "|",
                BackgroundUiTestViewportDocumentCount,
                BackgroundUiTestResidentViewportDocumentCount,
                BackgroundUiTestSuspendedViewportDocumentCount,
                BackgroundUiTestNativeWindowViewportDocumentCount,
                BackgroundUiTestActiveOverlayViewportDocumentCount,
                BackgroundUiTestOverlayWindowViewportDocumentCount,
                BackgroundUiTestSelectedViewportDocumentCount,
                BackgroundUiTestSuspendedViewportDocumentWithNativeViewCount,
                BackgroundUiTestAttachedNativeWindowViewportDocumentCount,
                BackgroundUiTestActiveViewportIsResident ? 1 : 0,
                BackgroundUiTestActiveViewportHasNativeWindow ? 1 : 0,
                string.IsNullOrWhiteSpace(
                    BackgroundUiTestLastViewportRenderingFailure) ? 1 : 0)
            : null;

    public bool BackgroundUiTestVisible2DViewportRulerContentReady =>
        _BackgroundUiDiagnosticsEnabled &&
        (MainWindow.Current?.Docking?.Visible2DViewportRulerContentReady ?? false);

    public string? BackgroundUiTestVisible2DViewportRulerContentDiagnostic =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.Visible2DViewportRulerContentDiagnostic
            : null;

    public string? BackgroundUiTestLastViewportRenderingFailure =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.LastViewportRenderingFailure
            : null;

    public bool BackgroundUiTestAllViewportControllerOwnershipValid =>
        _BackgroundUiDiagnosticsEnabled &&
        (MainWindow.Current?.Docking?.AllViewportControllerOwnershipValid ?? false);

    public int BackgroundUiTestActiveViewportDocumentIndex =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.ActiveViewportDocumentIndex ?? -1
            : -1;

    public string? BackgroundUiTestViewportActivationDiagnostic =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.ViewportActivationDiagnostic
            : null;

    /// <summary>
    /// Resident means the workspace is not suspended from rendering and the viewport controller
    /// already has a 3D view.
    /// </summary>
    public bool BackgroundUiTestActiveViewportIsResident =>
        _BackgroundUiDiagnosticsEnabled &&
        WorkspaceController is { IsRenderingSuspended: false } &&
        ViewportController?.V3dView is not null;

    /// <summary>
    /// ViewportController cannot be null here, because the resident check above has already
    /// required ViewportController?.V3dView to be non-null.
    /// </summary>
    public bool BackgroundUiTestActiveViewportHasNativeWindow =>
        BackgroundUiTestActiveViewportIsResident &&
        ViewportController.HasRenderWindow;

    /// <summary>
    /// False when the gate is off or the docking host is missing. Otherwise the docking host's own
    /// result is returned.
    /// </summary>
    public bool ActivateBackgroundUiTestViewportDocument(int index)
    {
        return _BackgroundUiDiagnosticsEnabled &&
               (MainWindow.Current?.Docking?.ActivateViewportDocument(index) ?? false);
    }

    /// <summary>
    /// Runs the command first and then reads the document count, so the value is the count after
    /// creation. It is -1 when the gate is off or docking is missing.
    /// </summary>
    public int ExecuteBackgroundUiTestNewDocumentCommand()
    {
        if (!_BackgroundUiDiagnosticsEnabled)
            return -1;
        AppCommands.CreateNewDocument.Execute();
        return MainWindow.Current?.Docking?.ViewportDocumentCount ?? -1;
    }

    public int ExecuteBackgroundUiTestNewWorkspaceCommand()
    {
        if (!_BackgroundUiDiagnosticsEnabled)
            return -1;
        AppCommands.CreateNewWorkspace.Execute();
        return MainWindow.Current?.Docking?.ViewportDocumentCount ?? -1;
    }

    public bool CloseBackgroundUiTestViewportDocument(int index)
    {
        return _BackgroundUiDiagnosticsEnabled &&
               (MainWindow.Current?.Docking?.CloseViewportDocument(index) ?? false);
    }

    /// <summary>
    /// Returns the docking host's result, or -1 when the gate is off or docking is missing.
    /// </summary>
    public int CloseAllCleanBackgroundUiTestViewportDocuments()
    {
        return _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.CloseAllCleanViewportDocuments() ?? -1
            : -1;
    }

    public string? BackgroundUiTestLastCloseAllViewportDiagnostic =>
        _BackgroundUiDiagnosticsEnabled
            ? MainWindow.Current?.Docking?.LastCloseAllViewportDiagnostic
            : null;

    /// <summary>
    /// The second collection reclaims objects that only became unreachable after their finalizers
    /// ran during the wait.
    /// </summary>
    public bool CollectBackgroundUiTestGarbage()
    {
        if (!_BackgroundUiDiagnosticsEnabled)
            return false;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        return true;
    }

    /// <summary>
    /// The LocalAppDataDirectory initializer runs before this body and reads the static
    /// CommandLine, so CommandLine must already be set.
    /// </summary>
    private AppContext()
    {
        Clipboard = new WindowsClipboard();
    }

    internal static string GetSandboxRootDirectory()
    {
        // A non-blank TELVIBEX_SANDBOX_ROOT wins. Otherwise each process gets its own root under the
        // temp folder, such as <temp>\TELVIBEX-Sandbox\4242 for process 4242.
        var configured = Environment.GetEnvironmentVariable("TELVIBEX_SANDBOX_ROOT");
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;
        return Path.Combine(
            Path.GetTempPath(), "TELVIBEX-Sandbox", Environment.ProcessId.ToString());
    }

    /// <summary>
    /// Keeps the exchangers' options, as the session left them, for the next start. A failure is
    /// only traced, so closing goes on.
    /// </summary>
    public void SaveSettings()
    {
        try { ExchangeRegistry.SaveSettings(); }
        catch (Exception ex) { Trace.TraceError($"Exchanger settings save: {ex.Message}"); }
    }

    /// <summary>
    /// CommandLine is assigned first, because IsInSandbox, the folder redirects and the instance's
    /// data directory all read it.
    /// </summary>
    internal static void Initialize( CommandLine cmdLine )
    {
        CommandLine = cmdLine;
        // Outside the sandbox, null is passed for both libraries instead of a sandbox folder.
        PenParamLibrary.SetCustomConfigDirectory(IsInSandbox
            ? Path.Combine(GetSandboxRootDirectory(), "AppData", "PenLibrary")
            : null);
        ProfileManager.SetCustomConfigDirectory(IsInSandbox
            ? Path.Combine(GetSandboxRootDirectory(), "Laser")
            : null);
        // The extension-axis folder is changed only in the sandbox and is left untouched
        // otherwise.
        if (IsInSandbox)
            Core.ExtensionAxis.ExtensionAxisConfigPaths.SetCustomConfigDirectory(
                Path.Combine(GetSandboxRootDirectory(), "ExtensionAxis"));
        // Created only after the redirects, so its LocalAppDataDirectory sees the sandbox and
        // editor flags.
        Current = new AppContext();
        ObjectEngravingPresetLibrary.Configure(Path.Combine(
            Current.LocalAppDataDirectory, "SOLROVIA", "EngravingPresets.json"));
        // Receives the new instance, so it must follow the assignment of Current.
        PenParamLibrary.RestoreSavedConfigDirectory(Current);
        try
        {
            // By CalibrationDataDirectory, the two folders can differ only when
            // LocalAppDataDirectory is the shared root, which is neither the sandbox case nor the
            // editor case. Only that case migrates an earlier store.
            if (Current.CalibrationDataDirectory != Current.LocalAppDataDirectory)
                CalibrationSettingsStorage.MigratePreviousStore(
                    Current.LocalAppDataDirectory, Current.CalibrationDataDirectory);
            DefaultCalibrationBootstrap.InitializeIfMissing(
                AppDomain.CurrentDomain.BaseDirectory, Current.CalibrationDataDirectory);
        }
        catch (Exception ex)
        {
            // A migration or bootstrap failure is traced, and startup continues with crash
            // recovery, exchangers and shortcuts.
            Trace.TraceError($"SOLROVIA settings initialization: {ex.Message}");
        }
        CrashRecoveryStore.Configure(Path.Combine(Current.LocalAppDataDirectory, "Recovery"));
        ExchangeModule.Initialize();
        ShortcutDefinition.RegisterShortcuts( Current.ShortcutHandler );
    }

    // Per-user MivaNo data root.
    private static readonly string SharedUserDataDirectory = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "MivaNo");

    /// <summary>
    /// Chosen once per instance. A sandbox run uses &lt;sandbox root&gt;\AppData, the calibration
    /// sample editor uses a CalibrationSampleEditor subfolder of the shared root, and any other run
    /// uses the shared root itself.
    /// </summary>
    public readonly string LocalAppDataDirectory = IsInSandbox
        ? Path.Combine(GetSandboxRootDirectory(), "AppData")
        : CommandLine?.CalibrationSampleEditor == true
            ? Path.Combine(SharedUserDataDirectory, "CalibrationSampleEditor")
            : SharedUserDataDirectory;

    /// <summary>
    /// The comparison ignores case. Only the shared root is mapped through ProductDirectory, and
    /// every other data directory is used as it is.
    /// </summary>
    internal string CalibrationDataDirectory =>
        !string.Equals(LocalAppDataDirectory, SharedUserDataDirectory,
            StringComparison.OrdinalIgnoreCase)
            ? LocalAppDataDirectory
            : CalibrationSettingsStorage.ProductDirectory(LocalAppDataDirectory);

    /// <summary>
    /// Both roots are passed, so CalibrationSettingsStorage decides where the named file lives.
    /// </summary>
    private string GetLocalSettingsPath( string name ) =>
        CalibrationSettingsStorage.GetPath(
            LocalAppDataDirectory, CalibrationDataDirectory, name);

    /// <summary>
    /// Empty serialized text skips the write without a message. Any failure is shown through
    /// Messages and is not rethrown. Encoding.UTF8 makes File.WriteAllText emit a byte-order mark.
    /// </summary>
    public override void SaveLocalSettings( string name, object obj )
    {
        try
        {
            var strObj = Serializer.Serialize(obj, new SerializationContext(SerializationScope.SaveFileWithoutVersion));
            if (strObj.IsNullOrEmpty())
                return;
            var strPath = GetLocalSettingsPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(strPath)!);
            File.WriteAllText(strPath, Serializer.Format(strObj), Encoding.UTF8);
        }
        catch (Exception exc)
        {
            Messages.Exception(string.Format(Localization.Tr.T("Core_SaveLocalSettingsException"), name), exc);
        }
    }

    /// <summary>
    /// Returns false with the base exception's message in error instead of throwing. A null value,
    /// a bad name, serialization errors recorded in the context, or blank output all fail this way.
    /// The name must be a bare file name: "a/b" fails because GetFileName returns "b", and ".",
    /// "..", blanks and invalid characters also fail. Bytes are UTF-8 without a byte-order mark and
    /// are committed as a one-file batch.
    /// </summary>
    public override bool TrySaveLocalSettings(string name, object value, out string? error)
    {
        error = null;
        try
        {
            ArgumentNullException.ThrowIfNull(value);
            if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
                Path.GetFileName(name) != name ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("A local settings file name is required.", nameof(name));
            if (string.IsNullOrWhiteSpace(LocalAppDataDirectory))
                throw new InvalidOperationException(
                    Localization.Tr.T("Core_LocalSettingsSaveUnavailable"));

            var context = new SerializationContext(SerializationScope.SaveFileWithoutVersion);
            var strObj = Serializer.Serialize(value, context);
            if (context.HasErrors || string.IsNullOrWhiteSpace(strObj))
                throw new InvalidDataException("The settings could not be serialized.");

            byte[] bytes = new UTF8Encoding(false).GetBytes(Serializer.Format(strObj));
            string path = GetLocalSettingsPath(name);
            SettingsFileBatch.Commit(new Dictionary<string, byte[]> { [path] = bytes });
            return true;
        }
        catch (Exception exception)
        {
            error = exception.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Settings are matched by both type and name, so a known type stored under another name takes
    /// the generic path. The production-log case returns before the profiler marks and outside the
    /// try, so its exceptions reach the caller.
    /// </summary>
    public override T? LoadLocalSettings<T>( string name ) where T : class
    {
        if (typeof(T) == typeof(Core.Diagnostics.ProductionLogSettings) &&
            name == "ProductionLogSettings")
            return (T)(object)Core.Diagnostics.ProductionLogSettingsStore.Load(
                GetLocalSettingsPath(name));
        StartupProfiler.Mark("Settings.Load." + name + ".Begin");
        try
        {
            var strPath = GetLocalSettingsPath(name);
            if ( !File.Exists(strPath) )
            {
                // A missing configuration-parameter store gets generated defaults, and any other
                // missing file yields null.
                if (typeof(T) == typeof(ConfigParametersSettings) &&
                    string.Equals(name, "ConfigParametersSettings", StringComparison.Ordinal))
                    return (T)(object)DefaultCalibrationBootstrap.CreateSettingsForMissingStore(
                        CalibrationDataDirectory);
                return null;
            }
            var str = File.ReadAllText(strPath, Encoding.UTF8);
            // Shape-default files are parsed strictly. Any InvalidDataException thrown below is
            // shown by the catch, and the method then returns null.
            if (typeof(T) == typeof(RectangleCornerDefaults) &&
                name == "SOLROVIA.RectangleCornerDefaults" ||
                typeof(T) == typeof(SpiralDefaults) &&
                name == "SOLROVIA.SpiralDefaults" ||
                typeof(T) == typeof(ReliefDefaults) &&
                name == "SOLROVIA.ReliefDefaults" ||
                typeof(T) == typeof(TemplateProcessingSettings) &&
                name == "SOLROVIA.TemplateProcessing")
            {
                var source = str.Trim();
                // The preflight checks that the text starts with a named-object marker, that the
                // resolved type name equals T's full name, that an opening brace follows, and that
                // the trimmed text ends with '}'.
                var preflight = new Reader(
                    ref source, ReadOptions.None, int.MaxValue, int.MaxValue);
                if (preflight.ReadChar() != Serializer.NamedObjectMarker ||
                    Serializer.ResolveNamespaceAlias(
                        preflight.ReadValueString() ?? string.Empty) !=
                            typeof(T).FullName ||
                    preflight.PeekChar() != '{' ||
                    !source.EndsWith('}'))
                    throw new InvalidDataException(
                        $"The shape-default settings file could not be read: {strPath}");

                // A new Reader starts over on the same trimmed source for the real parse.
                var reader = new Reader(
                    ref source, ReadOptions.None, int.MaxValue, int.MaxValue);
                var context = new SerializationContext(
                    SerializationScope.SaveFileWithoutVersion);
                T? localDefaults = Serializer.Deserialize<T>(reader, context);
                reader.EatWhiteSpaces();
                // Fails on a null result, context errors, or any text left after trailing
                // whitespace.
                if (localDefaults is null || context.HasErrors || reader.AnyLeft)
                    throw new InvalidDataException(
                        $"The shape-default settings file contains invalid data: {strPath}");
                return localDefaults;
            }
            // The generic path is lenient: an empty file yields null, and the deserializer's
            // result is returned unchecked.
            return str.IsNullOrEmpty() ? null : Serializer.Deserialize<T>(str, new SerializationContext(SerializationScope.SaveFileWithoutVersion));
        }
        catch ( Exception exc )
        {
            Messages.Exception(string.Format(Localization.Tr.T("Core_LoadLocalSettingsException"), name), exc);
            return null;
        }
        finally { StartupProfiler.Mark("Settings.Load." + name + ".End"); }
    }
}
