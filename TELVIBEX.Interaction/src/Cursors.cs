using System.Windows.Input;
using WpfCursors = System.Windows.Input.Cursors;

namespace TELVIBEX.Interaction;

/// <summary>
/// The pointer shapes tools and editors show. The program has no cursor images of its own here,
/// so each one is the nearest system cursor.
/// </summary>
public static class Cursors
{
    public static Cursor Arrow => WpfCursors.Arrow;
    public static Cursor UpArrow => WpfCursors.UpArrow;
    public static Cursor Hand => WpfCursors.Hand;
    public static Cursor Cross => WpfCursors.Cross;
    public static Cursor SizeAll => WpfCursors.SizeAll;
    public static Cursor Move => WpfCursors.SizeAll;
    public static Cursor Rotate => WpfCursors.Hand;
    public static Cursor StretchNS => WpfCursors.SizeNS;
    public static Cursor StretchWE => WpfCursors.SizeWE;
    public static Cursor StretchNWSE => WpfCursors.SizeNWSE;
    public static Cursor StretchNESW => WpfCursors.SizeNESW;
    public static Cursor SetPoint => WpfCursors.Cross;
    public static Cursor SetRadius => WpfCursors.Cross;
    public static Cursor SetHeight => WpfCursors.SizeNS;
    public static Cursor WorkingPlane => WpfCursors.Cross;
    public static Cursor SelectShape => WpfCursors.Hand;
    public static Cursor SelectFace => WpfCursors.Hand;
    public static Cursor Trim => WpfCursors.Cross;
    public static Cursor Minus => WpfCursors.No;
}
