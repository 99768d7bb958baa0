/*
 * Refreshes a dynamic-text shape either periodically or on demand. A positive interval runs a
 * DispatcherTimer at Render priority, while null, zero or a negative interval stops it. Each tick
 * calls the owner's invalidate callback and then queues a workspace redraw. The redraw is found by
 * reflection through InteractiveContext.Current.WorkspaceController.Invalidate, and any failure
 * there is swallowed. Dispose stops the timer and drops the callback.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace TELVIBEX.Core.Shapes
{
    public class DynamicTextController : IDisposable
    {
        private DispatcherTimer? _Timer;
        private Action? _InvalidateCallback;
        private TimeSpan? _Interval;

        public DynamicTextController(Action invalidateShape)
        {
            _InvalidateCallback = invalidateShape;
        }

        /// <summary>
        /// The public overload always performs one immediate tick after applying the interval.
        /// </summary>
        public void SetUpdateInterval(TimeSpan? interval) => SetUpdateInterval(interval, true);

        internal void SetUpdateInterval(TimeSpan? interval, bool updateNow)
        {
            _Interval = interval;

            if (_Interval.HasValue && _Interval.Value > TimeSpan.Zero)
                Start(_Interval.Value);
            else
                Stop();

            if (updateNow)
                TickOnce();
        }

        public void TickOnce()
        {
            try
            {
                _InvalidateCallback?.Invoke();

                // Runs after the callback so the queued redraw sees the invalidated shape.
                FastForceRedraw();
            }
            catch
            {
                // Динамический текст не должен валить сцену
            }
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            TickOnce();
        }

        private void Start(TimeSpan interval)
        {
            // An existing timer is reused with only its interval changed, so Tick is never
            // subscribed twice.
            if (_Timer != null)
            {
                if (_Timer.Interval != interval)
                    _Timer.Interval = interval;
                return;
            }

            // A DispatcherTimer binds to the dispatcher of the thread that creates it, so starting
            // should happen on the UI thread.
            _Timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = interval
            };

            _Timer.Tick += OnTimerTick;
            _Timer.Start();
        }

        private void Stop()
        {
            if (_Timer != null)
            {
                _Timer.Stop();
                // The handler is detached and the reference cleared, so a later Start builds a
                // fresh timer.
                _Timer.Tick -= OnTimerTick;
                _Timer = null;
            }
        }

        private void FastForceRedraw()
        {
            try
            {
                // Неблокирующий запуск перерисовки.
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // The type is looked up by assembly and type name at run time. If that
                        // assembly is not loaded, every later step yields null and no redraw
                        // happens.
                        var ic = AppDomain.CurrentDomain
                            .GetAssemblies()
                            .FirstOrDefault(a => a.GetName().Name == "TELVIBEX.Interaction")
                            ?.GetType("TELVIBEX.Interaction.InteractiveContext");

                        var current = ic?.GetProperty("Current")?.GetValue(null);
                        var workspace = ic?.GetProperty("WorkspaceController")?.GetValue(current);

                        // Only a parameterless Invalidate method is matched.
                        workspace?.GetType()
                            .GetMethod("Invalidate", Type.EmptyTypes)
                            ?.Invoke(workspace, null);
                    }
                    catch
                    {
                        // игнорируем, чтобы не завалить UI
                    }
                });
            }
            catch
            {
                // игнорируем, чтобы не завалить UI
            }
        }

        public void Dispose()
        {
            Stop();
            // After disposal, TickOnce still queues a redraw but no longer invokes the callback.
            _InvalidateCallback = null;
        }
    }
}
