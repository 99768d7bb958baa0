/*
 * Contracts for interactive tools: adding entries to a context menu, adding and removing HUD
 * elements, setting a cursor and hint message per owner, and handling mouse move, down and up,
 * each returning a bool.
 */
using System.Windows.Input;

namespace TELVIBEX.Interaction;

public interface IContextMenuItemProvider
{
    void EnrichContextMenu(ContextMenuItems itemList);
}

public interface IHudManager
{
    void AddElement(HudElement element);
    void RemoveElement(HudElement element);
    void RemoveElements(Func<HudElement, bool> predicate);
    void SetCursor(object owner, Cursor cursor);
    void SetHintMessage(object owner, string message);
}

public interface IMouseEventHandler
{
    bool OnMouseMove(MouseEventData data);
    bool OnMouseDown(MouseEventData data);
    bool OnMouseUp(MouseEventData data);
}
