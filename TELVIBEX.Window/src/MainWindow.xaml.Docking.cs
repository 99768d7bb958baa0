/*
 * Works out where a dragged toolbar would dock in the main window, draws the matching preview
 * rectangle, and then moves the toolbar there. Hit tests compare the mouse in logical screen
 * coordinates, so any bounds that Docking reports in physical pixels are converted through
 * DpiHelper first, and the mouse is converted back to physical pixels before Docking is asked for
 * an insert index. GetDockPosition and GetPanelDockTarget classify the mouse position, the preview
 * methods turn that result and the toolbar's size into a rectangle, and DockToolbarToSide and
 * DockToolbarToPanel detach the toolbar, turn it vertical and insert it. SetToolbarOrientation
 * rewrites the toolbar's inner panels, drag grip and separators so one UserControl can lay out
 * either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AvalonDock.Layout;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using Microsoft.Win32;
using TELVIBEX.Resources;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using ComboBox = System.Windows.Controls.ComboBox;

namespace TELVIBEX.Window
{
    public partial class MainWindow
    {
        #region 工具栏停靠与浮动框 Toolbar Docking

/// <summary>
/// Bottom is routed to the bottom-specific calculation; every other position, including Top and
/// None, goes to GetDockPreviewRectWithSize with the same size and excluded toolbar.
/// </summary>
public Rect? GetHorizontalDockPreviewRectWithSize(Point screenPos, double toolbarWidth, double toolbarHeight,
            ToolbarDockPosition dockPosition, UIElement excludeToolbar = null)
        {
            // 传 excludeToolbar 让预览尺寸复用被拖工具条此刻的真实尺寸
            if (dockPosition == ToolbarDockPosition.Bottom)
                return GetBottomDockPreviewRectWithSize(screenPos, toolbarWidth, toolbarHeight, excludeToolbar);

            var result = GetDockPreviewRectWithSize(screenPos, toolbarWidth, toolbarHeight, excludeToolbar);

            return result;
        }

        /// <summary>
        /// Width comes from the GetElementWidth fallback chain, while height is read straight from
        /// RenderSize. The same toolbar is also passed on as the element to exclude from the
        /// calculation.
        /// </summary>
        public Rect? GetDockPreviewRect(UIElement toolbar, Point screenPos)
        {
            // 传入当前工具条对象，期望工具条自身的宽高
            double toolbarWidth = GetElementWidth(toolbar);
            // A null toolbar or one not yet rendered falls back to 38, which is the same default
            // GetElementHeight uses.
            double toolbarHeight = (toolbar != null && toolbar.RenderSize.Height > 0) ?
                toolbar.RenderSize.Height : 38;
            return GetDockPreviewRectWithSize(screenPos, toolbarWidth, toolbarHeight, toolbar);
        }

        /// <summary>
        /// 获取元素的宽度 - 设计器启动时 ActualWidth 可能不可用，需要回退
        /// </summary>
        private static double GetElementWidth(UIElement element)
        {
            // A null element or one that is not a FrameworkElement skips every step and gets the
            // 100 default. The first three sources are accepted only below 500, so a stretched
            // ActualWidth of 620 is passed over in favour of the next source.
            if (element is FrameworkElement fe)
            {
                // 优先使用 ActualWidth
                if (fe.ActualWidth > 0 && fe.ActualWidth < 500)
                    return fe.ActualWidth;
                // 其次用 RenderSize
                if (fe.RenderSize.Width > 0 && fe.RenderSize.Width < 500)
                    return fe.RenderSize.Width;
                // 再次用 Width 属性（如果是固定值）
                if (!double.IsNaN(fe.Width) && fe.Width > 0 && fe.Width < 500)
                    return fe.Width;
                // 最后用 DesiredSize
                fe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                // Measuring with infinite space records the unconstrained desired width. This step
                // has no 500 cap, so a measured 620 is returned as it is.
                if (fe.DesiredSize.Width > 0)
                    return fe.DesiredSize.Width;
            }
            // Reached for null or non-FrameworkElement input, or when every source is zero or out
            // of range.
            return 100; // 默认宽度（更保守的值，避免误判为尺寸过大）
        }
        
        /// <summary>
        /// 获取元素的高度 - 设计器启动时 ActualHeight 可能不可用，需要回退
        /// </summary>
        private static double GetElementHeight(UIElement element)
        {
            // Unlike the width chain, no step here has an upper cap, so the first positive value
            // wins.
            if (element is FrameworkElement fe)
            {
                // 优先使用 ActualHeight
                if (fe.ActualHeight > 0)
                    return fe.ActualHeight;
                // 其次用 RenderSize
                if (fe.RenderSize.Height > 0)
                    return fe.RenderSize.Height;
                // 再次用 Height 属性（如果是固定值）
                if (!double.IsNaN(fe.Height) && fe.Height > 0)
                    return fe.Height;
                // 最后用 DesiredSize
                fe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                if (fe.DesiredSize.Height > 0)
                    return fe.DesiredSize.Height;
            }
            // Reached for null or non-FrameworkElement input, or when the measured height is also
            // zero.
            return 38; // 默认高度
        }

        /// <summary>
        /// 获取吸附位置
        /// </summary>
        public ToolbarDockPosition GetDockPosition(Point screenPos)
        {
            // 优先级顺序很重要：必须先检测顶部 ToolbarRow，再检测侧边 Dock
            // 否则当鼠标在窗口左上角附近时，侧边区域的检测会优先命中，
            // 导致用户看到的样式在左右边变化而非"鼠标处于顶部"的横向样式。

            // 检测顶部 ToolbarRow 区域 → 横向停靠
            var toolbarDockBounds = GetToolbarDockAreaBounds();
            // Edges are inclusive. A point on a border shared with the bottom strip or the
            // viewport is classified as Top because this test runs first.
            if (toolbarDockBounds != Rect.Empty &&
                screenPos.X >= toolbarDockBounds.Left && screenPos.X <= toolbarDockBounds.Right &&
                screenPos.Y >= toolbarDockBounds.Top && screenPos.Y <= toolbarDockBounds.Bottom)
            {
                return ToolbarDockPosition.Top;
            }

            // 检测底部 Dock 条
            // 必须在左右侧边检测之前判断，否则会误判为 Left/Right，与预览框几何不一致
            var bottomDockBounds = GetBottomToolbarDockAreaBounds();
            // Bottom is decided before the side tests, so a point inside the bottom strip and also
            // inside the viewport's edge band reports Bottom.
            if (bottomDockBounds != Rect.Empty &&
                screenPos.X >= bottomDockBounds.Left && screenPos.X <= bottomDockBounds.Right &&
                screenPos.Y >= bottomDockBounds.Top && screenPos.Y <= bottomDockBounds.Bottom)
            {
                return ToolbarDockPosition.Bottom;
            }

            // 优先检测是否在现有 SideDock 工具条上
            if (Docking != null)
            {
                // Each existing side column is tested in enumeration order, and the first one
                // containing the point decides Left or Right.
                foreach (var (isLeft, bounds) in Docking.GetExistingSideDockBoundsPhysical())
                {
                    // Both corners are converted separately, and Rect(Point, Point) orders them,
                    // so the logical rectangle is valid even when the DPI scale is not 1.
                    var logicalTopLeft = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Left, bounds.Top));
                    var logicalBottomRight = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Right, bounds.Bottom));
                    var logicalBounds = new Rect(logicalTopLeft, logicalBottomRight);
                    if (screenPos.X >= logicalBounds.Left && screenPos.X <= logicalBounds.Right &&
                        screenPos.Y >= logicalBounds.Top && screenPos.Y <= logicalBounds.Bottom)
                    {
                        return isLeft ? ToolbarDockPosition.SideDockLeft : ToolbarDockPosition.SideDockRight;
                    }
                }
            }

            // 再检测侧边区域 → Dock 浮动框方式停靠（使用视口逻辑坐标）
            var viewportBounds = GetViewportScreenBounds();
            // An empty viewport, because Docking is null or the conversion failed, ends with None
            // and skips the edge-band tests.
            if (viewportBounds == Rect.Empty) return ToolbarDockPosition.None;

            // The edge bands only count while the Y coordinate lies within the viewport's height.
            if (screenPos.Y >= viewportBounds.Top && screenPos.Y <= viewportBounds.Bottom)
            {
                // The left band runs from the viewport's left edge to SideDockEdgeWidth inside it,
                // both ends inclusive.
                if (screenPos.X >= viewportBounds.Left && screenPos.X <= viewportBounds.Left + SideDockEdgeWidth)
                    return ToolbarDockPosition.Left;
                // Left is tested first, so if the viewport is narrower than two bands, a point in
                // the overlap reports Left.
                if (screenPos.X >= viewportBounds.Right - SideDockEdgeWidth && screenPos.X <= viewportBounds.Right)
                    return ToolbarDockPosition.Right;
            }

            return ToolbarDockPosition.None;
        }

        /// <summary>
        /// 获取视口在屏幕上的边界范围
        /// </summary>
        public Rect GetViewportScreenBounds()
        {
            // Returns Rect.Empty when Docking is missing; callers treat Empty as having no
            // viewport.
            if (Docking == null) return Rect.Empty;

            // PointToScreen throws when the element is not connected to a presentation source, for
            // example before the window is shown. The catch turns that case into Rect.Empty.
            try
            {
                // 获取 Docking 在屏幕上的物理坐标，转换为逻辑坐标以匹配窗口事件坐标系
                var docPhysTopLeft = Docking.PointToScreen(new Point(0, 0));
                // PointToScreen gives physical pixels, so the result is converted to match the
                // logical mouse positions used by the hit tests.
                var topLeft = DpiHelper.PhysicalToLogicalScreen(this, docPhysTopLeft);

                // The bottom-right corner is derived from the actual size, so a control that has
                // not been laid out gives a zero-size rectangle at its top-left corner.
                var docPhysBottomRight = Docking.PointToScreen(
                    new Point(Docking.ActualWidth, Docking.ActualHeight));
                var bottomRight = DpiHelper.PhysicalToLogicalScreen(this, docPhysBottomRight);

                return new Rect(topLeft, bottomRight);
            }
            catch
            {
                return Rect.Empty;
            }
        }

        /// <summary>
        /// 获取扩展的停靠区域边界（包含 ToolbarRow 和侧边停靠区域）
        /// 用于判断工具条是否在允许停靠的区域范围内
        /// </summary>
        public Rect GetExtendedDockAreaBounds()
        {
            var toolbarBounds = GetToolbarDockAreaBounds();
            var bottomBounds = GetBottomToolbarDockAreaBounds();
            var viewportBounds = GetViewportScreenBounds();

            // Returns Empty only when all three areas are empty. Otherwise the empty ones are
            // skipped in the union below.
            if (toolbarBounds == Rect.Empty && bottomBounds == Rect.Empty && viewportBounds == Rect.Empty)
                return Rect.Empty;

            // The bounds start at the opposite extremes so the first non-empty rectangle sets all
            // four values.
            double left = double.MaxValue, top = double.MaxValue;
            double right = double.MinValue, bottom = double.MinValue;

            foreach (var rect in new[] { toolbarBounds, bottomBounds, viewportBounds })
            {
                if (rect == Rect.Empty) continue;
                left = Math.Min(left, rect.Left);
                top = Math.Min(top, rect.Top);
                right = Math.Max(right, rect.Right);
                bottom = Math.Max(bottom, rect.Bottom);
            }

            // Union example: a toolbar strip at (0,0,800,40) and a viewport at (0,40,800,600) give
            // (0,0,800,640). Any gap between the areas is included in the result.
            return new Rect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// 获取预览矩形（支持传入工具条尺寸）
        /// </summary>
        public Rect? GetSideDockPreviewRect(Point screenPos, double toolbarWidth, double toolbarHeight,
            ToolbarDockPosition dockPosition, UIElement toolbar = null)
        {
            // Only the Left and Right edge-band positions produce a preview here. SideDockLeft,
            // SideDockRight, Top, Bottom and None return null.
            if (dockPosition != ToolbarDockPosition.Left && dockPosition != ToolbarDockPosition.Right)
                return null;

            if (Docking == null)
                return null;

            // SideDocks 的方向（左侧或右侧）
            bool isLeft = dockPosition == ToolbarDockPosition.Left;

            // 获取工具条的自然横纵向：已停靠在 SideDocks 的工具条会被旋转，
            // 此时 ActualWidth/ActualHeight 是旋转后的尺寸，需要取 min/max 还原。
            double naturalWidth = Math.Min(toolbarWidth, toolbarHeight);   // 横向长度（自然值）
            // A toolbar that is already rotated reports swapped sizes, so taking the min and max
            // gives the same vertical shape either way. Example: 300×38 or 38×300 both give a
            // preview 38 wide and 300 tall.
            double naturalHeight = Math.Max(toolbarWidth, toolbarHeight);  // 纵向高度（自然值）

            // 同侧已有 SideDock 工具条时，预览框对齐到该工具条列
            foreach (var (isDockLeft, bounds) in Docking.GetExistingSideDockBoundsPhysical())
            {
                // Both branches below return, so only the first same-side column in enumeration
                // order is used. Any later columns on that side are never reached.
                if (isDockLeft != isLeft) continue; // 方向不匹配，跳过

                // 将物理坐标转为逻辑坐标，与其他工具条对齐
                var logicalTopLeft = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Left, bounds.Top));
                var logicalBottomRight = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Right, bounds.Bottom));
                var logicalBounds = new Rect(logicalTopLeft, logicalBottomRight);

                var dockHeight = logicalBounds.Height;

                // 排除被拖动的工具条后计算同侧已用高度
                double usedHeight = Docking.GetSideColumnUsedHeight(isLeft, toolbar);

                // 检查鼠标是否在这个工具条的范围内
                if (screenPos.X >= logicalBounds.Left && screenPos.X <= logicalBounds.Right &&
                    screenPos.Y >= logicalBounds.Top && screenPos.Y <= logicalBounds.Bottom)
                {
                    // 预览框位置：用鼠标 Y 居中，约束在工具条区域内
                    double previewY = screenPos.Y;

                    // 使用实际工具条旋转后的高度作为预览框高度，保证尺寸与真实工具条一致
                    previewY = previewY - naturalHeight / 2; // 让预览框中心跟随鼠标
                    // The preview is centred on the mouse and then clamped. Example: column
                    // 100–500, height 300, mouse Y 450 gives 300, which the bottom clamp moves to
                    // 200, so the preview spans 200–500.
                    if (previewY < logicalBounds.Top)
                    {
                        previewY = logicalBounds.Top;
                    }
                    // If the preview is taller than the column, this clamp runs last and lifts the
                    // top above the column's top.
                    if (previewY + naturalHeight > logicalBounds.Bottom)
                    {
                        previewY = logicalBounds.Bottom - naturalHeight;
                    }

                    return new Rect(logicalBounds.Left, previewY, naturalWidth, naturalHeight);
                }

                // 鼠标不在工具条范围内：仍沿该列预览，Y 约束在列范围内
                double clampedY = screenPos.Y - naturalHeight / 2;
                if (clampedY < logicalBounds.Top) clampedY = logicalBounds.Top;
                if (clampedY + naturalHeight > logicalBounds.Bottom) clampedY = logicalBounds.Bottom - naturalHeight;
                if (clampedY < logicalBounds.Top) clampedY = logicalBounds.Top;

                return new Rect(logicalBounds.Left, clampedY, naturalWidth, naturalHeight);
            }

            // 同侧无工具条，则在视口边缘处预览
            var viewportBounds = GetViewportScreenBounds();
            // No same-side column and no viewport means there is nothing to align to, so no
            // preview is shown.
            if (viewportBounds == Rect.Empty) return null;

            // 水平位置：由 isLeft 决定定位到视口左侧或右侧边缘
            double previewX = isLeft ? viewportBounds.Left : viewportBounds.Right - naturalWidth;

            // 垂直位置：用鼠标 Y 居中，约束在视口范围内
            double previewY1 = screenPos.Y - naturalHeight / 2;
            if (previewY1 < viewportBounds.Top) previewY1 = viewportBounds.Top;
            // This bottom clamp runs after the top clamp, so a preview taller than the viewport
            // starts above the viewport's top.
            if (previewY1 + naturalHeight > viewportBounds.Bottom) previewY1 = viewportBounds.Bottom - naturalHeight;

            return new Rect(previewX, previewY1, naturalWidth, naturalHeight);
        }

        // =============================================================
        // SideDock 专属方法
        // =============================================================

        /// <summary>
        /// 执行吸附到侧边（将工具条添加到左右侧边）
        /// </summary>
        public void DockToolbarToSide(UIElement toolbar, ToolbarDockPosition dockPosition, Point? screenPos = null)
        {
            if (toolbar == null || Docking == null) return;
            if (dockPosition != ToolbarDockPosition.Left && dockPosition != ToolbarDockPosition.Right) return;

            // Only Left and Right reach this point because of the guard above.
            bool isLeft = dockPosition == ToolbarDockPosition.Left;

            // 记录拖动前的侧边位置（用于同位置拖动时的索引补偿）
            var originalPos = Docking.GetToolbarSideDockInfo(toolbar);

            // The old position must be read before these removals, since afterwards the toolbar is
            // no longer found in its column. Removing it from every container first leaves it with
            // a single parent when it is added again.
            RemoveToolbarFromCurrentRow(toolbar);
            RemoveToolbarFromSidePanels(toolbar);
            // The toolbar is switched to vertical before insertion, so it is measured in its
            // side-dock shape.
            SetToolbarOrientation(toolbar, Orientation.Vertical);

            // 清除可能强制按钮项横排的 MaxWidth 限制
            if (toolbar is FrameworkElement feDock)
            {
                // Removing the MaxWidth cap lets the vertical button items lay out at their own
                // width. Clearing the margin keeps the toolbar flush with the column.
                feDock.MaxWidth = double.PositiveInfinity;
                feDock.Margin = new Thickness(0);
            }

            // 判断插入位置：如果是同一侧，根据排列方向分别处理
            int insertIndex = -1;
            // Without a drop position, insertIndex stays -1 when it is passed to AddToolbarToSide.
            if (screenPos != null)
            {
                // Docking works in physical pixels, so the logical mouse point is converted before
                // the lookup.
                var physPos = DpiHelper.LogicalToPhysicalScreen(this, screenPos.Value);
                var (bestIndex, _) = Docking.GetSideDockInsertInfo(isLeft, physPos.Y);
                // A negative index from Docking leaves insertIndex at -1.
                if (bestIndex >= 0)
                {
                    insertIndex = bestIndex;
                    // 同侧插入：当从前面位置拖到后面位置时，原位置的子项已被移除，索引需减1
                    if (originalPos.HasValue && originalPos.Value.isLeft == isLeft && insertIndex > originalPos.Value.index)
                    {
                        // The index was computed while the toolbar was still in the column.
                        // Example: toolbar at index 1, target index 3; once it is removed the
                        // later items shift up, so 3 becomes 2. Moving upward needs no change.
                        insertIndex--;
                    }
                }
            }

            Docking.AddToolbarToSide(toolbar, isLeft, insertIndex);

            // The toolbar is set visible again after it has been added to the side column.
            if (toolbar is UIElement ue) ue.Visibility = Visibility.Visible;

            // The removal above may have emptied a toolbar row, so empty rows are removed and row
            // visibility is refreshed afterwards.
            CleanupEmptyRows();
            UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// 将工具条从 Dock 面板取消吸附（恢复到 Toolbar Dock 区域）
        /// </summary>
        public void UndockToolbarFromSide(UIElement toolbar, Point screenPos)
        {
            // Removal and the switch back to horizontal happen before DockToolbarAtPosition, so
            // the toolbar is re-docked in its horizontal shape and from a single parent.
            if (toolbar == null) return;

            // 从侧边 Dock 和面板侧边移除
            RemoveToolbarFromSidePanels(toolbar);

            // 恢复水平排列方向
            SetToolbarOrientation(toolbar, Orientation.Horizontal);

            // 重新吸附到 Toolbar Dock 区域
            DockToolbarAtPosition(toolbar, screenPos);
        }

        /// <summary>
        /// Public entry to the same removal that is used before every re-dock.
        /// </summary>
        public void RemoveToolbarFromSidePanelsPublic(UIElement toolbar)
        {
            RemoveToolbarFromSidePanels(toolbar);
        }

        /// <summary>
        /// 从侧边 Dock 面板移除（同时从 SideDocks 和面板侧边移除）
        /// </summary>
        private void RemoveToolbarFromSidePanels(UIElement toolbar)
        {
            // Both removals are null-conditional, so nothing happens without Docking. Calling both
            // means a toolbar cannot stay registered in a side dock and a panel dock at the same
            // time.
            Docking?.RemoveToolbarFromSideDocks(toolbar);
            Docking?.RemoveToolbarFromPanelDocks(toolbar);
        }

        /// <summary>
        /// 更新侧边 Dock 面板的可见性
        /// </summary>
        public void UpdateSidePanelVisibility()
        {
            // 旧版 SideDocks 已移除，此方法保留空实现供外部调用
        }

        /// <summary>
        /// 获取面板停靠目标（检测鼠标是否在大面板边缘或已吸附工具条上）
        /// 优先级：已吸附工具条 > 最外列外侧相邻 > 大面板边缘
        /// </summary>
        public PanelDockTarget GetPanelDockTarget(Point screenPos)
        {
            // Returns null when no target applies. Hovering over a docked column takes priority,
            // then the outer edge of the outermost column, and then a panel's inner edge.
            if (Docking == null) return null;

            // 一次性收集所有已吸附工具条的物理边界
            var allDockBounds = Docking.GetExistingToolbarDockBoundsPhysical();

            // 预构建：每个 (contentId, isLeftSide) 组合中索引最大的列 → 用于判断是否是最外列
            var maxColByGroup = new Dictionary<(string, bool), int>();
            // Finds the outermost column per panel and side. Example: entries ("A",left,0),
            // ("A",left,1), ("A",right,0) give {("A",left):1, ("A",right):0}.
            foreach (var (cid, isLeft, colIdx, _) in allDockBounds)
            {
                var key = (cid, isLeft);
                if (!maxColByGroup.ContainsKey(key) || colIdx > maxColByGroup[key])
                    maxColByGroup[key] = colIdx;
            }

            // 第一轮：检测「鼠标悬停在已吸附工具条上」（插入操作，优先级最高），
            // 其次检测「最外列外侧 30px 边缘」（新增一列）
            foreach (var (contentId, isLeftSide, columnIndex, bounds) in allDockBounds)
            {
                var logicalTopLeft = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Left, bounds.Top));
                var logicalBottomRight = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Right, bounds.Bottom));
                var logicalBounds = new Rect(logicalTopLeft, logicalBottomRight);

                // The bounds test is inclusive, and the first column containing the point returns
                // immediately, ahead of any edge band.
                if (screenPos.X >= logicalBounds.Left && screenPos.X <= logicalBounds.Right &&
                    screenPos.Y >= logicalBounds.Top && screenPos.Y <= logicalBounds.Bottom)
                {
                    // 通过物理坐标计算插入索引
                    var physScreenPos = DpiHelper.LogicalToPhysicalScreen(this, screenPos);

                    // Only the insert index is used. The first toolbar's top position is discarded
                    // here.
                    var (insertIndex, firstToolbarTop) = Docking.GetToolbarDockInsertInfo(contentId, isLeftSide, columnIndex, physScreenPos.Y);
                    return new PanelDockTarget
                    {
                        ContentId = contentId,
                        IsLeftSide = isLeftSide,
                        InsertIndex = insertIndex,
                        ColumnIndex = columnIndex,
                    };
                }

                // The outer edge band is only checked for the outermost column of its group, and
                // only while Y lies within that column's height.
                if (maxColByGroup.TryGetValue((contentId, isLeftSide), out int maxCol) && maxCol == columnIndex &&
                    screenPos.Y >= logicalBounds.Top && screenPos.Y <= logicalBounds.Bottom)
                {
                    // 左侧最外列的左边缘
                    if (isLeftSide && screenPos.X >= logicalBounds.Left - PanelDockEdgeWidth && screenPos.X < logicalBounds.Left)
                    {
                        // The target is a new column one step further out, with InsertIndex -1
                        // because the column is still empty.
                        return new PanelDockTarget
                        {
                            ContentId = contentId,
                            IsLeftSide = true,
                            ColumnIndex = columnIndex + 1,
                            InsertIndex = -1,
                        };
                    }
                    // 右侧最外列的右边缘
                    if (!isLeftSide && screenPos.X > logicalBounds.Right && screenPos.X <= logicalBounds.Right + PanelDockEdgeWidth)
                    {
                        // This mirrors the left case, with the band extending PanelDockEdgeWidth
                        // beyond the column's right edge.
                        return new PanelDockTarget
                        {
                            ContentId = contentId,
                            IsLeftSide = false,
                            ColumnIndex = columnIndex + 1,
                            InsertIndex = -1,
                        };
                    }
                }
            }

            // 第二轮：检测「面板内侧 30px 边缘」（该侧尚无已吸附工具条时新建第 0 列）
            foreach (var (panelName, bounds) in Docking.GetAllVisiblePanelBoundsPhysical())
            {
                // The panel's visible name is looked up as a content id. A side that already holds
                // any column has its inner band turned off, so new columns there come only from
                // the outer edge band above.
                bool leftHasToolbars = maxColByGroup.ContainsKey((panelName, true));
                bool rightHasToolbars = maxColByGroup.ContainsKey((panelName, false));

                var logicalTopLeft = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Left, bounds.Top));
                var logicalBottomRight = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Right, bounds.Bottom));
                var logicalBounds = new Rect(logicalTopLeft, logicalBottomRight);

                // Points above or below the panel cannot hit either inner band.
                if (screenPos.Y < logicalBounds.Top || screenPos.Y > logicalBounds.Bottom) continue;

                // The inner band is half-open, [Left, Left + PanelDockEdgeWidth), inside the
                // panel. The target is column 0, and InsertIndex is left unset.
                if (!leftHasToolbars && screenPos.X >= logicalBounds.Left && screenPos.X < logicalBounds.Left + PanelDockEdgeWidth)
                {
                    return new PanelDockTarget
                    {
                        ContentId = panelName,
                        IsLeftSide = true,
                        ColumnIndex = 0,
                    };
                }
                // The right inner band is (Right − PanelDockEdgeWidth, Right], inside the panel.
                if (!rightHasToolbars && screenPos.X > logicalBounds.Right - PanelDockEdgeWidth && screenPos.X <= logicalBounds.Right)
                {
                    return new PanelDockTarget
                    {
                        ContentId = panelName,
                        IsLeftSide = false,
                        ColumnIndex = 0,
                    };
                }
            }

            // Reached when the point hits no column, no outer band and no inner band.
            return null;
        }

        /// <summary>
        /// 按面板 ContentId 获取停靠目标：面板可见时返回其右侧第 0 列末尾。
        /// </summary>
        public PanelDockTarget GetPanelDockTarget(string contentId)
        {
            if (Docking == null) return null;

            var panels = Docking.GetAllVisiblePanelBoundsPhysical();
            // Returns null unless the panel appears in the list of visible panel bounds.
            if (!panels.Any(p => p.panelName == contentId)) return null;

            var allDockBounds = Docking.GetExistingToolbarDockBoundsPhysical();
            var dockTarget = allDockBounds.FirstOrDefault(d => d.contentId == contentId && !d.isLeftSide && d.columnIndex == 0);
            // 插在面板第 0 列（isLeftSide=false 表示右侧，新工具条加在右侧）
            return new PanelDockTarget
            {
                ContentId = contentId,
                IsLeftSide = false,
                InsertIndex = -1,
                ColumnIndex = 0,
            };
        }

        /// <summary>
        /// 获取面板停靠预览矩形
        /// </summary>
        public Rect? GetPanelDockPreviewRect(Point screenPos, double toolbarWidth, double toolbarHeight,
            PanelDockTarget target, UIElement toolbar = null)
        {
            // Returns null when no target is given or Docking is missing, so no preview is drawn.
            if (target == null || Docking == null) return null;

            var allDockBounds = Docking.GetExistingToolbarDockBoundsPhysical();
            // When nothing matches, FirstOrDefault on a tuple returns the default tuple (null,
            // false, 0, empty bounds) instead of null.
            var exactMatch = allDockBounds.FirstOrDefault(d =>
                d.contentId == target.ContentId &&
                d.isLeftSide == target.IsLeftSide &&
                d.columnIndex == target.ColumnIndex);

            // A tuple equal to that default in every field is treated as no match. Any real entry
            // with a content id passes.
            if (exactMatch.contentId != null || exactMatch.isLeftSide ||
                exactMatch.columnIndex != 0 || exactMatch.bounds != default)
            {
                var (contentId, isLeftSide, columnIndex, bounds) = exactMatch;
                var logicalTopLeft = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Left, bounds.Top));
                var logicalBottomRight = DpiHelper.PhysicalToLogicalScreen(this, new Point(bounds.Right, bounds.Bottom));
                var dockHeight = logicalBottomRight.Y - logicalTopLeft.Y;

                // 检查空间是否足够（传入拖动中的工具条，排除自身后再计算）
                var usedHeight = Docking.GetPanelColumnUsedHeight(contentId, isLeftSide, columnIndex, toolbar);
                // The space check leaves out the dragged toolbar's own height. Example: column 600
                // tall, 400 used, toolbar 300×38 needs 300, which is more than the 200 left, so no
                // preview is shown.
                var availableHeight = dockHeight - usedHeight;
                var requiredHeight = Math.Max(toolbarWidth, toolbarHeight);
                if (requiredHeight > availableHeight)
                {
                    return null; // 空间不足
                }

                // 通过物理坐标计算插入索引（mouse 的逻辑坐标转换一次）
                var physScreenPos = DpiHelper.LogicalToPhysicalScreen(this, screenPos);
                // The mouse Y, converted to physical pixels, picks the insert index. The returned
                // top position places the preview.
                var (insertIndex, firstToolbarTop) = Docking.GetToolbarDockInsertInfo(contentId, isLeftSide, columnIndex, physScreenPos.Y);
                // Only the Y of this conversion is used. The X of the point is a placeholder.
                double previewY = DpiHelper.PhysicalToLogicalScreen(this, new Point(0, firstToolbarTop)).Y;

                var minWidth = Math.Min(toolbarWidth, toolbarHeight);
                var maxHeight = Math.Max(toolbarWidth, toolbarHeight);
                // The preview is at least 35 wide, so a thin toolbar still shows a visible column.
                if (minWidth < 35) minWidth = 35;
                return new Rect(logicalTopLeft.X, previewY, minWidth, maxHeight);
            }

            // 第二种情况：在最外侧边缘（无已吸附工具条的一侧）
            Rect panelBounds;

            // A column index above 0 refers to a new column outside an existing one. Its position
            // comes from the neighbouring column at ColumnIndex − 1.
            if (target.ColumnIndex > 0)
            {
                var edgeMatch = allDockBounds.FirstOrDefault(d =>
                    d.contentId == target.ContentId &&
                    d.isLeftSide == target.IsLeftSide &&
                    d.columnIndex == target.ColumnIndex - 1);

                // Uses the same default-tuple test as above. With no neighbouring column there is
                // nothing to attach the preview to.
                if (edgeMatch.contentId == null && !edgeMatch.isLeftSide && edgeMatch.columnIndex == 0 &&
                    edgeMatch.bounds == default)
                {
                    return null;
                }

                var edgeLogicalTopLeft = DpiHelper.PhysicalToLogicalScreen(this, new Point(edgeMatch.bounds.Left, edgeMatch.bounds.Top));
                var edgeLogicalBottomRight = DpiHelper.PhysicalToLogicalScreen(this, new Point(edgeMatch.bounds.Right, edgeMatch.bounds.Bottom));
                panelBounds = new Rect(edgeLogicalTopLeft, edgeLogicalBottomRight);
            }
            else
            {
                // For column 0 with no column yet, the panel's own bounds are the reference. An
                // empty result means the panel was not found, so null is returned.
                var panelInfo = Docking.GetPanelScreenBoundsPhysical(target.ContentId);
                if (panelInfo == Rect.Empty) return null;
                var panelLogicalTopLeft = DpiHelper.PhysicalToLogicalScreen(this, new Point(panelInfo.Left, panelInfo.Top));
                var panelLogicalBottomRight = DpiHelper.PhysicalToLogicalScreen(this, new Point(panelInfo.Right, panelInfo.Bottom));
                panelBounds = new Rect(panelLogicalTopLeft, panelLogicalBottomRight);
            }
            // The preview width follows the same rules as the column case: the shorter toolbar
            // side, with a minimum of 35.
            var minPreviewWidth = Math.Min(toolbarWidth, toolbarHeight);
                var maxPreviewHeight = Math.Max(toolbarWidth, toolbarHeight);
                var previewWidth = minPreviewWidth;
                if (previewWidth < 35) previewWidth = 35;
                double previewX;
            // On the left the preview's right edge touches the reference's left edge. On the right
            // the preview starts at the reference's right edge, outside it in both cases.
            if (target.IsLeftSide)
            {
                previewX = panelBounds.Left - previewWidth;
            }
            else
            {
                previewX = panelBounds.Right;
            }

            // The height is the full height of the reference column or panel, not the toolbar's
            // length.
            return new Rect(previewX, panelBounds.Top, previewWidth, panelBounds.Height);
        }

        /// <summary>
        /// 执行面板停靠（将工具条加入面板侧边列）
        /// </summary>
        public void DockToolbarToPanel(UIElement toolbar, PanelDockTarget target, Point? screenPos = null)
        {
            // Returns without changes when the toolbar, target or Docking is missing.
            if (toolbar == null || target == null || Docking == null) return;

            // 记录拖动前的位置（用于同位置拖动时的索引补偿）
            var originalPos = Docking.GetToolbarIndexInDock(toolbar, target.ContentId, target.IsLeftSide, target.ColumnIndex);

            // The original index is read before these removals because afterwards the toolbar is
            // no longer in that column.
            RemoveToolbarFromCurrentRow(toolbar);
            RemoveToolbarFromSidePanels(toolbar);
            // The toolbar is switched to vertical before insertion, and its margin is cleared so
            // it sits flush in the column.
            SetToolbarOrientation(toolbar, Orientation.Vertical);
            if (toolbar is FrameworkElement fe) fe.Margin = new Thickness(0);

            // 判断插入位置：如果是同一位置，需要调整索引
            int insertIndex = target.InsertIndex;
            // Applies only when the toolbar was already in this exact panel, side and column.
            // Example: original 0, target 2 gives 1. InsertIndex -1 is never greater than original
            // index and so is left unchanged.
            if (originalPos >= 0 && insertIndex > originalPos)
            {
                insertIndex--;
            }

            // The column index comes from the target, so a new outer column or column 0 is created
            // or filled here.
            Docking.AddToolbarToPanelSide(toolbar, target.ContentId, target.IsLeftSide, insertIndex, target.ColumnIndex);

            if (toolbar is UIElement ue) ue.Visibility = Visibility.Visible;

            // Rows may have been emptied by the removal above, so empty rows are cleaned up and
            // row and side-panel visibility are refreshed.
            CleanupEmptyRows();
            UpdateToolbarRowsVisibility();
            UpdateSidePanelVisibility();
        }

        #endregion

        #region 辅助方法 Helpers

        /// <summary>
        /// 设置工具条方向
        /// </summary>
        public static void SetToolbarOrientation(UIElement toolbar, Orientation orientation)
        {
            // Only UserControl toolbars are changed. Any other element is left as it is.
            if (toolbar is System.Windows.Controls.UserControl uc)
            {
                // Only the horizontal switch clears MaxWidth. Switching to vertical keeps whatever
                // MaxWidth is already set.
                if (orientation == Orientation.Horizontal)
                {
                    // 移除竖向吸附时可能被设置的 MaxWidth 限制，
                    // 避免 ToolbarRow 中含 StackPanel 按钮项的工具条无法恢复横排。
                    uc.MaxWidth = double.PositiveInfinity;
                }

                // 1. 优先使用 Content（UserControl 唯一子元素），回退用 FindChild 查找
                var _firstChild = uc.Content as StackPanel;
                // The outer StackPanel is taken from Content when possible. Otherwise FindChild is
                // called with no name.
                if (_firstChild == null)
                {
                    _firstChild = FindChild<StackPanel>(uc, null);
                }
                if (_firstChild != null)
                {
                    _firstChild.Orientation = orientation;
                }

                // 2. 获取中间内容区域：先尝试通过 FindName 获取，回退用 FindChild
                var toolbarContent = uc.FindName("ToolbarContent") as StackPanel;
                // The named content panel is preferred. FindChild by name is the fallback when
                // FindName finds nothing in the control's name scope.
                if (toolbarContent == null)
                {
                    toolbarContent = FindChild<StackPanel>(uc, "ToolbarContent");
                }
                if (toolbarContent != null)
                {
                    toolbarContent.Orientation = orientation;
                    // 遍历容器内的所有子项
                    foreach (var child in toolbarContent.Children)
                    {
                        // 如果是按钮项容器 (StackPanel)
                        if (child is StackPanel itemPanel && itemPanel is FrameworkElement fe2 && !string.IsNullOrEmpty(fe2.Name))
                        {
                            itemPanel.Orientation = orientation;
                            SetSeparatorOrientationInPanel(itemPanel, orientation);
                        }
                        // 如果是翻转按钮 (Border)
                        else if (child is Border flipBorderInContent && flipBorderInContent.Child is StackPanel flipPanelInContent)
                        {
                            flipPanelInContent.Orientation = orientation;
                            SetSeparatorOrientationInPanel(flipPanelInContent, orientation);
                        }
                    }
                }

                // 3. 修改拖拽手柄外观（DragGrip）
                var dragGrip = uc.FindName("DragGrip") as Border;
                // 先尝试通过 FindName 获取，回退用 FindChild
                if (dragGrip == null)
                {
                    dragGrip = FindChild<Border>(uc, "DragGrip");
                }
                if (dragGrip != null)
                {
                    // Vertical: the grip fills the toolbar's width (NaN means auto) and is 8 tall.
                    // Horizontal: it is 10 wide and fills the height.
                    if (orientation == Orientation.Vertical)
                    {
                        // 垂直排列：拉手横向铺满，高 8
                        dragGrip.Width = double.NaN;
                        dragGrip.Height = 8;
                        dragGrip.Margin = new Thickness(2, 1, 2, 2);
                        dragGrip.Cursor = System.Windows.Input.Cursors.SizeAll;
                    }
                    else
                    {
                        // 水平排列：拉手宽 10，纵向铺满
                        dragGrip.Width = 10;
                        dragGrip.Height = double.NaN;
                        dragGrip.Margin = new Thickness(2, 2, 4, 2);
                        dragGrip.Cursor = System.Windows.Input.Cursors.SizeAll;
                    }

                    // 重建背景刷：按方向创建新画刷赋值
                    dragGrip.Background = BuildDragGripBrush(orientation);
                }

                // 4. 更新内容区域的分割线方向
                if (toolbarContent != null)
                {
                    // Only direct Rectangle children are reached here. Separators inside item
                    // panels were updated in the loop above.
                    SetSeparatorOrientationInPanel(toolbarContent, orientation);
                }
            }
        }

        /// <summary>
        /// 根据方向创建新的 DragGrip 背景画刷
        /// Vertical: 从上到下 0→1，Horizontal: 从左到右 0→1
        /// </summary>
        private static System.Windows.Media.Brush BuildDragGripBrush(Orientation orientation)
        {
            // The gradient runs across the grip's short side, so the bands form a ridge along its
            // length. A new brush is built on every call.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = orientation == Orientation.Vertical
                    ? new Point(0, 1)   // 从上(0)到下(1)
                    : new Point(1, 0)   // 从左(0)到右(1)
            };
            // 透明 0 → 0.28
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.0));
            // Stops 0 to 0.28 and 0.72 to 1 are fully transparent, so only the middle band is
            // drawn. On an 8-pixel-tall grip that is roughly 2.4 to 5.8 pixels.
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.28));
            // 浅面 #6E6E6E 0.30
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x6E, 0x6E, 0x6E), 0.3));
            // 高光线 #FFFFFF 0.42
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0xFF, 0xFF), 0.42));
            // 阴影面 #D8D8D8 0.55
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xD8, 0xD8, 0xD8), 0.55));
            // 底边线 #8A8A8A 0.68
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x8A, 0x8A, 0x8A), 0.68));
            // 深面 #4A4A4A 0.70
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x4A, 0x4A, 0x4A), 0.7));
            // 透明 0.72 → 1
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.72));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1.0));
            // Freezing makes the brush read-only, which lets WPF share it and avoids change
            // tracking.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// 在面板容器内设置所有分割线的方向
        /// 遍历面板的子元素，更新分割线的方向
        /// </summary>
        private static void SetSeparatorOrientationInPanel(Panel panel, Orientation toolbarOrientation)
        {
            // A null panel is ignored, which covers a missing flip or item panel.
            if (panel == null) return;

            // Only direct children are checked, and every Rectangle is treated as a separator.
            foreach (var child in panel.Children)
            {
                // 分割线是 Rectangle 元素
                if (child is System.Windows.Shapes.Rectangle separator)
                {
                    // Separators run across the toolbar: horizontal lines in a vertical toolbar,
                    // vertical lines in a horizontal one.
                    if (toolbarOrientation == Orientation.Vertical)
                    {
                        // 工具条垂直：分割线需变成水平方向（占满工具条宽度）
                        separator.Width = double.NaN;  // 自适应宽度
                        // A 1-pixel-high line stretched across the width with 2 pixels of margin
                        // on each side.
                        separator.Height = 1;
                        separator.Margin = new Thickness(2, 2, 2, 2);
                        separator.HorizontalAlignment = HorizontalAlignment.Stretch;
                        separator.VerticalAlignment = VerticalAlignment.Center;
                    }
                    else
                    {
                        // 工具条水平：分割线需变成竖直方向（垂直分隔）
                        separator.Width = 1;
                        // A 1-pixel-wide line stretched over the height with 4 pixels of margin on
                        // each side.
                        separator.Height = double.NaN;  // 自适应高度
                        separator.Margin = new Thickness(4, 4, 4, 4);
                        separator.HorizontalAlignment = HorizontalAlignment.Center;
                        separator.VerticalAlignment = VerticalAlignment.Stretch;
                    }
                }
            }
        }
        #endregion
    }
}
