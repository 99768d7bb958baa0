using System.Windows.Input;

namespace TELVIBEX.Interaction;

public partial class ViewportController
{
    /// <summary>
    /// Repeats the last pointer position with no drag mode, which ends a drag gesture where the
    /// pointer last was.
    /// </summary>
    public void MouseMove(ModifierKeys modifierKeys) => MouseMove(LastPointerPosition, modifierKeys, MouseMoveMode.None);
}
