/*
 * Builds the keyboard-shortcut catalog by reflecting over the public static ActionCommand
 * properties of several command classes. It attaches default key bindings from a fixed table and
 * gives each command a scope and a category. CreateEditor combines the catalog with a saved
 * profile and falls back to the defaults when validation fails. RegisterShortcuts loads that
 * profile from local settings and applies the result to a handler. A command reachable through
 * more than one class is registered only under the first class passed to Add.
 */
using System.Diagnostics;
using System.Windows.Input;
using TELVIBEX.Interaction;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

internal static class ShortcutDefinition
{
    internal static IReadOnlyList<ShortcutRegistration> CreateCatalog()
    {
        // Commands missing from this table get Key.None and ModifierKeys.None through
        // FirstOrDefault. Plain S and Ctrl+S are separate bindings because their modifiers differ.
        // The first 11 entries are forced into the "Application" scope, so moving an entry across
        // that boundary changes its scope.
        var defaults = new (IActionCommand, Key, ModifierKeys)[]
        {
            (AppCommands.ShowShortcutCheatSheet, Key.F1, ModifierKeys.Control),
            (AppCommands.CreateNewDocument, Key.N, ModifierKeys.Control),
            (AppCommands.OpenDocumentInNewWorkspace, Key.O, ModifierKeys.Control),
            (AppCommands.PrintCurrentView, Key.P, ModifierKeys.Control),
            (DocumentCommands.SaveModel, Key.S, ModifierKeys.Control),
            (ExchangeCommands.ImportFileToModel, Key.I, ModifierKeys.Control),
            (WorkspaceCommands.DoRedo, Key.Y, ModifierKeys.Control),
            (WorkspaceCommands.DoUndo, Key.Z, ModifierKeys.Control),
            (WorkspaceCommands.CopyToClipboard, Key.C, ModifierKeys.Control),
            (WorkspaceCommands.CutToClipboard, Key.X, ModifierKeys.Control),
            (WorkspaceCommands.PasteFromClipboard, Key.V, ModifierKeys.Control),
            (WorkspaceSelectionCommands.SelectAll, Key.A, ModifierKeys.Control),
            (WorkspaceCommands.ToggleGrid, Key.G, ModifierKeys.None),
            (WorkspaceCommands.ToggleSnappingEnabled, Key.S, ModifierKeys.None),
            (WorkspaceCommands.ZoomFitSelected, Key.F, ModifierKeys.None),
            (WorkspaceCommands.ZoomFitAll, Key.F, ModifierKeys.Control),
            (WorkspaceCommands.Transform, Key.T, ModifierKeys.None),
            (WorkspaceCommands.AlignWorkingPlane, Key.W, ModifierKeys.None),
            (WorkspaceCommands.DeleteEntity, Key.Delete, ModifierKeys.None),
            (WorkspaceCommands.DuplicateEntity, Key.D, ModifierKeys.Control),
            (WorkspaceCommands.ToggleIsolateSelection, Key.I, ModifierKeys.None),
            (WorkspaceCommands.StartEditing, Key.E, ModifierKeys.None),
            (WorkspaceCommands.ConvertToCurve, Key.U, ModifierKeys.Control),
            (WorkspaceCommands.Escape, Key.Escape, ModifierKeys.None),
            (ModelCommands.Fill, Key.H, ModifierKeys.Control)
        };
        // seen stops a command instance exposed by several classes, or by several properties, from
        // being added twice.
        var result = new List<ShortcutRegistration>();
        var seen = new HashSet<IActionCommand>();
        // Call order matters: the first class that exposes a command decides its id, scope
        // fallback and category fallback.
        Add(typeof(AppCommands), "Application", "General");
        Add(typeof(DocumentCommands), "Application", "File");
        Add(typeof(ExchangeCommands), "Application", "File");
        Add(typeof(WorkspaceCommands), "Workspace", "Edit");
        Add(typeof(WorkspaceSelectionCommands), "Workspace", "Edit");
        Add(typeof(ModelCommands), "Workspace", "Draw");
        Add(typeof(ToolboxCommands), "Workspace", "Draw");
        return result;

        void Add(Type type, string scope, string category)
        {
            // Sorting by name gives a stable, alphabetical order within each class, because
            // reflection does not promise a property order.
            foreach (var p in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).OrderBy(p => p.Name))
            {
                // Only properties whose declared type is exactly ActionCommand qualify; properties
                // typed as a subclass or as the interface are skipped, as are null values.
                if (p.PropertyType != typeof(ActionCommand) || p.GetValue(null) is not IActionCommand command || !seen.Add(command)) continue;
                var d = defaults.FirstOrDefault(d => d.Item1 == command);
                // Example: DoUndo sits within the first 11 entries, so it gets the "Application"
                // scope even though Add passes "Workspace". SelectAll is the 12th entry and keeps
                // "Workspace".
                var s = defaults.Take(11).Any(d => d.Item1 == command) ? "Application" : scope;
                // The id is the full type name plus the property name. The final flag is true for
                // every command except WorkspaceCommands.Escape.
                result.Add(new(type.FullName + "." + p.Name, CategoryFor(type, p.Name, category), s, command, null, d.Item2, d.Item3, command != WorkspaceCommands.Escape));
            }
        }
    }


    /// <summary>
    /// Overrides the category by property name for AppCommands and WorkspaceCommands; every other
    /// class, and any unlisted name, gets the fallback passed by Add. Example: ShowAboutDialog
    /// becomes "Help" instead of "General", and ZoomIn becomes "View" instead of "Edit".
    /// </summary>
    private static string CategoryFor(Type type, string name, string fallback)
    {
        if (type == typeof(AppCommands)) return name switch
        {
            nameof(AppCommands.CreateNewDocument) or nameof(AppCommands.OpenDocumentInNewWorkspace) or nameof(AppCommands.PrintCurrentView) or nameof(AppCommands.ImportLegacyPlaintextXd) or nameof(AppCommands.ShowShortcutSettings) or nameof(AppCommands.ExitApplication) or nameof(AppCommands.RestartApplication) => "File",
            nameof(AppCommands.ShowCurveCleanup) => "Edit",
            nameof(AppCommands.ShowLayerEditor) => "Color",
            nameof(AppCommands.ShowAboutDialog) or nameof(AppCommands.CheckForUpdatesNow) or nameof(AppCommands.ShowShortcutCheatSheet) => "Help",
            nameof(AppCommands.ShowRotaryAxisMarkPanel) or nameof(AppCommands.ShowExtensionAxisParams) or nameof(AppCommands.ShowRotTextMarkPanel) or nameof(AppCommands.ShowProcessingEstimate) or nameof(AppCommands.ShowRotAngleMark2Panel) or nameof(AppCommands.ShowMultiFileMarkPanel) or nameof(AppCommands.ShowMarkParams) or nameof(AppCommands.ShowRotAngleMarkPanel) or nameof(AppCommands.ShowRotaryFollowMarkPanel) => "Run",
            nameof(AppCommands.ToggleViewToolbar) or nameof(AppCommands.ResetWindowLayout) or nameof(AppCommands.ShowSupRulerPanel) or nameof(AppCommands.ToggleModelPositionToolbar) or nameof(AppCommands.TileWorkspacesHorizontally) or nameof(AppCommands.ToggleProperties) or nameof(AppCommands.ShowModelToolbox) or nameof(AppCommands.ShowDocumentExplorer) or nameof(AppCommands.ToggleDrawingToolbar) or nameof(AppCommands.ToggleModel3DToolbar) or nameof(AppCommands.ShowDimensionToolbar) or nameof(AppCommands.CreateNewWorkspace) or nameof(AppCommands.ToggleCurveToolbar) or nameof(AppCommands.ToggleTransformToolbar) or nameof(AppCommands.WorkspaceLayoutStacked) or nameof(AppCommands.ShowProperties) or nameof(AppCommands.ToggleStandardToolbar) or nameof(AppCommands.ToggleTextPropertyToolbar) or nameof(AppCommands.TogglePagePropertyToolbar) or nameof(AppCommands.ToggleReferenceNavigation) or nameof(AppCommands.ToggleVectorToolbox) or nameof(AppCommands.WorkspaceLayoutTabs) or nameof(AppCommands.WorkspaceLayoutQuad) or nameof(AppCommands.WorkspaceLayoutAuto) or nameof(AppCommands.WorkspaceLayoutFocusAndStack) => "Window",
            _ => fallback,
        };
        if (type == typeof(WorkspaceCommands)) return name switch
        {
            nameof(WorkspaceCommands.FlipView) or nameof(WorkspaceCommands.ZoomIn) or nameof(WorkspaceCommands.ZoomOut) or nameof(WorkspaceCommands.ZoomInAtPoint) or nameof(WorkspaceCommands.ZoomOutAtPoint) or nameof(WorkspaceCommands.ZoomFitAll) or nameof(WorkspaceCommands.ToggleGrid) or nameof(WorkspaceCommands.ZoomFitSelected) or nameof(WorkspaceCommands.ZoomFitWorkArea) or nameof(WorkspaceCommands.ZoomPrevious) or nameof(WorkspaceCommands.SetBackgroundCanvas) or nameof(WorkspaceCommands.ToggleIsolateSelection) or nameof(WorkspaceCommands.ToggleThreeDHeightRuler) or nameof(WorkspaceCommands.ToggleUnmappedFillOutlineDisplay) or nameof(WorkspaceCommands.ToggleBoundingOutline) => "View",
            nameof(WorkspaceCommands.ExtractImageContour) or nameof(WorkspaceCommands.ConvertSketchToImage) => "Image",
            _ => fallback,
        };
        return fallback;
    }


    /// <summary>
    /// The profile may be null. If the combined result fails validation, a warning is traced and
    /// every binding is restored to its default, so a bad profile never reaches the handler.
    /// </summary>
    internal static ShortcutProfileEditor CreateEditor(ShortcutProfile? profile)
    {
        var editor = new ShortcutProfileEditor(CreateCatalog(), profile);
        if (!editor.Validate(out var error)) { Trace.TraceWarning("Invalid shortcut preferences; retaining defaults: " + error); editor.RestoreAll(); }
        return editor;
    }

    /// <summary>
    /// When AppContext.Current is null, a null profile is passed on to CreateEditor.
    /// </summary>
    internal static void RegisterShortcuts(ShortcutHandler handler) => CreateEditor(AppContext.Current?.LoadLocalSettings<ShortcutProfile>("SOLROVIA.Shortcuts")).Apply(handler);
}
