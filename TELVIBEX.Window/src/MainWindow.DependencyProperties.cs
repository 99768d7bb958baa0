/*
 * Registers the main window's WPF dependency properties for toolbar and panel visibility and for
 * workspace mode flags, some of which run callbacks when they change. It also holds helpers that
 * work out where a toolbar is docked, search the visual tree by type and name, and add lines and
 * laser-off frames to the digest state used for jobs. The remaining helpers parse numeric text
 * boxes, run work on the UI thread, show or close the init wait window based on the
 * reinitialization counter, and check which workspace owns a viewport.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Interaction;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>
    /// Pairs a prepared compiled binary with the field clip notice text that goes with it.
    /// </summary>
    internal sealed record PreparedNormalF2Job(CC3DCompiledStream.Prepared Binary, string FieldClipNotice);

    /// <summary>
    /// Defaults to true. On change, the callback copies the new value to DocumentToolbar when that
    /// exists, then asks Docking (skipped when null) and the toolbar rows to recompute visibility.
    /// </summary>
    public static readonly DependencyProperty IsLayerToolbarVisibleProperty = DependencyProperty.Register("IsLayerToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true, (owner, args) =>
    {
        var window = (MainWindow)owner;
        if (window.DocumentToolbar != null)
        {
            window.DocumentToolbar.IsLayerToolbarVisible = (bool)args.NewValue;
        }
        window.Docking?.RefreshLayerToolbarVisibility();
        window.UpdateToolbarRowsVisibility();
    }));

    /// <summary>
    /// Properties registered with only a default and no callback just hold a value for bindings;
    /// changing them runs no code in this class.
    /// </summary>
    public static readonly DependencyProperty MarkingFunctionButtonTextProperty = DependencyProperty.Register("MarkingFunctionButtonText", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty HasActiveMarkingFunctionProperty = DependencyProperty.Register("HasActiveMarkingFunction", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty IsModelPositionToolbarVisibleProperty = DependencyProperty.Register("IsModelPositionToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty IsReferenceNavigationVisibleProperty = DependencyProperty.Register("IsReferenceNavigationVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    /// <summary>
    /// IsTiledMarkingEnabled, IsIn3DMode, IsExtensionAxis25DActive and IsRotaryAxisWindowActive all
    /// share OnMarkingWorkspaceStateChanged, so a change to any of the four runs the same handler.
    /// </summary>
    public static readonly DependencyProperty IsTiledMarkingEnabledProperty = DependencyProperty.Register("IsTiledMarkingEnabled", typeof(bool), typeof(MainWindow), new PropertyMetadata(false, OnMarkingWorkspaceStateChanged));

    public static readonly DependencyProperty IsDrawingToolbarVisibleProperty = DependencyProperty.Register("IsDrawingToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsStandardToolbarVisibleProperty = DependencyProperty.Register("IsStandardToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsViewToolbarVisibleProperty = DependencyProperty.Register("IsViewToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsTransformToolbarVisibleProperty = DependencyProperty.Register("IsTransformToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsVectorToolboxVisibleProperty = DependencyProperty.Register("IsVectorToolboxVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty IsCurveToolbarVisibleProperty = DependencyProperty.Register("IsCurveToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty IsTextPropertyToolbarVisibleProperty = DependencyProperty.Register("IsTextPropertyToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsPagePropertyToolbarVisibleProperty = DependencyProperty.Register("IsPagePropertyToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsDocumentExplorerVisibleProperty = DependencyProperty.Register("IsDocumentExplorerVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsLayerEditorVisibleProperty = DependencyProperty.Register("IsLayerEditorVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty IsPropertiesPanelVisibleProperty = DependencyProperty.Register("IsPropertiesPanelVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsMarkParamsPanelVisibleProperty = DependencyProperty.Register("IsMarkParamsPanelVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsDimensionToolbarVisibleProperty = DependencyProperty.Register("IsDimensionToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty IsModel3DToolbarVisibleProperty = DependencyProperty.Register("IsModel3DToolbarVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsModelToolboxVisibleProperty = DependencyProperty.Register("IsModelToolboxVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty IsIn3DModeProperty = DependencyProperty.Register("IsIn3DMode", typeof(bool), typeof(MainWindow), new PropertyMetadata(false, OnMarkingWorkspaceStateChanged));

    public static readonly DependencyProperty IsExtensionAxis25DActiveProperty = DependencyProperty.Register("IsExtensionAxis25DActive", typeof(bool), typeof(MainWindow), new PropertyMetadata(false, OnMarkingWorkspaceStateChanged));

    public static readonly DependencyProperty IsRotaryAxisWindowActiveProperty = DependencyProperty.Register("IsRotaryAxisWindowActive", typeof(bool), typeof(MainWindow), new PropertyMetadata(false, OnMarkingWorkspaceStateChanged));

    /// <summary>
    /// Checks run in a fixed order: side dock, panel dock, top rows, then bottom rows; the first
    /// match wins. A toolbar the side dock reports (Item1 true gives Left, false gives Right) is
    /// never checked against the rows. Null, or a toolbar found nowhere, gives None.
    /// </summary>
    public ToolbarDockPosition GetToolbarCurrentDockPosition(UIElement toolbar)
    {
        if (toolbar == null)
        {
            return ToolbarDockPosition.None;
        }
        if (Docking != null)
        {
            var sideDock = Docking.GetToolbarSideDockInfo(toolbar);
            if (sideDock.HasValue)
            {
                return sideDock.Value.Item1 ? ToolbarDockPosition.Left : ToolbarDockPosition.Right;
            }
            if (Docking.IsToolbarInPanelDock(toolbar))
            {
                return ToolbarDockPosition.PanelSide;
            }
        }
        foreach (FrameworkElement row in GetToolbarRows())
        {
            if (GetToolbarsInRow(row).Contains(toolbar))
            {
                return ToolbarDockPosition.Top;
            }
        }
        foreach (FrameworkElement row in GetBottomToolbarRows())
        {
            if (GetToolbarsInRow(row).Contains(toolbar))
            {
                return ToolbarDockPosition.Bottom;
            }
        }
        return ToolbarDockPosition.None;
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first match. With a null name, any element of
    /// type T matches. Otherwise the element must also be a FrameworkElement with that Name. A
    /// child of the right type but the wrong name is still searched below. Returns null if nothing
    /// matches.
    /// </summary>
    private static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
    {
        if (parent == null)
        {
            return null;
        }
        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int index = 0; index < childCount; index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, index);
            if (child is T match)
            {
                if (childName == null)
                {
                    return match;
                }
                if (child is FrameworkElement element && element.Name == childName)
                {
                    return match;
                }
            }
            T found = FindChild<T>(child, childName);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private static void AppendInputDigestLine(string value, ref NormalF2DigestState state)
    {
        // The trailing newline keeps values apart in the hash: "ab" then "c" hashes differently
        // from "a" then "bc".
        state.inputDigest.AppendData(Encoding.UTF8.GetBytes(value + "\n"));
    }

    private static void AppendLaserOffFrame(ref NormalF2DigestState state)
    {
        // Only a four-byte frame is accepted: the first two bytes must equal the fixed values and
        // the last two must read as zero when taken as a big-endian UInt16. Any other frame throws
        // before anything reaches the digest.
        if (state.laserOff.Length != 4 || state.laserOff[0] != 132 || state.laserOff[1] != 4 || BinaryPrimitives.ReadUInt16BigEndian(state.laserOff.AsSpan(2)) != 0)
        {
            throw new InvalidDataException("离线关光帧无效。");
        }
        state.instructionDigest.AppendData(state.laserOff);
        // state is passed by ref, so clearing this flag updates the caller's digest state.
        state.laserActiveInSequence = false;
    }

    internal static double ParseFiniteValue(TextBox box)
    {
        // Parsing uses the current culture, so the decimal separator follows the user's locale.
        // Text that parses to NaN or infinity is rejected the same way as text that fails to
        // parse.
        if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) || !double.IsFinite(value))
        {
            throw new ArgumentException(TELVIBEX.Resources.Localization.SurfaceMappingText.T("Invalid"));
        }
        return value;
    }

    private void InvokeOnUiThread(Action action)
    {
        // On the dispatcher thread the action runs inline. From any other thread,
        // Dispatcher.Invoke blocks the caller until the action has finished on the UI thread.
        if (Dispatcher.CheckAccess())
        {
            action();
            return;
        }
        Dispatcher.Invoke(action);
    }

    private bool RowContainsDrawingToolbar(FrameworkElement row)
    {
        // The drawing toolbar may sit in the row's toolbar container or directly in the row when
        // the row is a Grid, so both places are checked.
        if (GetToolbarContainer(row)?.Children.Contains(DrawingToolbar) == true)
        {
            return true;
        }
        return row is Grid grid && grid.Children.Contains(DrawingToolbar);
    }

    private void ShowInitWaitWindowWhileReinitializing()
    {
        // Volatile.Read picks up the latest count written by other threads. The window is shown
        // only while a reinitialization is counted and no close attempt is under way.
        if (Volatile.Read(ref _DeviceReinitInFlight) > 0 && !IsCloseAttemptInProgress)
        {
            ShowInitWaitWindow();
        }
    }

    private void CloseInitWaitWindowWhenIdle()
    {
        // The window closes only once the count is back to zero, so while any reinitialization is
        // still counted it stays open.
        if (Volatile.Read(ref _DeviceReinitInFlight) == 0)
        {
            CloseInitWaitWindow();
        }
    }

    internal static bool IsViewportOwnedBy(ViewportController viewport, WorkspaceController owner)
    {
        // True only when both objects are non-null and not disposed, and the viewport's
        // WorkspaceController is this exact instance, compared by reference rather than by
        // equality.
        return viewport != null && !viewport.IsDisposed && owner != null && !owner.IsDisposed && ReferenceEquals(viewport.WorkspaceController, owner);
    }

    // FormatFiniteValue repeats the local Bound of the source bounds log (MainWindow.NormalThreeDChecksAndToolbarRows.cs), which is built.
}
