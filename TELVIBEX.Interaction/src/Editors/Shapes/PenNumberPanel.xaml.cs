/*
 * Shows the document's pens as a list and binds a parameter area to one displayed pen. Every user
 * edit goes into that pen's PenConfig, with undo commits placed around it. On load the panel
 * subscribes to the interactive context, the pen collection, the workspace selection and the
 * displayed pen. Context changes rebind everything; CurrentIndex changes and selection changes
 * decide which pen is shown; pen changes refresh rows and enabling. A single selected Body can
 * override CurrentIndex, but an explicit pick in the panel beats that override for the same
 * selection revision. Laser type and user permission decide which parameter rows are visible and
 * editable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels.Laser;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using Color = TELVIBEX.Common.Color;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// 激光振镜雕刻参数面板 —
    /// Binds to PenConfigCollection and displays the pen number list + parameter controls.
    /// </summary>
    public partial class PenNumberPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Bound pen collection; the source of the rows and of CurrentPen, and null while no
        /// document or pen collection is available.
        /// </summary>
        private PenConfigCollection _collection;
        /// <summary>
        /// Collection whose PropertyChanged is hooked. SelectPen compares it with _collection to
        /// decide whether a CurrentIndex notification will do the refresh, and posted handlers
        /// compare it with the sender to drop stale updates.
        /// </summary>
        private PenConfigCollection _collectionSubscribed;
        /// <summary>
        /// Pen whose PropertyChanged is hooked, kept so the handler can be removed when the
        /// displayed pen changes.
        /// </summary>
        private PenConfig _currentSubscribed;
        /// <summary>
        /// Selection manager currently hooked; it stays null when the workspace shows a model other
        /// than the context document.
        /// </summary>
        private SelectionManager _selectionSubscribed;
        /// <summary>
        /// Context whose PropertyChanged is hooked, kept so exactly that instance is unhooked
        /// again.
        /// </summary>
        private InteractiveContext _contextSubscribed;
        /// <summary>
        /// True when the single selected Body yields no single pen number; the display then shows a
        /// dash and no row is marked current.
        /// </summary>
        private bool _selectionHasMixedPens;
        /// <summary>
        /// Pen index taken from the selected Body that overrides CurrentIndex for display; null
        /// falls back to the collection's CurrentIndex.
        /// </summary>
        private int? _selectionDisplayPenIndex;
        /// <summary>
        /// Selection manager and revision that were current when the user last picked a pen
        /// explicitly; a revision of -1 means no pick has been recorded.
        /// </summary>
        private SelectionManager _authoredPenSelectionSource;
        private int _authoredPenSelectionRevision = -1;
        /// <summary>
        /// Incremented on every explicit pick, so selection updates captured before the pick can
        /// see it happened and skip themselves.
        /// </summary>
        private long _authoredPenVersion;
        /// <summary>
        /// Cached edit wrapper for the displayed pen, rebuilt only when the displayed PenConfig
        /// instance changes.
        /// </summary>
        private PenEditTarget _editTarget;
        /// <summary>
        /// One row per pen in collection order; the same list instance is cleared and refilled on
        /// every rebind.
        /// </summary>
        private readonly List<PenRow> _rows = new List<PenRow>();


        // Q脉宽合法性校验防抖定时器
        private DispatcherTimer _qPulseValidateTimer;

        /// <summary>
        /// Returns the live list, so callers see rows change when the panel rebinds.
        /// </summary>
        public List<PenRow> PenRows => _rows;

        /// <summary>
        /// Lazy query over the first nine rows, evaluated again on each enumeration; a rebind
        /// raises its notification so bindings enumerate it again.
        /// </summary>
        public IEnumerable<PenRow> QuickPenRows => _rows.Take(9);

        /// <summary>
        /// The selection override wins over CurrentIndex; with no collection bound the result is
        /// null.
        /// </summary>
        public PenConfig CurrentPen => _collection?.GetPen(_selectionDisplayPenIndex ?? _collection.CurrentIndex);

        public PenEditTarget CurrentPenEdit
        {
            // Returns the same wrapper while the displayed pen is the same object and creates a
            // new one when it changes, so bindings on the wrapper follow pen switches once
            // CurrentPenEdit is raised.
            get
            {
                var pen = CurrentPen;
                if (!ReferenceEquals(_editTarget?.Pen, pen))
                    _editTarget = pen == null ? null : new PenEditTarget(pen);
                return _editTarget;
            }
        }

        /// <summary>
        /// Shows a dash for a mixed selection, otherwise the displayed pen's index, or an empty
        /// string when no pen is available.
        /// </summary>
        public string CurrentPenDisplay =>
            _selectionHasMixedPens ? "—" : CurrentPen?.Index.ToString() ?? string.Empty;

        public PenNumberPanel()
        {
            // Subscriptions are made on Loaded rather than here and released on Unloaded, so the
            // panel holds no handlers while it is out of the visual tree.
            this.InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Order matters: rows must exist before the selection is subscribed, because the
            // initial selection sync range-checks the pen number against _rows.Count and needs
            // _collection.
            _SubscribeContext();
            _BindToModel();
            _SubscribeSelection();
            UserAccessRuntime.Changed += _OnUserAccessChanged;
            LaserDeviceState.Changed += _OnLaserStateChanged;
            _ApplyPermissionState();
            _ApplyLaserTypeVisibility();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Static events hold a reference to the panel while subscribed, so they are removed
            // first, then every instance subscription is released.
            UserAccessRuntime.Changed -= _OnUserAccessChanged;
            LaserDeviceState.Changed -= _OnLaserStateChanged;
            _UnsubscribeContext();
            _UnsubscribeSelection();
            _UnsubscribeCollection();
            _UnsubscribePen();
        }

        private void _OnUserAccessChanged(object sender, EventArgs e)
        {
            // The event can arrive on any thread; the update runs directly on the UI thread or is
            // posted to the dispatcher.
            if (Dispatcher.CheckAccess())
                _ApplyPermissionState();
            else
                Dispatcher.BeginInvoke((Action)_ApplyPermissionState);
        }

        private void _ApplyPermissionState()
        {
            // The LaserParameters permission enables or disables the whole access-controlled area;
            // frequency and Q-pulse enabling also depend on it, so they are recomputed too.
            var parametersAvailable = UserAccessRuntime.HasPermission(UserPermission.LaserParameters);
            if (AccessControlledRoot != null) AccessControlledRoot.IsEnabled = parametersAvailable;
            _RefreshQPulseEnabled();
        }

        // ─── binding ──────────────────────────────────────────

        private void _SubscribeContext()
        {
            // Dropping any earlier subscription first means a repeated call never leaves a handler
            // on a previous context.
            _UnsubscribeContext();

            var context = InteractiveContext.Current;
            // With no context at load time nothing is subscribed, and document switches are not
            // noticed until the next Loaded.
            if (context == null)
                return;

            context.PropertyChanged += _OnContextPropertyChanged;
            _contextSubscribed = context;
        }

        private void _UnsubscribeContext()
        {
            if (_contextSubscribed == null)
                return;

            _contextSubscribed.PropertyChanged -= _OnContextPropertyChanged;
            _contextSubscribed = null;
        }

        private void _OnContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Rebinding rebuilds rows before subscribing the selection, for the same ordering
            // reason as on load; a local function keeps the direct and dispatched paths identical.
            void Rebind()
            {
                _BindToModel();
                _SubscribeSelection();
            }

            // Only Document and WorkspaceController changes affect what the panel binds to; every
            // other property change is ignored.
            if (e.PropertyName != nameof(InteractiveContext.Document) &&
                e.PropertyName != nameof(InteractiveContext.WorkspaceController))
                return;

            if (Dispatcher.CheckAccess())
                Rebind();
            else
                Dispatcher.BeginInvoke((Action)Rebind);
        }

        private void _OnLaserStateChanged()
        {
            // Device-state changes may come from another thread, so the visibility update is
            // marshalled to the UI thread the same way as permission changes.
            if (Dispatcher.CheckAccess())
                _ApplyLaserTypeVisibility();
            else
                Dispatcher.BeginInvoke((Action)_ApplyLaserTypeVisibility);
        }

        private void _ApplyLaserTypeVisibility()
        {
            // FiberYAG and FiberUV show the editable legacy Q-pulse row and the CW checkbox and
            // hide power. FiberMOPA relabels the Q-pulse line and shows read-only PRR timing with
            // power visible. Any other type hides the Q-pulse line and shows power.
            var type = LaserDeviceState.CurrentType;

            // 光纤 YAG/UV：显示旧式 Q脉宽行与 CW，隐藏功率
            bool showLegacyQ = type == LaserPhysicalType.FiberYAG
                            || type == LaserPhysicalType.FiberUV;
            // 光纤 MOPA：显示 PRR 时序值
            bool showFiberQ  = type == LaserPhysicalType.FiberMOPA;
            if (QPulseLabel != null)
            {
                QPulseLabel.Visibility = (showLegacyQ || showFiberQ) ? Visibility.Visible : Visibility.Collapsed;
                QPulseLabel.Text = showFiberQ ? Tr.T("LaserCtrl_FiberPrrHighWidth") : Strings.Pen_QPulseWidth;
                QPulseLabel.ToolTip = showFiberQ ? QPulseLabel.Text : null;
            }
            if (QPulseRow != null)
                QPulseRow.Visibility = showLegacyQ ? Visibility.Visible : Visibility.Collapsed;
            if (PrrTimingValue != null)
            {
                PrrTimingValue.Visibility = showFiberQ ? Visibility.Visible : Visibility.Collapsed;
                if (showFiberQ)
                {
                    // Continuous timing shows localized text; otherwise the value is rounded away
                    // from zero, so 12.5 becomes "13 µs" and 12.4 becomes "12 µs".
                    var (continuous, rounded) = LaserDeviceState.Cc3dFiberPrrTiming;
                    PrrTimingValue.Text = continuous
                        ? Tr.T("Cc3dFiberPrrContinuous")
                        : $"{Math.Round(rounded, MidpointRounding.AwayFromZero):0} µs";
                    PrrTimingValue.ToolTip = PrrTimingValue.Text;
                }
            }
            // The grid row height follows the controls' visibility; collapsing only the label and
            // controls would leave an empty 24-pixel gap.
            _SetParameterRowVisibility(QPulseParameterRow, showLegacyQ || showFiberQ);

            // Electric-current controls and their grid row are collapsed for every laser type.
            var electricCurrentVisibility = Visibility.Collapsed;
            if (CurrentLabel != null) CurrentLabel.Visibility = electricCurrentVisibility;
            if (CurrentRow != null) CurrentRow.Visibility = electricCurrentVisibility;
            _SetParameterRowVisibility(CurrentParameterRow, false);

            var powerVisibility = showLegacyQ ? Visibility.Collapsed : Visibility.Visible;
            if (PowerLabel != null) PowerLabel.Visibility = powerVisibility;
            if (PowerRow != null) PowerRow.Visibility = powerVisibility;
            _SetParameterRowVisibility(PowerParameterRow, !showLegacyQ);

            if (CwCheckBox != null)
                CwCheckBox.Visibility = showLegacyQ ? Visibility.Visible : Visibility.Collapsed;

            // Type changes alter the YAG/UV CW rule, so frequency and Q-pulse enabling is
            // recomputed last.
            _RefreshQPulseEnabled();
        }

        private static void _SetParameterRowVisibility(RowDefinition row, bool isVisible)
        {
            // A visible parameter row gets a fixed 24-pixel height and a hidden one gets zero; a
            // null row is ignored.
            if (row != null)
                row.Height = isVisible ? new GridLength(24) : new GridLength(0);
        }

        private static string _LaserTypeDisplay(LaserPhysicalType type) => type switch
        {
            LaserPhysicalType.FiberCO2  => "CO2",
            LaserPhysicalType.FiberYAG  => "YAG",
            LaserPhysicalType.FiberUV   => "UV",
            LaserPhysicalType.FiberMOPA => "MOPA",
            _                             => "Fiber"
        };

        /// <summary>点击激光器类型标题，打开激光器参数设置窗口。</summary>
        private void OnLaserTypeClick(object sender, RoutedEventArgs e)
        {
            // Needs the LaserSettings permission, which is separate from the LaserParameters
            // permission that gates pen edits.
            if (!UserAccessRuntime.HasPermission(UserPermission.LaserSettings))
                return;

            try
            {
                // 延迟反射：ConfigParametersDialog 位于 TELVIBEX.Window 程序集，
                // 该程序集引用了本程序集 (TELVIBEX.Interaction)，直接引用会造成循环依赖，
                // 因此通过反射在运行时定位并构造。
                var dialogType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(asm => asm.GetType("TELVIBEX.Window.ConfigParametersDialog", throwOnError: false))
                    .FirstOrDefault(t => t != null);
                if (dialogType == null)
                    return;

                // 单参数构造函数需要一个 Tab 枚举，这里传底层值 1
                var tabEnum = dialogType.GetNestedType("Tab");
                object tabArg = 1;
                if (tabEnum != null)
                    tabArg = Enum.ToObject(tabEnum, 1);

                object dialog = null;
                // When there is no nested Tab type or no constructor taking it, the parameterless
                // constructor is used instead.
                var ctor = tabEnum != null
                    ? dialogType.GetConstructor(new[] { tabEnum })
                    : null;
                if (ctor != null)
                    dialog = ctor.Invoke(new[] { tabArg });
                else
                    dialog = Activator.CreateInstance(dialogType);

                // Only a Window result is shown, modally and owned by this panel's window;
                // anything else is discarded.
                if (dialog is Window window)
                {
                    window.Owner = Window.GetWindow(this);
                    window.ShowDialog();
                }
            }
            catch (Exception)
            {
                // 打开失败不影响主界面
            }
        }

        /// <summary>根据"使用默认"或"CW"勾选状态，启用/禁用对应参数行。</summary>
        private void _RefreshQPulseEnabled()
        {
            // A null QPulseRow means the XAML elements are not available, so neither row is
            // updated.
            if (QPulseRow == null) return;

            // With no displayed pen, useDefault counts as true and both rows are disabled.
            // Example: UseDefault false and Cw true disables both rows on FiberYAG but leaves them
            // editable on FiberMOPA.
            var pen = CurrentPen;
            // 使用默认参数时不可修改
            bool useDefault = pen?.UseDefault ?? true;
            // 频率/Q脉宽：光纤YAG/UV CW模式下不可修改
            bool isYagUvCw =
                pen?.Cw == true &&
                (LaserDeviceState.CurrentType == LaserPhysicalType.FiberYAG ||
                 LaserDeviceState.CurrentType == LaserPhysicalType.FiberUV);
            bool speedAndPulseEnabled = !useDefault && !isYagUvCw;
            bool parametersEnabled = UserAccessRuntime.HasPermission(UserPermission.LaserParameters);

            if (FrequencyRow != null)
                FrequencyRow.IsEnabled = parametersEnabled && speedAndPulseEnabled;
            // The Q-pulse row also needs the device state to report the pulse width as editable,
            // on top of permission and pen settings.
            if (QPulseRow != null)
                QPulseRow.IsEnabled = parametersEnabled && speedAndPulseEnabled && LaserDeviceState.QPulseEditable;
        }

        private void _SubscribePen(PenConfig pen)
        {
            // The same pen returns early so no duplicate handler is added; a null pen only
            // releases the previous subscription.
            if (ReferenceEquals(_currentSubscribed, pen))
                return;
            _UnsubscribePen();
            if (pen == null)
                return;
            pen.PropertyChanged += _OnCurrentPenPropertyChanged;
            _currentSubscribed = pen;
        }

        private void _UnsubscribePen()
        {
            if (_currentSubscribed != null)
            {
                _currentSubscribed.PropertyChanged -= _OnCurrentPenPropertyChanged;
                _currentSubscribed = null;
            }
        }

        private void _OnCurrentPenPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the displayed pen is hooked, so only its row is refreshed here; raising
            // CurrentPen also raises CurrentPenEdit.
            if (sender is PenConfig pen)
                _rows.FirstOrDefault(r => r.Index == pen.Index)?.Refresh();
            RaisePropertyChanged(nameof(CurrentPen));
            // 切换默认/CW后刷新频率行和Q脉宽行的可编辑性
            if (e.PropertyName == nameof(PenConfig.UseDefault) ||
                e.PropertyName == nameof(PenConfig.Cw) ||
                e.PropertyName == nameof(PenConfig.EnableHighSpeedTurnCompensation))
            {
                _RefreshQPulseEnabled();
            }
            // 频率/脉宽变化时触发合法性校验（仅 YAG/UV）
            if ((e.PropertyName == nameof(PenConfig.Frequency) ||
                 e.PropertyName == nameof(PenConfig.PulseWidth)) &&
                (LaserDeviceState.CurrentType == LaserPhysicalType.FiberYAG ||
                 LaserDeviceState.CurrentType == LaserPhysicalType.FiberUV))
            {
                // Validation is debounced instead of run on every change, so spinner bursts
                // produce at most one warning.
                _ScheduleQPulseValidate();
            }
        }

        private void _SubscribeSelection()
        {
            // A selection is used only when the workspace controller's model equals the context
            // document; otherwise it counts as null and any previous subscription is dropped.
            var context = InteractiveContext.Current;
            var workspaceController = context?.WorkspaceController;
            var selection = workspaceController?.Workspace?.Model == context?.Document
                ? workspaceController?.Selection
                : null;
            if (ReferenceEquals(_selectionSubscribed, selection))
                return;

            _UnsubscribeSelection();
            if (selection == null)
                return;

            selection.SelectionChanged += _OnSelectionChanged;
            _selectionSubscribed = selection;
            // Syncs once right away so the displayed pen reflects a selection that existed before
            // subscribing.
            _SyncCurrentPenFromSelection(selection);
        }

        private void _UnsubscribeSelection()
        {
            if (_selectionSubscribed == null)
                return;

            _selectionSubscribed.SelectionChanged -= _OnSelectionChanged;
            _selectionSubscribed = null;
            // Authored-pick markers refer to revisions of the old manager, so they are reset
            // together with the subscription.
            _authoredPenSelectionSource = null;
            _authoredPenSelectionRevision = -1;
        }

        /// <summary>
        /// 选中形状改变时，从选中 Body 的 PenNumber 驱动当前笔号。
        /// 同一选择内的显式笔号选择会被保留；新的选择修订只同步 Body 笔号。
        /// </summary>
        private void _OnSelectionChanged(SelectionManager selectionManager)
        {
            // Revision and pick counter are captured at event time. The update is skipped if the
            // manager was replaced, a newer revision arrived, the user picked a pen since, or the
            // user's pick was made during this same revision. Example: picking pen 3 at revision 7
            // keeps pen 3 for revision 7; revision 8 resyncs from the Body.
            var revision = selectionManager.SelectionRevision;
            var authoredVersion = _authoredPenVersion;
            if (Dispatcher.CheckAccess())
                ApplySelectionSelection();
            else
                Dispatcher.BeginInvoke((Action)ApplySelectionSelection);

            void ApplySelectionSelection()
            {
                if (!ReferenceEquals(_selectionSubscribed, selectionManager)
                    || selectionManager.SelectionRevision != revision)
                    return;
                if (authoredVersion != _authoredPenVersion
                    || (ReferenceEquals(_authoredPenSelectionSource, selectionManager)
                        && _authoredPenSelectionRevision == revision))
                    return;

                _SyncCurrentPenFromSelection(selectionManager);
            }
        }

        private void _SyncCurrentPenFromSelection(SelectionManager selectionManager)
        {
            // Without a bound collection or a selection list nothing changes, and the current
            // display is kept.
            if (_collection == null || selectionManager?.SelectedEntities == null)
                return;

            var selectedBodies = selectionManager.SelectedEntities.OfType<Body>().ToList();
            // Zero or several selected bodies clear the override and the mixed flag, so the
            // display falls back to CurrentIndex.
            if (selectedBodies.Count != 1)
            {
                _selectionDisplayPenIndex = null;
                _selectionHasMixedPens = false;
                _RefreshDisplayedPen();
                return;
            }

            // A body whose pen number cannot be resolved, such as a group whose children do not
            // share one, is shown as mixed.
            if (!_TryGetEffectivePenNumber(selectedBodies[0], out var penNumber))
            {
                _SetMixedPenSelection(true);
                return;
            }

            // A pen number outside the row range, for example 12 with 10 rows, only clears the
            // mixed flag and leaves the previous override in place.
            if (penNumber < 0 || penNumber >= _rows.Count)
            {
                _SetMixedPenSelection(false);
                return;
            }

            _selectionHasMixedPens = false;
            _selectionDisplayPenIndex = penNumber;
            _RefreshDisplayedPen();
        }

        private static bool _TryGetEffectivePenNumber(Body body, out int penNumber)
        {
            // A selected child inside a group takes priority, then a group's uniform child pen
            // number, then the body's own PenNumber; a null body gives false with 0.
            if (body?.Shape is Group2D selectedGroup
                && selectedGroup.TryGetSelectedChild(out _, out var selectedChild))
            {
                penNumber = selectedChild.PenNumber;
                return true;
            }

            if (body?.Shape is Group2D group)
                return group.TryGetUniformChildPenNumber(out penNumber);

            penNumber = body?.PenNumber ?? 0;
            return body != null;
        }

        private void _SetMixedPenSelection(bool isMixed)
        {
            // Unchanged state returns early; a change refreshes the rows' current markers and the
            // display text but does not change which pen CurrentPen returns.
            if (_selectionHasMixedPens == isMixed)
                return;

            _selectionHasMixedPens = isMixed;
            _RefreshAllRows();
            RaisePropertyChanged(nameof(CurrentPenDisplay));
        }

        /// <summary>Q脉宽参数变化时防抖校验：YAG/UV 下 Q脉宽 ≤ 1000/f − 1 µs。</summary>
        private void _ScheduleQPulseValidate()
        {
            // 仅 Fiber YAG / Fiber UV 有此约束
            bool applicable = LaserDeviceState.CurrentType == LaserPhysicalType.FiberYAG
                           || LaserDeviceState.CurrentType == LaserPhysicalType.FiberUV;
            if (!applicable)
                return;

            // The timer is created once and reused. Removing and re-adding the tick handler keeps
            // exactly one subscription, and Stop followed by Start restarts the 500 ms interval,
            // so validation runs once, 500 ms after the last change.
            if (_qPulseValidateTimer == null)
            {
                _qPulseValidateTimer = new DispatcherTimer
                {
                    // 防抖 500ms
                    Interval = TimeSpan.FromMilliseconds(500),
                };
            }
            _qPulseValidateTimer.Tick -= _OnQPulseValidateTick;
            _qPulseValidateTimer.Tick += _OnQPulseValidateTick;
            _qPulseValidateTimer.Stop();
            _qPulseValidateTimer.Start();
        }

        private void _OnQPulseValidateTick(object sender, EventArgs e)
        {
            // Stopping first makes each scheduling fire once. The check uses whichever pen is
            // displayed when the timer fires.
            _qPulseValidateTimer.Stop();

            var pen = CurrentPen;
            // A frequency of zero or less is skipped, which keeps 1000/f finite and positive.
            if (pen == null || pen.Frequency <= 0)
                return;

            // 规则：Q脉宽(µs) ≤ 1000/f(kHz) − 1
            double maxAllowed = (1000.0 / pen.Frequency) - 1;

            // Example: Frequency 20 gives a limit of 1000/20 − 1 = 49, so a pulse width of 50
            // warns and 49 does not. The warning leaves the values unchanged.
            if (pen.PulseWidth > maxAllowed)
            {
                string msg =
                    string.Format(Tr.T("Pen_QPulseCurrentFreq"), pen.Frequency.ToString("G")) + "\n" +
                    string.Format(Tr.T("Pen_QPulseMaxWidth"), maxAllowed.ToString("G"));
                TaskDialog.ShowMessage(
                    Window.GetWindow(this),
                    Tr.T("Pen_QPulseTooLarge"),
                    msg,
                    Tr.T("Pen_Hint"),
                    TaskDialogCommonButtons.OK,
                    TaskDialogIcon.Warning);
            }
        }

        // ─── binding ──────────────────────────────────────────

        private void _BindToModel()
        {
            // The collection comes from CoreContext's document. If that collection is already
            // bound and subscribed, rows, override and subscriptions are kept as they are.
            var model = CoreContext.Current?.Document;
            if (_collection != null && ReferenceEquals(_collection, model?.Pens)
                && ReferenceEquals(_collectionSubscribed, _collection))
                return;

            // Otherwise everything is torn down and the selection override is cleared, because pen
            // indices from another collection do not apply.
            _UnsubscribeCollection();
            _UnsubscribePen();
            _selectionDisplayPenIndex = null;
            _selectionHasMixedPens = false;

            // Without a document or pen collection the panel shows an empty list and raises every
            // bound property so the parameter area clears.
            if (model == null)
            {
                _collection = null;
                _rows.Clear();
                PenList.ItemsSource = null;
                RaisePropertyChanged(nameof(CurrentPen));
                RaisePropertyChanged(nameof(CurrentPenDisplay));
                RaisePropertyChanged(nameof(QuickPenRows));
                _RefreshQPulseEnabled();
                return;
            }

            _collection = model.Pens;
            if (_collection == null)
            {
                _rows.Clear();
                PenList.ItemsSource = null;
                RaisePropertyChanged(nameof(CurrentPen));
                RaisePropertyChanged(nameof(CurrentPenDisplay));
                RaisePropertyChanged(nameof(QuickPenRows));
                _RefreshQPulseEnabled();
                return;
            }
            _SubscribeCollection(_collection);
            _rows.Clear();
            // Localized on/off text is looked up once and shared by all new rows.
            var onText = Tr.T("Common_On");
            var offText = Tr.T("Common_Off");
            foreach (var pen in _collection.Pens)
            {
                _rows.Add(new PenRow(this, pen, pen.IsEnabled ? onText : offText));
            }
            // The same list instance is reused, so ItemsSource is cleared first; assigning that
            // instance again would not be seen as a change.
            PenList.ItemsSource = null;
            PenList.ItemsSource = _rows;

            RaisePropertyChanged(nameof(CurrentPen));
            RaisePropertyChanged(nameof(CurrentPenDisplay));
            RaisePropertyChanged(nameof(QuickPenRows));
            // The displayed pen is hooked after the notifications, so its changes refresh its row
            // and enabling.
            _SubscribePen(CurrentPen);

            _RefreshQPulseEnabled();
        }

        private void _SubscribeCollection(PenConfigCollection collection)
        {
            // Any previous collection is unhooked first, so at most one collection is ever
            // subscribed.
            _UnsubscribeCollection();
            if (collection == null)
                return;
            collection.PropertyChanged += _OnCollectionPropertyChanged;
            _collectionSubscribed = collection;
        }

        private void _UnsubscribeCollection()
        {
            if (_collectionSubscribed == null)
                return;
            _collectionSubscribed.PropertyChanged -= _OnCollectionPropertyChanged;
            _collectionSubscribed = null;
        }

        private void _OnCollectionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only CurrentIndex changes matter; other collection notifications are ignored.
            if (e.PropertyName != nameof(PenConfigCollection.CurrentIndex))
                return;

            if (Dispatcher.CheckAccess())
                RefreshCollectionSelection();
            else
                Dispatcher.BeginInvoke((Action)RefreshCollectionSelection);

            void RefreshCollectionSelection()
            {
                // Drops posted updates from a collection that was unbound meanwhile. Clearing the
                // override lets an explicit index change win over the selected Body.
                if (!ReferenceEquals(sender, _collectionSubscribed))
                    return;

                _selectionDisplayPenIndex = null;
                _RefreshDisplayedPen();
            }
        }

        private void _RefreshAllRows()
        {
            // Every row is re-evaluated, mainly so IsCurrent moves to the new displayed pen; the
            // localized text is fetched once for all rows.
            var onText = Tr.T("Common_On");
            var offText = Tr.T("Common_Off");
            foreach (var row in _rows)
                row.Refresh(row.IsEnabled ? onText : offText);
        }

        // ─── pen list interaction ───────────────────────────────

        private void OnPenRowClick(object sender, MouseButtonEventArgs e)
        {
            // Each row element carries its pen index in Tag; anything else is ignored.
            if ((sender as Grid)?.Tag is int idx)
            {
                SelectPen(idx);
            }
        }

        private void OnPenSelectButtonClick(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops it from routing further up the tree.
            if ((sender as FrameworkElement)?.Tag is int idx)
            {
                SelectPen(idx);
                e.Handled = true;
            }
        }

        private void OnPenRowRightClick(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not int idx)
                return;

            // Selecting first makes the right-clicked pen the displayed one; the menu actions
            // capture that PenConfig object directly.
            var pen = _collection?.GetPen(idx);
            if (pen == null)
                return;

            SelectPen(idx);

            var menu = new ContextMenu();
            menu.Items.Add(CreateContextMenuItem(Tr.T("Pen_CtxChangeColor"), () => ChangePenColor(pen)));
            menu.Items.Add(CreateContextMenuItem(Tr.T("Pen_CtxApplyToSelection"), () => ApplyPenToSelection(pen)));
            // This item only selects the pen again, like a left click.
            menu.Items.Add(CreateContextMenuItem(Tr.T("Pen_CtxSetDefault"), () => SelectPen(pen.Index)));
            menu.Items.Add(CreateContextMenuItem(Tr.T("Pen_CtxCloseList"), ClosePenList));
            menu.PlacementTarget = sender as UIElement;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private static MenuItem CreateContextMenuItem(string header, Action action)
        {
            // A null action is tolerated and the click then does nothing.
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action?.Invoke();
            return item;
        }

        private void SelectPen(int idx)
        {
            // Without a bound collection nothing is recorded or changed.
            if (_collection == null)
                return;

            // Records the pick against the current selection manager and revision, so pending or
            // same-revision selection updates do not override it; -1 is recorded when no selection
            // is subscribed.
            _authoredPenVersion++;
            _authoredPenSelectionSource = _selectionSubscribed;
            _authoredPenSelectionRevision = _selectionSubscribed?.SelectionRevision ?? -1;
            _selectionDisplayPenIndex = null;
            _selectionHasMixedPens = false;

            // When the index changes on a subscribed collection, the CurrentIndex notification
            // does the refresh; otherwise the refresh below runs directly.
            if (_collection.CurrentIndex != idx)
            {
                _collection.CurrentIndex = idx;
                // 已订阅集合时由 CurrentIndex 变更通知刷新
                if (ReferenceEquals(_collectionSubscribed, _collection))
                    return;
            }

            // Direct clicks on an already-current row must refresh the panel.
            _RefreshDisplayedPen();
        }

        private void _RefreshDisplayedPen()
        {
            // Rows first so current markers move, then CurrentPen and CurrentPenEdit, then the pen
            // subscription moves to the new displayed pen, then enabling, which reads that pen.
            _RefreshAllRows();
            RaisePropertyChanged(nameof(CurrentPen));
            RaisePropertyChanged(nameof(CurrentPenDisplay));
            _SubscribePen(CurrentPen);
            _RefreshQPulseEnabled();
        }

        private void OnQuickColorClick(object sender, MouseButtonEventArgs e)
        {
            // Quick color swatches select a pen exactly like a row click.
            if ((sender as FrameworkElement)?.Tag is int idx)
            {
                SelectPen(idx);
                e.Handled = true;
            }
        }

        private void OnQuickColorButtonClick(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is int idx)
            {
                SelectPen(idx);
                e.Handled = true;
            }
        }

        /// <summary>
        /// 单击状态列切换该笔加工状态：只改状态，不触发笔号选择。
        /// XAML 中勾选框包在带无障碍标签的 Button 内。
        /// </summary>
        private void OnEnabledCellClick(object sender, MouseButtonEventArgs e)
        {
            // Without parameter permission the click is not handled and routes on.
            if (!CanEditPenParameters())
                return;

            if (sender is FrameworkElement fe && fe.Tag is int idx)
            {
                var pen = _collection?.GetPen(idx);
                if (pen != null)
                {
                    // The toggle runs inside RunPenEdit so it becomes its own undo step. The row
                    // is refreshed here because only the displayed pen's changes are observed.
                    RunPenEdit(pen, () => pen.IsEnabled = !pen.IsEnabled);
                    _rows.FirstOrDefault(r => r.Index == idx)?.Refresh();
                }
                e.Handled = true;
            }
        }

        private void OnEnabledButtonClick(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;

            if (sender is FrameworkElement fe && fe.Tag is int idx)
            {
                var pen = _collection?.GetPen(idx);
                if (pen != null)
                {
                    RunPenEdit(pen, () => pen.IsEnabled = !pen.IsEnabled);
                    _rows.FirstOrDefault(r => r.Index == idx)?.Refresh();
                }
                e.Handled = true;
            }
        }

        private void OnIconCellClick(object sender, MouseButtonEventArgs e)
        {
            if (!CanEditPenParameters())
                return;

            // Single clicks are swallowed so they neither toggle nor select the row; only a double
            // click toggles.
            if (e.ClickCount < 2)
            {
                e.Handled = true;
                return;
            }

            if (sender is FrameworkElement fe && fe.Tag is int idx)
            {
                var pen = _collection?.GetPen(idx);
                if (pen != null)
                {
                    RunPenEdit(pen, () => pen.IsEnabled = !pen.IsEnabled);
                    _rows.FirstOrDefault(r => r.Index == idx)?.Refresh();
                }
                e.Handled = true;
            }
        }

        private void OnIconButtonClick(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;

            if (sender is FrameworkElement fe && fe.Tag is int idx)
            {
                // Unlike the icon cell, the icon button toggles on a single click.
                var pen = _collection?.GetPen(idx);
                if (pen != null)
                {
                    RunPenEdit(pen, () => pen.IsEnabled = !pen.IsEnabled);
                    _rows.FirstOrDefault(r => r.Index == idx)?.Refresh();
                }
                e.Handled = true;
            }
        }

        private void OnColorCellClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is int idx)
            {
                // Permission is checked inside ChangePenColor; the click is marked handled only
                // when a pen exists for the index.
                var pen = _collection?.GetPen(idx);
                if (pen != null)
                {
                    ChangePenColor(pen);
                    e.Handled = true;
                }
            }
        }

        private void OnColorButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is int idx)
            {
                var pen = _collection?.GetPen(idx);
                if (pen != null)
                {
                    ChangePenColor(pen);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// 点击笔号颜色框或右键"更改颜色"：弹出系统 ColorDialog 修改笔颜色，
        /// 并把新色同步到使用该笔的图形。
        /// </summary>
        private void ChangePenColor(PenConfig pen)
        {
            // Permission is checked before the null test, and both return quietly.
            if (!CanEditPenParameters())
                return;

            if (pen == null) return;
            // The Windows Forms dialog is disposed at the end of the method; FullOpen shows the
            // custom-color part from the start.
            using var dlg = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true
            };
            {
                // ColorArgb is 0xAARRGGBB; for example 0xFF3366CC unpacks to A 255, R 51, G 102, B
                // 204 as the dialog's starting color.
                var argb = pen.ColorArgb;
                dlg.Color = System.Drawing.Color.FromArgb(
                    (int)((argb >> 24) & 0xFF),
                    (int)((argb >> 16) & 0xFF),
                    (int)((argb >> 8) & 0xFF),
                    (int)(argb & 0xFF));
            }

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // The packed color and the update of bodies using this pen happen between the same
            // pair of undo commits.
            RunPenEdit(pen, () =>
            {
                pen.ColorArgb = (uint)((dlg.Color.A << 24) | (dlg.Color.R << 16) | (dlg.Color.G << 8) | dlg.Color.B);
                _SyncColorToBodies(pen);
            });

            // The row is refreshed explicitly; CurrentPen is raised only when the edited pen is
            // the displayed one.
            _rows.FirstOrDefault(r => r.Index == pen.Index)?.Refresh();

            if (CurrentPen?.Index == pen.Index)
                RaisePropertyChanged(nameof(CurrentPen));
        }

        /// <summary>
        /// Alpha is dropped and each channel is scaled to 0–1; 0xFF3366CC gives (0.2, 0.4, 0.8).
        /// </summary>
        private static Color _PenColorToTELVIBEX(PenConfig pen)
        {
            // pen.ColorArgb 是 0xAARRGGBB
            return new Color(
                ((pen.ColorArgb >> 16) & 0xFF) / 255f,
                ((pen.ColorArgb >> 8) & 0xFF) / 255f,
                (pen.ColorArgb & 0xFF) / 255f);
        }

        /// <summary>
        /// 把笔号参数全量覆盖应用到目标 Body。组合图形中有选中子图形时只替换
        /// 该子图形的笔号，组合几何与总笔号保持不变。
        /// </summary>
        private static void _ApplyPenToBody(PenConfig pen, Body body)
        {
            if (body?.Shape == null)
                return;

            // A selected child inside a group gets the pen alone: the parent group's children are
            // snapshotted for undo, the child's pen number is set, nested children follow, and the
            // outer group is redrawn. A plain group gets the pen on the body and on every
            // descendant. Other shapes change only the body's number.
            var targetShape = body.Shape;
            Group2D parentGroupToInvalidate = null;
            if (body.Shape is Group2D selectedGroup && selectedGroup.TryGetSelectedChild(out var parentGroup, out var selectedChild))
            {
                parentGroup.SaveChildrenUndo();
                selectedChild.PenNumber = pen.Index;
                targetShape = selectedChild.Shape;
                parentGroupToInvalidate = selectedGroup;
                if (targetShape is Group2D selectedChildGroup)
                    _ApplyPenToGroupChildren(pen, selectedChildGroup);
            }
            else if (body.Shape is Group2D group)
            {
                body.PenNumber = pen.Index;
                _ApplyPenToGroupChildren(pen, group);
                parentGroupToInvalidate = group;
            }
            else
            {
                body.PenNumber = pen.Index;
            }

            // Parameters go to the target shape's engraving. Groups are redrawn through
            // Invalidate, while a single shape gets a visual update only when it has an engraving.
            var engraving = _ApplyPenConfigToShape(pen, targetShape);
            if (parentGroupToInvalidate != null)
                parentGroupToInvalidate.Invalidate();
            else if (engraving != null)
                EngravingVisualUpdater.Update(targetShape, engraving);
        }

        private static void _ApplyPenToGroupChildren(PenConfig pen, Group2D group)
        {
            // Each group level snapshots its children for undo before any of them is changed; null
            // children and children without a shape are skipped.
            if (group?.Children == null)
                return;
            group.SaveChildrenUndo();

            foreach (var child in group.Children)
            {
                if (child?.Shape == null)
                    continue;
                child.PenNumber = pen.Index;
                _ApplyPenConfigToShape(pen, child.Shape);
                if (child.Shape is Group2D nestedGroup)
                    _ApplyPenToGroupChildren(pen, nestedGroup);
            }
        }

        private static EngravingConfig _ApplyPenConfigToShape(PenConfig pen, Shape targetShape)
        {
            // Shapes that are not engravable, or have no engraving, are left alone and null is
            // returned, so the caller skips the visual update.
            if (targetShape is not IEngravable eng || eng.Engraving == null)
                return null;

            var engraving = eng.Engraving;
            engraving.Passes = pen.Passes;
            engraving.Speed = pen.Speed;
            engraving.Power = pen.Power;
            engraving.Frequency = pen.Frequency;
            engraving.PulseWidth = pen.PulseWidth;
            // Only these four delays and JumpDelay are divided by 1000, for example 250 becomes
            // 0.25; the other jump values are copied unchanged.
            engraving.StartDelay = pen.StartDelay / 1000.0;      // µs → ms
            engraving.EndDelay = pen.EndDelay / 1000.0;          // µs → ms
            engraving.HatchDelay = pen.HatchDelay / 1000.0;      // µs → ms
            engraving.PolyDelay = pen.PolyDelay / 1000.0;        // µs → ms

            // 高速拐点压制参数应用（来自笔号中的PenConfig）
            engraving.EnableHighSpeedTurnCompensation = pen.EnableHighSpeedTurnCompensation;
            engraving.HighSpeedTurnResponsePercent = pen.HighSpeedTurnResponsePercent;

            // Jump 参数应用（来自笔号中的 PenConfig）
            engraving.JumpSpeed = pen.JumpSpeed;
            engraving.JumpDelay = pen.JumpDelay / 1000.0;     // µs → ms
            engraving.JumpDistanceDelay = pen.JumpDistanceDelay;
            engraving.MinJumpDelay = pen.MinJumpDelay;
            engraving.MaxJumpDelay = pen.MaxJumpDelay;
            engraving.MaxJumpDistance = pen.MaxJumpDistance;

            // 点模式与扩展参数应用（来自笔号中的 PenConfig）
            engraving.VectorPointMode = pen.VectorPointMode;
            engraving.PointPulseCount = pen.PointPulseCount;
            engraving.MarkStepMm = pen.MarkStepMm;
            engraving.PointTime = pen.PointTime;

            // 抖动参数应用（来自笔号中的 PenConfig）
            engraving.JitterEnabled = pen.JitterEnabled;
            engraving.JitterDiameter = pen.JitterDiameter;
            engraving.JitterSpacing = pen.JitterSpacing;
            engraving.CarvingsPasses = pen.CarvingsPasses;

            engraving.SpotSize = pen.SpotSize;

            // 同步更新雕刻颜色，与笔号的画笔
            engraving.OutlineColor = _PenColorToTELVIBEX(pen);
            return engraving;
        }

        /// <summary>
        /// 把笔号新颜色同步到文档里用了该笔的所有 Body（含组合子项）：
        /// 笔号匹配时写入 OutlineColor；填充笔号匹配时刷新显示。
        /// 有变更时 MarkAsUnsaved。
        /// </summary>
        private void _SyncColorToBodies(PenConfig pen)
        {
            // Without a document nothing is updated and nothing is marked unsaved.
            var doc = InteractiveContext.Current?.Document;
            if (doc == null)
                return;

            var color = _PenColorToTELVIBEX(pen);
            bool changedAny = false;

            // The document's instances are weak references; collected ones are skipped, and only
            // Body entities are considered.
            foreach (var weakRef in doc.Instances.Values)
            {
                if (!weakRef.TryGetTarget(out var entity))
                    continue;
                if (entity is not Body body)
                    continue;

                bool changedThisBody = false;

                // 1) Body.PenNumber 自身用了该笔 → 廓形色同步
                if (body.PenNumber == pen.Index && body.Shape is IEngravable eng && eng.Engraving != null)
                {
                    eng.Engraving.OutlineColor = color;
                    changedThisBody = true;
                }

                // 2) 填充使用该笔 → 需要刷新显示
                if (body.Shape is IEngravable engraved
                    && EngravingDisplayColorResolver.HasEnabledFill(engraved.Engraving)
                    && EngravingDisplayColorResolver.ResolveHatchPenNumber(engraved.Engraving, body.PenNumber) == pen.Index)
                {
                    changedThisBody = true;
                }

                // 3) 组合形状：递归同步子项
                if (body.Shape is Group2D group)
                    changedThisBody |= _SyncColorToGroupChildren(group, pen.Index, color);

                // Groups are redrawn through Invalidate, and single engravable shapes through the
                // visual updater.
                if (changedThisBody)
                {
                    // 颜色只影响显示，刷新视图
                    if (body.Shape is Group2D group2d)
                        group2d.Invalidate();
                    else if (body.Shape is IEngravable engravedShape)
                        EngravingVisualUpdater.Update(body.Shape, engravedShape.Engraving);
                    changedAny = true;
                }
            }

            // The document is marked unsaved only when at least one body was affected.
            if (changedAny)
                doc.MarkAsUnsaved();
        }

        private static bool _SyncColorToGroupChildren(Group2D group, int penIndex, Color color)
        {
            // Recursively does the same outline and fill checks as for top-level bodies and
            // reports whether any descendant matched.
            bool changedAny = false;
            foreach (var child in group.Children)
            {
                if (child?.Shape == null)
                    continue;

                if (child.PenNumber == penIndex && child.Shape is IEngravable eng && eng.Engraving != null)
                {
                    eng.Engraving.OutlineColor = color;
                    changedAny = true;
                }

                if (child.Shape is IEngravable engraved
                    && EngravingDisplayColorResolver.HasEnabledFill(engraved.Engraving)
                    && EngravingDisplayColorResolver.ResolveHatchPenNumber(engraved.Engraving, child.PenNumber) == penIndex)
                {
                    changedAny = true;
                }

                if (child.Shape is Group2D childGroup)
                    changedAny |= _SyncColorToGroupChildren(childGroup, penIndex, color);
            }

            return changedAny;
        }

        // ─── spinner interactions ───────────────────────────

        private void OnPassesUp_Click(object sender, RoutedEventArgs e)
        {
            // Each spinner checks permission and a displayed pen, then makes one undo step. Passes
            // cannot go below 1 and have no upper limit here.
            if (!CanEditPenParameters())
                return;
            var pen = CurrentPen;
            if (pen == null)
                return;
            RunPenEdit(pen, () => pen.Passes++);
        }
        private void OnPassesDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var pen = CurrentPen;
            if (pen == null)
                return;
            if (pen.Passes > 1)
                RunPenEdit(pen, () => pen.Passes--);
        }

        private void OnSpeedUp_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            // Speed steps by 50; the down step stops at 0.
            RunPenEdit(p, () => p.Speed += 50);
        }
        private void OnSpeedDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.Speed = Math.Max(0, p.Speed - 50));
        }

        private void OnPowerUp_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            // Power steps by 10 within 0–100; for example 95 goes up to 100 and 5 goes down to 0.
            RunPenEdit(p, () => p.Power = Math.Min(100, p.Power + 10));
        }
        private void OnPowerDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.Power = Math.Max(0, p.Power - 10));
        }

        private void OnFrequencyUp_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            // Frequency steps by 1 and stops at 0; a change on YAG/UV also schedules the Q-pulse
            // check.
            RunPenEdit(p, () => p.Frequency += 1);
        }
        private void OnFrequencyDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.Frequency = Math.Max(0, p.Frequency - 1));
        }

        private void OnPulseWidthUp_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            // Pulse width steps by 1 and stops at 0.
            RunPenEdit(p, () => p.PulseWidth++);
        }
        private void OnPulseWidthDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.PulseWidth = Math.Max(0, p.PulseWidth - 1));
        }

        private void OnCurrentUp_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            // Current steps by 1 and stops at 0, although its row is always collapsed.
            RunPenEdit(p, () => p.Current += 1);
        }
        private void OnCurrentDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.Current = Math.Max(0, p.Current - 1));
        }

        private void OnStartDelayUp_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            // Start, hatch and polygon delays step by 50 and the end delay by 10; these down steps
            // subtract with no clamp in this method.
            RunPenEdit(p, () => p.StartDelay += 50);
        }
        private void OnStartDelayDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.StartDelay -= 50);
        }

        private void OnEndDelayUp_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.EndDelay += 10);
        }
        private void OnEndDelayDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.EndDelay -= 10);
        }

        private void OnHatchDelayUp_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.HatchDelay += 50);
        }
        private void OnHatchDelayDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.HatchDelay -= 50);
        }

        private void OnPolyDelayUp_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.PolyDelay += 50);
        }
        private void OnPolyDelayDown_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;
            var p = CurrentPen;
            if (p == null)
                return;
            RunPenEdit(p, () => p.PolyDelay -= 50);
        }


        /// <summary>把指定笔号应用到当前所有选中形状</summary>
        private void ApplyPenToSelection(PenConfig pen)
        {
            // Every selected Body receives the pen's full parameters; other selected entities are
            // ignored.
            if (!CanEditPenParameters())
                return;

            if (pen == null) return;

            var context = InteractiveContext.Current;
            var selectedBodies = context?.WorkspaceController?.Selection?.SelectedEntities;
            if (selectedBodies == null) return;

            bool changedAny = false;
            foreach (var entity in selectedBodies)
            {
                if (entity is Body body)
                {
                    _ApplyPenToBody(pen, body);
                    changedAny = true;
                }
            }

            // The document is marked unsaved once, and only if at least one Body was changed.
            if (changedAny)
                context.Document?.MarkAsUnsaved();
        }

        private void ClosePenList()
        {
            // 跨程序集关闭侧边工具栏（TELVIBEX.Window.MainWindow）中的笔号面板
            try
            {
                // Looks up MainWindow.Current and its Docking object, then calls
                // ToggleToolAnchorable("PenNumbers") if that method exists. Any missing member or
                // exception falls through to collapsing the panel.
                var mainType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("TELVIBEX.Window.MainWindow", false))
                    .FirstOrDefault(t => t != null);
                if (mainType != null)
                {
                    var current = mainType.GetProperty("Current")?.GetValue(null);
                    if (current != null)
                    {
                        // 1) 走常规路径：通过停靠管理器关闭笔号面板
                        var docking = current.GetType().GetProperty("Docking")?.GetValue(current);
                        var mnt = docking?.GetType().GetMethod("ToggleToolAnchorable", new[] { typeof(string) });
                        if (mnt != null)
                        {
                            mnt.Invoke(docking, new object[] { "PenNumbers" });
                            return;
                        }
                    }
                }
            }
            catch { }

            // 避免循环引用的降级方案：将自身标记为折叠
            this.Visibility = Visibility.Collapsed;
        }
        private void OnAdvanced_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;

            var pen = CurrentPen;
            if (pen == null) return;
            // Pending changes are committed before the dialog opens, so they form their own undo
            // step separate from the dialog's edits.
            CommitPenEdit(pen);
            new AdvancedEngravingDialog(pen) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void OnPenNameClick(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;

            var pen = CurrentPen;
            if (pen == null)
                return;
            // The dialog starts with the current name; only a true result renames the pen,
            // refreshes its row and raises CurrentPen.
            var dlg = new PenNameDialog(pen.Name) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                RunPenEdit(pen, () => pen.Name = dlg.PenName);
                _rows.FirstOrDefault(r => r.Index == pen.Index)?.Refresh();
                RaisePropertyChanged(nameof(CurrentPen));
            }
        }

        private void OnLoadFromLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters() || CurrentPen == null)
                return;

            // The library dialog works on the pen directly; afterwards CurrentPen is raised and
            // all rows are refreshed, whatever the dialog returned.
            new PenParamLibraryDialog(CurrentPen) { Owner = Window.GetWindow(this) }.ShowDialog();
            RaisePropertyChanged(nameof(CurrentPen));
            foreach (var row in _rows)
                row.Refresh();
        }

        private void OnSetAsDefault_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;

            var pen = CurrentPen;
            if (pen == null)
                return;

            var owner = Window.GetWindow(this);
            var confirm = MessageBox.Show(owner,
                Tr.T("Pen_SaveDefaultConfirm") + "\n" + Tr.T("Pen_SaveDefaultConfirmNote"),
                Tr.T("Pen_SaveDefaultTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            // After confirmation the pen's values are captured and saved as the "Default"
            // material; a failed save shows an error message.
            if (!PenParamLibrary.SaveMaterial("Default", EngravingMaterialPreset.Capture(pen)))
            {
                MessageBox.Show(owner, Tr.T("Pen_SaveFailed"),
                    Tr.T("Pen_SaveDefaultTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OnSpotLayout_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;

            var pen = CurrentPen;
            if (pen == null) return;

            // The pen frequency is passed in Hz and the dialog's value is converted back, so 20
            // becomes 20000 and then 20 again.
            var dlg = new SpotLayoutDialog(pen.SpotSize, pen.Speed, pen.Frequency * 1000);
            if (dlg.Owner == null) dlg.Owner = Window.GetWindow(this);
            // The dialog's ShowDialog returns a plain bool here; all three returned values go into
            // the pen as a single undo step.
            if (dlg.ShowDialog())
            {
                RunPenEdit(pen, () =>
                {
                    pen.SpotSize = dlg.SpotSize;
                    pen.Speed = dlg.Speed;
                    pen.Frequency = dlg.FrequencyHz / 1000.0;
                });
            }
        }

        private void OnUseDefaultClicked(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;

            var checkbox = sender as System.Windows.Controls.CheckBox;
            if (checkbox == null) return;

            var pen = CurrentPen;
            if (pen == null) return;

            // Checking the box loads the "Default" material and applies it to the pen; unchecking
            // changes no values.
            var preset = checkbox.IsChecked == true ? PenParamLibrary.LoadMaterial("Default") : null;
            preset?.ApplyPenValues(pen);
            if (checkbox.IsChecked == true && preset == null)
            {
                // 旧 DefaultConfig 缺失时退回工具库固定默认值。
                pen.Passes = 1;
                pen.Speed = 500;
                pen.Power = 50;
                pen.Frequency = 20;
                pen.Current = 1;
                pen.PulseWidth = 10;
                pen.StartDelay = 0;
                pen.EndDelay = 100;
                pen.HatchDelay = 100;
                pen.PolyDelay = 100;
                pen.EnableHighSpeedTurnCompensation = true;
                pen.HighSpeedTurnCompensationStrength = 100;
            }
            // These writes happen outside RunPenEdit, so this commit records them as one undo
            // step.
            CommitPenEdit(pen);
        }

        private void OnCwClicked(object sender, RoutedEventArgs e)
        {
            if (!CanEditPenParameters())
                return;

            // Only recomputes frequency and Q-pulse enabling; it does not write Cw to the pen.
            _RefreshQPulseEnabled();
        }

        /// <summary>
        /// Read at every call, so a permission change applies to the next edit at once.
        /// </summary>
        private static bool CanEditPenParameters() =>
            UserAccessRuntime.HasPermission(UserPermission.LaserParameters);

        private static Model PenOwner(PenConfig pen)
            => pen?.OwnerDocument is Model model && model.Pens?.Pens?.Contains(pen) == true
                ? model
                : null;

        private static void CommitPenEdit(PenConfig pen)
        {
            // A null handler makes the lifted comparison false, so nothing is committed; nothing
            // is committed while the handler is restoring either.
            var undoHandler = PenOwner(pen)?.UndoHandler;
            if (undoHandler?.IsRestoring == false)
                undoHandler.Commit();
        }

        private static void RunPenEdit(PenConfig pen, Action edit)
        {
            // Committing before closes any pending changes as their own step; committing after
            // makes the edit a separate undo step. The edit runs even when the pen has no owner.
            var undoHandler = PenOwner(pen)?.UndoHandler;
            if (undoHandler?.IsRestoring == false)
                undoHandler.Commit();
            edit();
            if (undoHandler?.IsRestoring == false)
                undoHandler.Commit();
        }

        /// <summary>
        /// 带位置的一行（用于 ItemsControl 绑定）。
        /// 显示值做缓存，仅在变化时发通知，避免长列表被无关属性变化刷新。
        /// </summary>
        public class PenRow : INotifyPropertyChanged
        {
            /// <summary>
            /// The _displayed fields hold the last values announced to bindings; Refresh compares
            /// against them.
            /// </summary>
            private readonly PenNumberPanel _owner;
            private readonly PenConfig _pen;
            private string _displayedName;
            private string _displayedOpenText;
            private string _displayedLanguage;
            private uint _displayedColorArgb;
            private bool _displayedIsEnabled;
            private bool _displayedIsCurrent;

            public PenRow(PenNumberPanel owner, PenConfig pen)
                : this(owner, pen, Tr.T(pen.IsEnabled ? "Common_On" : "Common_Off"))
            {
            }

            internal PenRow(PenNumberPanel owner, PenConfig pen, string openText)
            {
                _owner = owner;
                _pen = pen;
                // The initial snapshot is taken at construction, so the first Refresh notifies
                // only real differences.
                _displayedName = Name;
                _displayedOpenText = openText;
                _displayedLanguage = LangManager.CurrentPackId;
                _displayedColorArgb = pen.ColorArgb;
                _displayedIsEnabled = IsEnabled;
                _displayedIsCurrent = IsCurrent;
            }

            public PenConfig Pen => _pen;

            public int Index => _pen.Index;
            public string Name => _pen.Name;
            public bool IsEnabled => _pen.IsEnabled;
            /// <summary>
            /// The cached text is returned only while the enabled state and language pack match the
            /// snapshot; otherwise the text is translated on demand.
            /// </summary>
            public string OpenText => _displayedIsEnabled == IsEnabled
                && _displayedLanguage == LangManager.CurrentPackId
                    ? _displayedOpenText
                    : Tr.T(IsEnabled ? "Common_On" : "Common_Off");

            public Brush DisplayBrush
            {
                get
                {
                    // A new brush is created on each read, with alpha kept; 0x80FF0000 gives a
                    // half-transparent red.
                    var argb = _pen.ColorArgb;
                    return new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                        (byte)((argb >> 24) & 0xFF),
                        (byte)((argb >> 16) & 0xFF),
                        (byte)((argb >> 8) & 0xFF),
                        (byte)(argb & 0xFF)));
                }
            }

            public bool IsCurrent
            {
                get
                {
                    // No row is current while the selection is mixed; otherwise the row compares
                    // itself with the owner's displayed pen.
                    return _owner._selectionHasMixedPens
                        ? false
                        : _owner._collection != null &&
                               _owner.CurrentPen?.Index == _pen.Index;
                }
            }

            /// <summary>启用的笔号显示 Sketch-PenEnabled 图标，禁用的显示 Sketch-PenDisabled</summary>
            public ImageSource IconSource
            {
                get
                {
                    // The icon is resolved on each read through the markup extension, with no
                    // service provider.
                    var ext = new TELVIBEX.Presentation.IconResourceExtension(IsEnabled ? "Sketch-PenEnabled" : "Sketch-PenDisabled");
                    return ext.ProvideValue(null) as ImageSource;
                }
            }

            public void Refresh()
            {
                // Translates the on/off text for this row alone; batch refreshes pass shared text
                // instead.
                Refresh(Tr.T(IsEnabled ? "Common_On" : "Common_Off"));
            }

            internal void Refresh(string openText)
            {
                var name = Name;
                var colorArgb = _pen.ColorArgb;
                var isEnabled = IsEnabled;
                var isCurrent = IsCurrent;
                // The snapshot is updated before any notification, so handlers that read the
                // properties see the new values.
                bool changedName = _displayedName != name;
                bool changedOpenText = _displayedOpenText != openText;
                bool changedColor = _displayedColorArgb != colorArgb;
                bool changedEnabled = _displayedIsEnabled != isEnabled;
                bool changedCurrent = _displayedIsCurrent != isCurrent;

                _displayedName = name;
                _displayedOpenText = openText;
                _displayedLanguage = LangManager.CurrentPackId;
                _displayedColorArgb = colorArgb;
                _displayedIsEnabled = isEnabled;
                _displayedIsCurrent = isCurrent;

                if (changedName) RaisePropertyChanged(nameof(Name));
                if (changedEnabled) RaisePropertyChanged(nameof(IsEnabled));
                if (changedOpenText) RaisePropertyChanged(nameof(OpenText));
                if (changedColor) RaisePropertyChanged(nameof(DisplayBrush));
                if (changedCurrent) RaisePropertyChanged(nameof(IsCurrent));
                // IconSource depends only on the enabled state, so it is raised together with
                // IsEnabled.
                if (changedEnabled) RaisePropertyChanged(nameof(IconSource)); // 状态变化时刷新图标
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void RaisePropertyChanged([CallerMemberName] string name = "") =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>参数区绑定到当前笔号的参数视图；写入仍作用于 PenConfig 并纳入撤销。</summary>
        public sealed class PenEditTarget : INotifyPropertyChanged
        {
            /// <summary>
            /// The wrapped pen; CurrentPenEdit compares it by reference to decide whether to build
            /// a new wrapper.
            /// </summary>
            internal PenConfig Pen { get; }

            internal PenEditTarget(PenConfig pen)
            {
                Pen = pen;
                // PropertyChangedEventManager subscribes weakly, and the empty property name
                // receives every property change, so the pen does not keep replaced wrappers
                // alive.
                PropertyChangedEventManager.AddHandler(pen, OnPenChanged, string.Empty);
            }

            /// <summary>
            /// The pen's event arguments are passed on unchanged, so property names match the
            /// wrapper's properties.
            /// </summary>
            private void OnPenChanged(object sender, PropertyChangedEventArgs args)
                => PropertyChanged?.Invoke(this, args);

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Each binding write becomes its own undo step through RunPenEdit; no value is clamped
            /// here.
            /// </summary>
            public int Passes { get => Pen.Passes; set => RunPenEdit(Pen, () => Pen.Passes = value); }
            public double Speed { get => Pen.Speed; set => RunPenEdit(Pen, () => Pen.Speed = value); }
            public double Power { get => Pen.Power; set => RunPenEdit(Pen, () => Pen.Power = value); }
            public double Current { get => Pen.Current; set => RunPenEdit(Pen, () => Pen.Current = value); }
            public double Frequency { get => Pen.Frequency; set => RunPenEdit(Pen, () => Pen.Frequency = value); }
            public int PulseWidth { get => Pen.PulseWidth; set => RunPenEdit(Pen, () => Pen.PulseWidth = value); }
            public double StartDelay { get => Pen.StartDelay; set => RunPenEdit(Pen, () => Pen.StartDelay = value); }
            public double EndDelay { get => Pen.EndDelay; set => RunPenEdit(Pen, () => Pen.EndDelay = value); }
            public double HatchDelay { get => Pen.HatchDelay; set => RunPenEdit(Pen, () => Pen.HatchDelay = value); }
            public double PolyDelay { get => Pen.PolyDelay; set => RunPenEdit(Pen, () => Pen.PolyDelay = value); }
            public bool Cw { get => Pen.Cw; set => RunPenEdit(Pen, () => Pen.Cw = value); }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // Raising CurrentPen also raises CurrentPenEdit, so bindings re-read the wrapper,
            // which is rebuilt when the displayed pen changed.
            if (name == nameof(CurrentPen))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentPenEdit)));
            }
        }
        #endregion
    }
}
