/*
 * Turns hardware messages into user-visible notices. Notify moves work onto the UI dispatcher.
 * NotifyCore then logs the message, translates it for display, publishes operation feedback and
 * shows a message chosen by level. RequireDeviceReady gates menu or button operations: it returns
 * true for a ready board. Otherwise it reports either the DB25 stop interlock or a generic
 * not-ready failure, through failureHandler when one is given and through Notify when not, and
 * returns false.
 */
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;
using System.Windows;
using System.Windows.Threading;
using LaserLocalization = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Window;

/// <summary>
/// 集中处理硬件日志级别与用户可见通知的映射。
/// </summary>
public static class HardwareNotification
{
    public static void Notify(string message, HardwareEventLevel level, System.Windows.Window? owner = null, string? title = null)
    {
        // Blank messages are dropped before any logging.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var app = System.Windows.Application.Current;
        // Calls from other threads are queued at Background priority and return before anything is
        // shown. With no Application, the call runs on the caller's thread.
        if (app is not null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(() => NotifyCore(message, level, owner, title), DispatcherPriority.Background);
            return;
        }

        NotifyCore(message, level, owner, title);
    }

    private static void NotifyCore(string message, HardwareEventLevel level,
                                   System.Windows.Window? owner, string? title)
    {
        try
        {
            // A missing owner falls back to the main window for the log entry.
            owner ??= System.Windows.Application.Current?.MainWindow;
            HardwareRuntimeLog.Write("UI.HardwareNotification", message, new Dictionary<string, object?>
            {
                ["level"] = level,
                ["title"] = title ?? "<default>",
                ["owner"] = owner?.GetType().Name ?? "<none>",
            });
            // Translate only while presenting: the persisted/event message
            // remains stable for non-Chinese sessions and diagnostics.
            var presented = OperatorErrorText.ForDisplay(message);
            // Every level except Success is published as a problem.
            MarkingOperationFeedback.Publish(presented, level != HardwareEventLevel.Success);
            // DataRefresh is shown as a warning. Levels not listed get only the log entry and the
            // published feedback.
            switch (level)
            {
                case HardwareEventLevel.Success:
                    Messages.Info(presented);
                    break;
                case HardwareEventLevel.Warning:
                case HardwareEventLevel.DataRefresh:
                    Messages.Warning(presented);
                    break;
                case HardwareEventLevel.Failure:
                    Messages.Error(presented);
                    break;
            }
        }
        catch (Exception ex)
        {
            // 通知失败只记录日志，不影响硬件逻辑。
            System.Diagnostics.Debug.WriteLine($"[HardwareNotification] 通知发送失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Verifies a board before starting an operation driven from a menu/button.
    /// A latched DB25 stop interlock or a board that is not ready reports a failure.
    /// </summary>
    public static bool RequireDeviceReady(ILaserHardwareService? svc,
                                          System.Windows.Window? owner = null,
                                          Action<string>? failureHandler = null)
    {
        if (LaserHardwareServiceFactory.IsServiceReadyForMarking(svc))
        {
            return true;
        }

        // Reached only when the board isn't ready for marking; a latched interlock gets its own
        // message instead of the generic one.
        if (svc is not null && svc.IsDb25StopInterlockLatched)
        {
            // SOLROVIA boards report the interlock only while their digital input state is valid;
            // otherwise they fall through to the generic not-ready failure. Other boards report it
            // whenever it is latched.
            if (svc is not TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService solrovia
                || solrovia.IsDigitalInputStateValid)
            {
                // The handler receives the interlock text. Notify, at Warning level with its own
                // title, runs only when no handler was given.
                failureHandler?.Invoke(LaserLocalization.T("Laser_Db25StopLocked"));
                const string stopTitle = "Laser_Db25StopTitle";
                if (failureHandler is null)
                {
                    Notify(LaserLocalization.T("Laser_Db25StopLocked"),
                        HardwareEventLevel.Warning, owner, LaserLocalization.T(stopTitle));
                }
                return false;
            }
        }

        // Generic not-ready path, reported at Failure level when no handler takes it.
        const string title = "HW_BoardNotReadyTitle";
        if (failureHandler is not null)
        {
            failureHandler(LaserLocalization.T("HW_BoardNotReadyBody"));
        }
        else
        {
            Notify(LaserLocalization.T("HW_BoardNotReadyBody"), HardwareEventLevel.Failure,
                owner, LaserLocalization.T(title));
        }
        return false;
    }
}
