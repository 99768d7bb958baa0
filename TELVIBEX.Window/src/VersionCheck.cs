using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Asks the update service whether a newer version exists and raises UpdateAvailable when it
    /// does. The service answers through IVersionCheckRequest as name/value pairs named after
    /// VersionCheckInfo's members. The update service itself is outside this build: its stand-in
    /// (UnavailableUpdateService) answers nothing, so every check ends as failed.
    /// </summary>
    internal static class VersionCheck
    {
        private static int _running;

        internal static IVersionCheckRequest Service { get; set; } = new UnavailableUpdateService();

        internal static bool IsAutoCheckEnabled { get; set; } = true;

        /// <summary>
        /// Raised with the answer when the service reports a newer version.
        /// </summary>
        internal static event EventHandler<VersionCheckInfo>? UpdateAvailable;

        internal static VersionCheckInfo? LastResult { get; private set; }

        /// <summary>
        /// The automatic check: silent, and only one runs at a time.
        /// </summary>
        internal static void BeginCheckForUpdate() => BeginCheckForUpdateNow(null);

        /// <summary>
        /// The check the user asked for: the callback gets the answer and whether the service
        /// answered at all.
        /// </summary>
        internal static void BeginCheckForUpdateNow(Action<VersionCheckInfo?, bool>? completed)
        {
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                completed?.Invoke(LastResult, false);
                return;
            }
            // The answer comes back on the caller's thread (the UI thread for the menu command).
            var context = SynchronizationContext.Current;
            try
            {
                Service.BeginRequest(values =>
                {
                    Interlocked.Exchange(ref _running, 0);
                    var info = Parse(values);
                    void report()
                    {
                        if (info is not null)
                            LastResult = info;
                        completed?.Invoke(info, info is not null);
                        if (info is { UpdateAvailable: true })
                            UpdateAvailable?.Invoke(null, info);
                    }
                    if (context is null)
                        report();
                    else
                        context.Post(_ => report(), null);
                });
            }
            catch
            {
                Interlocked.Exchange(ref _running, 0);
                completed?.Invoke(null, false);
            }
        }

        /// <summary>
        /// Forgets a reported update until the next check finds it again.
        /// </summary>
        internal static void ResetAvailability()
        {
            if (LastResult is not null)
                LastResult.UpdateAvailable = false;
        }

        /// <summary>
        /// Null when the service gave no answer. An update is available when the offered version
        /// is newer than the running one.
        /// </summary>
        internal static VersionCheckInfo? Parse(Dictionary<string, string>? values)
        {
            if (values is null || values.Count == 0)
                return null;
            var info = new VersionCheckInfo
            {
                LocalVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0",
                OnlineCheck = DateTime.Now,
            };
            foreach (var property in typeof(VersionCheckInfo).GetProperties())
            {
                if (property.Name is nameof(VersionCheckInfo.LocalVersion) or nameof(VersionCheckInfo.OnlineCheck) ||
                    !values.TryGetValue(property.Name, out var text))
                    continue;
                object? value = property.PropertyType == typeof(string) ? text
                    : property.PropertyType == typeof(bool) ? bool.TryParse(text, out var b) && b
                    : property.PropertyType == typeof(long) ? long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0L
                    : null;
                if (value is not null)
                    property.SetValue(info, value);
            }
            info.UpdateAvailable = Version.TryParse(info.UpdateVersion, out var offered) &&
                Version.TryParse(info.LocalVersion, out var local) && offered > local;
            info.IsMandatoryUpdate |= info.ForceUpdate;
            return info;
        }

        // Stand-in for the update service, which is outside this build: it answers with no values.
        private sealed class UnavailableUpdateService : IVersionCheckRequest
        {
            public void BeginRequest(Action<Dictionary<string, string>> callback) =>
                ThreadPool.QueueUserWorkItem(_ => callback(new Dictionary<string, string>()));
        }
    }
}
