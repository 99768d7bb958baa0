/*
 * Event data for a dock request: the target point, whether docking is automatic, and an optional
 * toolbar side and panel target, both defaulting to "none".
 */
namespace TELVIBEX.Window;

using System;
using System.Windows;

public class DockRequestEventArgs : EventArgs
{
    public Point DockPosition { get; }
    public bool IsAutoDock { get; }
    public MainWindow.ToolbarDockPosition SideDockPosition { get; }
    public MainWindow.PanelDockTarget PanelDockTarget { get; }

    public DockRequestEventArgs(Point dockPosition, bool isAutoDock = false,
        MainWindow.ToolbarDockPosition sideDockPosition = MainWindow.ToolbarDockPosition.None,
        MainWindow.PanelDockTarget panelDockTarget = null)
    {
        DockPosition = dockPosition;
        IsAutoDock = isAutoDock;
        SideDockPosition = sideDockPosition;
        PanelDockTarget = panelDockTarget;
    }
}
