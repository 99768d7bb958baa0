/*
 * Hides a status TextBlock while the marking-operation notice shown in the window's bottom
 * feedback area carries the same message, and puts back the block's earlier visibility otherwise.
 * Attach stores one Registration per TextBlock in an attached property. The registration listens
 * only between Loaded and Unloaded, and re-evaluates whenever the block's text or visibility
 * changes, the bottom host's visibility changes, or MarkingOperationFeedback raises Changed.
 * Refresh records the block's visibility before first collapsing it, and RestoreVisibility writes
 * that value back; a generation counter drops refreshes queued from another thread before an
 * unload.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

internal static class MarkingFeedbackVisibility
{
    /// <summary>
    /// Holding the Registration on the TextBlock ties its lifetime to the element and lets Attach
    /// detect an existing registration.
    /// </summary>
    private static readonly DependencyProperty RegistrationProperty =
        DependencyProperty.RegisterAttached(
            "Registration",
            typeof(Registration),
            typeof(MarkingFeedbackVisibility));

    internal static void Attach(TextBlock status, Func<bool>? bottomFeedbackVisible = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        // A second Attach on the same block keeps the first registration, so a different callback
        // passed later is ignored.
        if (status.GetValue(RegistrationProperty) == null)
        {
            status.SetValue(RegistrationProperty, new Registration(status, bottomFeedbackVisible));
        }
    }

    internal static bool ShouldCollapse(
        string? localText,
        MarkingFeedbackState? notice,
        bool bottomFeedbackVisible)
    {
        // Example: with the bottom area visible, local text "Save failed" and a notice message
        // "Save failed", both pass through ForDisplay, compare equal ordinally and the result is
        // true; blank local text, no notice, or a hidden bottom area gives false.
        return bottomFeedbackVisible && notice != null && !string.IsNullOrWhiteSpace(localText)
            && string.Equals(
                OperatorErrorText.ForDisplay(localText),
                OperatorErrorText.ForDisplay(notice.Message),
                StringComparison.Ordinal);
    }

    private sealed class Registration
    {
        private static readonly DependencyPropertyDescriptor TextDescriptor =
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        private static readonly DependencyPropertyDescriptor VisibilityDescriptor =
            DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(TextBlock));
        private readonly TextBlock _status;
        private readonly Func<bool>? _bottomFeedbackVisible;
        private FrameworkElement? _feedbackHost;
        private bool _listening;
        private bool _collapsed;
        private bool _updatingVisibility;
        /// <summary>
        /// Incremented by every Start and Unload, so a dispatcher callback queued in one listening
        /// period is discarded in the next.
        /// </summary>
        private int _generation;
        private Visibility _originalVisibility;
        /// <summary>
        /// Holds DependencyProperty.UnsetValue when the block had no local Visibility before
        /// collapsing.
        /// </summary>
        private object? _originalLocalVisibility;

        internal Registration(TextBlock status, Func<bool>? bottomFeedbackVisible)
        {
            _status = status;
            _bottomFeedbackVisible = bottomFeedbackVisible;
            status.Loaded += OnLoaded;
            status.Unloaded += OnUnloaded;
            // An already loaded element gets no Loaded event until it reloads, so listening starts
            // here; Start's _listening guard absorbs a later Loaded.
            if (status.IsLoaded)
            {
                Start();
            }
        }

        private void OnLoaded(object? sender, RoutedEventArgs args)
        {
            Start();
        }

        private void OnUnloaded(object? sender, RoutedEventArgs args)
        {
            if (!_listening)
            {
                return;
            }

            _listening = false;
            // Invalidates any Refresh already queued through BeginInvoke.
            _generation++;
            MarkingOperationFeedback.Changed -= Refresh;
            TextDescriptor.RemoveValueChanged(_status, OnTextChanged);
            VisibilityDescriptor.RemoveValueChanged(_status, OnVisibilityChanged);
            if (_feedbackHost != null)
            {
                _feedbackHost.IsVisibleChanged -= OnHostVisibilityChanged;
            }

            _feedbackHost = null;
            // Without this the block would stay collapsed after leaving the tree.
            RestoreVisibility();
        }

        private void Start()
        {
            if (_listening)
            {
                return;
            }

            _listening = true;
            _generation++;
            // A host is found only inside a MainWindow with docking; otherwise bottom visibility
            // comes from the callback alone or counts as false.
            _feedbackHost = System.Windows.Window.GetWindow(_status) is MainWindow window
                ? window.Docking?.GlobalProcessingBar
                : null;
            if (_feedbackHost != null)
            {
                _feedbackHost.IsVisibleChanged += OnHostVisibilityChanged;
            }

            TextDescriptor.AddValueChanged(_status, OnTextChanged);
            VisibilityDescriptor.AddValueChanged(_status, OnVisibilityChanged);
            MarkingOperationFeedback.Changed += Refresh;
            Refresh();
        }

        private void OnTextChanged(object? sender, EventArgs args)
        {
            Refresh();
        }

        private void OnHostVisibilityChanged(
            object? sender,
            DependencyPropertyChangedEventArgs args)
        {
            Refresh();
        }

        private void OnVisibilityChanged(object? sender, EventArgs args)
        {
            // Skips the change raised by this class's own SetCurrentValue or ClearValue.
            if (_updatingVisibility)
            {
                return;
            }

            // A visibility set from outside while collapsed becomes the value to restore; Refresh
            // then collapses again if the texts still match.
            if (_collapsed)
            {
                CaptureVisibility();
            }

            Refresh();
        }

        private void Refresh()
        {
            if (!_listening)
            {
                return;
            }

            // Changed may be raised off the UI thread, so the call is re-posted to the block's
            // dispatcher unless it is shutting down.
            if (!_status.Dispatcher.CheckAccess())
            {
                var generation = _generation;
                if (!_status.Dispatcher.HasShutdownStarted)
                {
                    _ = _status.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_listening && generation == _generation)
                        {
                            Refresh();
                        }
                    }));
                }
                return;
            }

            // The callback, when given, wins; without it the host's IsVisible is used, and no host
            // means false.
            var bottomVisible = _bottomFeedbackVisible?.Invoke()
                ?? _feedbackHost?.IsVisible == true;
            if (!ShouldCollapse(_status.Text, MarkingOperationFeedback.Current, bottomVisible))
            {
                RestoreVisibility();
                return;
            }

            // Capturing only on the first collapse keeps the Collapsed value set here from being
            // recorded as the original.
            if (!_collapsed)
            {
                CaptureVisibility();
            }

            _collapsed = true;
            _updatingVisibility = true;
            try
            {
                // SetCurrentValue changes the effective value without replacing bindings or styles
                // on the property.
                _status.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            }
            finally
            {
                _updatingVisibility = false;
            }
        }

        private void CaptureVisibility()
        {
            _originalVisibility = _status.Visibility;
            _originalLocalVisibility = _status.ReadLocalValue(UIElement.VisibilityProperty);
        }

        private void RestoreVisibility()
        {
            if (!_collapsed)
            {
                return;
            }

            _collapsed = false;
            _updatingVisibility = true;
            try
            {
                // With no original local value, clearing lets styles, inheritance or the default
                // decide visibility again.
                if (_originalLocalVisibility == DependencyProperty.UnsetValue)
                {
                    _status.ClearValue(UIElement.VisibilityProperty);
                }
                else
                {
                    _status.SetCurrentValue(UIElement.VisibilityProperty, _originalVisibility);
                }
            }
            finally
            {
                _updatingVisibility = false;
            }
        }
    }
}
