/*
 * Holds one rendered preview: its drawing, bounds, and figure and segment counts for contours and
 * paths. The setters are internal.
 */
using System.Windows;
using System.Windows.Media;

namespace TELVIBEX.Interaction.Dialogs.Tpm;

public sealed class TpmPreviewFrame
{
    public DrawingGroup Drawing { get; internal set; }
    public Rect Bounds { get; internal set; }
    public long ContourFigures { get; internal set; }
    public long PathFigures { get; internal set; }
    public long ContourSegments { get; internal set; }
    public long PathSegments { get; internal set; }
}
