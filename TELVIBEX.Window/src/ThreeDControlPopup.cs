using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TELVIBEX;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Occt;
using Fluent;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Show/hide API for the 3D control popup, delegated to the main window's docking.
    /// </summary>
    public static class ThreeDControlPopup
    {
        /// <summary>
        /// Both calls do nothing while there is no current main window or it has no docking host.
        /// </summary>
        public static void Show() => MainWindow.Current?.Docking?.ShowThreeDControl();
        public static void Close() => MainWindow.Current?.Docking?.HideThreeDControl();
    }
}
