using System;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Keeps a window's place between runs: its normal bounds and whether it was maximized, in the
    /// local settings under the caller's key (the main window uses "MainWindowPlacement"). A
    /// placement that no longer meets the virtual screen (a monitor was removed) is not applied.
    /// </summary>
    internal static class WindowPlacement
    {
        [SerializeType]
        public sealed class Placement : BaseObject
        {
            [SerializeMember]
            public double Left { get; set; }

            [SerializeMember]
            public double Top { get; set; }

            [SerializeMember]
            public double Width { get; set; }

            [SerializeMember]
            public double Height { get; set; }

            [SerializeMember]
            public bool Maximized { get; set; }
        }

        public static void SaveWindowPlacement(System.Windows.Window window, string key)
        {
            if (window == null || CoreContext.Current == null)
                return;
            // RestoreBounds holds the normal bounds while the window is maximized or minimized.
            Rect bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.Width, window.Height)
                : window.RestoreBounds;
            if (bounds.IsEmpty || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height))
                return;
            CoreContext.Current.SaveLocalSettings(key, new Placement
            {
                Left = bounds.Left,
                Top = bounds.Top,
                Width = bounds.Width,
                Height = bounds.Height,
                Maximized = window.WindowState == WindowState.Maximized,
            });
        }

        public static void LoadWindowPlacement(System.Windows.Window window, string key)
        {
            var placement = window == null ? null : CoreContext.Current?.LoadLocalSettings<Placement>(key);
            if (placement == null || placement.Width <= 0 || placement.Height <= 0)
                return;
            var bounds = new Rect(placement.Left, placement.Top, placement.Width, placement.Height);
            var screen = new Rect(System.Windows.SystemParameters.VirtualScreenLeft, System.Windows.SystemParameters.VirtualScreenTop,
                System.Windows.SystemParameters.VirtualScreenWidth, System.Windows.SystemParameters.VirtualScreenHeight);
            if (!screen.IntersectsWith(bounds))
                return;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = bounds.Left;
            window.Top = bounds.Top;
            window.Width = bounds.Width;
            window.Height = bounds.Height;
            if (placement.Maximized)
                window.WindowState = WindowState.Maximized;
        }
    }
}
