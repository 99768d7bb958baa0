/*
 * Code-behind for a toolbox panel that binds two entry groups to the current InteractiveContext.
 * For every button found at any depth in the drawing entries, it sets an accessible name from the
 * button's action and binds Tag to the action's checked state. The static SelectTool command runs
 * the workspace Escape command and is enabled only with a live controller. Its button's Tag
 * follows CreateSelectionStateBinding instead, which is true when a live controller has no current
 * tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels;

    public partial class VerticalToolboxPanel : UserControl
    {
        public static ActionCommand SelectTool { get; } = new(
            () => WorkspaceCommands.Escape.Execute(),
            () => InteractiveContext.Current?.WorkspaceController is { IsDisposed: false })
        {
            // Header and description call SelectText on each request, so they follow the current
            // language pack.
            TrackInHistory = false,
            Header      = () => SelectText("NormalEdit"),
            Description = () => SelectText("NormalEditHint") + " (Esc)",
            Icon        = () => "Selection-Model"
        };

        private static readonly ResourceManager PointerLabels = new(
            "TELVIBEX.Resources.Strings.PointerModes", typeof(LangManager).Assembly);
        public VerticalToolboxPanel()
        {
            InitializeComponent();
            var context = InteractiveContext.Current;
            ModelToolboxEntries.DataContext = context;
            RotaryToolboxEntries.DataContext = context;
            // Buttons also walks nested panels.
            foreach (var button in Buttons(DrawingToolboxEntries)) {
                var action = Command.GetAction(button);
                if (action is null) continue;
                AutomationProperties.SetName(button,
                    action.GetHeader(button.CommandParameter) ??
                    action.GetTitle(button.CommandParameter) ?? string.Empty);
                var checkedBinding = action.GetIsCheckedBinding(button.CommandParameter);
                if (checkedBinding is not null) BindingOperations.SetBinding(button, TagProperty, checkedBinding);
                // Setting a binding on the same Tag property replaces any checked-state binding
                // applied just above.
                if (action == SelectTool)
                    BindingOperations.SetBinding(button, TagProperty, CreateSelectionStateBinding(context));
            }
        }

        /// <summary>
        /// Binds both the controller and its CurrentTool path, so the converter reruns when either
        /// changes.
        /// </summary>
        internal static MultiBinding CreateSelectionStateBinding(InteractiveContext context) =>
            new() {
                Mode = BindingMode.OneWay,
                Converter = new SelectionStateConverter(),
                Bindings = {
                    new Binding(nameof(context.WorkspaceController)) { Source = context },
                    new Binding(nameof(context.WorkspaceController) + "." + nameof(WorkspaceController.CurrentTool)) { Source = context },
                },
            };

        sealed class SelectionStateConverter : IMultiValueConverter
        {
            /// <summary>
            /// True only for exactly two values where the controller is live and the tool is null;
            /// a disposed controller or any active tool gives false.
            /// </summary>
            public object Convert(object[] values, Type type, object parameter, CultureInfo culture) =>
                values.Length == 2 && values[0] is WorkspaceController { IsDisposed: false } &&
                values[1] is null;
            public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture) =>
                throw new NotSupportedException();
        }

        /// <summary>
        /// Depth-first over Panel children only; buttons inside other containers such as a Border
        /// are not reached.
        /// </summary>
        private static IEnumerable<Button> Buttons(Panel parent) {
            foreach (UIElement element in parent.Children) {
                if (element is Button button) yield return button;
                if (element is Panel nested)
                    foreach (var inner in Buttons(nested)) yield return inner;
            }
        }
        private static string SelectText(string key) {
            // Case-insensitive mapping: null, empty or "chs" selects the invariant culture, "cht"
            // selects zh-TW, and any other pack selects en.
            var lang = LangManager.CurrentPackId?.ToLowerInvariant() switch {
                null or "" or "chs" => "", "cht" => "zh-TW", _ => "en" };
            // Falls back to the key itself when no string is found.
            return PointerLabels.GetString(key, CultureInfo.GetCultureInfo(lang)) ?? key;
        }
}
