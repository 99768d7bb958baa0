/*
 * Settings page that shows six workspace colours as swatch bars and lets the user change them by
 * double-clicking a bar, which opens the Windows Forms colour dialog. Chosen colours go into the
 * options session's pending edit, not into the workspace. Each bar shows the pending value when
 * one is set and falls back to the workspace's current colour otherwise. While the page is loaded,
 * it listens to workspace property changes so that outside edits to any of the six colours repaint
 * the bars; unloading detaches the handler and drops the workspace. The dialog's custom colours
 * are kept in one static array shared by every instance.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Interaction;
using TELVIBEX.Presentation;
using Color = TELVIBEX.Common.Color;
using WpfColorDialog = System.Windows.Forms.ColorDialog;
using WpfDialogResult = System.Windows.Forms.DialogResult;

namespace TELVIBEX.Window.SystemParameters
{
    public partial class ColorParametersView: UserControl
    {
        /// <summary>
        /// Set only between Loaded and Unloaded; while it is null, painting and picking do nothing.
        /// </summary>
        private Workspace? _Workspace;
        /// <summary>
        /// The array is static, so custom colours picked in one instance appear in later ones; its
        /// 16 entries match the dialog's custom colour slots.
        /// </summary>
        private static int[] _CustomColors = new int[16];
        private readonly WorkspaceOptionsSession _session;

        /// <summary>
        /// The session is built from the current interactive context's controller, which is null
        /// when there is no current context.
        /// </summary>
        public ColorParametersView() : this(new WorkspaceOptionsSession(InteractiveContext.Current?.WorkspaceController))
        {
        }

        /// <summary>
        /// Lets a caller supply the session whose pending edits this page writes to.
        /// </summary>
        internal ColorParametersView(WorkspaceOptionsSession session)
        {
            _session = session;
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// The workspace is read at load time, not construction, so reloading the page picks up the
        /// session's workspace again.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _Workspace = _session.Workspace;
            if (_Workspace != null)
            {
                _Workspace.PropertyChanged += Workspace_PropertyChanged;
                RefreshAllBars();
            }
        }

        /// <summary>
        /// Detaching the handler stops the workspace from holding this view and repainting it after
        /// it leaves the visual tree.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_Workspace != null)
            {
                _Workspace.PropertyChanged -= Workspace_PropertyChanged;
                _Workspace = null;
            }
        }

        /// <summary>
        /// Only the six colour property names trigger a repaint; a workspace change to a colour
        /// that already has a pending edit stays hidden because the edit wins.
        /// </summary>
        private void Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Workspace.BackgroundColor):
                case nameof(Workspace.WorkspaceColor):
                case nameof(Workspace.XAxisColor):
                case nameof(Workspace.YAxisColor):
                case nameof(Workspace.AuxiliaryColor):
                case nameof(Workspace.GridColor):
                    RefreshAllBars();
                    break;
            }
        }

        /// <summary>
        /// Every bar gets a new brush each time, even when only one colour changed.
        /// </summary>
        private void RefreshAllBars()
        {
            if (_Workspace == null) return;
            BackgroundColorBar.Background = new SolidColorBrush(ColorHelper.ToWpfColor(_session.Edit.BackgroundColor ?? _Workspace.BackgroundColor));
            WorkspaceColorBar.Background = new SolidColorBrush(ColorHelper.ToWpfColor(_session.Edit.WorkspaceColor ?? _Workspace.WorkspaceColor));
            XAxisColorBar.Background = new SolidColorBrush(ColorHelper.ToWpfColor(_session.Edit.XAxisColor ?? _Workspace.XAxisColor));
            YAxisColorBar.Background = new SolidColorBrush(ColorHelper.ToWpfColor(_session.Edit.YAxisColor ?? _Workspace.YAxisColor));
            AuxiliaryColorBar.Background = new SolidColorBrush(ColorHelper.ToWpfColor(_session.Edit.AuxiliaryColor ?? _Workspace.AuxiliaryColor));
            GridColorBar.Background = new SolidColorBrush(ColorHelper.ToWpfColor(_session.Edit.GridColor ?? _Workspace.GridColor));
        }

        private void BackgroundColorBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click (ClickCount 2) opens the dialog, and a closed session ignores
            // it.
            if (e.ClickCount != 2 || _Workspace == null || _session.Closed) return;
            // Closed is checked again after the modal dialog returns, since the session may close
            // while it is open; a cancelled dialog yields null and changes nothing.
            if (PickColor(_session.Edit.BackgroundColor ?? _Workspace.BackgroundColor) is { } picked && !_session.Closed) { _session.Edit.BackgroundColor = picked; RefreshAllBars(); }
        }

        private void WorkspaceColorBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2 || _Workspace == null || _session.Closed) return;
            if (PickColor(_session.Edit.WorkspaceColor ?? _Workspace.WorkspaceColor) is { } picked && !_session.Closed) { _session.Edit.WorkspaceColor = picked; RefreshAllBars(); }
        }

        private void XAxisColorBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2 || _Workspace == null || _session.Closed) return;
            if (PickColor(_session.Edit.XAxisColor ?? _Workspace.XAxisColor) is { } picked && !_session.Closed) { _session.Edit.XAxisColor = picked; RefreshAllBars(); }
        }

        private void YAxisColorBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2 || _Workspace == null || _session.Closed) return;
            if (PickColor(_session.Edit.YAxisColor ?? _Workspace.YAxisColor) is { } picked && !_session.Closed) { _session.Edit.YAxisColor = picked; RefreshAllBars(); }
        }

        private void AuxiliaryColorBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2 || _Workspace == null || _session.Closed) return;
            if (PickColor(_session.Edit.AuxiliaryColor ?? _Workspace.AuxiliaryColor) is { } picked && !_session.Closed) { _session.Edit.AuxiliaryColor = picked; RefreshAllBars(); }
        }

        private void GridColorBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2 || _Workspace == null || _session.Closed) return;
            if (PickColor(_session.Edit.GridColor ?? _Workspace.GridColor) is { } picked && !_session.Closed) { _session.Edit.GridColor = picked; RefreshAllBars(); }
        }

        /// <summary>
        /// Channels go from 0..1 floats to 0..255 integers, e.g. 0.5 * 255 = 127.5 rounds to 128;
        /// alpha is fixed at 255, so transparency is neither shown nor kept.
        /// </summary>
        private Color? PickColor(Color current)
        {
            using var dialog = new WpfColorDialog
            {
                Color = System.Drawing.Color.FromArgb(255,
                    (int)Math.Round(current.Red * 255),
                    (int)Math.Round(current.Green * 255),
                    (int)Math.Round(current.Blue * 255)),
                FullOpen = true,
                AnyColor = true,
                AllowFullOpen = true,
                CustomColors = _CustomColors
            };
            var result = dialog.ShowDialog();
            // Custom colours are read back even when the dialog is cancelled, so edits to the
            // custom slots survive.
            _CustomColors = dialog.CustomColors;
            if (result != WpfDialogResult.OK) return null;
            // The chosen colour returns to 0..1 floats, e.g. 128 / 255 ≈ 0.502.
            return new Color(dialog.Color.R / 255f, dialog.Color.G / 255f, dialog.Color.B / 255f);
        }
    }
}
