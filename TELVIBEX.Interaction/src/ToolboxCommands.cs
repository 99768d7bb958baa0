/*
 * Exposes the toolbox commands as static ActionCommand properties: three open a motion control
 * panel and one runs a C# script file. Each panel command hands _ShowPanel a factory and a
 * localized title; _ShowPanel keys the windows by panel type in _OpenPanels, so at most one window
 * per panel type is open at a time. The script command asks for a file when given none, then
 * RunScript compiles and runs it synchronously and reports any failure in a dialog instead of
 * throwing.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Win32;
using TELVIBEX.Core;
using TELVIBEX.Interaction.Panels.Rotary;
using TELVIBEX.Interaction.Panels.XYStage;
using TELVIBEX.Interaction.Panels.ZAxis;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// The commands of the toolbox: the motion control panels of the Z axis, the XY stage and the
    /// rotary axis, each in its own tool window, and running a C# script against the program.
    /// </summary>
    public static class ToolboxCommands
    {
        /// <summary>
        /// The open control panel windows, by panel type; a second request brings the open one to
        /// the front.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Type, System.Windows.Window> _OpenPanels = new();

        /// <summary>
        /// Runs only while CoreContext.Current is set; the view model is built only when a new
        /// window is created, not when an open one is brought forward.
        /// </summary>
        public static ActionCommand ShowZAxisControlPanel { get; } = new(
            () => _ShowPanel(() => new ZAxisPanel { DataContext = new ZAxisPanelViewModel() }, Strings.WTitle_ZAxisCtl),
            _CanShowPanel)
        {
            // Header, title, description and icon are delegates, so the localized strings are read
            // each time they are invoked rather than once.
            Header = () => Strings.Cmd_Tb_ZAxis_Header,
            Title = () => Strings.Cmd_Tb_ZAxis_Title,
            Description = () => Strings.Cmd_Tb_ZAxis_Description,
            Icon = () => "Tool-ZAxis"
        };

        public static ActionCommand ShowXYStageControlPanel { get; } = new(
            () => _ShowPanel(() => new XYStagePanel { DataContext = new XYStagePanelViewModel() }, Strings.WTitle_XYStageCtl),
            _CanShowPanel)
        {
            Header = () => Strings.Cmd_Tb_XYStage_Header,
            Title = () => Strings.Cmd_Tb_XYStage_Title,
            Description = () => Strings.Cmd_Tb_XYStage_Description,
            Icon = () => "Tool-XYStage"
        };

        public static ActionCommand ShowRotaryControlPanel { get; } = new(
            () => _ShowPanel(() => new RotaryPanel { DataContext = new RotaryPanelViewModel() }, Strings.WTitle_RotaryCtl),
            _CanShowPanel)
        {
            Header = () => Strings.Cmd_Tb_RotaryCtrl_Header,
            Title = () => Strings.Cmd_Tb_RotaryCtrl_Title,
            Description = () => Strings.Cmd_Tb_RotaryCtrl_Description,
            Icon = () => "Tool-RotaryControl"
        };

        /// <summary>
        /// Runs the script file given, or the one the user picks when none is given. The script
        /// sees the program's assemblies and reaches the document through InteractiveContext.Current;
        /// #load paths are taken relative to the script.
        /// </summary>
        public static ActionCommand<string> RunScriptCommand { get; } = new(
            fileName =>
            {
                // A null or empty argument means the caller named no file, so the user is asked to
                // pick one.
                if (string.IsNullOrEmpty(fileName))
                {
                    var dialog = new OpenFileDialog
                    {
                        Title = Strings.WTitle_OpenScript,
                        CheckFileExists = true,
                        Filter = "*.csx|*.csx",
                        DefaultExt = "csx"
                    };
                    // ShowDialog returns a nullable bool; false or null (the dialog was cancelled)
                    // ends the command without running anything.
                    if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
                        return;
                    fileName = dialog.FileName;
                }
                // The bool result is ignored here; failures have already been shown to the user by
                // RunScript.
                RunScript(fileName);
            },
            fileName => InteractiveContext.Current != null)
        {
            Header = _ => Strings.Cmd_Tb_RunScript_Header,
            Title = _ => Strings.Cmd_Tb_RunScript_Title,
            Description = _ => Strings.Cmd_Tb_RunScript_Description,
            Icon = _ => "Tool-RunScript"
        };

        internal static bool RunScript(string fileName)
        {
            try
            {
                // Resolving to a full path first makes the script's file path and the folder used
                // for #load independent of the current directory.
                var fullPath = Path.GetFullPath(fileName);
                var code = File.ReadAllText(fullPath);
                var options = ScriptOptions.Default
                    .WithFilePath(fullPath)
                    .WithSourceResolver(new TELVIBEX.Core.ScriptSourceResolver(Path.GetDirectoryName(fullPath), File.OpenRead))
                    .WithReferences(typeof(CoreContext).Assembly, typeof(InteractiveContext).Assembly,
                        typeof(TELVIBEX.Occt.Pnt).Assembly, typeof(TELVIBEX.Common.BaseObject).Assembly)
                    .WithImports("System", "System.Linq", "TELVIBEX.Core", "TELVIBEX.Core.Topology", "TELVIBEX.Interaction");
                // Blocks the calling thread until the script finishes; an exception thrown by the
                // script surfaces here and reaches the catch below.
                CSharpScript.RunAsync(code, options).GetAwaiter().GetResult();
                // Redraws the viewport so that changes the script made to the document become
                // visible.
                InteractiveContext.Current?.WorkspaceController?.Invalidate();
                return true;
            }
            catch (Exception exception)
            {
                // Compilation errors list every diagnostic, one per line; any other failure shows
                // only its message.
                var message = exception is CompilationErrorException compilation
                    ? string.Join(Environment.NewLine, compilation.Diagnostics)
                    : exception.Message;
                TaskDialog.ShowMessage(Application.Current?.MainWindow, Strings.Err_RunScript_Main,
                    fileName + Environment.NewLine + Environment.NewLine + message,
                    Strings.Err_RunScript_Title, TaskDialogCommonButtons.OK, TaskDialogIcon.Error);
                return false;
            }
        }

        private static bool _CanShowPanel() => CoreContext.Current != null;

        private static void _ShowPanel<T>(Func<T> create, string title) where T : FrameworkElement
        {
            // An already open window for this panel type is activated, and no new panel or view
            // model is created.
            if (_OpenPanels.TryGetValue(typeof(T), out var open))
            {
                open.Activate();
                return;
            }
            var window = new System.Windows.Window
            {
                Title = title,
                Content = create(),
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current?.MainWindow
            };
            // Removing the entry when the window closes lets the next request build a fresh
            // window.
            window.Closed += (_, _) => _OpenPanels.Remove(typeof(T));
            _OpenPanels[typeof(T)] = window;
            // Show rather than ShowDialog keeps the panel modeless, so the main window stays
            // usable beside it.
            window.Show();
        }
    }
}
