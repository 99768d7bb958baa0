namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Order in which the three arc points are entered; both orders describe the same three points.
/// </summary>
public enum ArcInputOrder
{
    StartMiddleEnd,
    StartEndMiddle
}

#if false // repeat of QrPatternTool in QrModulePatternDialog.cs
internal enum QrPatternTool
{
    Select,
    Line,
    Polyline,
    Rectangle,
    Circle,
    Ellipse,
    Point
}
#endif
