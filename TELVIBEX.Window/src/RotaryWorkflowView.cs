/*
 * Hosts one rotary-axis workflow in a view. The constructor picks the kind's panel and model, an
 * optional mode bar lets a standalone window switch kinds, and a status line shows failures. Two
 * flags, marking and red light, gate every action and drive the main window's processing buttons,
 * which are refreshed after each change. Red light and marking go through the model's mark
 * interface, while the follow kind uses its own preview, fed by the document's artwork and a
 * replay timer. Editable model values are copied to and from a per-document draft store by
 * reflection.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// The rotary-axis workflow: one view for every rotary kind, hosting that kind's panel and its
    /// model. Red light and marking run through the model's mark interface; the main window's
    /// processing bar and hotkeys reach them through this view.
    /// </summary>
    internal sealed class RotaryWorkflowView : UserControl
    {
        private readonly ContentControl _host = new() { Focusable = false };
        /// <summary>
        /// Stays hidden until ConfigureStandalone fills it.
        /// </summary>
        private readonly StackPanel _modeBar = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        /// <summary>
        /// Exists only while MarkAsync runs, and Stop cancels it.
        /// </summary>
        private CancellationTokenSource _markCancellation;
        private bool _marking;
        private bool _redLight;
        /// <summary>
        /// Both stay null until EnableEditorDrafts is called, and until then SaveDraft does
        /// nothing.
        /// </summary>
        private RotaryWorkflowEditorDraftStore _drafts;
        private Func<object> _document;

        internal RotaryWorkflowView(RotaryWorkflowKind kind)
        {
            Kind = kind;
            Focusable = true;
            // Each listed kind gets its panel with a new model as data context; any other kind
            // gets the follow editor built in this class.
            FrameworkElement panel = kind switch
            {
                RotaryWorkflowKind.Ruler => new SupRulerPanel { DataContext = new SupRulerPanelViewModel() },
                RotaryWorkflowKind.Angle => new RotAngleMarkPanel { DataContext = new RotAngleMarkPanelViewModel() },
                RotaryWorkflowKind.RepeatAngle => new RotAngleMark2Panel { DataContext = new RotAngleMark2PanelViewModel() },
                RotaryWorkflowKind.Text => new RotTextMarkPanel { DataContext = new RotTextMarkPanelViewModel() },
                RotaryWorkflowKind.Divide => new RotaryAxisMarkPanel { DataContext = new RotaryAxisMarkPanelViewModel() },
                _ => CreateFollowEditor(new RotaryFollowMarkViewModel()),
            };
            // Whatever the panel's data context is becomes the model, so for the follow kind it is
            // the model set on the built StackPanel.
            WorkflowModel = panel.DataContext;
            // The cast holds because CreateFollowEditor returns a StackPanel.
            if (WorkflowModel is RotaryFollowMarkViewModel follow)
                AttachFollowArtwork(follow, (Panel)panel);
            _host.Content = panel;
            // A DockPanel fills its remaining space with its last child, so the host goes in after
            // the mode bar at the top and the status line at the bottom.
            var root = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(_modeBar, Dock.Top);
            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(_modeBar);
            root.Children.Add(_status);
            root.Children.Add(_host);
            Content = root;
        }

        internal RotaryWorkflowKind Kind { get; }

        /// <summary>The kind's model: the processing bar binds its batch fields to it.</summary>
        internal object WorkflowModel { get; }

        internal bool IsBusy => _marking || _redLight;

        internal static string TitleFor(RotaryWorkflowKind kind) => kind switch
        {
            RotaryWorkflowKind.Ruler => Strings.Cmd_Laser_SupRuler_Header,
            RotaryWorkflowKind.Angle => Strings.Cmd_Laser_RotAngleMark_Header,
            RotaryWorkflowKind.RepeatAngle => Tr.T("Cmd_Laser_RotAngleMark2_Header"),
            RotaryWorkflowKind.Text => Strings.Cmd_Laser_RotTextMark_Header,
            RotaryWorkflowKind.Divide => Tr.T("Cmd_Laser_RotaryAxisMark_Header"),
            _ => RotaryFollowText.T("Title"),
        };

        /// <summary>Asked to close the window that holds this view.</summary>
        internal event Action CloseRequested;

        /// <summary>Asked to switch the window to another rotary kind.</summary>
        internal event Action<RotaryWorkflowKind> ModeRequested;

        /// <summary>In its own window, the view offers the other kinds and a close button.</summary>
        internal void ConfigureStandalone()
        {
            // Cleared first so that a repeated call does not add the buttons twice.
            _modeBar.Children.Clear();
            foreach (var kind in Enum.GetValues<RotaryWorkflowKind>())
            {
                // One button per kind, with the current kind's button disabled. Each foreach
                // iteration has its own kind variable, so every handler raises the kind of its own
                // button.
                var button = new Button { Content = TitleFor(kind), Margin = new Thickness(0, 0, 4, 0), IsEnabled = kind != Kind };
                button.Click += (_, _) => ModeRequested?.Invoke(kind);
                _modeBar.Children.Add(button);
            }
            var close = new Button { Content = Tr.T("Common_Close"), Margin = new Thickness(8, 0, 0, 0) };
            close.Click += (_, _) => CloseRequested?.Invoke();
            _modeBar.Children.Add(close);
            _modeBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Keeps the kind's editable values per document: those saved for the current document
        /// are put back now, and the values at close are saved.
        /// </summary>
        internal void EnableEditorDrafts(RotaryWorkflowEditorDraftStore drafts, Func<object> document)
        {
            _drafts = drafts;
            _document = document;
            // Both the store and the document callback may be null; nothing is restored without a
            // saved draft or a model.
            var draft = drafts?.Load(document?.Invoke(), Kind);
            if (draft == null || WorkflowModel == null) return;
            foreach (var (name, value) in draft.Fields)
            {
                // Fields are matched to public properties by name; names with no writable property
                // are skipped, and so are fields whose Set equals Get.
                var property = WorkflowModel.GetType().GetProperty(name);
                if (property is not { CanWrite: true } || value.Set == value.Get) continue;
                // A value that does not convert leaves the property as it was, and the remaining
                // fields still load.
                try { property.SetValue(WorkflowModel, ConvertText(value.Set, property.PropertyType)); }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or ArgumentException or OverflowException) { }
            }
        }

        private static object ConvertText(string text, Type type)
        {
            // Reverses the formatting in SaveDraft: strings stay as they are, enums are parsed by
            // name, and other types use invariant-culture conversion to the non-nullable type, so
            // "2.5" becomes 2.5 for double or double?.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            return Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        private void SaveDraft()
        {
            if (_drafts == null || WorkflowModel == null) return;
            var draft = new RotaryWorkflowEditorDraft();
            foreach (var property in WorkflowModel.GetType().GetProperties())
            {
                // Only plain settable values are kept: indexers are excluded, and only primitive,
                // enum, string or decimal types count, nullable ones included.
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0) continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (!(type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal))) continue;
                object value;
                // A getter that throws just leaves that property out of the draft.
                try { value = property.GetValue(WorkflowModel); }
                catch (Exception) { continue; }
                // Formatted with the invariant culture so that ConvertText reads it back the same
                // way on any locale.
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                draft.Fields[property.Name] = (null, text, null);
            }
            _drafts.Save(_document?.Invoke(), Kind, draft);
        }

        /// <summary>Refuses while a red light or mark runs.</summary>
        internal bool TryClose()
        {
            if (!IsBusy) return true;
            _status.Text = Tr.T("Wizard_StopBeforeClose");
            return false;
        }

        /// <summary>The window has closed: the values are kept as the document's draft.</summary>
        internal void Closed()
        {
            // Stopping first ends a running mark or red light before the values are saved.
            Stop();
            SaveDraft();
        }

        internal void Stop()
        {
            // Cancelling the token ends the awaited mark in MarkAsync, whose finally block clears
            // _marking; only _redLight is reset here.
            _markCancellation?.Cancel();
            if (WorkflowModel is IExtensionAxisMarkDialog dialog)
            {
                if (_marking) dialog.StopMark();
                if (_redLight) dialog.StopRedLight();
            }
            else if (WorkflowModel is RotaryFollowMarkViewModel follow && _redLight)
            {
                follow.StopPreview();
            }
            _redLight = false;
            RefreshMainBar();
        }

        /// <summary>
        /// Never offered while marking; a follow model must also report that it can preview.
        /// </summary>
        internal bool CanPreviewFromToolbar => !_marking && (WorkflowModel is IExtensionAxisMarkDialog
            || WorkflowModel is RotaryFollowMarkViewModel { CanPreview: true });

        internal bool IsToolbarPreviewPlaying => _redLight;

        /// <summary>Starts the red light (the follow kind's preview) of this kind.</summary>
        internal async void PreviewFromToolbar()
        {
            // A running red light or a disallowed preview makes this call do nothing.
            if (!CanPreviewFromToolbar || _redLight) return;
            // Set before the await, so a second F1 during start-up stops the red light instead of
            // starting it again, and the main bar sees the state at once.
            _redLight = true;
            RefreshMainBar();
            try
            {
                // With the mark interface the flag stays set after the start completes, until a
                // stop; for the follow kind the replay timer clears it when the replay ends.
                if (WorkflowModel is IExtensionAxisMarkDialog dialog) await dialog.StartRedLightAsync();
                else if (WorkflowModel is RotaryFollowMarkViewModel follow) follow.StartPreview();
            }
            catch (Exception ex)
            {
                // A failed start clears the flag and shows the reason; the error is caught here
                // because, in an async void method, no caller can observe it.
                _redLight = false;
                _status.Text = ex.Message;
                RefreshMainBar();
            }
        }

        internal void StopToolbarPreview()
        {
            if (!_redLight) return;
            if (WorkflowModel is IExtensionAxisMarkDialog dialog) dialog.StopRedLight();
            else if (WorkflowModel is RotaryFollowMarkViewModel follow) follow.StopPreview();
            _redLight = false;
            RefreshMainBar();
        }

        /// <summary>Marks once: before-mark, the mark itself, after-mark; a stop cancels it.</summary>
        private async Task MarkAsync()
        {
            // Does nothing while busy, or for a model without the mark interface.
            if (IsBusy || WorkflowModel is not IExtensionAxisMarkDialog dialog) return;
            _marking = true;
            _markCancellation = new CancellationTokenSource();
            RefreshMainBar();
            try
            {
                // A throw from BeforeMark skips the mark itself but still reaches AfterMark in the
                // finally block.
                dialog.BeforeMark();
                await dialog.StartMarkAsync(_markCancellation.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
            finally
            {
                // AfterMark runs after success, cancellation and failure alike, and its own error
                // replaces any earlier status message.
                try { dialog.AfterMark(); } catch (Exception ex) { _status.Text = ex.Message; }
                _marking = false;
                _markCancellation.Dispose();
                // Cleared so that a later Stop finds no disposed token to cancel.
                _markCancellation = null;
                RefreshMainBar();
            }
        }

        /// <summary>F1 red light on and off, F2 mark, F3 the axis parameters, Escape stops.</summary>
        internal bool TryHandleKey(Key key)
        {
            switch (key)
            {
                case Key.F1:
                    // F1 toggles: it stops a running red light and otherwise tries to start one.
                    if (_redLight) StopToolbarPreview();
                    else PreviewFromToolbar();
                    return true;
                case Key.F3:
                    var parameters = AxisParametersCommand(WorkflowModel);
                    // Without a command that can run, the key is reported as unhandled so that
                    // others can take it.
                    if (parameters?.CanExecute(null) != true) return false;
                    parameters.Execute(null);
                    return true;
                case Key.F2:
                    // Started without waiting; F2 counts as handled even when MarkAsync returns at
                    // once because the view is busy.
                    _ = MarkAsync();
                    return true;
                // Escape is handled only while something runs; otherwise it is left for others.
                case Key.Escape when IsBusy:
                    Stop();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The kind's command that opens the rotary axis parameters; the follow and repeat-angle kinds have none.</summary>
        internal static ICommand AxisParametersCommand(object model) => model switch
        {
            RotAngleMarkPanelViewModel angle => angle.OpenAxisParamsCommand,
            RotTextMarkPanelViewModel text => text.OpenAxisParamsCommand,
            RotaryAxisMarkPanelViewModel divide => divide.OpenAxisParamsCommand,
            SupRulerPanelViewModel ruler => ruler.OpenParamsCommand,
            _ => null,
        };

        /// <summary>The main window's red-light and mark buttons follow this workflow's state.</summary>
        internal void UpdateProcessingActionButtons(Button redLight, Button mark)
        {
            // The red-light button stays enabled while the red light plays, so it can be stopped;
            // the mark button is enabled only when idle and when the model has the mark interface.
            if (redLight != null) redLight.IsEnabled = !_marking && CanPreviewFromToolbar;
            if (mark != null) mark.IsEnabled = !IsBusy && WorkflowModel is IExtensionAxisMarkDialog;
        }

        /// <summary>
        /// Asks the main window, if there is one with docking, to refresh its processing bar.
        /// </summary>
        private static void RefreshMainBar() => MainWindow.Current?.Docking?.RefreshProcessingBarMode();

        /// <summary>
        /// The follow kind plans from the document's artwork: the selection (or, with none, the
        /// whole document) is handed to the model when the view opens and on each selection change,
        /// and the preview element shows the plan and replays it while the preview plays.
        /// </summary>
        private void AttachFollowArtwork(RotaryFollowMarkViewModel follow, Panel editor)
        {
            var preview = new RotaryFollowPreview { Height = 260, Margin = new Thickness(0, 6, 0, 0) };
            editor.Children.Add(preview);
            // Shared by the closures below: the latest capture and the selection subscribed to
            // while the view is loaded.
            RotaryFollowArtworkSnapshot artwork = null;
            SelectionManager selection = null;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // About 30 ticks a second drive the replay.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            void Hand()
            {
                // Each hand-over takes a new capture of the current artwork and redraws the
                // preview with the model's plan and progress.
                artwork = RotaryFollowArtwork.CaptureCurrent();
                follow.SetArtwork(artwork.OwnerIdentity, artwork.Signature, artwork.ObjectCount, artwork.WidthMm, artwork.HeightMm);
                preview.Show(artwork, follow.Plan, follow.PreviewProgress);
            }
            void SelectionChanged(SelectionManager _) => Hand();
            // Every state change of the model (plan, replay frame) raises PreviewFrame once.
            follow.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(RotaryFollowMarkViewModel.PreviewFrame))
                    preview.Show(artwork, follow.Plan, follow.PreviewProgress);
            };
            timer.Tick += (_, _) =>
            {
                // The clock restarts on every tick, playing or not, so a replay advances by the
                // time since the last tick, about 0.033 s, and not by the time it sat idle.
                var elapsed = clock.Elapsed.TotalSeconds;
                clock.Restart();
                if (!follow.IsOfflinePreviewPlaying) return;
                follow.AdvancePreview(elapsed);
                // A replay run to its end leaves the red light off, as a stop would.
                if (!follow.IsOfflinePreviewPlaying && _redLight)
                {
                    _redLight = false;
                    RefreshMainBar();
                }
            };
            // Subscribing on Loaded and unsubscribing on Unloaded keeps an unloaded view from
            // reacting to selection changes; the artwork is handed over again and the timer
            // restarted each time the view loads.
            Loaded += (_, _) =>
            {
                // With no workspace selection the view still hands over the current artwork once,
                // but gets no later updates.
                selection = InteractiveContext.Current?.WorkspaceController?.Selection;
                if (selection != null) selection.SelectionChanged += SelectionChanged;
                Hand();
                timer.Start();
            };
            Unloaded += (_, _) =>
            {
                if (selection != null) selection.SelectionChanged -= SelectionChanged;
                selection = null;
                timer.Stop();
            };
        }

        /// <summary>The follow kind has a model without a panel: its inputs are edited here.</summary>
        private static FrameworkElement CreateFollowEditor(RotaryFollowMarkViewModel model)
        {
            // The model is the stack's data context, so the relative bindings below resolve
            // against it.
            var panel = new StackPanel { DataContext = model };
            void Text(string label, string path)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var caption = new TextBlock { Text = label, Width = 100, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(caption, Dock.Left);
                var box = new TextBox();
                // Updating on every keystroke lets the model react to each edit, not only when the
                // box loses focus.
                box.SetBinding(TextBox.TextProperty, new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                row.Children.Add(caption);
                row.Children.Add(box);
                panel.Children.Add(row);
            }
            Text(RotaryFollowText.T("Diameter"), nameof(RotaryFollowMarkViewModel.DiameterText));
            Text(RotaryFollowText.T("Rpm"), nameof(RotaryFollowMarkViewModel.RpmText));
            Text(RotaryFollowText.T("StartAngle"), nameof(RotaryFollowMarkViewModel.StartAngleText));
            Text(RotaryFollowText.T("JogStep"), nameof(RotaryFollowMarkViewModel.JogStepText));
            var clockwise = new CheckBox { Content = RotaryFollowText.T("Clockwise"), Margin = new Thickness(0, 2, 0, 2) };
            // IsChecked binds two-way by default, so ticking a box writes the value to the model.
            clockwise.SetBinding(ToggleButtonIsChecked, new Binding(nameof(RotaryFollowMarkViewModel.Clockwise)));
            var selected = new CheckBox { Content = RotaryFollowText.T("SelectMark"), Margin = new Thickness(0, 2, 0, 2) };
            selected.SetBinding(ToggleButtonIsChecked, new Binding(nameof(RotaryFollowMarkViewModel.SelectMark)));
            var status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            status.SetBinding(TextBlock.TextProperty, new Binding(nameof(RotaryFollowMarkViewModel.Status)));
            panel.Children.Add(clockwise);
            panel.Children.Add(selected);
            panel.Children.Add(status);
            return panel;
        }

        /// <summary>
        /// Short name for ToggleButton.IsCheckedProperty, used by the two check-box bindings.
        /// </summary>
        private static readonly DependencyProperty ToggleButtonIsChecked = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;
    }
}
