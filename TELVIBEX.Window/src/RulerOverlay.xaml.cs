/*
 * Shows horizontal and vertical rulers over a viewport only while its bound controller is locked
 * to a plane and is also the controller that InteractiveContext.Current reports as active.
 * Visibility is recomputed when the bound controller is swapped, when its LockedToPlane changes,
 * or when the context's active controller changes. While loaded, the overlay hooks every rendered
 * frame to push the mouse position into each ruler's CursorPosition, or null once the pointer
 * leaves its bounds.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Interaction;

namespace TELVIBEX.Window;

public partial class RulerOverlay : UserControl
{
    /// <summary>
    /// The change callback moves the PropertyChanged subscription from the old controller to the
    /// new one whenever the binding changes.
    /// </summary>
    public static readonly DependencyProperty ViewportControllerProperty =
        DependencyProperty.Register(nameof(ViewportController), typeof(ViewportController), typeof(RulerOverlay),
            new PropertyMetadata(null, OnViewportControllerChanged));

    /// <summary>
    /// Holds the outcome of the last visibility decision and is written together with Visibility.
    /// </summary>
    private bool _shouldShow;

    public ViewportController ViewportController
    {
        get => (ViewportController)GetValue(ViewportControllerProperty);
        set => SetValue(ViewportControllerProperty, value);
    }

    private static void OnViewportControllerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RulerOverlay overlay) return;

        if (e.OldValue is ViewportController oldController)
        {
            oldController.PropertyChanged -= overlay.Controller_PropertyChanged;
        }
        if (e.NewValue is ViewportController newController)
        {
            newController.PropertyChanged += overlay.Controller_PropertyChanged;
        }
        // Also runs when the new value is null, so clearing the binding hides the overlay.
        overlay.UpdateVisibility();
    }

    private void Controller_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only LockedToPlane changes matter here; all other controller properties are ignored.
        if (e.PropertyName == nameof(ViewportController.LockedToPlane))
        {
            UpdateVisibility();
        }
    }

    /// <summary>
    /// Attached to the shared context, so switching the active viewport makes every overlay
    /// re-evaluate itself.
    /// </summary>
    private void Context_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InteractiveContext.ViewportController))
        {
            UpdateVisibility();
        }
    }

    private void UpdateVisibility()
    {
        var controller = ViewportController;
        if (controller == null || !controller.LockedToPlane)
        {
            _shouldShow = false;
            Visibility = Visibility.Hidden;
            return;
        }

        // With two locked viewports, only the one whose controller equals the context's active
        // controller shows. If Current is null, currentController is null and never equals the
        // non-null controller, so the overlay hides.
        var currentController = InteractiveContext.Current?.ViewportController;
        _shouldShow = controller == currentController;
        Visibility = _shouldShow ? Visibility.Visible : Visibility.Hidden;
    }

    public RulerOverlay()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Starts hidden until OnLoaded evaluates the real state.
        Visibility = Visibility.Hidden;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Rendering is a static per-frame event, so it is detached in OnUnloaded to stop per-frame
        // work for removed overlays.
        CompositionTarget.Rendering += OnRendering;
        if (ViewportController != null)
        {
            // Removing before adding keeps a single subscription even if
            // OnViewportControllerChanged already attached one, or if Loaded fires again.
            ViewportController.PropertyChanged -= Controller_PropertyChanged;
            ViewportController.PropertyChanged += Controller_PropertyChanged;
        }
        if (InteractiveContext.Current is { } context)
        {
            context.PropertyChanged += Context_PropertyChanged;
        }
        UpdateVisibility();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering -= OnRendering;
        if (ViewportController != null)
        {
            ViewportController.PropertyChanged -= Controller_PropertyChanged;
        }
        if (InteractiveContext.Current is { } context)
        {
            context.PropertyChanged -= Context_PropertyChanged;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Hidden overlays skip all per-frame work and become visible again only through
        // UpdateVisibility.
        if (Visibility != Visibility.Visible) return;

        // Ensure this ruler belongs to the currently active viewport; otherwise it should be hidden.
        var currentController = InteractiveContext.Current?.ViewportController;
        // This per-frame check hides the overlay as soon as another controller becomes active,
        // even without a context notification.
        if (ViewportController != currentController)
        {
            Visibility = Visibility.Hidden;
            _shouldShow = false;
            return;
        }

        UpdateCursorPosition();
    }

    private void UpdateCursorPosition()
    {
        // Get mouse position relative to this overlay (assuming overlay is full size of the viewport)
        var mousePos = Mouse.GetPosition(this);

        // Check if mouse is within the dimensions of the overlay
        if (mousePos.X >= 0 && mousePos.X <= ActualWidth &&
            mousePos.Y >= 0 && mousePos.Y <= ActualHeight)
        {
            // Update Horizontal Ruler
            if (HorizontalRuler != null)
            {
                // Convert point from parent overlay to the ruler's coordinate space
                // to account for any padding/margin in the ruler itself
                var rulerMousePos = TranslatePoint(mousePos, HorizontalRuler);
                // The horizontal ruler tracks X and the vertical ruler tracks Y, each in its own
                // coordinate space.
                HorizontalRuler.CursorPosition = rulerMousePos.X;
            }

            // Update Vertical Ruler
            if (VerticalRuler != null)
            {
                var rulerMousePos = TranslatePoint(mousePos, VerticalRuler);
                VerticalRuler.CursorPosition = rulerMousePos.Y;
            }
        }
        else
        {
            // Mouse is outside - hide indicators
            if (HorizontalRuler != null) HorizontalRuler.CursorPosition = null;
            // Setting null clears the cursor indicator.
            if (VerticalRuler != null) VerticalRuler.CursorPosition = null;
        }
    }
}
