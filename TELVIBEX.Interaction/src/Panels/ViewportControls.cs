/*
 * Contracts for viewport input. A mouse control gets move, wheel, button and cancel events, each
 * with a position and modifier keys. A touch control gets down, up and move events keyed by touch
 * id. Each control is handed the viewport controller through a write-only property.
 */
using System.Windows;
using System.Windows.Input;

namespace TELVIBEX.Interaction.Panels;

public interface IViewportMouseControl
{
    ViewportController ViewportController { set; }
    void MouseMove(Point pos, MouseDevice mouseDevice, ModifierKeys modifierKeys);
    void MouseWheel(Point pos, MouseWheel wheel, int delta, InputDevice device, ModifierKeys modifierKeys);
    void MouseDown(Point pos, MouseButton changedButton, int clickCount, MouseDevice mouseDevice, ModifierKeys modifierKeys);
    void MouseUp(Point pos, MouseButton changedButton, MouseDevice mouseDevice, ModifierKeys modifierKeys);
    void Cancel();
}

public interface IViewportTouchControl
{
    ViewportController ViewportController { set; }
    void TouchDown(int id, Point pos, ModifierKeys modifierKeys);
    void TouchUp(int id, Point pos, ModifierKeys modifierKeys);
    void TouchMove(int id, Point pos, ModifierKeys modifierKeys);
}

/// <summary>
/// The axis of a wheel event, passed to IViewportMouseControl.MouseWheel.
/// </summary>
public enum MouseWheel
{
    Vertical,
    Horizontal
}
