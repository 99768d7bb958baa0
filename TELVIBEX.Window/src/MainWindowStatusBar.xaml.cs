/*
 * Drives the main window status bar: the selection count, type and combined XY size, the workspace
 * grid state, and the laser board display. On load it subscribes to the interactive context, the
 * current workspace controller's selection, the workspace, laser device state and board manager
 * events, and starts a 750 ms polling timer; unload removes the context, selection, workspace,
 * device state and board manager handlers and stops the timer. The board panel is rebuilt only
 * when a signature string of the board state changes, and invalidating clears that signature to
 * force a rebuild. When the user changes the marking checkboxes or the active board combo box, the
 * previous active board's config profile is saved, its red light is stopped, and the change is
 * passed to the board manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// MainWindowStatusBar.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindowStatusBar : UserControl
    {
        #region Fields

        /// <summary>
        /// Current controller whose Selection.SelectionChanged is subscribed; it is swapped only
        /// through _Attach so the handler moves with it.
        /// </summary>
        private WorkspaceController _WorkspaceController;
        /// <summary>
        /// Cached workspace of the attached controller, kept so PropertyChanged can be removed from
        /// the same instance it was added to.
        /// </summary>
        private Workspace _Workspace;
        /// <summary>
        /// Signature of the board state last rendered by _RefreshBoardModel; null forces the next
        /// refresh to rebuild.
        /// </summary>
        private string _BoardUiSignature;
        /// <summary>
        /// True while _RefreshBoardModel rebuilds controls, so the Checked, Unchecked and
        /// SelectionChanged events raised by that setup are ignored by the user handlers.
        /// </summary>
        private bool _RefreshingBoardChecks;
        /// <summary>
        /// Polls board state every 750 ms; started in _OnLoaded and stopped in _OnUnloaded.
        /// </summary>
        private readonly DispatcherTimer _ConnTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(750),
        };

        #endregion

        #region Properties
        /// <summary>
        /// Read through the factory on every access rather than cached in a field.
        /// </summary>
        private LaserBoardManager BoardManager => LaserHardwareServiceFactory.BoardManager;

        #endregion
        #region Constructors

        public MainWindowStatusBar()
        {
            InitializeComponent();
            Loaded += _OnLoaded;
            Unloaded += _OnUnloaded;
            _ConnTimer.Tick+= _ConnTimer_Tick;
        }

        #endregion

        #region Methods

        private void _OnLoaded(object sender, RoutedEventArgs e)
        {
            var context = InteractiveContext.Current;
            if (context != null)
            {
                context.PropertyChanged += _Context_PropertyChanged;
                _Attach(context.WorkspaceController);
            }
            // Runs even without a context, which shows no selection and the grid as off.
            _RefreshSelection();
            _RefreshGrid();

            // Each handler is removed before it is added, so a repeated Loaded event does not
            // subscribe it twice.
            LaserDeviceState.Changed -= _OnLaserDeviceStateChanged;
            LaserDeviceState.Changed += _OnLaserDeviceStateChanged;
            BoardManager.BoardsChanged -= _OnBoardsChanged;
            BoardManager.BoardsChanged += _OnBoardsChanged;
            BoardManager.ActiveBoardChanged -= _OnBoardsChanged;
            BoardManager.ActiveBoardChanged += _OnBoardsChanged;
            BoardManager.MarkTargetsChanged -= _OnBoardsChanged;
            BoardManager.MarkTargetsChanged += _OnBoardsChanged;
            _RefreshBoardModel();
            _ConnTimer.Start();  // 开启连接状态巡检
        }

        private void _OnUnloaded(object sender, RoutedEventArgs e)
        {
            var context = InteractiveContext.Current;
            if (context != null)
            {
                context.PropertyChanged -= _Context_PropertyChanged;
            }
            // Passing null unsubscribes the selection and workspace handlers and clears both
            // cached fields.
            _Attach(null);

            LaserDeviceState.Changed -= _OnLaserDeviceStateChanged;
            BoardManager.BoardsChanged -= _OnBoardsChanged;
            BoardManager.ActiveBoardChanged -= _OnBoardsChanged;
            BoardManager.MarkTargetsChanged -= _OnBoardsChanged;
            _ConnTimer.Stop();
        }

        private void _OnLaserDeviceStateChanged()
        {
            try
            {
                // The event may arrive off the UI thread, so the rebuild is queued on the
                // dispatcher; invalidating forces a rebuild even if the signature would be
                // unchanged.
                Dispatcher.BeginInvoke(new Action(_InvalidateBoardUi));
            }
            catch
            {
                // 窗口正在关闭时忽略异步状态刷新。
            }
        }

        // 巡检健康/光学就绪状态
        private void _ConnTimer_Tick(object? ss, EventArgs ee)
        {
            // Runs on every tick even without hardware access; when nothing in the signature
            // changed, this costs only building the string.
            _RefreshBoardModel();
            if (!AppContext.HardwareAccessAllowed)
            {
                return;
            }
            foreach (var board in BoardManager.Boards)
            {
                if (board.Service is SOLROVIALaserHardwareService x3)
                {
                    // Started on the thread pool and not awaited, so a slow device query does not
                    // block the UI thread; its result is discarded.
                    _ = Task.Run(() => x3.RefreshBlockedReadinessAsync());
                }
            }
        }

        private void _OnBoardsChanged()
        {
            try
            {
                // Board manager events can be raised on any thread: on the UI thread the rebuild
                // runs at once, otherwise it is queued.
                if (Dispatcher.CheckAccess())
                {
                    _InvalidateBoardUi();
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(_InvalidateBoardUi));
                }
            }
            catch
            {
                // 窗口正在关闭时忽略异步状态刷新。
            }
        }

        private void _InvalidateBoardUi()
        {
            // Clearing the signature makes the following refresh rebuild even when the board state
            // string is unchanged.
            _BoardUiSignature = null;
            _RefreshBoardModel();
        }

        private void _RefreshBoardModel()
        {
            var boards = BoardManager.Boards;
            // Busy when any board is processing, running a mark loop or test-firing; it disables
            // the combo box and checkboxes and is part of the signature.
            var busy = boards.Any(board => board.Service.IsProcessing
                || board.Service.MarkLoopBusy
                || board.Service.IsTestLaserRunning);
            // Fields are joined with the unit separator and boards with "|", e.g.
            // "pA␟M1␟S1␟True␟True|pB␟M2␟S2␟False␟False|ACTIVE=pA|LOCK=False"; any change in
            // connection, marking selection, active board or busy state triggers a rebuild.
            var signature = string.Join("|",
                boards.Select(board => $"{board.DevicePath}\u001F{board.ModelName}\u001F{board.SerialNumber}\u001F{board.IsConnected}\u001F{BoardManager.IsBoardSelectedForMarking(board.DevicePath)}")) + "|ACTIVE=" + BoardManager.ActiveBoard?.DevicePath + "|LOCK=" + busy;
            if (string.Equals(_BoardUiSignature, signature, StringComparison.Ordinal))
            {
                return;
            }
            _BoardUiSignature = signature;

            // Clearing the combo box and setting its selection below raise events that must not
            // reach the user handlers.
            _RefreshingBoardChecks = true;
            try
            {
                BoardItemsPanel.Children.Clear();
                ActiveBoardSelector.Items.Clear();

                // With no boards the whole board panel is hidden.
                if (boards.Count == 0)
                {
                    BoardModelPanel.Visibility = Visibility.Collapsed;
                    return;
                }

                // With one board only its model name is shown, as bold text; the panel is hidden
                // if the model is unknown or the board is disconnected.
                if (boards.Count == 1)
                {
                    var board = boards[0];
                    var model = board.ModelName;
                    if (string.IsNullOrEmpty(model) || !board.IsConnected)
                    {
                        BoardModelPanel.Visibility = Visibility.Collapsed;
                        return;
                    }
                    BoardItemsPanel.Children.Add(new TextBlock
                    {
                        Text = model, FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                    ActiveBoardSelector.Visibility = Visibility.Collapsed;
                    BoardModelPanel.Visibility = Visibility.Visible;
                    return;
                }

                // With two or more boards, the combo box chooses the active board and one checkbox
                // per board chooses the marking targets.
                ActiveBoardSelector.Visibility = Visibility.Visible;
                ActiveBoardSelector.IsEnabled = !busy;
                ComboBoxItem selected = null;
                foreach (var board in boards)
                {
                    // The label falls back from model to serial to "USB", e.g. an empty model with
                    // serial "A12" on board 2 gives "#2 A12".
                    var modelDisplay = !string.IsNullOrWhiteSpace(board.ModelName)
                        ? board.ModelName
                        : !string.IsNullOrWhiteSpace(board.SerialNumber) ? board.SerialNumber : "USB";
                    var item = new ComboBoxItem
                    {
                        Content = $"#{board.Number} {modelDisplay}",
                        Tag = board.DevicePath,
                        ToolTip = _BoardToolTip(board)
                    };
                    // Disconnected boards are dimmed to 55% opacity but stay selectable in the
                    // combo box.
                    item.Opacity = board.IsConnected ? 1 : .55;
                    _ = ActiveBoardSelector.Items.Add(item);
                    // Case-insensitive path match, the same comparison the handlers use to find
                    // boards.
                    if (string.Equals(board.DevicePath, BoardManager.ActiveBoard?.DevicePath, StringComparison.OrdinalIgnoreCase))
                    {
                        selected = item;
                    }
                }
                // Falls back to the first item when no item matches the active board; because the
                // flag is set, this does not call SelectBoard.
                ActiveBoardSelector.SelectedItem = selected
                    ?? ActiveBoardSelector.Items.OfType<ComboBoxItem>().FirstOrDefault();

                foreach (var board in boards)
                {
                    var modelDisplay = !string.IsNullOrWhiteSpace(board.ModelName)
                        ? board.ModelName
                        : !string.IsNullOrWhiteSpace(board.SerialNumber) ? board.SerialNumber : "USB";
                    // The first board's checkbox has no left margin and each later one has 10.
                    var check = new CheckBox
                    {
                        Content = $"#{board.Number} {modelDisplay}",
                        Tag = board.DevicePath,
                        IsChecked = BoardManager.IsBoardSelectedForMarking(board.DevicePath),
                        IsEnabled = !busy,
                        FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(board.Number == boards[0].Number ? 0 : 10, 0, 0, 0),
                        Opacity = board.IsConnected ? 1 : .55,
                        ToolTip = _BoardToolTip(board)
                    };
                    // Handlers are attached after IsChecked is set, so the initial state does not
                    // raise them.
                    check.Checked += _OnBoardCheckChanged;
                    check.Unchecked += _OnBoardCheckChanged;
                    _ = BoardItemsPanel.Children.Add(check);
                }

                BoardModelPanel.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs on the early returns as well, so the flag never stays set.
                _RefreshingBoardChecks = false;
            }
        }

        /// <summary>
        /// A missing serial or model is shown as "-" in the localized tooltip.
        /// </summary>
        private static string _BoardToolTip(LaserBoardConnection board)
        {
            var sn = string.IsNullOrWhiteSpace(board.SerialNumber) ? "-" : board.SerialNumber;
            var model = string.IsNullOrWhiteSpace(board.ModelName) ? "-" : board.ModelName;
            return Tr.F("Board_Tooltip", model, sn,
                board.IsConnected ? Tr.T("Board_Online") : Tr.T("Board_Offline"));
        }

        private void _OnBoardCheckChanged(object sender, RoutedEventArgs e)
        {
            // Ignores events raised by the rebuild itself and checkboxes without a string path
            // tag.
            if (_RefreshingBoardChecks
                || sender is not CheckBox check
                || check.Tag is not string devicePath)
            {
                return;
            }
            var order = BoardManager.Boards;
            var target = order.FirstOrDefault(item =>
                string.Equals(item.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
            var selected = check.IsChecked == true;
            // A rejected change (unknown path, checking a disconnected board, or any board busy)
            // triggers a rebuild, which restores the checkbox to the manager's state.
            if (target == null || (selected && !target.IsConnected)
                || order.Any(item => item.Service.IsProcessing
                    || item.Service.MarkLoopBusy
                    || item.Service.IsTestLaserRunning))
            {
                _InvalidateBoardUi();
                return;
            }
            var previousActive = BoardManager.ActiveBoard;
            try
            {
                // Saves the current settings into the previous active board's profile before the
                // targets change; failures are swallowed so the selection still goes ahead.
                var configSettings = AppContext.Current?
                    .LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings");
                if (previousActive != null && configSettings != null)
                {
                    BoardConfigProfileStore.Save(previousActive, configSettings);
                }
            }
            catch { }
            // 勾选新目标或改变当前目标时，旧目标红光激光立即停止。
            if (previousActive != null
                && (selected || ReferenceEquals(previousActive, target)))
            {
                try
                {
                    if (previousActive.Service.IsRedLightRunning)
                    {
                        previousActive.Service.StopRedLight();
                    }
                }
                catch { }
            }
            // The rebuild afterwards shows the manager's resulting state whether or not the
            // manager raised an event.
            BoardManager.SetBoardSelectedForMarking(devicePath, selected);
            _InvalidateBoardUi();
        }

        private void _OnActiveBoardSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_RefreshingBoardChecks
                || ActiveBoardSelector.SelectedItem is not ComboBoxItem item
                || item.Tag is not string devicePath)
            {
                return;
            }
            var previousBoard = BoardManager.ActiveBoard;
            // Reselecting the current board does nothing: no profile save and no red light stop.
            if (string.Equals(previousBoard?.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            try
            {
                // Same profile save as in the checkbox handler; errors are ignored so switching
                // still happens.
                var configSettings = AppContext.Current?
                    .LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings");
                if (previousBoard != null && configSettings != null)
                {
                    BoardConfigProfileStore.Save(previousBoard, configSettings);
                }
            }
            catch { }
            // 切换当前激光板时，旧目标遗留的红光预览必须立即停止。
            try
            {
                if (previousBoard?.Service.IsRedLightRunning == true)
                {
                    previousBoard.Service.StopRedLight();
                }
            }
            catch { }
            // No rebuild is called here; the panel is rebuilt if the manager raises a subscribed
            // event or the next timer tick sees a changed signature.
            BoardManager.SelectBoard(devicePath);
        }

        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a controller swap matters; other context property changes are ignored.
            if (e.PropertyName == nameof(InteractiveContext.WorkspaceController))
            {
                _Attach((sender as InteractiveContext)?.WorkspaceController);
                _RefreshSelection();
                _RefreshGrid();
            }
        }

        private void _Attach(WorkspaceController wc)
        {
            // Reattaching the same controller is a no-op, so its handlers are never added twice.
            if (_WorkspaceController == wc)
            {
                return;
            }

            if (_WorkspaceController != null)
            {
                _WorkspaceController.Selection.SelectionChanged -= _Selection_OnSelectionChanged;
            }
            if (_Workspace != null)
            {
                _Workspace.PropertyChanged -= _Workspace_PropertyChanged;
            }

            _WorkspaceController = wc;
            _Workspace = wc?.Workspace;

            if (_WorkspaceController != null)
            {
                _WorkspaceController.Selection.SelectionChanged += _Selection_OnSelectionChanged;
            }
            if (_Workspace != null)
            {
                _Workspace.PropertyChanged += _Workspace_PropertyChanged;
            }
        }

        private void _Selection_OnSelectionChanged(SelectionManager selectionManager)
        {
            _RefreshSelection();
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the grid toggle updates the status bar.
            if (e.PropertyName == nameof(Workspace.GridEnabled))
            {
                _RefreshGrid();
            }
        }

        private void _RefreshSelection()
        {
            // A missing controller or selection counts as zero selected entities.
            var entities = _WorkspaceController?.Selection?.SelectedEntities;
            var count = entities?.Count ?? 0;

            if (count == 0)
            {
                SelectionInfoText.Text = Tr.T("Common_None");
                SelectionTypeText.Text = @"-";
                SelectionSizeText.Text = @"-";
                return;
            }

            if (count == 1)
            {
                SelectionInfoText.Text = Tr.T("MW_OneObjectSelected");
                SelectionTypeText.Text = _GetTypeLabel(entities[0]);
            }
            else
            {
                // The count fills the localized format, e.g. 3 selected entities give the "objects
                // selected" text with 3.
                SelectionInfoText.Text = string.Format(Tr.T("MW_ObjectsSelected"), count);
                SelectionTypeText.Text = Tr.T("MW_TypeMultiple");
            }

            SelectionSizeText.Text = _ComputeSizeLabel(entities);
        }

        private void _RefreshGrid()
        {
            GridStateText.Text = (_Workspace?.GridEnabled ?? false) ? Tr.T("Common_On") : Tr.T("Common_Off");
        }

        /// <summary>
        /// Matches on the shape's runtime type name, so a type not listed shows its raw class name,
        /// and a non-Body entity shows its own type name.
        /// </summary>
        private static string _GetTypeLabel(InteractiveEntity entity)
        {
            if (entity is Body body && body.Shape != null)
            {
                var typeName = body.Shape.GetType().Name;
                return typeName switch
                {
                    "Group2D" => Tr.T("MW_TypeGroup"),
                    "Polygon" => Tr.T("MW_TypePolygon"),
                    "Rectangle" => Tr.T("MW_TypeRectangle"),
                    "Ellipse" => Tr.T("MW_TypeEllipse"),
                    "Circle" => Tr.T("MW_TypeCircle"),
                    "ArcCurve" => Tr.T("MW_TypeArc"),
                    "CompositeArcCurve" => Tr.T("MW_TypeContinuousCurve"),
                    "EllipticArc" => Tr.T("MW_TypeThreePointArc"),
                    "Line1" => Tr.T("MW_TypeLine"),
                    "PolyLine" => Tr.T("MW_TypePolyLine"),
                    "BezierCurve" => Tr.T("MW_TypeBezierCurve"),
                    "Spiral" => Tr.T("MW_TypeSpiral"),
                    "FreehandCurve" => Tr.T("MW_TypeFreehandCurve"),
                    "PathCurve" => Tr.T("MW_TypePathCurve"),
                    "Text" => Tr.T("MW_TypeText"),
                    "ArcText" => Tr.T("MW_TypeArcText"),
                    "PathText" => Tr.T("MW_TypePathText"),
                    "RectangleText" => Tr.T("MW_TypeRectangleText"),
                    "AutoText" => Tr.T("MW_TypeAutoText"),
                    "BarCode" => Tr.T("MW_TypeBarCode"),
                    "QrCode" => Tr.T("MW_TypeQrCode"),
                    "ImageGeneratedShape" => Tr.T("MW_TypeImage"),
                    "Mesh" => Tr.T("MW_TypeMesh"),
                    "OffsetShape" => Tr.T("MW_TypeOffset"),
                    "MatrixArrayShape" => Tr.T("MW_TypeMatrixArray"),
                    "RingArrayShape" => Tr.T("MW_TypeRingArray"),
                    "Reference" => Tr.T("MW_TypeReference"),
                    "Point2D" => Tr.T("MW_TypePoint"),
                    "VectorShape" => Tr.T("MW_TypeVectorShape"),
                    _ => typeName,
                };
            }

            return entity.GetType().Name;
        }

        /// <summary>
        /// Returns the width and height of the union of the XY bounds of all Body entities; Z is
        /// ignored and other entities are skipped.
        /// </summary>
        private static string _ComputeSizeLabel(IReadOnlyList<InteractiveEntity> entities)
        {
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var found = false;

            foreach (var entity in entities)
            {
                if (entity is not Body body)
                {
                    continue;
                }
                // Lightweight bounds are tried first; if they are unavailable, a 2D shape uses
                // only its position point and other shapes use the bounds of their transformed
                // BRep.
                if (!LightweightBoundsHelper.TryGetWorldBox(body, out var box))
                {
                    if (body.Shape is Shape2D)
                    {
                        // A single point gives a zero-size box, so such a 2D shape alone reports
                        // X0.000 Y0.000.
                        box = new Bnd_Box();
                        box.Add(body.Position);
                    }
                    else
                    {
                        var shape = body.GetTransformedBRep();
                        if (shape == null || shape.IsNull())
                        {
                            continue;
                        }
                        box = new Bnd_Box();
                        BRepBndLib.Add(shape, box);
                    }
                }
                // Void boxes are skipped so they cannot move the extremes.
                if (box.IsVoid())
                {
                    continue;
                }
                box.Get(out var x0, out var y0, out var z0, out var x1, out var y1, out var z1);
                if (x0 < minX)
                {
                    minX = x0;
                }
                if (y0 < minY)
                {
                    minY = y0;
                }
                if (x1 > maxX)
                {
                    maxX = x1;
                }
                if (y1 > maxY)
                {
                    maxY = y1;
                }
                found = true;
            }

            // No body contributed a box, so no size is shown.
            if (!found)
            {
                return "-";
            }

            var width = maxX - minX;
            var height = maxY - minY;
            // Invariant culture keeps "." as the decimal point, e.g. X from 10 to 35.5 and Y from
            // 2 to 12.25 give "X25.500 Y10.250".
            return string.Format(CultureInfo.InvariantCulture, "X{0:0.000} Y{1:0.000}",
                width, height);
        }

        #endregion
    }
}
