using System;
using System.Collections.Generic;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core;

/// <summary>
/// Edge-detected external digital input dispatcher
/// </summary>
/// <remarks>
/// This class is independent of the actual motion implementation.
/// The caller provides the current input snapshot.
/// </remarks>
public class ExternalIoWatcher
{
    private readonly List<Registration> _registrations = new List<Registration>();

    /// <summary>
    /// One registered external input
    /// </summary>
    private class Registration
    {
        public int IoIndex;
        public Action Action;
        public bool Repeat;
        public bool WasActive;
    }

    /// <summary>
    /// Register one external input action
    /// </summary>
    /// <param name="ioIndex">Configured digital input index. Zero or negative values mean disabled.</param>
    /// <param name="action">Pipeline-start action</param>
    /// <param name="repeatWhilePressed">True to invoke on every active poll, not only on the inactive-to-active transition</param>
    public void Register(int ioIndex, Action action, bool repeatWhilePressed)
    {
        // A zero or negative index, or a null action, is dropped without error, so Poll never sees
        // it.
        if (ioIndex <= 0 || action == null)
            return;

        _registrations.Add(new Registration
        {
            IoIndex = ioIndex,
            Action = action,
            Repeat = repeatWhilePressed
        });
    }

    /// <summary>
    /// Remove every registration
    /// </summary>
    public void Clear()
    {
        _registrations.Clear();
    }

    /// <summary>
    /// Poll the current external-input snapshot and invoke due actions
    /// </summary>
    /// <param name="source">Provider of the current frame's digital input state</param>
    public void Poll(IDigitalInputProvider source)
    {
        // With no source, every WasActive flag keeps its previous value, so the next real poll
        // still detects edges correctly.
        if (source == null) return;

        // Actions must not call Register or Clear, because changing the list during this loop
        // makes the enumerator throw out of Poll.
        foreach (Registration registration in _registrations)
        {
            bool isActive = source.IsDigitalInputActive(registration.IoIndex);

            // Without Repeat, an action runs only on the poll where the input goes from inactive
            // to active.
            if (isActive && (registration.Repeat || !registration.WasActive))
            {
                // A throwing action is reported and skipped, so the remaining registrations are
                // still polled.
                try
                {
                    registration.Action();
                }
                catch (Exception ex)
                {
                    Messages.Warning(string.Format(Tr.T("Core_ExternalIoActionException"),
                        registration.IoIndex, ex.Message));
                }
            }

            // This is updated even when the action threw or was not due, so a held input does not
            // fire again.
            registration.WasActive = isActive;
        }
    }
}
