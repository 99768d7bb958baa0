/*
 * Decides which key gestures the window accepts and runs a mark hotkey only once any pending edit
 * commits.
 */
using System;
using System.Windows.Input;

namespace TELVIBEX.Window
{
    internal static class MachiningShortcutRouting
    {
        /// <summary>
        /// Escape passes with any modifiers; other keys pass only with none.
        /// </summary>
        internal static bool AcceptsWindowGesture(Key key, ModifierKeys modifiers)
            => key == Key.Escape || modifiers == ModifierKeys.None;

        internal static void DispatchMarkHotkey(
            bool stopBeforeEditing,
            Func<bool> commitPendingEdit,
            Action existingOwnerAction,
            Action rejectInvalidEdit)
        {
            // With stopBeforeEditing set, the commit is skipped entirely.
            if (stopBeforeEditing || commitPendingEdit())
                existingOwnerAction();
            else
                rejectInvalidEdit();
        }
    }
}
