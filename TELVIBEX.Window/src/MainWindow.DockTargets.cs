namespace TELVIBEX.Window
{
    public partial class MainWindow
    {
        /// <summary>
        /// Where a toolbar is docked: one of the window's four edges, beside a panel (PanelSide,
        /// see PanelDockTarget), in the left or right side dock, or floating (None).
        /// </summary>
        public enum ToolbarDockPosition
        {
            None,
            Top,
            Bottom,
            Left,
            Right,
            PanelSide,
            SideDockLeft,
            SideDockRight,
        }

        /// <summary>
        /// A drop place beside a docked panel: the panel (ContentId), its side, the toolbar column
        /// on that side and the place in the column (InsertIndex -1 starts a new column).
        /// </summary>
        public sealed class PanelDockTarget
        {
            public string ContentId { get; init; }
            public bool IsLeftSide { get; init; }
            public int ColumnIndex { get; init; }
            public int InsertIndex { get; init; }
            public string PanelType => $"{ContentId} {(IsLeftSide ? "left" : "right")} column {ColumnIndex}";
        }
    }
}
