using System.Reflection;
using System.Runtime.CompilerServices;
using TELVIBEX.Interaction;

namespace TELVIBEX.Tests.Interaction;

/// <summary>
/// The test host has no WPF runtime, and every editor opens a WPF property page when it starts
/// (the multi-selection editor already when it is made). So no editor registers here, and a
/// controller can be kept from making editors: a selection then runs as it does in the program.
/// </summary>
internal static class TestHostEditors
{
    [ModuleInitializer]
    internal static void SkipEditorRegistrations() =>
        typeof(Editor).GetField("_AutoRegistered", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, true);

    internal static WorkspaceController WithoutEditors(this WorkspaceController controller)
    {
        typeof(WorkspaceController).GetField("_UpdatingEditor", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(controller, true);
        return controller;
    }
}
