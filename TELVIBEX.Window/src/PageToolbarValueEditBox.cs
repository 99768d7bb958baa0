/*
 * A ValueEditBox that reports commit and cancel requests through events. Each request carries the
 * Scope captured when keyboard focus arrived, or the current Scope if none was captured. This lets
 * a handler apply the edit to the context it began in, even if Scope has changed since.
 * _parseDepth counts the base-class work run from ParseDraft, Enter and focus loss, so IsParsing
 * is true during it. A focus loss nested inside that work raises no extra commit.
 */
namespace TELVIBEX.Window;

using System;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Presentation;

/// <summary>The page-toolbar numeric control, with scoped commit on Enter and focus loss and cancel on Escape.</summary>
public sealed class PageToolbarValueEditBox : ValueEditBox
{
    internal sealed class EditEventArgs(object? scope) : EventArgs
    {
        internal object? Scope { get; } = scope;
    }

    internal event EventHandler<EditEventArgs>? CommitRequested;
    internal event EventHandler<EditEventArgs>? CancelRequested;
    internal object? Scope { get; set; }
    internal bool IsParsing => _parseDepth > 0;
    private int _parseDepth;
    private object? _inputScope;

    public PageToolbarValueEditBox()
    {
        // Looks up the style keyed by the ValueEditBox type, so this subclass uses the base
        // control's look.
        SetResourceReference(StyleProperty, typeof(ValueEditBox));
    }

    internal void CaptureInputScope() => _inputScope = Scope;

    protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
    {
        // Empty text clears the error and raises the event directly, bypassing the base handler.
        if (Text.Length == 0)
        {
            EvaluationError = false;
            RaiseEvent(e);
            return;
        }

        base.OnTextChanged(e);
    }

    internal bool ParseDraft()
    {
        _parseDepth++;
        // The counter is decremented in finally, so an exception cannot leave IsParsing stuck at
        // true.
        try { return TryCommitPendingText(); }
        finally { _parseDepth--; }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        _inputScope = Scope;
        base.OnGotKeyboardFocus(e);
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        object? scope = _inputScope ?? Scope;
        _parseDepth++;
        try { base.OnLostFocus(e); }
        finally { _parseDepth--; }
        // The depth is checked after the decrement, so only a focus loss that isn't nested inside
        // another parse raises a commit.
        if (_parseDepth == 0) CommitRequested?.Invoke(this, new(scope));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            base.OnKeyDown(e);
            return;
        }

        object? scope = _inputScope ?? Scope;
        _parseDepth++;
        try { base.OnKeyDown(e); }
        finally { _parseDepth--; }
        // Enter always raises a commit after the base key handling has run.
        CommitRequested?.Invoke(this, new(scope));
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape is handled in the preview phase, so the base control never receives it.
            e.Handled = true;
            CancelRequested?.Invoke(this, new(_inputScope ?? Scope));
            return;
        }

        base.OnPreviewKeyDown(e);
    }
}
