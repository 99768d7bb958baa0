using System;
using System.Linq;
using System.Threading;
using System.Windows;
using AvalonDock.Controls;

namespace TELVIBEX.Window;

/// <summary>
/// Compatibility shim for AvalonDock's floating-window ownership bug.
///
/// AvalonDock (WindowHelper.SetParentToMainWindowOf) unconditionally sets
/// Window.Owner on every floating window, which WPF can reject with an
/// InvalidOperationException — fatal if left unhandled.
///
/// Important: the floating-window flags are owned by the DockingManager,
/// which can re-assert ownership on its floating windows later. A one-time
/// Loaded handler therefore cannot stick on its own.
///
/// Hence the EFFECTIVE defence is TryRecoverOwnershipException(exception):
/// run where the exception lands, neutralise every floating window and let
/// the caller suppress the exception. The mechanism is
/// LayoutFloatingWindowControl.OwnedByDockingManagerWindow = false
/// followed by Window.Owner = null.
/// </summary>
internal static class AvalonDockCompatibility
{
    private static int _Initialized;

    internal static void Initialize()
    {
        // Only the first call registers anything. OverrideMetadata throws if it is repeated for
        // the same type, and a duplicate class handler would run twice.
        if (Interlocked.Exchange(ref _Initialized, 1) != 0)
            return;

        // The default is overridden on each concrete floating-window type.
        TryOverrideOwnershipDefault(typeof(LayoutAnchorableFloatingWindowControl));
        TryOverrideOwnershipDefault(typeof(LayoutDocumentFloatingWindowControl));

        // Best-effort early release for windows built after this call.
        EventManager.RegisterClassHandler(
            typeof(LayoutFloatingWindowControl),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnFloatingWindowLoaded),
            handledEventsToo: true);
    }

    /// <summary>
    /// Overrides the ownership dependency property default for the
    /// floating-window control type so new floating windows start
    /// independent of the docking manager's window.
    /// </summary>
    private static void TryOverrideOwnershipDefault(Type floatingWindowType)
    {
        try
        {
            // New instances of this type start with OwnedByDockingManagerWindow set to false.
            LayoutFloatingWindowControl.OwnedByDockingManagerWindowProperty.OverrideMetadata(
                floatingWindowType,
                new FrameworkPropertyMetadata(false));
        }
        catch (InvalidOperationException)
        {
            // Metadata already overridden or sealed for this type. The
            // TryRecoverOwnershipException path still applies.
        }
    }

    private static void OnFloatingWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is LayoutFloatingWindowControl floatingWindow)
            MakeIndependent(floatingWindow);
    }

    private static void MakeIndependent(LayoutFloatingWindowControl floatingWindow)
    {
        // Each statement can legitimately race a DockingManager ownership
        // pass; every failure is treated as benign. No diagnostic logging —
        // this path can fire very often.
        try
        {
            // The flag is cleared before Owner so the DockingManager has less reason to re-assert
            // ownership.
            floatingWindow.OwnedByDockingManagerWindow = false;
        }
        catch (InvalidOperationException)
        {
        }

        try
        {
            // Owner is only assigned when one is set.
            if (floatingWindow.Owner != null)
                floatingWindow.Owner = null;
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// The EFFECTIVE defence. When the exception stems from AvalonDock's
    /// ownership handling, every floating window is made independent and
    /// true is returned so the caller can suppress the otherwise fatal
    /// exception.
    /// </summary>
    internal static bool TryRecoverOwnershipException(Exception exception)
    {
        if (!IsOwnershipException(exception))
            return false;

        try
        {
            // Windows are snapshotted before any ownership changes. Without Application.Current,
            // nothing is iterated.
            foreach (var floatingWindow in Application.Current?.Windows
                                              .OfType<LayoutFloatingWindowControl>()
                                              .ToArray()
                                          ?? System.Array.Empty<LayoutFloatingWindowControl>())
                MakeIndependent(floatingWindow);
        }
        catch
        {
        }

        // Still true if neutralising failed, because the exception was identified as an ownership
        // exception.
        return true;
    }

    private static bool IsOwnershipException(Exception exception)
    {
        // The inner exceptions are walked because the ownership error may arrive wrapped.
        for (var current = exception; current != null; current = current.InnerException)
        {
            // ToString includes the stack trace, so these AvalonDock frame names are matched
            // against it.
            var text = current.ToString();
            if (text.Contains("AvalonDock.WindowHelper.SetParentToMainWindowOf", StringComparison.Ordinal) ||
                text.Contains("AvalonDock.Controls.LayoutFloatingWindowControl.UpdateOwnership", StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}
