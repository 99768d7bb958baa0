/*
 * Turns arrow, Home/End/PageUp/PageDown and numpad 7/9/1/3 key presses into stage jogs, and
 * rearranges the tiling dialog for its standalone layout. Jog keys pressed together within a short
 * chord window are folded into one X/Y direction. That direction is sent once per gesture, and a
 * gesture lasts until every held key is released. Window deactivation, lost focus, mouse presses
 * and context menus reset the held and pending key sets, and most of them also cancel a running
 * keyboard jog. The standalone part moves existing controls into a three-column layout and adds
 * run options that edit the machine's moving-head and end-preset settings. A label shows the last
 * end position and refreshes whenever the position store changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
#pragma warning disable CA1416
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class TiledMarkingDialog : Dialog
    {
        /// <summary>
        /// Runs its setup once; a non-null _jogInputRoot marks it as done, so handlers are never
        /// subscribed twice.
        /// </summary>
        private void InitializeJogInput()
        {
            if (_jogInputRoot is not null)
                return;
            _jogInputRoot = SettingsRoot;
            // The 80 ms timer is the chord window: after the first jog key, other keys pressed in
            // that time join it, so Left then Up becomes one diagonal jog.
            _jogChordTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(80),
            };
            _jogChordTimer.Tick += (_, _) => DispatchPendingStageJog();
            // Passing true also receives key-ups that other controls already handled; if a release
            // were missed, its key would stay held and block every later gesture.
            _jogInputRoot.AddHandler(Keyboard.PreviewKeyUpEvent, new KeyEventHandler(StageJogKeyUp), true);
            _jogInputRoot.AddHandler(
                Keyboard.LostKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(StageJogFocusChanged),
                true);
            _jogInputRoot.PreviewMouseDown += (_, _) => ResetStageJogInput(stopKeyboardJog: true);
            // While a context menu is open, HasStageJogFocus returns false, so no jog can start
            // from keys pressed inside the menu.
            _jogInputRoot.ContextMenuOpening += (_, _) =>
            {
                _jogContextMenuOpen = true;
                ResetStageJogInput(stopKeyboardJog: true);
            };
            _jogInputRoot.ContextMenuClosing += (_, _) => _jogContextMenuOpen = false;
            // The host window exists only after load, so attaching happens here; focusing is
            // queued at Loaded priority so it runs after queued work of higher priority.
            _jogInputRoot.Loaded += (_, _) =>
            {
                AttachJogInputHost();
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Loaded,
                    new Action(RestoreJogFocusAfterLoad));
            };
            // Both Unloaded and Closed detach; a second call only repeats the reset because the
            // host field is already null.
            _jogInputRoot.Unloaded += (_, _) => DetachJogInputHost();
            Closed += (_, _) => DetachJogInputHost();
            // A left click on the pad gives it keyboard focus only when a jog could actually run.
            TilingJogPad.MouseDown += (_, e) =>
            {
                if (e.ChangedButton == MouseButton.Left &&
                    !HasActiveOperation &&
                    !HardwarePreview)
                    TilingJogPad.Focus();
            };
        }
        private void RestoreJogFocusAfterLoad()
        {
            // The pad takes the keyboard after load only when it can jog.
            if (TilingJogPad.IsEnabled && !HasActiveOperation && !HardwarePreview)
                TilingJogPad.Focus();
        }
        /// <summary>
        /// Returns early when the host is unchanged, which avoids a duplicate Deactivated
        /// subscription; otherwise it unhooks the old host before hooking the new one.
        /// </summary>
        private void AttachJogInputHost()
        {
            var host = System.Windows.Window.GetWindow(_jogInputRoot);
            if (ReferenceEquals(host, _jogInputHost))
                return;
            DetachJogInputHost();
            _jogInputHost = host;
            if (host is not null)
                host.Deactivated += StageJogHostDeactivated;
        }
        private void DetachJogInputHost()
        {
            // Detaching cancels any running keyboard jog and clears the menu flag, so a stale flag
            // cannot block HasStageJogFocus after a reattach.
            ResetStageJogInput(stopKeyboardJog: true);
            if (_jogInputHost is not null)
                _jogInputHost.Deactivated -= StageJogHostDeactivated;
            _jogInputHost = null;
            _jogContextMenuOpen = false;
        }

        private void StageJogHostDeactivated(object sender, EventArgs e) =>
            ResetStageJogInput(stopKeyboardJog: true);

        private void StageJogFocusChanged(object sender,
            KeyboardFocusChangedEventArgs e)
        {
            // _jogFocusTransfer is raised while ExecuteKeyboardJogAsync moves focus itself;
            // without this check, that move would cancel the jog it is starting.
            if (_jogFocusTransfer)
                return;
            if (!HasStageJogFocus())
                ResetStageJogInput(stopKeyboardJog: true);
        }

        /// <summary>
        /// Checks three things in turn: the window and dialog state, that focus is not in an
        /// editing element, and that focus is within the same presentation source as the root. An
        /// element in another window or popup has a different source and fails the last check.
        /// </summary>
        private bool HasStageJogFocus()
        {
            if (_jogInputRoot is null ||
                _jogInputHost?.IsActive != true ||
                   !_jogInputRoot.IsEnabled ||
                   !_jogInputRoot.IsVisible ||
                   _dockDisposed ||
                   _dockedAxis is not null ||
                   !StageStep.IsVisible ||
                   _jogContextMenuOpen)
            {
                return false;
            }
            if (Keyboard.FocusedElement is not DependencyObject focus ||
                MechanicalXYControlDialog.IsEditingFocus(focus))
            {
                return false;
            }
            if (focus is not Visual visual ||
                PresentationSource.FromVisual(visual) is null ||
                !ReferenceEquals(
                    PresentationSource.FromVisual(visual),
                    PresentationSource.FromVisual(_jogInputRoot)))
            {
                return false;
            }
            // The middle case covers ExecuteKeyboardJogAsync, which parks focus on the root itself
            // while the jog runs.
            return TilingJogPad.IsKeyboardFocusWithin ||
                (_keyboardJogDispatch && _jogInputRoot.IsKeyboardFocused) ||
                (ReferenceEquals(focus, TilingJogPad.ShiftIndicator) &&
                    TilingJogPad.PivotEnabled);
        }

        private void HandleStageJogKeyDown(KeyEventArgs e)
        {
            // Auto-repeat of Enter or Space while the pad has focus is marked handled and goes no
            // further.
            if (e.IsRepeat && e.Key is Key.Enter or Key.Space &&
                TilingJogPad.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                return;
            }
            var direction = JogKeyVector(e.Key);
            if (direction is null)
            {
                // A non-jog key cancels a chord that is still collecting keys, but it does not
                // stop a jog that is already running.
                if (_pendingStageJogKeys.Count > 0)
                    ResetStageJogInput();
                return;
            }
            // Any modifier resets the gesture, so Shift+Arrow or Ctrl+Arrow never jogs the stage.
            if (e.Handled || !HasStageJogFocus() ||
                Keyboard.Modifiers != ModifierKeys.None)
            {
                ResetStageJogInput();
                return;
            }

            e.Handled = true;
            // A fresh press with no keys held starts a new gesture, so the consumed flag from the
            // previous gesture is cleared here.
            if (_heldStageJogKeys.Count == 0 && !e.IsRepeat)
                _jogGestureConsumed = false;
            // Repeats of a key already held stop here. The IsRepeat branch below is reached only
            // by a repeat for a key that is not in the held set, for example after a reset cleared
            // the set while the key was down.
            if (!_heldStageJogKeys.Add(e.Key))
                return;
            if (e.IsRepeat)
            {
                ConsumeStageJogGesture();
                return;
            }
            // When a jog cannot run right now, the whole gesture is consumed, so releasing the
            // keys later does not dispatch anything.
            if (HasActiveOperation || LaserOperationLaunchGate.IsHeld ||
                _jog is null || HardwarePreview)
            {
                ConsumeStageJogGesture();
                return;
            }
            if (_jogGestureConsumed)
                return;
            _pendingStageJogKeys.Add(e.Key);
            // Only the first key of a chord starts the timer; _jogChordStartedAt records that
            // moment for the 320 ms limit checked at dispatch.
            if (!_jogChordTimer.IsEnabled)
            {
                _jogChordStartedAt = Environment.TickCount64;
                _jogChordTimer.Start();
            }
        }
        private void StageJogKeyUp(object sender, KeyEventArgs e)
        {
            // Key-ups for keys not tracked as held are ignored.
            if (!_heldStageJogKeys.Remove(e.Key))
                return;
            if (_heldStageJogKeys.Count != 0)
                return;
            // Releasing the last key dispatches right away, without waiting for the timer: Left
            // pressed and released within 80 ms jogs on release.
            if (!_jogGestureConsumed && _pendingStageJogKeys.Count != 0)
                DispatchPendingStageJog();
            _jogGestureConsumed = false;
        }

        /// <summary>
        /// Called from the timer tick or the last key-up. The conditions are checked again because
        /// focus or operation state may have changed since the key press. A chord older than 320 ms
        /// is dropped instead of jogged.
        /// </summary>
        private void DispatchPendingStageJog()
        {
            _jogChordTimer.Stop();
            if (_pendingStageJogKeys.Count == 0)
                return;
            if (!HasStageJogFocus() ||
                Keyboard.Modifiers != ModifierKeys.None ||
                HasActiveOperation || _jog is null || HardwarePreview ||
                LaserOperationLaunchGate.IsHeld ||
                Environment.TickCount64 - _jogChordStartedAt > 320)
            {
                ConsumeStageJogGesture();
                return;
            }

            // Folds the key vectors together: Left plus Up gives "X-Y+", while Home (-1,1) plus
            // Right (1,0) sets both left and right, so nothing moves.
            bool left = false, right = false, up = false, down = false;
            foreach (var key in _pendingStageJogKeys)
            {
                // Pending keys only ever come from keys that passed the JogKeyVector check, so the
                // value is present.
                var vector = JogKeyVector(key)!.Value;
                left |= vector.x < 0;
                right |= vector.x > 0;
                up |= vector.y > 0;
                down |= vector.y < 0;
            }
            // Consumed before the move starts, so further presses in the same gesture do nothing
            // until every key is released.
            ConsumeStageJogGesture();
            if ((left && right) || (up && down))
                return;

            // X comes first and then Y; Down alone yields "Y-".
            string direction = (left ? "X-" : right ? "X+" : "") +
                (down ? "Y-" : up ? "Y+" : "");
            if (direction.Length > 0)
                _ = ExecuteKeyboardJogAsync(direction);
        }

        /// <summary>
        /// Moves keyboard focus to the root, making it focusable for the duration, so
        /// HasStageJogFocus passes through the _keyboardJogDispatch case during the jog. If that
        /// focus move fails, no jog runs, but the finally block still restores the root's state.
        /// </summary>
        private async Task ExecuteKeyboardJogAsync(string direction)
        {
            var rootWasFocusable = _jogInputRoot.Focusable;
            _keyboardJogDispatch = true;
            _jogFocusTransfer = true;
            try
            {
                _jogInputRoot.Focusable = true;
                if (!_jogInputRoot.Focus())
                    return;
                _jogFocusTransfer = false;
                await JogAsync(direction);
            }
            finally
            {
                // Computed while _keyboardJogDispatch is still true, because once the flag is
                // cleared the root-focused case no longer counts. Focus returns to the pad only if
                // it stayed on the root.
                var restoredFocus = HasStageJogFocus() &&
                    _jogInputRoot.IsKeyboardFocused &&
                    TilingJogPad.IsEnabled && !HardwarePreview;
                // The transfer flag is raised again around the refocus and the Focusable restore,
                // so those focus changes do not trigger a reset.
                _jogFocusTransfer = true;
                _keyboardJogDispatch = false;
                _keyboardJogCancellation = null;
                if (restoredFocus)
                    TilingJogPad.Focus();
                _jogInputRoot.Focusable = rootWasFocusable;
                _jogFocusTransfer = false;
            }
        }

        /// <summary>
        /// Held keys are kept, so the gesture stays blocked until they are released; the timer may
        /// not exist yet, hence the null check.
        /// </summary>
        private void ConsumeStageJogGesture()
        {
            _jogChordTimer?.Stop();
            _pendingStageJogKeys.Clear();
            _jogGestureConsumed = true;
        }

        /// <summary>
        /// Also forgets held keys. Only callers passing stopKeyboardJog cancel the running jog,
        /// through whatever _keyboardJogCancellation holds at that moment.
        /// </summary>
        private void ResetStageJogInput(bool stopKeyboardJog = false)
        {
            ConsumeStageJogGesture();
            _heldStageJogKeys.Clear();
            if (stopKeyboardJog)
                _keyboardJogCancellation?.Cancel();
        }

        /// <summary>
        /// x is positive to the right and y is positive upward. Keys that are not jog keys map to
        /// null, which callers use to tell jog keys apart.
        /// </summary>
        private static (int x, int y)? JogKeyVector(Key key) => key switch
        {
            Key.Left => (-1, 0), Key.Right => (1, 0),
            Key.Up => (0, 1), Key.Down => (0, -1),
            Key.Home or Key.NumPad7 => (-1, 1), Key.PageUp or Key.NumPad9 => (1, 1),
            Key.End or Key.NumPad1 => (-1, -1), Key.PageDown or Key.NumPad3 => (1, -1),
            _ => null,
        };
        /// <summary>
        /// A null command line counts as hardware enabled.
        /// </summary>
        private bool HardwarePreview => AppContext.CommandLine?.DisableHardware
            ?? false;

        /// <summary>
        /// The closed flag makes any refresh that is already queued return once the dialog has
        /// closed.
        /// </summary>
        private void InitializePositionHistory()
        {
            RefreshLastEndPosition();
            TiledLastPositionStore.Changed += RefreshLastEndPosition;
            Closed += (_, _) =>
            {
                _positionHistoryClosed = true;
                TiledLastPositionStore.Changed -= RefreshLastEndPosition;
            };
        }

        /// <summary>
        /// The store may raise Changed from another thread, so the call is re-queued on the
        /// dispatcher, and the close checks run again when it executes there.
        /// </summary>
        private void RefreshLastEndPosition()
        {
            if (_positionHistoryClosed || _dockDisposed ||
                Dispatcher.HasShutdownStarted)
            {
                return;
            }
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.InvokeAsync(RefreshLastEndPosition);
                return;
            }
            var latest = TiledLastPositionStore.LoadLatest();
            // With no stored position, the label shows the empty text and the tooltip is cleared,
            // so no stale details remain.
            if (latest is null)
            {
                LastEndPosition.Text = TilingText.T("LastEndPositionEmpty");
                LastEndPosition.ToolTip = null;
                return;
            }
            LastEndPosition.Text = TilingText.F("LastEndPosition",
                latest.XMillimeters, latest.YMillimeters);
            LastEndPosition.ToolTip = TilingText.F("LastEndPositionDetails",
                latest.CompletedAt.LocalDateTime.ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.CurrentCulture),
                latest.BoardDisplayName);
        }

        /// <summary>
        /// Notifies the owner only when the active state flips, and only if the owner is a
        /// MainWindow.
        /// </summary>
        private void RefreshProcessingActionPresentation()
        {
            var active = HasActiveOperation;
            if (_lastActionPresentationActive == active)
                return;
            _lastActionPresentationActive = active;
            (Owner as MainWindow)?.RefreshOwnedTilingActionButtons(this);
        }
        internal bool IsStandaloneOpen => _standaloneLayout && IsVisible &&
            !_dockDisposed;
        /// <summary>
        /// Returns true for any live standalone dialog, even a hidden one, which is not activated;
        /// a minimized dialog is first restored to normal.
        /// </summary>
        internal bool TryActivateStandalone()
        {
            if (!_standaloneLayout || _dockDisposed)
                return false;
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            if (IsVisible)
                Activate();
            return true;
        }

        internal void OpenStandaloneAxisSettings() =>
            AxisSettings_Click(this, new RoutedEventArgs());
        internal Func<Key, bool> ShortcutRouter { get; set; }
        /// <summary>
        /// Only Escape, F1 and F2 are routed, only in standalone layout; with no router set, the
        /// result is false.
        /// </summary>
        internal bool TryRouteStandaloneShortcut(Key key) =>
            _standaloneLayout && key is Key.Escape or Key.F1 or Key.F2 &&
            ShortcutRouter?.Invoke(key) == true;
        /// <summary>
        /// Runs once, guarded by _standaloneLayout. Sizes are clamped to the monitor work area: on
        /// a 1024×768 area, Width is 1024, Height 768, MinWidth 860 and MinHeight 540.
        /// </summary>
        internal void ConfigureStandalone(Action close, Action reload,
            MainWindowProcessingParameterBar processing = null)
        {
            if (_standaloneLayout)
                return;
            var docked = CreateDockedContent(close, reload);
            _standaloneLayout = true;
            Content = docked;
            var work = DpiScaleHelper.GetMonitorWorkAreaAtDefaultScale(Owner);
            Width = Math.Min(1120, work.Width);
            Height = Math.Min(780, work.Height);
            MinWidth = Math.Min(860, work.Width);
            MinHeight = Math.Min(540, work.Height);
            Title = TilingText.T("Title");
            AddReferenceSplitOptions();
            SplitBadge.Visibility = StageBadge.Visibility =
                RunBadge.Visibility = Visibility.Collapsed;
            // Three columns: 300 for inputs, the preview in the remaining space with at least 240,
            // and 250 for the run pane.
            SettingsBody.ColumnDefinitions[0].Width = new GridLength(300);
            SettingsBody.ColumnDefinitions[1].Width = new GridLength(1,
                GridUnitType.Star);
            SettingsBody.ColumnDefinitions[1].MinWidth = 240;
            SettingsBody.ColumnDefinitions[2].Width = new GridLength(250);
            InputsScroll.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(PlanPreviewCard, 1);
            PlanPreviewCard.Visibility = Visibility.Visible;
            PlanPreviewCard.Margin = new Thickness(0, 0, 8, 0);

            // Order matters here. The helpers insert into RunStep at fixed indices, and the batch
            // editor and run options are inserted after them, which shifts the earlier items down.
            MoveSummaryToPreview();
            MoveTileNavigationBelowPreview();
            // Preserve each production controller/handler by moving the one
            // assembled Run pane, then give F1 its own standalone placement.
            ((Panel)Inputs).Children.Remove(RunCard);
            var runScroll = new ScrollViewer
            {
                Content = RunCard,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            Grid.SetColumn(runScroll, 2);
            SettingsBody.Children.Add(runScroll);
            MarkButton.Visibility = DarkRunButton.Visibility = Visibility.Visible;
            ((FrameworkElement)DarkRunButton.Parent).Visibility = Visibility.Visible;
            DarkRunButton.Content = Tr.T("Common_RedLightF1");
            MarkButton.Content = Tr.T("Common_MarkF2");
            AutomationProperties.SetAutomationId(DarkRunButton, "TilingStandalonePreview");
            AutomationProperties.SetAutomationId(MarkButton, "TilingStandaloneMark");
            // Inserted at index 1, which pushes MarkSelectedOnly, placed at index 2 earlier, one
            // slot down.
            if (processing is not null)
                ((Panel)RunStep).Children.Insert(1,
                    CreateBatchEditor(processing));
            AddReferenceRunOptions();
            // The standalone base layer does not receive a computing overlay,
            // so visible red/blue preview markers could never be cleared.
            TilePreview.ShowReferenceMarkers = false;
        }

        /// <summary>
        /// The original values come from a restored draft when there is one, and from the machine
        /// otherwise. The panel is bound to Inputs.IsEnabled, so it is disabled together with the
        /// inputs.
        /// </summary>
        private void AddReferenceRunOptions()
        {
            _referenceOriginalMovingHead =
                _referenceRestoredDraft?.OriginalMovingHead ??
                _machine.MovesHead;
            _referenceOriginalEndPosition =
                _referenceRestoredDraft?.OriginalEndPosition ??
                _machine.Positioning.WorkEndPreset;
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 8),
            };
            panel.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = Inputs });
            _referenceMovingHead = new CheckBox
            {
                Content = AxisSettingsText.T("MovingHead"),
                IsChecked = MotionLayout.SelectedIndex == 1,
                Margin = new Thickness(0, 0, 0, 10),
            };
            AutomationProperties.SetAutomationId(_referenceMovingHead,
                "TilingMovingHead");
            // The checkbox and MotionLayout mirror each other through events. Setting IsChecked
            // from code raises no Click, so the two cannot loop.
            _referenceMovingHead.Click += (_, _) =>
                MotionLayout.SelectedIndex =
                    _referenceMovingHead.IsChecked == true ? 1 : 0;
            MotionLayout.SelectionChanged += (_, _) =>
                _referenceMovingHead.IsChecked = MotionLayout.SelectedIndex == 1;
            panel.Children.Add(_referenceMovingHead);
            panel.Children.Add(new TextBlock
            {
                Text = AxisSettingsText.T("WorkEndPreset"),
            });
            _referenceEndPosition = new ComboBox
            {
                Margin = new Thickness(0, 4, 0, 0),
                Padding = new Thickness(4),
            };
            AutomationProperties.SetAutomationId(_referenceEndPosition,
                "TilingEndPosition");
            // Item 0 means return to start and items 1 to 10 are P0 to P9, so SelectedIndex is the
            // preset plus 1: preset -1 selects the start item and preset 3 selects "P3".
            _referenceEndPosition.Items.Add(TilingText.T("GoStart"));
            for (var index = 0; index < 10;
                index++)
            {
                _referenceEndPosition.Items.Add("P" + index.ToString());
            }
            _referenceEndPosition.SelectedIndex =
                _machine.Positioning.WorkEndPreset + 1;
            _referenceEndPosition.SelectionChanged += (_, _) =>
            {
                // Ignored while syncing, before initialization, or when the selection is cleared;
                // a cleared selection (-1) would otherwise write preset -2.
                if (_referenceSyncing || !_initialized ||
                    _referenceEndPosition.SelectedIndex < 0)
                {
                    return;
                }
                _machine.Positioning.WorkEndPreset =
                    _referenceEndPosition.SelectedIndex - 1;
                Changed();
            };
            panel.Children.Add(_referenceEndPosition);
            ((Panel)RunStep).Children.Insert(
                ((Panel)RunStep).Children.IndexOf((UIElement)DarkRunButton.Parent),
                panel);
            EndPositionSummary.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Re-bases the originals on the current machine values. _referenceSyncing stops the
        /// SelectionChanged handler from writing back or calling Changed.
        /// </summary>
        private void RefreshReferenceRunOptions()
        {
            if (_referenceEndPosition is null)
                return;
            _referenceSyncing = true;
            try
            {
                _referenceOriginalMovingHead = _machine.MovesHead;
                _referenceOriginalEndPosition =
                    _machine.Positioning.WorkEndPreset;
                _referenceMovingHead.IsChecked = _machine.MovesHead;
                _referenceEndPosition.SelectedIndex =
                    _machine.Positioning.WorkEndPreset + 1;
            }
            finally
            {
                _referenceSyncing = false;
            }
        }

        /// <summary>
        /// Moves the plan summaries into the preview card, then removes their former container when
        /// it is a Border inside a Panel. The split settings button becomes a compact "…" button
        /// docked right in the split header, with its label kept as tooltip and automation name.
        /// </summary>
        private void MoveSummaryToPreview()
        {
            var summaryPanel = (StackPanel)PlanSummary.Parent;
            summaryPanel.Children.Remove(PlanSummary);
            summaryPanel.Children.Remove(SplitAutoSummary);
            var splitSummaryPane = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 6),
            };
            splitSummaryPane.Children.Add(PlanSummary);
            splitSummaryPane.Children.Add(SplitAutoSummary);
            ((Grid)PlanPreviewCard.Child).Children.Add(splitSummaryPane);
            if (summaryPanel.Parent is Border removedPane &&
                removedPane.Parent is Panel removedParent)
            {
                removedParent.Children.Remove(removedPane);
            }
            ArtworkSizeSummary.Visibility = Visibility.Collapsed;
            SplitCard.Padding = StageCard.Padding = RunCard.Padding =
                new Thickness(8);
            SplitCard.Margin = StageCard.Margin = RunCard.Margin =
                new Thickness(0, 0, 0, 6);
            var splitHeader = (DockPanel)SplitStep.Children[0];
            SplitStep.Children.Remove(SplitSettingsButton);
            SplitSettingsButton.Content = "…";
            SplitSettingsButton.ToolTip = TilingText.T("OptionsTitle");
            AutomationProperties.SetName(SplitSettingsButton,
                TilingText.T("OptionsTitle"));
            SplitSettingsButton.MinWidth = 26;
            SplitSettingsButton.Width = 26;
            SplitSettingsButton.Padding = new Thickness(2, 2, 2, 2);
            SplitSettingsButton.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(SplitSettingsButton, Dock.Right);
            splitHeader.Children.Insert(0, SplitSettingsButton);
            if (MachineHeader.Parent is Border machinePane)
            {
                machinePane.Padding = new Thickness(8, 5, 8, 5);
            }
        }

        /// <summary>
        /// The casts expect TileChoice's grid to sit in a StackPanel. The moved elements are bound
        /// to Inputs.IsEnabled so they still disable with the inputs once outside that tree, and
        /// the tile pane goes into row 4 of the preview grid.
        /// </summary>
        private void MoveTileNavigationBelowPreview()
        {
            var tilePane = (StackPanel)((Grid)TileChoice.Parent).Parent;
            ((Panel)MarkSelectedOnly.Parent).Children.Remove(MarkSelectedOnly);
            ((Panel)RunStep).Children.Insert(2, MarkSelectedOnly);
            MarkSelectedOnly.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = Inputs });
            ((Panel)RunStep).Children.Remove(tilePane);
            tilePane.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = Inputs });
            TilePreview.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = Inputs });
            Grid.SetRow(tilePane, 4);
            ((Grid)PlanPreviewCard.Child).Children.Add(tilePane);
        }
    }
}
#pragma warning restore CA1416
