/*
 * Delivers a provider failure once, either through a caller's publish callback or through a
 * fallback action, with all shared state guarded by one lock. Report and Publish both record the
 * failure, and only the first one received is kept. Publish tries to deliver at once. Report waits
 * to use the fallback until every handoff opened by BeginHandoff has been disposed. The
 * _publishing flag lets only one attempt run outside the lock at a time, and _delivered stops all
 * further attempts once a path succeeds.
 */
using System;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// Serialises actual and authorised provider-failure announcements without losing a report that
/// arrives while a preview handoff is authorised. Alarm publication has one in-flight owner,
/// while the latest report remains pending for the old and newly installed 2D views.
/// </summary>
internal sealed class RotaryPreviewFailureDelivery {
    private readonly Action<Exception> _fallback;
    private readonly object _gate = new();
    private Exception? _failure;
    /// <summary>
    /// Number of open handoffs; an unforced fallback waits while this is above zero.
    /// </summary>
    private int _handoffs;
    private bool _publishing;
    /// <summary>
    /// Set only after a publish or fallback callback returns without throwing.
    /// </summary>
    private bool _delivered;

    internal RotaryPreviewFailureDelivery(Action<Exception> fallback) {
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
    }

    internal IDisposable BeginHandoff() {
        lock (_gate) {
            _handoffs++;
        }
        return new Handoff(this);
    }

    /// <summary>
    /// Example: Report(A) while a handoff is open stores A and returns; disposing that handoff then
    /// runs the fallback with A.
    /// </summary>
    internal void Report(Exception failure) {
        lock (_gate) {
            _failure ??= failure;
        }
        TryFallback();
    }

    /// <summary>
    /// Publishes one global presentation for the supplied exception. This is used by the
    /// immediate returned-task path, including a task faulted before the caller resumes.
    /// </summary>
    internal string Publish(
        Exception failure,
        Func<string, string> publishFailure) {
        ArgumentNullException.ThrowIfNull(publishFailure);
        Exception snapshot;
        bool begin;
        lock (_gate) {
            _failure ??= failure;
            snapshot = _failure;
            // Only one caller wins the right to publish; the others get the formatted text of the
            // stored failure, which may not be the exception they passed in.
            begin = !_delivered && !_publishing;
            if (begin) {
                _publishing = true;
            }
        }

        string text = OperatorErrorText.Format(snapshot);
        if (!begin) {
            return text;
        }

        bool messageSent = false;
        try {
            string publishedDetails = publishFailure(text);
            messageSent = true;
            // A null or empty reply from the callback is replaced by the formatted text.
            return string.IsNullOrEmpty(publishedDetails) ? text : publishedDetails;
        } catch (Exception ex) {
            HardwareRuntimeLog.Write("UI.3D.CC3DPreviewFeedbackFailed", ex.ToString());
            return text;
        } finally {
            lock (_gate) {
                _publishing = false;
                if (messageSent) {
                    _delivered = true;
                }
            }
            if (!messageSent) {
                // Forced, so a failed publish still reaches the fallback even while handoffs are
                // open.
                TryFallback(force: true);
            }
        }
    }

    private void EndHandoff() {
        lock (_gate) {
            _handoffs--;
        }
        TryFallback();
    }

    private void TryFallback(bool force = false) {
        Exception failure;
        lock (_gate) {
            if (_delivered || _publishing || _failure is null || (!force && _handoffs != 0)) {
                return;
            }
            _publishing = true;
            failure = _failure;
        }

        bool fallbackSucceeded = false;
        try {
            // Called outside the lock; if it throws, _delivered stays false, so the next Report,
            // EndHandoff or failed Publish tries again.
            _fallback(failure);
            fallbackSucceeded = true;
        } catch (Exception ex) {
            HardwareRuntimeLog.Write(
                "UI.3D.CC3DPreviewFallbackFailed",
                ex.ToString());
        } finally {
            lock (_gate) {
                _publishing = false;
                if (fallbackSucceeded) {
                    _delivered = true;
                }
            }
        }
    }

    private sealed class Handoff : IDisposable {
        private RotaryPreviewFailureDelivery? _owner;

        internal Handoff(RotaryPreviewFailureDelivery owner) {
            _owner = owner;
        }

        public void Dispose() {
            // Exchange makes Dispose idempotent: only the first call decrements the handoff count.
            RotaryPreviewFailureDelivery? owner = System.Threading.Interlocked.Exchange(ref _owner, null);
            owner?.EndHandoff();
        }
    }
}
