/*
 * Nine int-backed stereo output modes numbered 0 to 8, with QuadBuffer as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_StereoMode : int
    {
        QuadBuffer = 0,
        Anaglyph = 1,
        RowInterlaced = 2,
        ColumnInterlaced = 3,
        ChessBoard = 4,
        SideBySide = 5,
        OverUnder = 6,
        SoftPageFlip = 7,
        OpenVR = 8,
    }
}
