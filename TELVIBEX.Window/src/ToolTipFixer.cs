using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Static helper that takes over tooltip display for buttons in every Window through class
    /// handlers. Its state is process-wide and tracks at most one open tooltip at a time.
    /// </summary>
    static class ToolTipFixer
    {
        private static bool _installed;
        private static ToolTip _shadow;               // wrapper for non-ToolTip tooltip content
        private static ToolTip _activeToolTip;        // currently visible tooltip
        private static FrameworkElement _activeOwner; // owner of the visible tooltip
        private static Point _lastHitPos;              // last sampled pointer position (for throttling)
        private static bool _hasLastPos;               // whether _lastHitPos is valid

        #region WinAPI
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        #endregion

        public static void Install()
        {
            // Class handlers cannot be unregistered, so a second registration would make every
            // handler run twice per event.
            if (_installed) return;
            _installed = true;

            // Registered on Window so moves reach this handler in the tunnelling phase, before any
            // child control handles them.
            EventManager.RegisterClassHandler(typeof(System.Windows.Window),
                UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnWindowPreviewMouseMove));
            EventManager.RegisterClassHandler(typeof(System.Windows.Window),
                UIElement.MouseLeaveEvent, new MouseEventHandler(OnWindowMouseLeave));

            // Fires for every ToolTip, including those WPF opens on its own.
            EventManager.RegisterClassHandler(typeof(ToolTip),
                ToolTip.OpenedEvent, new RoutedEventHandler(OnToolTipOpened));

            // Hide proactively in menu open events as well (independent of XAML ToolTip).
            EventManager.RegisterClassHandler(typeof(MenuItem),
                MenuItem.SubmenuOpenedEvent, new RoutedEventHandler(OnMenuOpened));
            EventManager.RegisterClassHandler(typeof(ContextMenu),
                ContextMenu.OpenedEvent, new RoutedEventHandler(OnMenuOpened));
        }

        private static void OnMenuOpened(object sender, RoutedEventArgs e)
        {
            // Clearing the sample forces the next move to hit-test even after a tiny movement, so
            // the tooltip can reappear once the menu closes.
            _hasLastPos = false;
            HideActive();
        }

        // When the mouse leaves the window, hide immediately (prevents ghost in edge regions).
        private static void OnWindowMouseLeave(object sender, MouseEventArgs e)
        {
            _hasLastPos = false;
            HideActive();
        }

        private static void OnWindowPreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                System.Windows.Window w = sender as System.Windows.Window;
                if (w == null) return;

                // Do not show if a child is captured (e.g., while editing a TextBox, etc.).
                if (Mouse.Captured != null) { _hasLastPos = false; HideActive(); return; }

                // Do not show while the user is dragging (e.g., MenuBar/Window drag, splitter, etc.).
                if (e.LeftButton == MouseButtonState.Pressed ||
                    e.RightButton == MouseButtonState.Pressed ||
                    e.MiddleButton == MouseButtonState.Pressed)
                { _hasLastPos = false; HideActive(); return; }

                Point pos = e.GetPosition(w);

                // Skip the VisualTreeHelper walk-up on micro mouse moves (<3px from last sample).
                if (_hasLastPos)
                {
                    double dx = pos.X - _lastHitPos.X;
                    double dy = pos.Y - _lastHitPos.Y;
                    // Squared distance is compared with 3 squared to avoid a square root. A move
                    // of (2,2) gives 8 and is skipped; a move of (3,0) gives 9 and is sampled.
                    if (dx * dx + dy * dy < 9) return;
                }
                _lastHitPos = pos;
                _hasLastPos = true;

                // This is null unless the pointer is over a button whose tooltip this class
                // handles.
                FrameworkElement btn = FindToolTipButton(w, pos);

                // If we're already showing the same tooltip, do nothing (no flicker).
                if (btn == _activeOwner) return;

                // If the pointer is over the active tooltip itself, keep it visible.
                if (_activeOwner != null && _activeToolTip != null &&
                    _IsPointerOverElement(_activeToolTip, w.PointToScreen(pos)))
                {
                    // The pointer is converted to screen coordinates because the tooltip lives in
                    // its own popup window; without this check, moving onto the tooltip would
                    // close it.
                    return;
                }

                if (btn != null)
                {
                    // ToolTip is non-null here, because FindToolTipButton returns null for a
                    // button without one.
                    ShowFor(btn, btn.ToolTip);
                }
                else
                {
                    HideActive();
                }
            }
            catch (Exception)
            {
                // Any exception: just hide the ghost.
                HideActive();
            }
        }

        // Hit-test at a point and walk up to the nearest ButtonBase.
        private static FrameworkElement FindToolTipButton(System.Windows.Media.Visual root, Point pos)
        {
            // A miss gives null, so the loop is skipped.
            DependencyObject current = VisualTreeHelper.HitTest(root, pos)?.VisualHit;
            while (current != null)
            {
                ButtonBase btn = current as ButtonBase;
                if (btn != null)
                {
                    object tt = btn.ToolTip;
                    // Only the nearest ButtonBase counts. A button without a tooltip stops the
                    // search, so an outer button's tooltip never shows through an inner one.
                    if (tt == null) return null; // no tooltip -> treat as not found
                    // Skip owners whose tooltip is a derived ToolTip type.
                    ToolTip ttObj = tt as ToolTip;
                    // Derived ToolTip types are left to WPF's own tooltip service.
                    if (ttObj != null && ttObj.GetType() != typeof(ToolTip)) return null;
                    return btn;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private static void ShowFor(FrameworkElement owner, object content)
        {
            // Closing first keeps a single active tooltip, and it frees the shared wrapper before
            // its Content is replaced.
            HideActive();
            if (content == null) return;

            // Disable WPF's own native tooltip to prevent double display.
            if (ToolTipService.GetIsEnabled(owner))
                ToolTipService.SetIsEnabled(owner, false);

            ToolTip tip;
            ToolTip rendered = content as ToolTip;
            if (rendered != null)
            {
                tip = rendered; // show ToolTip objects with their own template
            }
            else
            {
                tip = _shadow ?? (_shadow = new ToolTip());
                tip.Content = content; // recycle wrapper for other tooltip content
            }

            // Absolute, relative and pointer-based placements are shown below the owner instead.
            PlacementMode pm = ToolTipService.GetPlacement(owner);
            // These modes position by offsets or by the pointer rather than by the owner's edges.
            // Mapping them to Bottom keeps the rectangles computed in
            // _TryReplaceToAvoidSiblingButtons in line with where the tooltip appears.
            if (pm == PlacementMode.Absolute || pm == PlacementMode.Relative ||
                pm == PlacementMode.AbsolutePoint || pm == PlacementMode.RelativePoint ||
                pm == PlacementMode.Mouse || pm == PlacementMode.MousePoint)
            {
                pm = PlacementMode.Bottom;
            }

            tip.Placement = pm;
            tip.PlacementTarget = owner;
            // WPF must not close the tooltip on outside clicks; closing is driven only by
            // HideActive.
            tip.StaysOpen = true;
            // The Opened handler repositions only the tooltip equal to _activeToolTip, so both
            // fields must be set before IsOpen.
            _activeToolTip = tip;
            _activeOwner = owner;
            tip.IsOpen = true;
        }

        // Hides the currently visible tooltip.
        private static void HideActive()
        {
            if (_activeToolTip != null)
            {
                // Errors while closing are swallowed so that the fields are always reset.
                try { _activeToolTip.IsOpen = false; } catch { }
                _activeToolTip = null;
            }
            // The owner is cleared even when nothing was open, so the next sample over the same
            // button shows the tooltip again.
            _activeOwner = null;
        }

        // Make the popup HwndSource permanently transparent to mouse input.
        private static void OnToolTipOpened(object sender, RoutedEventArgs e)
        {
            ToolTip t = sender as ToolTip;
            if (t == null) return;
            try
            {
                // There is no HwndSource before the popup has a presentation source.
                HwndSource src = PresentationSource.FromVisual(t) as HwndSource;
                if (src == null || src.Handle == IntPtr.Zero) return;

                // If the tooltip shares the HWND of its placement target, it is not a separate
                // popup; setting WS_EX_TRANSPARENT would make that window's controls unclickable.
                Visual owner = t.PlacementTarget;
                if (owner != null)
                {
                    HwndSource ownerSrc = PresentationSource.FromVisual(owner) as HwndSource;
                    if (ownerSrc != null && ownerSrc.Handle == src.Handle)
                        return; // same HWND -- not a popup, skip
                }

                // WS_EX_TRANSPARENT lets mouse input fall through the popup, so the window
                // underneath keeps receiving moves while the pointer is over the tooltip.
                int ex = GetWindowLong(src.Handle, GWL_EXSTYLE);
                if ((ex & WS_EX_TRANSPARENT) == 0)
                    SetWindowLong(src.Handle, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT);
            }
            catch (Exception)
            {
                // Do nothing if the HWND style change cannot be applied.
            }
            // Move the tooltip if it covers buttons next to its owner.
            _TryReplaceToAvoidSiblingButtons(t);
        }

        // Whether a screen point lies within the element's screen rectangle.
        private static bool _IsPointerOverElement(FrameworkElement el, Point screenPt)
        {
            try
            {
                // Hidden or zero-sized elements never count as under the pointer. PointToScreen
                // throws for an element with no presentation source, which yields false.
                if (el == null || !el.IsVisible || el.ActualWidth <= 0 || el.ActualHeight <= 0) return false;
                Rect r = _ScreenRect(el);
                return screenPt.X >= r.Left && screenPt.X <= r.Right &&
                       screenPt.Y >= r.Top && screenPt.Y <= r.Bottom;
            }
            catch { return false; }
        }

        // Element bounds in screen coordinates.
        private static Rect _ScreenRect(FrameworkElement el)
        {
            Point topLeft = el.PointToScreen(new Point(0, 0));
            Point bottomRight = el.PointToScreen(new Point(el.ActualWidth, el.ActualHeight));
            // Min/Max normalise the corners in case the transform mirrors an axis, for example
            // under right-to-left flow direction.
            double l = Math.Min(topLeft.X, bottomRight.X);
            double t = Math.Min(topLeft.Y, bottomRight.Y);
            double r = Math.Max(topLeft.X, bottomRight.X);
            double b = Math.Max(topLeft.Y, bottomRight.Y);
            return new Rect(new Point(l, t), new Point(r, b));
        }

        // If the tooltip overlaps its PlacementTarget button's siblings,
        // reposition it (try Right, Bottom, Left, Top) until no overlap.
        private static void _TryReplaceToAvoidSiblingButtons(ToolTip tip)
        {
            try
            {
                // Only the tooltip this class opened is repositioned; tooltips WPF opens for other
                // elements keep their placement.
                if (!ReferenceEquals(tip, _activeToolTip)) return;
                FrameworkElement ownerEl = tip.PlacementTarget as FrameworkElement;
                if (ownerEl == null) return;

                double tw = tip.ActualWidth;
                double th = tip.ActualHeight;
                // The tooltip has not been measured yet.
                if (tw <= 0 || th <= 0) return;

                // Collect sibling buttons within the same container.
                List<FrameworkElement> siblings = _CollectSiblingButtons(ownerEl);
                if (siblings.Count == 0) return;

                List<Rect> sibRects = new List<Rect>(siblings.Count);
                foreach (FrameworkElement sib in siblings)
                {
                    Rect sr = _ScreenRect(sib);
                    if (sr.Width > 0 && sr.Height > 0) sibRects.Add(sr);
                }
                if (sibRects.Count == 0) return;

                Rect ownerRect = _ScreenRect(ownerEl);

                // Tooltip size.
                Point ttTopLeftScreen = tip.PointToScreen(new Point(0, 0));
                // The size is measured in screen pixels so it can be compared with the owner and
                // sibling screen rectangles; tw/th are device-independent units.
                Point ttBotRightScreen = tip.PointToScreen(new Point(tip.ActualWidth, tip.ActualHeight));
                double tw2 = Math.Abs(ttBotRightScreen.X - ttTopLeftScreen.X);
                double th2 = Math.Abs(ttBotRightScreen.Y - ttTopLeftScreen.Y);
                if (tw2 <= 0 || th2 <= 0) return;

                PlacementMode original = tip.Placement;

                Func<PlacementMode, Rect> ttRectFor = (p) =>
                {
                    switch (p)
                    {
                        case PlacementMode.Bottom:
                            // Each rectangle assumes the popup aligns with the owner's edge and
                            // ignores offsets and screen-edge adjustment.
                            return new Rect(ownerRect.Left, ownerRect.Bottom, tw2, th2);
                        case PlacementMode.Top:
                            return new Rect(ownerRect.Left, ownerRect.Top - th2, tw2, th2);
                        case PlacementMode.Right:
                            return new Rect(ownerRect.Right, ownerRect.Top, tw2, th2);
                        case PlacementMode.Left:
                            return new Rect(ownerRect.Left - tw2, ownerRect.Top, tw2, th2);
                        default:
                            return new Rect(ownerRect.Left, ownerRect.Bottom, tw2, th2); // fallback Bottom
                    }
                };

                Func<Rect, bool> overlapsAnySibling = (r) =>
                {
                    foreach (Rect sb in sibRects)
                    {
                        Rect inter = Rect.Intersect(r, sb);
                        // IsEmpty is tested first because Rect.Empty has negative-infinite size.
                        // Overlaps of half a pixel or less are ignored, so buttons that merely
                        // touch after rounding do not count.
                        if (!inter.IsEmpty && inter.Width > 0.5 && inter.Height > 0.5) return true;
                    }
                    return false;
                };

                // Evaluate original first.
                if (!overlapsAnySibling(ttRectFor(original))) return;

                // Try alternatives in order Right -> Bottom -> Left -> Top.
                PlacementMode[] alts = new PlacementMode[]
                {
                    PlacementMode.Right,
                    PlacementMode.Bottom,
                    PlacementMode.Left,
                    PlacementMode.Top
                };
                foreach (PlacementMode alt in alts)
                {
                    // The original placement was already tested. If no alternative fits, the
                    // original placement stays.
                    if (alt == original) continue;
                    if (!overlapsAnySibling(ttRectFor(alt)))
                    {
                        tip.Placement = alt;
                        return;
                    }
                }
            }
            catch { }
        }

        private static List<FrameworkElement> _CollectSiblingButtons(FrameworkElement owner)
        {
            List<FrameworkElement> result = new List<FrameworkElement>();

            DependencyObject container = owner;
            // The search climbs at most 8 levels and stops at the first ToolBar or ItemsControl.
            // Otherwise the root is the eighth ancestor or the top of the tree.
            for (int up = 0; up < 8; up++)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(container);
                if (parent == null) break;
                container = parent;

                if (container is ToolBar || container is ItemsControl)
                {
                    break;
                }
            }

            // The whole subtree is searched, so nested buttons count as siblings too.
            _CollectButtons(container, owner, result);
            return result;
        }

        private static void _CollectButtons(DependencyObject node, FrameworkElement exclude, List<FrameworkElement> outList)
        {
            if (node == null) return;
            int childCount = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                if (child is ButtonBase)
                {
                    FrameworkElement fe = child as FrameworkElement;
                    if (fe != null && !ReferenceEquals(fe, exclude) && fe.IsVisible && fe.ActualWidth > 0 && fe.ActualHeight > 0)
                    {
                        outList.Add(fe);
                    }
                }
                // Recursion also descends into buttons, so buttons inside a button's template are
                // collected as well.
                _CollectButtons(child, exclude, outList);
            }
        }
    }
}
