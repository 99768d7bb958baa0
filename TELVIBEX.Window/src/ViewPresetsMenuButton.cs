/*
 * A toolbar button that opens a drop-down list of six fixed viewport orientations and applies the
 * one picked to the current viewport controller. The button and every item are enabled only while
 * a controller exists, has a render window and is not locked to a plane. That check runs on click,
 * when the menu opens, on load and every 250 ms from a background-priority timer that runs between
 * Loaded and Unloaded. Captions come from a resource table chosen by the active language pack.
 */
using System;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TELVIBEX.Interaction;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public sealed class ViewPresetsMenuButton : Button
{
    /// <summary>
    /// Polls the enabled state so it follows controller changes that raise no event here; it is
    /// started on Loaded and stopped on Unloaded.
    /// </summary>
    private readonly DispatcherTimer _refresh;
    /// <summary>
    /// One menu instance serves both the left-click drop-down and, being assigned as ContextMenu
    /// below, right-click.
    /// </summary>
    private readonly ContextMenu _views = new();
    public ViewPresetsMenuButton()
    {
        Width = 32;
        Height = 26;
        Padding = new Thickness(1);
        var name = Text("Title");
        ToolTip = name;
        AutomationProperties.SetName(this, name);
        // Two fixed columns: 20 px for the icon, 6 px for the drop arrow.
        var content = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        content.Children.Add(new System.Windows.Controls.Image
        {
            Source = IconThemeManager.Current.CreateImageSource("View-Presets"),
            Width = 20,
            Height = 20
        });
        // A filled downward-pointing triangle, 4 by 3 px, right-aligned in the arrow column.
        var arrow = new Path
        {
            Data = Geometry.Parse("M 0,0 L 4,0 L 2,3 Z"),
            Width = 4,
            Height = 3,
            Stretch = Stretch.Fill,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Binding the fill to this button's Foreground keeps the arrow in the same colour as the
        // button's text.
        arrow.SetBinding(Shape.FillProperty, new Binding(nameof(Foreground)) { Source = this });
        Grid.SetColumn(arrow, 1);
        content.Children.Add(arrow);
        Content = content;

        ViewportController.PredefinedViews[] views =
            [
                ViewportController.PredefinedViews.Top,
                ViewportController.PredefinedViews.Bottom,
                ViewportController.PredefinedViews.Left,
                ViewportController.PredefinedViews.Right,
                ViewportController.PredefinedViews.Front,
                ViewportController.PredefinedViews.Back,
            ];
        foreach (var view in views)
        {
            // The enum name is both the resource key and the icon suffix, e.g. Front looks up
            // "Front" and the icon "View-Front".
            var viewName = Text(view.ToString());
            var item = new MenuItem
            {
                Header = viewName,
                Icon = new System.Windows.Controls.Image { Source = IconThemeManager.Current.CreateImageSource("View-" + view) }
            };
            AutomationProperties.SetAutomationId(item, "ThreeDViewPreset" + view);
            AutomationProperties.SetName(item, viewName);
            item.Click += (_, _) =>
            {
                var controller = InteractiveContext.Current?.ViewportController;
                // Rechecks the same conditions as RefreshAvailability, because the state can
                // change between the last poll and the click.
                if (controller is null || !controller.HasRenderWindow || controller.LockedToPlane) return;
                controller.SetPredefinedView(view, false);
                _views.IsOpen = false;
            };
            _views.Items.Add(item);
        }
        ContextMenu = _views;
        // Refreshing before opening stops a stale enabled state from showing the menu when no view
        // could be applied.
        Click += (_, _) =>
        {
            RefreshAvailability();
            if (!IsEnabled) return;
            _views.PlacementTarget = this;
            _views.Placement = PlacementMode.Bottom;
            _views.IsOpen = true;
        };
        _views.Opened += (_, _) => RefreshAvailability();
        _refresh = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _refresh.Tick += (_, _) => RefreshAvailability();
        Loaded += (_, _) =>
        {
            RefreshAvailability();
            _refresh.Start();
        };
        Unloaded += (_, _) =>
        {
            _refresh.Stop();
            _views.IsOpen = false;
        };
        // Sets a first state at construction, before Loaded fires and the timer starts.
        RefreshAvailability();
    }
    internal void RefreshAvailability()
    {
        var controller = InteractiveContext.Current?.ViewportController;
        var enabled = controller is not null && controller.HasRenderWindow && !controller.LockedToPlane;
        IsEnabled = enabled;
        foreach (var item in _views.Items.OfType<MenuItem>()) item.IsEnabled = enabled;
        // Closes an already open menu whose items have just been disabled.
        if (!enabled) _views.IsOpen = false;
    }
    /// <summary>
    /// Lower-cases the pack id: "chs" or no pack uses the invariant culture (neutral resources),
    /// "cht" uses zh-TW, any other id uses "en". A missing resource falls back to the key itself,
    /// so "Top" shows as "Top".
    /// </summary>
    private static string Text(string key)
    {
        string cultureName = LangManager.CurrentPackId?.ToLowerInvariant() switch
        {
            "chs" or null => "",
            "cht" => "zh-TW",
            _ => "en"
        };
        return Labels.GetString(key, System.Globalization.CultureInfo.GetCultureInfo(cultureName))
            ?? key;
    }
    private static readonly ResourceManager Labels = new(
        "TELVIBEX.Resources.Strings.ViewPresets", typeof(LangManager).Assembly);
}
