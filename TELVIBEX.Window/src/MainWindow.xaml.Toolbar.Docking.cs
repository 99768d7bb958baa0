using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Window;

/// <summary>
/// Manages toolbar docking functionality, including drag positioning,
/// row placement, and visibility updates.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Docks the toolbar into the top or bottom dock panel, depending on the screen position.
    /// </summary>
    /// <param name="toolbar">The toolbar to attach</param>
    /// <param name="screenPos">Screen position where the toolbar should be placed</param>
    public void DockToolbarAtPosition(UIElement toolbar, Point screenPos)
    {
        if (toolbar == null)
        {
            return;
        }

        // Determine which dock panel to use based on screen position
        var dockPosition = GetDockPosition(screenPos);

        // Anything but Bottom, including an unrecognised position, goes to the top area.
        if (dockPosition == ToolbarDockPosition.Bottom)
        {
            DockToolbarAtPosition(toolbar, screenPos, BottomToolbarDockPanel, GetBottomToolbarRows(), "BottomToolbarRow");
        }
        else
        {
            DockToolbarAtPosition(toolbar, screenPos, ToolbarDockPanel, GetToolbarRows(), "ToolbarRow");
        }
    }

    private void DockToolbarAtPosition(UIElement toolbar, Point screenPos, StackPanel? dockPanel, List<FrameworkElement> rows, string rowPrefix)
    {
        if (dockPanel == null || toolbar == null)
        {
            return;
        }

        RemoveToolbarFromCurrentRow(toolbar);
        RemoveToolbarFromSidePanels(toolbar);
        SetToolbarOrientation(toolbar, Orientation.Horizontal);

        // The toolbar has already left its old row, so its own width is not counted against a row
        // it is leaving and indices refer to the remaining toolbars.
        var (targetRow, index, horizontalPosition) = FindTargetRowAndPosition(toolbar, screenPos, dockPanel, rows);

        // No matching row: start a new one
        if (targetRow == null)
        {
            // A new row is empty, so the toolbar always goes in at index 0.
            targetRow = CreateNewToolbarRow(dockPanel, rows, rowPrefix);
            if (index < 0 && targetRow != null)
            {
                dockPanel.Children.Remove(targetRow);
                dockPanel.Children.Insert(0, targetRow);
            }
            index = 0;
        }

        // targetRow cannot be null here: CreateNewToolbarRow returns null only for a null dock
        // panel, which was rejected above.
        InsertToolbarAtPosition(toolbar, targetRow!, index, horizontalPosition, dockPanel);
        // Cleanup covers both areas, so a move from top to bottom also removes the row it left
        // empty in the other area.
        CleanupEmptyRows();
    }

    /// <summary>
    /// Attaches a toolbar to the configured dock row sized automatically from its width and current row content.
    /// </summary>
    /// <param name="toolbar">The UIElement representing the toolbar to attach.</param>
    /// <param name="toolbarWidth">The desired width of the toolbar in device-independent units; used to compute the target row and placement.</param>
    public void DockToolbarAuto(UIElement toolbar, double toolbarWidth)
    {
        // Docks only into the top area, into the first row in order that has room, appending at
        // its end; otherwise a new row is created.
        if (ToolbarDockPanel == null || toolbar == null)
        {
            return;
        }

        RemoveToolbarFromCurrentRow(toolbar);
        RemoveToolbarFromSidePanels(toolbar);
        SetToolbarOrientation(toolbar, Orientation.Horizontal);

        // Determine the available row and determine the insertion index based on toolbar width.
        var rows = GetToolbarRows();

        FrameworkElement? targetRow = null;
        double mainPanelWidth = ToolbarDockPanel.ActualWidth; // Fallback width
        foreach (var row in rows)
        {
            // An unrendered row is assumed to span the whole dock panel.
            double rowWidth = row.ActualWidth > 0 ? row.ActualWidth : mainPanelWidth;

            // Fast estimation using known widths
            var existingToolbars = GetToolbarsInRow(row);
            double estimatedWidth = 0;
            foreach (var existing in existingToolbars)
            {
                double w = GetElementWidth(existing);
                estimatedWidth += w;
            }

            // 10 is a safety margin
            if (estimatedWidth + toolbarWidth + 10 <= rowWidth)
            {
                // Chosen when the existing widths plus the new toolbar plus 10 fit. Example: row
                // 800 with toolbars of 300 and 250 takes a 230-wide toolbar (790) but not a
                // 250-wide one (810).
                targetRow = row;
                break;
            }
        }

        if (targetRow == null)
        {
            targetRow = CreateNewToolbarRow();
        }

        // Calculate insert index as the count of existing toolbars in the row (append to end)
        int insertIndex = GetToolbarsInRow(targetRow).Count;
        // In a row with no toolbars, a horizontalPosition of 0 puts the toolbar at the left edge.
        // The Point argument is not used by this overload.
        InsertToolbarAtPosition(toolbar, targetRow, insertIndex, 0, new Point(0, 0));

        CleanupEmptyRows();
        UpdateToolbarRowsVisibility();
    }

    /// <summary>
    /// Searches both areas and stops at the first row holding the toolbar. A Grid row holds it
    /// either directly or inside its content StackPanel.
    /// </summary>
    private void RemoveToolbarFromCurrentRow(UIElement toolbar)
    {
        foreach (var row in GetToolbarRows().Concat(GetBottomToolbarRows()))
        {
            if (row is Grid grid)
            {
                if (grid.Children.Contains(toolbar))
                {
                    grid.Children.Remove(toolbar);
                    return;
                }

                // Check content Stack Panels
                foreach (var child in grid.Children)
                {
                    if (child is StackPanel sp && sp.Children.Contains(toolbar))
                    {
                        sp.Children.Remove(toolbar);
                        return;
                    }
                }
            }
            else if (row is StackPanel separator && separator.Children.Contains(toolbar))
            {
                separator.Children.Remove(toolbar);
                return;
            }
        }
    }

    /// <summary>
    /// This overload always works on the top area.
    /// </summary>
    private (FrameworkElement? targetRow, int index, double horizontalPosition) FindTargetRowAndPosition(UIElement toolbar, Point screenPos)
    {
        return FindTargetRowAndPosition(toolbar, screenPos, ToolbarDockPanel, GetToolbarRows());
    }

    private (FrameworkElement? targetRow, int index, double horizontalPosition) FindTargetRowAndPosition(UIElement toolbar, Point screenPos, StackPanel? dockPanel, List<FrameworkElement> rows)
    {
        if (dockPanel == null)
        {
            return (null, 0, 0);
        }

        // With no rows a null row is returned and the caller creates the first row at index 0.
        if (rows.Count == 0)
        {
            return (null, 0, 0);
        }

        // screenPos is logical but PointFromScreen works in device pixels, so it is converted
        // first.
        var physicalScreenPos = DpiHelper.LogicalToPhysicalScreen(this, screenPos);
        var point = dockPanel.PointFromScreen(physicalScreenPos);

        // Find target row based on Y coordinate
        FrameworkElement? targetRow = null;
        double accumulatedHeight = 0;

        // Check each row to find which one contains the Y coordinate
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // 38 matches the MinHeight of newly created rows, so an unrendered row is measured as
            // it will appear.
            double rowHeight = row.ActualHeight > 0 ? row.ActualHeight : 38; // Default height if not yet rendered
            if (point.Y >= accumulatedHeight && point.Y < accumulatedHeight + rowHeight)
            {
                targetRow = row;
                break;
            }
            accumulatedHeight += rowHeight;
        }

        // If no row found, check if we're in the area below existing rows (for new row creation)
        if (targetRow == null)
        {
            // Check if point is in the area below all rows (potential new row area)
            if (point.Y >= accumulatedHeight && point.Y < accumulatedHeight + 50)
            {
                // This is in the new row area, return null to signal new row should be created
                // But we still need horizontal position for when user drops
                double panelWidth = dockPanel.ActualWidth;
                double dropPosition = panelWidth > 0 ? point.X / panelWidth : 0;
                dropPosition = Math.Max(0, Math.Min(1, dropPosition)); // Clamp to 0.0-1.0
                return (null, 0, dropPosition);
            }
            // The bottom area's new-row band is the 50 units above the panel; index -1 asks for
            // the new row to be placed before the existing rows.
            if (dockPanel == BottomToolbarDockPanel && point.Y < 0 && point.Y >= -50)
            {
                double panelWidth = dockPanel.ActualWidth;
                double dropPosition = panelWidth > 0 ? point.X / panelWidth : 0;
                dropPosition = Math.Max(0, Math.Min(1, dropPosition)); // Clamp to 0.0-1.0
                return (null, -1, dropPosition);
            }
            // Both a drop in the 50-unit band below the rows and a drop outside it return a null
            // row, and DockToolbarAtPosition creates a new row for either.
            return (null, 0, 0); // Not in any row area
        }

        // Use the row that contains the point (pre-determined above)
        var selectedRow = targetRow;

        // Calculate horizontal position: point.X is in dockPanel coordinates, need to convert to target row coordinates
        // CRITICAL: Use PointFromScreen on targetRow to get the correct coordinate system
        // This ensures horizontal position is calculated in the same coordinate system as the target row
        double selectedRowWidth = selectedRow.ActualWidth > 0 ? selectedRow.ActualWidth : dockPanel.ActualWidth;

        // Convert screen position to targetRow's coordinate system
        // This is critical because point.X is in dockPanel coordinates, but we need position in targetRow coordinates
        var rowPoint = selectedRow.PointFromScreen(physicalScreenPos);
        // Fraction of the row width. Example: row 800 and pointer X 200 give 0.25; X -30 clamps to
        // 0 and X 900 to 1.
        double horizontalPosition = selectedRowWidth > 0 ? rowPoint.X / selectedRowWidth : 0;
        horizontalPosition = Math.Max(0, Math.Min(1, horizontalPosition)); // Clamp to 0.0-1.0

        // Find index within target row based on X coordinate
        // IMPORTANT: Exclude the toolbar being moved from the calculation
        var toolbarsInRow = GetToolbarsInRow(selectedRow);
        // The moved toolbar is excluded even if it is still a child of this row, so it is never
        // counted against itself.
        toolbarsInRow.RemoveAll(t => t == toolbar); // Exclude the toolbar being moved

        if (toolbarsInRow.Count == 0)
        {
            // Row is empty, insert at position 0
            return (selectedRow, 0, horizontalPosition);
        }

        // If this row is a WrappingToolbarPanel (has elements wrapped into multiple rows),
        // the simple per-element X-boundary approach would map Y to sequential indices
        // that don't match the actual vertical layout. Instead, use Y-aware index.
        var rowContainer = GetToolbarContainer(selectedRow);
        if (rowContainer is WrappingToolbarPanel)
        {
            double selectedRowW = selectedRow.ActualWidth > 0 ? selectedRow.ActualWidth : dockPanel.ActualWidth;
            double toolbarW = GetElementWidth(toolbar);
            if (toolbarW > selectedRowW)
            {
                // A toolbar wider than the whole row returns a null row, so the caller opens a new
                // row for it.
                return (null, 0, horizontalPosition);
            }

            int wrapIdx = 0;
            foreach (var existing in toolbarsInRow)
            {
                // Toolbars are walked in order. The index stops at the first toolbar whose top is
                // below the pointer, or at the first on the pointer's line whose horizontal centre
                // is right of it. Otherwise the toolbar is appended.
                var gp = existing.TransformToAncestor(selectedRow).TransformBounds(new Rect(existing.RenderSize));
                if (rowPoint.Y < gp.Top)
                {
                    break;
                }
                if (rowPoint.Y < gp.Bottom && rowPoint.X < gp.Left + gp.Width / 2)
                {
                    break;
                }
                wrapIdx++;
            }

            return (selectedRow, wrapIdx, horizontalPosition);
        }

        // The rowPoint.X was already calculated above using selectedRow.PointFromScreen()
        // So it's already in the correct coordinate system relative to selectedRow
        // No need to recalculate, just use the already calculated rowPoint.X

        double selectedRowAvailableWidth = selectedRow.ActualWidth > 0 ? selectedRow.ActualWidth : dockPanel.ActualWidth;

        // Calculate total width of existing toolbars in this row
        double totalExistingWidth = 0;
        foreach (var toolbarInRow in toolbarsInRow)
        {
            totalExistingWidth += GetElementWidth(toolbarInRow);
        }

        // Calculate remaining width in row
        double remainingWidth = selectedRowAvailableWidth - totalExistingWidth;

        // Get target toolbar width
        double targetToolbarWidth = GetElementWidth(toolbar);

        // CRITICAL LOGIC: If there's not enough space in this row for the toolbar, return null
        // This will trigger new row creation in CreateNewToolbarRow()
        if (targetToolbarWidth > 0 && remainingWidth < targetToolbarWidth)
        {
            // Narrow toolbars may still go into a row that has some space left
            if (targetToolbarWidth >= 300 || remainingWidth <= 0)
            {
                return (null, 0, horizontalPosition);
            }
        }

        // Find index by comparing target position with toolbar centers
        // Use selectedRow coordinate system (rowPoint) for accurate comparison
        int index = 0; // Default: insert at beginning
        double currentX = 0;

        // The index goes before the first toolbar whose centre is right of the pointer. Example:
        // widths 100 and 200 have centres 50 and 200; X 120 gives index 1 and X 260 gives 2.
        for (int i = 0; i < toolbarsInRow.Count; i++)
        {
            var toolbarInRow = toolbarsInRow[i];
            // Null entries add no width and do not move the index.
            if (toolbarInRow != null)
            {
                double toolbarWidth = GetElementWidth(toolbarInRow);
                double toolbarCenterX = currentX + toolbarWidth / 2;

                // If target X is less than current toolbar's center, insert at this index
                if (rowPoint.X < toolbarCenterX)
                {
                    index = i;
                    break;
                }

                currentX += toolbarWidth;
                index = i + 1; // Default: insert after all existing toolbars
            }
        }

        return (selectedRow, index, horizontalPosition);
    }


    /// <summary>
    /// This overload always creates the row in the top area.
    /// </summary>
    private Grid CreateNewToolbarRow()
    {
        return CreateNewToolbarRow(ToolbarDockPanel, GetToolbarRows(), "ToolbarRow");
    }

    private Grid? CreateNewToolbarRow(StackPanel dockPanel, List<FrameworkElement> rows, string rowPrefix)
    {
        if (dockPanel == null)
        {
            return null;
        }

        // The name is the prefix plus the current row count. Example: with two rows the new one is
        // "ToolbarRow2".
        var newRow = new Grid
        {
            Name = $"{rowPrefix}{rows.Count}",
            // Height will be auto-calculated by Grid when children are added
            // Use stable min height so Grid remains hittable even with no children at Y=0
            MinHeight = 38
        };
        // Appended last, so the new row is placed after all existing rows in the panel.
        dockPanel.Children.Add(newRow);
        return newRow;
    }

    private void InsertToolbarAtPosition(UIElement toolbar, FrameworkElement row, int index, double horizontalPosition, Point screenPos)
    {
        InsertToolbarAtPosition(toolbar, row, index, horizontalPosition, ToolbarDockPanel);
    }

    private void InsertToolbarAtPosition(UIElement toolbar, FrameworkElement row, int index, double horizontalPosition, StackPanel? dockPanel)
    {
        if (row == null || toolbar == null || dockPanel == null)
        {
            return;
        }

        var existingToolbars = GetToolbarsInRow(row);
        int count = existingToolbars.Count;

        // Row layout rule: a lone toolbar sits directly in the Grid, left-aligned and offset by
        // its left margin. When a second toolbar arrives, every UserControl moves into a
        // horizontal "<row name>Content" StackPanel with stretch alignment and zero margin, and
        // the free offset is dropped.
        if (row is Grid grid)
        {
            // Find the content Stack Panel within the Grid (now stores UserControl directly)
            StackPanel? contentPanel = null;
            foreach (var child in grid.Children)
            {
                // The content panel is found only by the "Content" name suffix, so the name given
                // at creation must keep that suffix.
                if (child is StackPanel sp && sp.Name.EndsWith("Content"))
                {
                    contentPanel = sp;
                    break;
                }
            }

            // First group (just toolbar): StackPanel with SNAP (no margin)
            if (count > 0)
            {
                if (contentPanel == null)
                {
                    contentPanel = new StackPanel
                    {
                        Name = $"{grid.Name}Content",
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };

                    // CRITICAL FIX: Use a snapshot list to avoid modification during enumeration
                    // Iterating over grid.Children while removing elements causes
                    // "Collection was modified" or can cause the application to crash silently.
                    var toolbarsToMove = new List<UIElement>();
                    foreach (var child in grid.Children)
                    {
                        if (child is UserControl toolbarUC)
                        {
                            toolbarsToMove.Add(toolbarUC);
                        }
                    }

                    foreach (var tb in toolbarsToMove)
                    {
                        if (tb is FrameworkElement element)
                        {
                            element.HorizontalAlignment = HorizontalAlignment.Stretch;
                            element.Margin = new Thickness(0);
                        }
                        grid.Children.Remove(tb);
                        contentPanel.Children.Add(tb);
                    }

                    grid.Children.Add(contentPanel);
                }

                // Set toolbar alignment directly to UserControl (already added directly)
                if (toolbar is FrameworkElement toolbarElement)
                {
                    toolbarElement.HorizontalAlignment = HorizontalAlignment.Stretch;
                    toolbarElement.Margin = new Thickness(0);
                }

                // Clamped because the caller's index was computed on a list that may differ from
                // the panel's children, e.g. with the moved toolbar excluded.
                index = Math.Max(0, Math.Min(index, contentPanel.Children.Count));
                contentPanel.Children.Insert(index, toolbar);
            }
            else // Second group (empty row): use positioning logic
            {
                // Remove old contentPanel if exists (empty grid, no need to preserve)
                if (contentPanel != null)
                {
                    // A leftover content panel in a row with no toolbars is dropped, so the
                    // toolbar goes back to free positioning.
                    grid.Children.Remove(contentPanel);
                }

                // Set alignment directly on toolbar
                if (toolbar is FrameworkElement element)
                {
                    double rowWidth = grid.ActualWidth > 0 ? grid.ActualWidth : dockPanel.ActualWidth;
                    double toolbarWidth = GetElementWidth(toolbar);
                    double desiredLeft = horizontalPosition * rowWidth;
                    // Example: row 800, horizontalPosition 0.9, toolbar 150 give desiredLeft 720,
                    // clamped to 650 so the toolbar stays inside the row.
                    desiredLeft = Math.Max(0, Math.Min(desiredLeft, rowWidth - toolbarWidth));

                    element.HorizontalAlignment = HorizontalAlignment.Left;
                    element.Margin = new Thickness(desiredLeft, 0, 0, 0);
                }

                grid.Children.Add(toolbar);
            }
        }
        else if (row is StackPanel separator)
        {
            if (toolbar is FrameworkElement element)
            {
                element.HorizontalAlignment = HorizontalAlignment.Stretch;
                element.Margin = new Thickness(0);
            }
            index = Math.Max(0, Math.Min(index, separator.Children.Count));
            separator.Children.Insert(index, toolbar);
        }
    }

    private void CleanupEmptyRows()
    {
        // Remove empty rows from the top toolbar area
        CleanupEmptyRows(ToolbarDockPanel, GetToolbarRows());
        // Remove empty rows from the bottom toolbar area
        CleanupEmptyRows(BottomToolbarDockPanel, GetBottomToolbarRows());
    }

    private void CleanupEmptyRows(StackPanel? dockPanel, List<FrameworkElement> rows)
    {
        if (dockPanel == null)
        {
            return;
        }
        // Iterates the rows list captured before any removal, from the end, so removing from the
        // panel's children does not disturb the indices. An area with only one row keeps it even
        // when empty.
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            var row = rows[i];

            if (GetToolbarsInRow(row).Count == 0 && rows.Count > 1)
            {
                dockPanel.Children.Remove(row);
            }
        }
    }

    /// <summary>
    /// Gets the main dock panel bounds for showing drag feedback (logical coordinates)
    /// </summary>
    /// <returns>Rectangle in screen coordinates</returns>
    public Rect GetToolbarDockAreaBounds()
    {
        if (ToolbarDockPanel == null)
        {
            return System.Windows.Rect.Empty;
        }

        // Convert physical pixel coordinates to logical coordinates for preview rect

        // Use physical PointToScreen then convert back to logical to counter double-scaling
        var topLeft = DpiHelper.PhysicalToLogicalScreen(this, ToolbarDockPanel.PointToScreen(new Point(0, 0)));

        // Calculate bounds including empty area below toolbar rows for new row creation
        double availableHeight = Math.Max(ToolbarDockPanel.ActualHeight + 50, 100); // Ensure at least 100px height

        // The area extends at least 50 below the rows and is never shorter than 100. Example: a
        // 38-tall panel gives 100 and an 80-tall panel gives 130.
        var bottomRight = DpiHelper.PhysicalToLogicalScreen(this, ToolbarDockPanel.PointToScreen(new Point(ToolbarDockPanel.ActualWidth, availableHeight)));

        return new System.Windows.Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// Gets the bottom dock panel bounds for showing drag feedback (logical coordinates)
    /// </summary>
    /// <returns>Rectangle in screen coordinates</returns>
    public Rect GetBottomToolbarDockAreaBounds()
    {
        if (BottomToolbarDockPanel == null)
        {
            return System.Windows.Rect.Empty;
        }

        // Convert physical pixel coordinates to logical coordinates for preview rect

        // Calculate bounds including empty area above toolbar rows for new row creation
        var topLeft = DpiHelper.PhysicalToLogicalScreen(this, BottomToolbarDockPanel.PointToScreen(new Point(0, -50)));

        // The top-left corner was taken 50 units above the panel, covering the band where a new
        // bottom row can be dropped.
        var bottomRight = DpiHelper.PhysicalToLogicalScreen(this, BottomToolbarDockPanel.PointToScreen(new Point(BottomToolbarDockPanel.ActualWidth, BottomToolbarDockPanel.ActualHeight)));

        return new System.Windows.Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// Gets the main dock panel bounds in physical pixel coordinates (for drag preview)
    /// </summary>
    public Rect GetToolbarDockAreaBoundsPhysical()
    {
        var logicalBounds = GetToolbarDockAreaBounds();
        // An empty rectangle means there is no top dock panel, and it is passed through unscaled.
        if (logicalBounds == System.Windows.Rect.Empty)
        {
            return System.Windows.Rect.Empty;
        }

        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget != null)
        {
            // Convert logical back to physical using the compositor multiplier
            var transformToDevice = source.CompositionTarget.TransformToDevice;
            double scaleX = transformToDevice.M11;
            double scaleY = transformToDevice.M22;
            // Example: at a scale of 1.5, logical X 100 becomes 150. Without a composition target
            // the logical bounds are returned unchanged.
            return new Rect(logicalBounds.X * scaleX, logicalBounds.Y * scaleY, logicalBounds.Width * scaleX, logicalBounds.Height * scaleY);
        }

        return logicalBounds;
    }

    /// <summary>
    /// Gets dock preview rect with specific toolbar dimensions (PHYSICAL coordinates in physical/screenPos, Returns PHYSICAL)
    /// </summary>
    public Rect? GetDockPreviewRectWithSizePhysical(Point screenPosPhysical, double toolbarWidthPhysical, double toolbarHeightPhysical)
    {
        if (ToolbarDockPanel == null)
        {
            return null;
        }

        // 1. Convert physical to logical for internal math
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget == null)
        {
            return null;
        }

        var transformToDevice = source.CompositionTarget.TransformToDevice;
        double scaleX = transformToDevice.M11;
        double scaleY = transformToDevice.M22;

        // Example: at 150% scaling a physical X of 300 becomes logical 200, and the logical result
        // is multiplied back by 1.5.
        var screenPosLogical = new Point(screenPosPhysical.X / scaleX, screenPosPhysical.Y / scaleY);
        double toolbarWidthLogical = toolbarWidthPhysical / scaleX;
        double toolbarHeightLogical = toolbarHeightPhysical / scaleY;

        // 2. Calculate using LOGICAL values
        var resultLogical = GetDockPreviewRectWithSize(screenPosLogical, toolbarWidthLogical, toolbarHeightLogical);
        if (!resultLogical.HasValue)
        {
            return null;
        }

        // 3. Convert result back to PHYSICAL
        var r = resultLogical.Value;
        return new Rect(r.X * scaleX, r.Y * scaleY, r.Width * scaleX, r.Height * scaleY);
    }

    /// <summary>
    /// Gets dock preview rect with specific toolbar dimensions (LOGICAL coordinates in, LOGICAL out)
    /// </summary>
    public Rect? GetDockPreviewRectWithSize(Point screenPos, double toolbarWidth, double toolbarHeight, UIElement? excludeToolbar = null)
    {
        if (ToolbarDockPanel == null)
        {
            return null;
        }

        var physicalScreenPos = DpiHelper.LogicalToPhysicalScreen(this, screenPos);
        // The screen position arrives in logical units and is converted to device pixels before
        // PointFromScreen.
        var point = ToolbarDockPanel.PointFromScreen(physicalScreenPos);
        var rows = GetToolbarRows();


        // Find target row
        FrameworkElement? targetRow = null;
        double currentY = 0;
        double accumulatedHeight = 0;
        foreach (var row in rows)
        {
            double rowHeight = row.ActualHeight > 0 ? row.ActualHeight : 38;
            if (point.Y >= accumulatedHeight && point.Y < accumulatedHeight + rowHeight)
            {
                targetRow = row;
                currentY = accumulatedHeight;
                break;
            }
            accumulatedHeight += rowHeight;
        }

        // Check for new row area
        if (targetRow == null)
        {
            // This 50-unit band below the last row matches the new-row band in
            // FindTargetRowAndPosition and the extra height in GetToolbarDockAreaBounds.
            if (point.Y >= accumulatedHeight && point.Y < accumulatedHeight + 50)
            {
                currentY = accumulatedHeight;
                var topLeft = DpiHelper.PhysicalToLogicalScreen(this,
                    ToolbarDockPanel.PointToScreen(new Point(0, currentY)));
                double panelWidth = ToolbarDockPanel.ActualWidth;
                // Uses the pointer X in panel coordinates, clamped so the preview fits. Example:
                // panel 800, toolbar 150, X 760 gives 650.
                double newRowPreviewX = Math.Max(0, Math.Min(point.X, panelWidth - toolbarWidth));

                // The new-row preview uses the toolbar's own height, since the row does not exist
                // yet; existing rows use the row height.
                return new System.Windows.Rect(topLeft.X + newRowPreviewX, topLeft.Y, toolbarWidth, toolbarHeight);
            }
            return null;
        }

        // Get target row position
        var rowTopLeft = DpiHelper.PhysicalToLogicalScreen(this,
            ToolbarDockPanel.PointToScreen(new Point(0, currentY)));

        double rowHeightForPreview = targetRow.ActualHeight > 0 ? targetRow.ActualHeight : 38;

        // Calculate horizontal position
        var toolbarsInRow = GetToolbarsInRow(targetRow);

        // Exclude the toolbar being moved from calculation if specified
        if (excludeToolbar != null)
        {
            toolbarsInRow = toolbarsInRow.Where(t => t != excludeToolbar).ToList();
        }
        if (toolbarsInRow.Count == 0)
        {
            // Empty row - place the preview at the pointer, clamped to the row
            // CRITICAL: Use PointFromScreen on targetRow to get correct coordinate system
            // This ensures position is calculated in the same coordinate system as the target row
            var targetRowPoint = targetRow.PointFromScreen(physicalScreenPos);
            double targetRowAvailableWidth = targetRow.ActualWidth > 0 ? targetRow.ActualWidth : ToolbarDockPanel.ActualWidth;
            double targetToolbarWidth = toolbarWidth;
            double emptyLeftBoundary = 0; // First position has boundary at left edge
            double emptyRightBoundary = targetRowAvailableWidth - targetToolbarWidth; // Last position has boundary at right edge - toolbarWidth

            // Constrain previewX to area between boundaries
            double toolbarPositionX = targetRowPoint.X;
            double emptyPreviewX = Math.Max(emptyLeftBoundary, Math.Min(toolbarPositionX, emptyRightBoundary));
            return new System.Windows.Rect(rowTopLeft.X + emptyPreviewX, rowTopLeft.Y, toolbarWidth, rowHeightForPreview);
        }

        // Check if row has enough remaining width for the toolbar
        // Calculate total width of existing toolbars in this row
        double totalExistingWidth = 0;
        foreach (var toolbarInRow in toolbarsInRow)
        {
            totalExistingWidth += GetElementWidth(toolbarInRow);
        }

        // Calculate remaining width in row
        double rowActualWidthForCheck = targetRow.ActualWidth > 0 ? targetRow.ActualWidth : ToolbarDockPanel.ActualWidth;
        double remainingWidth = rowActualWidthForCheck - totalExistingWidth;

        // CRITICAL LOGIC: If there's not enough space in this row for the toolbar, return null
        // This will trigger new row creation preview
        if (toolbarWidth > 0 && remainingWidth < toolbarWidth)
        {
            // There is no exception for toolbars narrower than 300 here, unlike
            // FindTargetRowAndPosition. Any toolbar that does not fit gives no in-row preview.
            return null;
        }


        // Find insertion index and position
        // CRITICAL: Use PointFromScreen on targetRow to get correct coordinate system
        // This ensures calculations are done in the same coordinate system as the target row
        var rowPoint = targetRow.PointFromScreen(physicalScreenPos);
        double rowActualWidth = targetRow.ActualWidth > 0 ? targetRow.ActualWidth : ToolbarDockPanel.ActualWidth;

        // First pass: Calculate positions of all existing toolbars
        // Store both width and X position for each toolbar
        var toolbarWidths = new double[toolbarsInRow.Count];
        var toolbarXPositions = new double[toolbarsInRow.Count];
        for (int i = 0; i < toolbarsInRow.Count; i++)
        {
            toolbarWidths[i] = GetElementWidth(toolbarsInRow[i]);
            // Get actual X position of existing toolbar
            var existingToolbar = toolbarsInRow[i];
            if (existingToolbar != null)
            {
                // TranslatePoint throws when the two elements share no visual ancestor. The
                // fallback then places the toolbar right after the previous one, with widths
                // stacked from 0.
                try
                {
                    var existingToolbarPoint = existingToolbar.TranslatePoint(new Point(0, 0), targetRow);
                    toolbarXPositions[i] = existingToolbarPoint.X;
                }
                catch
                {
                    // Fallback: Calculate cumulative X position based on widths
                    toolbarXPositions[i] = (i == 0) ? 0 : toolbarXPositions[i - 1] + toolbarWidths[i - 1];
                }
            }
            else
            {
                toolbarXPositions[i] = (i == 0) ? 0 : toolbarXPositions[i - 1] + toolbarWidths[i - 1];
            }
        }

        // Second pass: Find insertion index based on toolbar centers (using actual X positions)
        int insertIndex = toolbarsInRow.Count;
        for (int i = 0; i < toolbarsInRow.Count; i++)
        {
            // Calculate position for the after item
            double toolbarCenterX = toolbarXPositions[i] + toolbarWidths[i] / 2;

            if (rowPoint.X < toolbarCenterX)
            {
                insertIndex = i;
                break;
            }
        }

        
        // Calculate left and right boundaries
        // Left boundary is the end of the left items
        double leftBoundary = 0;
        for (int i = 0; i < insertIndex; i++)
        {
            leftBoundary += toolbarWidths[i];
        }

        // Right boundary is the start of the right items
        double rightBoundary = 0;
        for (int i = insertIndex; i < toolbarsInRow.Count; i++)
        {
            rightBoundary += toolbarWidths[i];
        }
        // Define the area for preview using boundaries
        double usableWidth = rowActualWidth - rightBoundary - toolbarWidth;
        // The preview X lies between the end of the toolbars to the left and the start of those to
        // the right. Example: row 800, widths 100 and 200, insertIndex 1, toolbar 150 give
        // leftBoundary 100, rightBoundary 200 and usableWidth 800-200-150 = 450. If the range
        // collapses, Max makes previewX equal leftBoundary.
        usableWidth = Math.Max(leftBoundary, usableWidth);
        // Calculate excludeToolbarWidth to adjust rowPoint.X for measurement errors
        double excludeToolbarWidth = excludeToolbar != null ? GetElementWidth(excludeToolbar) : 0;

        // Validate excludeToolbar is actually in targetRow and before insertIndex
        bool shouldExclude = false;
        // The moved toolbar can still be in this row during a drag. If it sits left of the
        // insertion point (before the right edge of the preceding toolbar, or anywhere when
        // inserting at index 0), the pointer X is shifted left by its width, because the
        // boundaries above were summed without it. Example: a 120-wide moved toolbar at X 0 and a
        // pointer at 400 give an adjusted X of 280.
        if (excludeToolbar != null)
        {
            double excludeToolbarXInRow = -1;
            try
            {
                excludeToolbarXInRow = excludeToolbar.TranslatePoint(new Point(0, 0), targetRow).X;
            }
            catch
            {
                // TranslatePoint failed
            }

            // A -1 left by a failed TranslatePoint, or any negative X, means no shift is applied.
            if (excludeToolbarXInRow >= 0)
            {
                double leftBoundaryLimit = (insertIndex > 0)
                    ? toolbarXPositions[insertIndex - 1] + toolbarWidths[insertIndex - 1]
                    : double.MaxValue;

                if (excludeToolbarXInRow < leftBoundaryLimit)
                {
                    shouldExclude = true;
                }
            }
        }

        // Adjust rowPoint.X by subtracting excludeToolbarWidth if toolbar is in valid position
        double adjustedRowPointX = rowPoint.X - (shouldExclude ? excludeToolbarWidth : 0);

        
        // Constrain previewX to area between boundaries (using adjusted rowPoint.X)
        double previewX = Math.Max(leftBoundary, Math.Min(adjustedRowPointX, usableWidth));
        return new System.Windows.Rect(rowTopLeft.X + previewX, rowTopLeft.Y, toolbarWidth, rowHeightForPreview);
    }

    /// <summary>
    /// Gets dock preview rect for bottom toolbar with specific toolbar dimensions (logical coordinates)
    /// </summary>
    public Rect? GetBottomDockPreviewRectWithSize(Point screenPos, double toolbarWidth, double toolbarHeight, UIElement? excludeToolbar = null)
    {
        if (BottomToolbarDockPanel == null)
        {
            return null;
        }
        // Mirrors GetDockPreviewRectWithSize for the bottom panel. Apart from the new-row band
        // above the panel, its steps match that method line for line.
        var physicalScreenPos = DpiHelper.LogicalToPhysicalScreen(this, screenPos);
        var point = BottomToolbarDockPanel.PointFromScreen(physicalScreenPos);
        var rows = GetBottomToolbarRows();


        // Find target row
        FrameworkElement? targetRow = null;
        double currentY = 0;
        double accumulatedHeight = 0;
        foreach (var row in rows)
        {
            double rowHeight = row.ActualHeight > 0 ? row.ActualHeight : 38;
            if (point.Y >= accumulatedHeight && point.Y < accumulatedHeight + rowHeight)
            {
                targetRow = row;
                currentY = accumulatedHeight;
                break;
            }
            accumulatedHeight += rowHeight;
        }

        // Check for new row area (above in bottom toolbar)
        if (targetRow == null)
        {
            // For the bottom area the new-row band is the 50 units above the panel's top edge (Y
            // from -50 up to 0). This is the same band that GetBottomToolbarDockAreaBounds adds
            // above the panel.
            if (point.Y < 0 && point.Y >= -50)
            {
                // The preview sits one default row height (38) above the panel.
                currentY = -38;
                var topLeft = DpiHelper.PhysicalToLogicalScreen(this,
                    BottomToolbarDockPanel.PointToScreen(new Point(0, currentY)));
                double panelWidth = BottomToolbarDockPanel.ActualWidth;
                double newRowPreviewX = Math.Max(0, Math.Min(point.X, panelWidth - toolbarWidth));

                return new System.Windows.Rect(topLeft.X + newRowPreviewX, topLeft.Y, toolbarWidth, toolbarHeight);
            }
            return null;
        }

        // Get target row position
        var rowTopLeft = DpiHelper.PhysicalToLogicalScreen(this,
            BottomToolbarDockPanel.PointToScreen(new Point(0, currentY)));

        double rowHeightForPreview = targetRow.ActualHeight > 0 ? targetRow.ActualHeight : 38;

        // Calculate horizontal position
        var toolbarsInRow = GetToolbarsInRow(targetRow);

        // Exclude the toolbar being moved from calculation if specified
        if (excludeToolbar != null)
        {
            toolbarsInRow = toolbarsInRow.Where(t => t != excludeToolbar).ToList();
        }
        if (toolbarsInRow.Count == 0)
        {
            // Empty row - place the preview at the pointer, clamped to the row
            // CRITICAL: Use PointFromScreen on targetRow to get correct coordinate system
            // This ensures position is calculated in the same coordinate system as the target row
            var targetRowPoint = targetRow.PointFromScreen(physicalScreenPos);
            double targetRowAvailableWidth = targetRow.ActualWidth > 0 ? targetRow.ActualWidth : BottomToolbarDockPanel.ActualWidth;
            double targetToolbarWidth = toolbarWidth;
            double emptyLeftBoundary = 0; // First position has boundary at left edge
            double emptyRightBoundary = targetRowAvailableWidth - targetToolbarWidth; // Last position has boundary at right edge - toolbarWidth

            // Constrain previewX to area between boundaries
            double toolbarPositionX = targetRowPoint.X;
            double emptyPreviewX = Math.Max(emptyLeftBoundary, Math.Min(toolbarPositionX, emptyRightBoundary));
            return new System.Windows.Rect(rowTopLeft.X + emptyPreviewX, rowTopLeft.Y, toolbarWidth, rowHeightForPreview);
        }

        // Check if row has enough remaining width for the toolbar
        // Calculate total width of existing toolbars in this row
        double totalExistingWidth = 0;
        foreach (var toolbarInRow in toolbarsInRow)
        {
            totalExistingWidth += GetElementWidth(toolbarInRow);
        }

        // Calculate remaining width in row
        double rowActualWidthForCheck = targetRow.ActualWidth > 0 ? targetRow.ActualWidth : BottomToolbarDockPanel.ActualWidth;
        double remainingWidth = rowActualWidthForCheck - totalExistingWidth;

        // CRITICAL LOGIC: If there's not enough space in this row for the toolbar, return null
        // This will trigger new row creation preview
        if (toolbarWidth > 0 && remainingWidth < toolbarWidth)
        {
            return null;
        }


        // Find insertion index and position
        // CRITICAL: Use PointFromScreen on targetRow to get correct coordinate system
        // This ensures calculations are done in the same coordinate system as the target row
        var rowPoint = targetRow.PointFromScreen(physicalScreenPos);
        double rowActualWidth = targetRow.ActualWidth > 0 ? targetRow.ActualWidth : BottomToolbarDockPanel.ActualWidth;

        // First pass: Calculate positions of all existing toolbars
        // Store both width and X position for each toolbar
        var toolbarWidths = new double[toolbarsInRow.Count];
        var toolbarXPositions = new double[toolbarsInRow.Count];
        for (int i = 0; i < toolbarsInRow.Count; i++)
        {
            toolbarWidths[i] = GetElementWidth(toolbarsInRow[i]);
            // Get actual X position of existing toolbar
            var existingToolbar = toolbarsInRow[i];
            if (existingToolbar != null)
            {
                try
                {
                    var existingToolbarPoint = existingToolbar.TranslatePoint(new Point(0, 0), targetRow);
                    toolbarXPositions[i] = existingToolbarPoint.X;
                }
                catch
                {
                    // Fallback: Calculate cumulative X position based on widths
                    toolbarXPositions[i] = (i == 0) ? 0 : toolbarXPositions[i - 1] + toolbarWidths[i - 1];
                }
            }
            else
            {
                toolbarXPositions[i] = (i == 0) ? 0 : toolbarXPositions[i - 1] + toolbarWidths[i - 1];
            }
        }

        // Second pass: Find insertion index based on toolbar centers (using actual X positions)
        int insertIndex = toolbarsInRow.Count;
        for (int i = 0; i < toolbarsInRow.Count; i++)
        {
            // Calculate position for the after item
            double toolbarCenterX = toolbarXPositions[i] + toolbarWidths[i] / 2;

            if (rowPoint.X < toolbarCenterX)
            {
                insertIndex = i;
                break;
            }
        }

        
        // Calculate left and right boundaries
        // Left boundary is the end of the left items
        double leftBoundary = 0;
        for (int i = 0; i < insertIndex; i++)
        {
            leftBoundary += toolbarWidths[i];
        }

        // Right boundary is the start of the right items
        double rightBoundary = 0;
        for (int i = insertIndex; i < toolbarsInRow.Count; i++)
        {
            rightBoundary += toolbarWidths[i];
        }
        // Define the area for preview using boundaries
        double usableWidth = rowActualWidth - rightBoundary - toolbarWidth;
        usableWidth = Math.Max(leftBoundary, usableWidth);
        // Calculate excludeToolbarWidth to adjust rowPoint.X for measurement errors
        double excludeToolbarWidth = excludeToolbar != null ? GetElementWidth(excludeToolbar) : 0;

        // Validate excludeToolbar is actually in targetRow and before insertIndex
        bool shouldExclude = false;
        if (excludeToolbar != null)
        {
            double excludeToolbarXInRow = -1;
            try
            {
                excludeToolbarXInRow = excludeToolbar.TranslatePoint(new Point(0, 0), targetRow).X;
            }
            catch
            {
                // TranslatePoint failed
            }

            if (excludeToolbarXInRow >= 0)
            {
                double leftBoundaryLimit = (insertIndex > 0)
                    ? toolbarXPositions[insertIndex - 1] + toolbarWidths[insertIndex - 1]
                    : double.MaxValue;

                if (excludeToolbarXInRow < leftBoundaryLimit)
                {
                    shouldExclude = true;
                }
            }
        }

        // Adjust rowPoint.X by subtracting excludeToolbarWidth if toolbar is in valid position
        double adjustedRowPointX = rowPoint.X - (shouldExclude ? excludeToolbarWidth : 0);

        
        // Constrain previewX to area between boundaries (using adjusted rowPoint.X)
        double previewX = Math.Max(leftBoundary, Math.Min(adjustedRowPointX, usableWidth));
        return new System.Windows.Rect(rowTopLeft.X + previewX, rowTopLeft.Y, toolbarWidth, rowHeightForPreview);
    }
}
