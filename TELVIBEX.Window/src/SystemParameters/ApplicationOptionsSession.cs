/*
 * Runs one options-editing session in which each page's pending change is turned into the bytes of
 * a settings file, and all files are written together by one batch call. Only after that write
 * returns are the new values pushed into the running application. Commit gathers documents into a
 * dictionary keyed by file path, validates the workspace, and checks the laser board more than
 * once around the write. LoadLocal reads existing files with a strict envelope check, and Encode
 * supplies the byte form used both for writing and for detecting change. Once Commit or Discard
 * sets Closed, further commits are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Interaction;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>Owns one complete editing session.  No UI commits until Save.</summary>
internal sealed class ApplicationOptionsSession
{
    /// <summary>
    /// Null roots mean no settings store: LoadLocal then returns null and LocalPath throws.
    /// </summary>
    private readonly string? _localRoot, _calibrationRoot;
    private readonly string _preferencesPath;
    private readonly string? _profileFolder;
    private readonly TELVIBEX.Common.AppPreferences? _preferences;
    private readonly TELVIBEX.Common.ParameterSets _parameters;
    private readonly CoreContext _context;
    private readonly byte[] _initialParameters;
    private readonly Func<LaserBoardConnection?> _currentBoard;
    private readonly Action<int>? _beforeReplace;
    private LaserBoardConnection? _board;
    private PinnedBoardEditorTarget? _boardTarget;
    private bool _lensPinned;

    internal bool Closed { get; private set; }

    internal ApplicationOptionsSession(string? localRoot = null, TELVIBEX.Common.AppPreferences? preferences = null,
        string? preferencesPath = null, string? profileFolder = null,
        Func<LaserBoardConnection?>? currentBoard = null, Action<int>? beforeReplace = null,
        string? calibrationRoot = null)
    {
        _localRoot = localRoot ?? AppContext.Current?.LocalAppDataDirectory;
        // An explicit local root also serves as the calibration root, but a null localRoot falls
        // back to the application's calibration directory, not its local data directory.
        _calibrationRoot = calibrationRoot ?? localRoot ?? AppContext.Current?.CalibrationDataDirectory;
        _preferences = preferences;
        // Made absolute before it is used as a batch key, alongside the other file paths.
        _preferencesPath = Path.GetFullPath(preferencesPath ?? TELVIBEX.Common.AppPreferences.StoragePath);
        _profileFolder = profileFolder;
        _context = CoreContext.Current;
        _parameters = _context.Parameters;
        // Snapshot of the encoded parameters at session start; Commit writes the Parameters file
        // only when a fresh encoding differs byte for byte.
        _initialParameters = Encode(_parameters);
        // By default the board is read live each time: null without an application context,
        // otherwise the board manager's active board.
        _currentBoard = currentBoard ?? (() => AppContext.Current is null ? null
            : LaserHardwareServiceFactory.BoardManager.ActiveBoard);
        _beforeReplace = beforeReplace;
    }

    private TELVIBEX.Common.AppPreferences Preferences => _preferences ?? TELVIBEX.Common.AppPreferences.Instance;
    internal string Language => Preferences.Language;

    /// <summary>Identifies the exact board selected when session state was first admitted.</summary>
    internal void PinLensTarget()
    {
        // Only the first call records a board, so later calls cannot move the pin to a swapped
        // board.
        if (_lensPinned) { return; }
        _lensPinned = true;
        _board = _currentBoard();
        // With no board present the target stays null, which VerifyLensTarget treats as "no board
        // expected".
        if (_board is not null) { _boardTarget = new(_board); }
    }

    /// <summary>Detects a hot-swap between plan capture and a byte re-check.</summary>
    private void VerifyLensTarget()
    {
        var current = _currentBoard();
        // A pinned target reports a failure reason when the current board no longer matches; the
        // reason becomes the exception message.
        if (_boardTarget?.FailureReason(current) is { } failure)
        { throw new InvalidOperationException(failure); }
        // Nothing was pinned, but a board has appeared since, so the lens data would go to an
        // unseen board.
        if (_boardTarget is null && current is not null)
        { throw new InvalidOperationException(Tr.T("ReferenceUi_CorrectionTargetChanged")); }
    }

    private string LocalPath(string name)
    {
        if (string.IsNullOrWhiteSpace(_localRoot))
        { throw new InvalidOperationException("No application settings store is available."); }
        return CalibrationSettingsStorage.GetPath(_localRoot, _calibrationRoot, name);
    }

    internal T? LoadLocal<T>(string name) where T : class
    {
        // No store means "nothing saved", not an error, so loaders fall back to defaults.
        if (string.IsNullOrWhiteSpace(_localRoot)) { return null; }
        string path = LocalPath(name);
        // Production log settings are always delegated to their own store, even when the file does
        // not exist.
        if (typeof(T) == typeof(ProductionLogSettings) && name == "ProductionLogSettings")
        { return (T)(object)ProductionLogSettingsStore.Load(path); }
        if (!File.Exists(path)) { return null; }
        // Trimmed so the closing-brace check below looks at the real last character.
        string text = File.ReadAllText(path, Encoding.UTF8).Trim();
        var guard = new Reader(ref text, ReadOptions.None);
        // Reader permits an opening bracket to be missing. Require the full
        // archive envelope before deserialization discards error detail.
        if (guard.ReadChar() != '!' || Serializer.ResolveNamespaceAlias(guard.ReadValueString() ?? string.Empty) !=
            typeof(T).FullName || guard.PeekChar() != '{' || !text.EndsWith('}'))
        { throw new InvalidDataException($"The existing settings file could not be read: {path}"); }
        // A second reader starts from the beginning of the text; the guard reader only inspected
        // the envelope.
        var reader = new Reader(ref text, ReadOptions.None);
        var context = new SerializationContext(SerializationScope.Options);
        var value = Serializer.Deserialize<T>(reader, context);
        reader.EatWhiteSpaces();
        // Errors recorded in the context and unread trailing text are both treated as corruption,
        // not partial success.
        if (value is null || context.HasErrors || reader.AnyLeft)
        { throw new InvalidDataException($"The existing settings file contains invalid data: {path}"); }
        return value;
    }

    internal DocumentStoragePreferences LoadStoragePreferences()
    {
        var saved = LoadLocal<DocumentStoragePreferences>("DocumentStoragePreferences") ?? new();
        // Defaults and loaded values both pass Validate; exceptions from a bad file reach the
        // caller.
        saved.Validate();
        return saved;
    }

    internal WorkspaceEditingDefaults LoadEditorDefaults()
    {
        var saved = LoadLocal<WorkspaceEditingDefaults>("WorkspaceEditingDefaults") ?? new();
        saved.Validate();
        return saved;
    }

    /// <summary>Starts a new edit without losing the scoped protocol-profile folder.</summary>
    internal ApplicationOptionsSession BeginNextEdit()
        => new(_localRoot, _preferences, _preferencesPath, _profileFolder, _currentBoard, _beforeReplace,
            _calibrationRoot);

    internal ConfigParametersSettings LoadConfigForEdit()
    {
        var config = LoadLocal<ConfigParametersSettings>("ConfigParametersSettings") ?? new();
        // Legacy I/O masks are migrated before any page edits or re-saves the config.
        PortParametersView._MigrateLegacyIoMasks(config);
        return config;
    }

    internal void Commit(GeneralParametersView? general, LanguageParametersView? language,
        UserManagerParametersView? users, LensManagerParametersView? lenses,
        WorkspaceOptionsSession workspace, EditorParametersView? editor = null,
        ProductionLogParametersView? productionLog = null, ShortcutEditorPage? shortcuts = null)
    {
        if (Closed) { throw new InvalidOperationException("The options session is closed."); }
        workspace.Validate();
        // Paths compare case-insensitively, and Add throws on a repeat, so two sources can never
        // both target one file.
        var documents = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        ShortcutHandler? activeShortcuts = null;
        if (shortcuts?.HasPending == true)
        {
            if (!shortcuts.Editor.Validate(out string? shortcutError))
            { throw new InvalidOperationException(shortcutError); }
            // Prepare only from the committed read model.  The running handler
            // is exchanged after the package and workspace checks have passed.
            activeShortcuts = (_context as InteractiveContext)?.ShortcutHandler
                ?? throw new InvalidOperationException(Tr.T("Options_OwnerUnavailable"));
            documents.Add(LocalPath("SOLROVIA.Shortcuts"), Encode(shortcuts.Editor.Draft));
        }
        if (editor?.PendingDefaults is not null)
        { documents.Add(LocalPath("WorkspaceEditingDefaults"), Encode(editor.PendingDefaults)); }
        var storage = editor?.Storage.PendingPreferences;
        if (storage is not null) { documents.Add(LocalPath("DocumentStoragePreferences"), Encode(storage)); }
        var productionSettings = productionLog?.PendingSettings;
        if (productionSettings is not null)
        { documents.Add(LocalPath("ProductionLogSettings"), Encode(productionSettings)); }
        var programSettings = general?.CaptureProgramDraft();
        if (programSettings is not null)
        { documents.Add(LocalPath("SystemProgramLaunchSettings"), Encode(programSettings)); }
        // The document is edited in place so native lens/tool values remain the
        // owned ParameterSets objects observed by CoreContext.
        var parameters = Encode(_parameters);
        if (!parameters.AsSpan().SequenceEqual(_initialParameters))
        { documents.Add(LocalPath("Parameters"), parameters); }
        var draftLanguage = language?.CaptureDraft();
        TELVIBEX.Common.AppPreferences? preferences = null;
        // A language equal to the current one produces no file.
        if (draftLanguage is not null && draftLanguage != Preferences.Language)
        {
            // A copy is edited so the live preferences change only after the batch has been
            // written.
            preferences = Preferences.Copy();
            preferences.Language = draftLanguage;
            documents.Add(_preferencesPath, preferences.Encode());
        }
        var accessDraft = users?.CaptureDraft();
        UserAccessSettings? prepared = null;
        if (accessDraft is not null)
        {
            // Prepares the files only; CompletePreparedSave runs after the batch succeeds.
            var (access, accessFiles) = UserAccessStore.PrepareSave(accessDraft);
            prepared = access;
            AddPreserving(documents, accessFiles);
        }
        ConfigParametersSettings? config = null;
        string? calibrationMarker = null;
        bool lensChanged = lenses?.HasPending == true;
        // The config is loaded only when lens or I/O edits need it, and both edits go into the
        // same object.
        if (lensChanged || general?.HasIoDraft == true)
        {
            config = LoadConfigForEdit();
            if (lensChanged)
            {
                // The board is pinned only once Save is confirmed; the checks
                // below guard the board observed at this point.
                PinLensTarget();
                VerifyLensTarget();
                // The lens page prepares against resolved runtime settings that have calibration
                // scenes ensured.
                config = config.ResolveRuntimeSettings();
                config.EnsureCalibrationScenes();
                var (lensConfig, lensFiles, lensVirtualSize) = lenses!.PreparePending(config, _profileFolder);
                AddPreserving(documents, lensFiles);
                // Example: a lens size of 110 with no page width or height sets both to 110; a
                // width already set stays unchanged.
                if (lensVirtualSize is double size && workspace.Workspace is not null)
                {
                    // Missing explicit page dimensions are filled from the lens
                    // size and saved with the same batch.
                    var page = workspace.Edit.Page;
                    if (page.Width is null) { page.Width = size; }
                    if (page.Height is null) { page.Height = size; }
                }
            }
            // Applied after the lens preparation, so the saved config carries both the lens and
            // the I/O edits.
            general?.ApplyIoDraft(config);
            if (lensChanged)
            {
                // LoadConfigForEdit returns a blank config without a store instead of throwing, so
                // the calibration path must check the store itself.
                if (string.IsNullOrWhiteSpace(_localRoot))
                { throw new InvalidOperationException("No application settings store is available."); }
                // With a lens change, the config is saved through calibration persistence for the
                // pinned board rather than as a plain config document.
                var (calibrationFiles, marker) = CalibrationSettingsPersistence.Prepare(
                    _calibrationRoot, config, _board);
                AddPreserving(documents, calibrationFiles);
                calibrationMarker = marker;
            }
            else { documents.Add(LocalPath("ConfigParametersSettings"), Encode(config)); }
        }
        // Validated again because the lens step may have filled page dimensions.
        workspace.Validate();
        // Last board check before any file is replaced.
        if (lensChanged) { VerifyLensTarget(); }
        SettingsFileBatch.Commit(documents, _beforeReplace, calibrationMarker);
        // Set immediately after the write, so the saved batch cannot be committed a second time
        // even if applying it below throws.
        Closed = true;
        if (activeShortcuts is not null) { shortcuts!.Editor.Apply(activeShortcuts); }
        workspace.Apply();
        if (storage is not null) { _context.ApplyStoragePreferences(storage); }
        if (productionSettings is not null)
        { _context.ApplyProductionLoggingSettings(productionSettings); }
        if (preferences is not null) { Preferences.Language = preferences.Language; }
        if (prepared is not null) { UserAccessStore.CompletePreparedSave(); UserSession.Initialize(prepared); }
        if (lensChanged)
        {
            // Checks the board once more before pushing the saved lens settings to the hardware.
            VerifyLensTarget();
            ConfigParametersDialog.ApplyPersistedOptionsSettings(config!, _board, true);
        }
        general?.DiscardPendingEdits();
        language?.DiscardPending();
        users?.DiscardPending();
        lenses?.DiscardPending();
    }

    internal void Discard() => Closed = true;

    internal static byte[] Encode(object value)
    {
        // Also the form used for byte comparison, so equal settings must serialize identically.
        string text = Serializer.Serialize(value, new SerializationContext(SerializationScope.Options));
        if (string.IsNullOrWhiteSpace(text))
        { throw new InvalidDataException("The settings could not be serialized."); }
        // Formatted text as UTF-8 without a byte-order mark.
        return new UTF8Encoding(false).GetBytes(Serializer.Format(text));
    }

    private static void AddPreserving(Dictionary<string, byte[]> target,
        IReadOnlyDictionary<string, byte[]> entries)
    {
        // Add, not the indexer: a prepared file that collides with an earlier document throws
        // instead of replacing it silently.
        foreach (var entry in entries) { target.Add(entry.Key, entry.Value); }
    }
}
