/*
 * Stops running extension-axis work from a panel and, on request, commits edits and closes its
 * window. Stop commands on the panel's data context are found by reflection and run. If the
 * red-light or mark command did not run, the matching IExtensionAxisMarkDialog method is tried.
 * The global red light and the laser hardware are then stopped in every case, with failures in the
 * command, dialog and hardware calls swallowed.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

internal static class ExtensionAxisDialogCloseHelper
{
    public static void StopOperationsAndClose(UserControl panel)
    {
        // Edits are committed before Close so just-typed values reach their bindings.
        StopOperations(panel);
        ExtensionAxisPanelEditCommit.CommitEdits(panel);
        Window.GetWindow(panel)?.Close();
    }

    public static void StopOperations(UserControl panel)
    {
        var dataContext = panel?.DataContext;
        var redLightStopped = ExecuteCommand(dataContext, "StopRedLightCommand");
        var markStopped = ExecuteCommand(dataContext, "StopMarkCommand");
        ExecuteCommand(dataContext, "StopMoveCommand");

        if (dataContext is IExtensionAxisMarkDialog dialog)
        {
            // The fallback runs only when no command ran, so the operation is not issued twice.
            if (!redLightStopped)
                Try(dialog.StopRedLight, "StopRedLight");
            if (!markStopped)
                Try(dialog.StopMark, "StopMark");
        }

        RedLightHelper.StopRedLight();
        try
        {
            LaserHardwareServiceFactory.Instance?.StopProcessing();
        }
        catch (Exception)
        {
        }
    }

    private static bool ExecuteCommand(object? dataContext, string propertyName)
    {
        if (dataContext == null)
            return false;

        try
        {
            // Non-public properties are searched too. A missing property, one that is not an
            // ICommand, or a command that throws, gives false.
            var property = dataContext.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property?.GetValue(dataContext) is ICommand command)
            {
                command.Execute(null);
                return true;
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    private static void Try(Action? action, string name)
    {
        try
        {
            action?.Invoke();
        }
        catch (Exception)
        {
        }
    }
}
