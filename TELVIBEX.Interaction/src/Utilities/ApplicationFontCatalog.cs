/*
 * Builds a catalog of font files grouped by font type by scanning several folders per type. The
 * folders are a per-user folder, resource folders found by walking up from the application base
 * directory, and, for Double, a fixed system fonts folder. DeferredValueCache builds the catalog
 * once on a thread-pool thread and keeps it until Invalidate raises its version, so a build
 * already running does not store its now stale result. DeferredBackgroundValue runs a build in the
 * background, cancels the previous one and publishes only the newest result through a
 * caller-supplied scheduler. DeferredPublicationGate holds back the latest value until it is
 * opened.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Utilities
{
    /// <summary>
    /// Immutable record of one font file found on disk: the name to show, its full path and the
    /// font type it was scanned for.
    /// </summary>
    public sealed class ApplicationFontCatalogEntry
    {
        public ApplicationFontCatalogEntry(string displayName, string fullPath, TextFontType fontType)
        {
            DisplayName = displayName;
            FullPath = fullPath;
            FontType = fontType;
        }

        public string DisplayName { get; }
        public string FullPath { get; }
        public TextFontType FontType { get; }
    }

    public static class ApplicationFontCatalog
    {
        /// <summary>
        /// _Build runs only when the first GetAsync finds nothing cached, and again after each
        /// Invalidate.
        /// </summary>
        private static readonly DeferredValueCache<IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>>> _Cache = new DeferredValueCache<IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>>>(_Build);

        /// <summary>
        /// Raised after the cache has been cleared; the sender is null because the catalog is
        /// static.
        /// </summary>
        public static event EventHandler? Invalidated;

        /// <summary>
        /// Goes up by one on each Invalidate, so a caller can compare a saved value to tell whether
        /// the catalog was reset since it last read it.
        /// </summary>
        public static long Version => _Cache.Version;

        public static Task<IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>>> GetAsync()
        {
            // Returns a completed task when a catalog is cached; otherwise it shares the build
            // already running or starts a new one.
            return _Cache.GetAsync();
        }

        public static bool TryGetCached(out IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>>? catalog)
        {
            // Never starts a build; this returns false until a build has finished without an
            // Invalidate happening during it.
            return _Cache.TryGetValue(out catalog);
        }

        public static void Invalidate()
        {
            // The cache is cleared before the event fires, so a handler that calls GetAsync starts
            // a fresh build instead of getting the old catalog.
            _Cache.Invalidate();
            Invalidated?.Invoke(null, EventArgs.Empty);
        }

        public static string GetUserFontDirectory(TextFontType fontType)
        {
            // Any enum value not listed falls back to the SingleLine folder.
            string subFolder = fontType switch
            {
                TextFontType.Single => "SingleLine",
                TextFontType.Double => "DoubleLine",
                TextFontType.DotMatrix => "DotMatrix",
                _ => "SingleLine"
            };
            // For example, Double maps to LocalApplicationData\TELVIBEX\Fonts\DoubleLine.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELVIBEX", "Fonts", subFolder);
        }

        /// <summary>
        /// Each type's folders are listed in priority order, and _Scan keeps the first file of each
        /// base name, so a font in the user folder hides a same-named one in the resource folders.
        /// The result always has all three keys, even when a list is empty.
        /// </summary>
        private static IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>> _Build()
        {
            IEnumerable<ApplicationFontCatalogEntry> doubleEntries = _Scan(
                new[] { GetUserFontDirectory(TextFontType.Double), @"Source\TELVIBEX.Resources\Cn", @"Resources\Cn", @"C:\Windows\Fonts" },
                new[] { "*.ttf", "*.ttc", "*.otf" },
                TextFontType.Double);

            IEnumerable<ApplicationFontCatalogEntry> singleEntries = _Scan(
                new[] { GetUserFontDirectory(TextFontType.Single), @"Source\TELVIBEX.Resources\CnFonts", @"Resources\CnFonts", @"Source\TELVIBEX.Resources\EnFonts", @"Resources\EnFonts", @"Source\TELVIBEX.Resources\FONT", "FONT" },
                new[] { "*.shx", "*.jsf" },
                TextFontType.Single);

            IEnumerable<ApplicationFontCatalogEntry> dotMatrixEntries = _Scan(
                new[] { GetUserFontDirectory(TextFontType.DotMatrix), @"Resources\DotFonts", @"Source\TELVIBEX.Resources\DotFonts", @"Source\TELVIBEX.Resources\FONT", "FONT" },
                new[] { "*.dmf" },
                TextFontType.DotMatrix);

            return new Dictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>>
            {
                [TextFontType.Double] = _DeduplicateAndSort(doubleEntries),
                [TextFontType.Single] = _DeduplicateAndSort(singleEntries),
                [TextFontType.DotMatrix] = _DeduplicateAndSort(dotMatrixEntries)
            };
        }

        private static System.Collections.Generic.IReadOnlyList<ApplicationFontCatalogEntry> _DeduplicateAndSort(System.Collections.Generic.IEnumerable<ApplicationFontCatalogEntry> source)
        {
            // Groups by file name without extension, ignoring case, and keeps the first entry of
            // each group. Entries that FontPackNaming.HasChineseName reports as Chinese sort
            // first, then by display name in the current culture, ignoring case.
            ApplicationFontCatalogEntry[] chineseFirst = source
                .GroupBy(
                    entry => System.IO.Path.GetFileNameWithoutExtension(entry.FullPath),
                    System.StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(entry => FontPackNaming.HasChineseName(entry.DisplayName) ? 0 : 1)
                .ThenBy(entry => entry.DisplayName, System.StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            return chineseFirst;
        }

        /// <summary>
        /// This is a lazy iterator: the disk is read only when _DeduplicateAndSort enumerates it
        /// inside _Build. seenFileNames spans all folders and patterns, so if a user folder holds
        /// simhei.ttf and Resources\Cn holds SIMHEI.TTF, only the user folder's file is kept.
        /// Within one folder, a.ttf wins over a.otf because the patterns are tried in order.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ApplicationFontCatalogEntry> _Scan(System.Collections.Generic.IEnumerable<string> searchPaths, System.Collections.Generic.IEnumerable<string> patterns, TextFontType fontType)
        {
            var seenFileNames = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string searchPath in searchPaths)
            {
                // Rooted paths are used as given; relative ones are looked for in the base
                // directory and then in each of its parents.
                string? directory = System.IO.Path.IsPathRooted(searchPath)
                    ? searchPath
                    : _FindDirectoryUpwards(System.AppDomain.CurrentDomain.BaseDirectory, searchPath);

                if (string.IsNullOrEmpty(directory) || !System.IO.Directory.Exists(directory))
                {
                    continue;
                }

                foreach (string pattern in patterns)
                {
                    string[] files;
                    // Any error from listing a folder skips only that pattern, and the scan goes
                    // on with the rest.
                    try { files = System.IO.Directory.GetFiles(directory, pattern); }
                    catch { continue; }
                    foreach (string file in files)
                    {
                        if(seenFileNames.Add(System.IO.Path.GetFileNameWithoutExtension(file)))
                        {
                            yield return new ApplicationFontCatalogEntry(
                                FontPackNaming.ResolveDisplayName(file),
                                file,
                                fontType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries the start directory first and then each parent up to the root, returning the
        /// nearest match. For a start of app\bin\Debug and the target Resources\Cn, it checks
        /// app\bin\Debug\Resources\Cn, then app\bin\Resources\Cn, then app\Resources\Cn. It returns
        /// null if none of these exists.
        /// </summary>
        private static string? _FindDirectoryUpwards(string startPath, string targetRelativePath)
        {
            var current = new System.IO.DirectoryInfo(startPath);
            while(current != null)
            {
                string target = System.IO.Path.Combine(current.FullName, targetRelativePath);
                if (System.IO.Directory.Exists(target))
                {
                    return target;
                }
                current = current.Parent;
            }
            return null;
        }
    }

    /// <summary>
    /// Loads a value lazily with at most one load per version. Invalidate raises the version so
    /// that a load started earlier cannot store its result.
    /// </summary>
    internal sealed class DeferredValueCache<T>
    {
        private readonly System.Func<T> _Factory;
        private readonly object _Sync = new object();
        private System.Threading.Tasks.Task<T>? _LoadTask;
        private T? _Value;
        /// <summary>
        /// Kept apart from _Value because default(T) may itself be a valid loaded value.
        /// </summary>
        private bool _HasValue;
        private long _Version;

        internal DeferredValueCache(System.Func<T> factory)
        {
            _Factory = factory ?? throw new System.ArgumentNullException(nameof(factory));
        }

        internal long Version
        {
            get
            {
                lock(_Sync)
                {
                    return _Version;
                }
            }
        }

        internal bool TryGetValue(out T? value)
        {
            lock(_Sync)
            {
                value = _Value;
                return _HasValue;
            }
        }

        internal System.Threading.Tasks.Task<T> GetAsync()
        {
            System.Threading.Tasks.TaskCompletionSource<T> completion;
            long buildVersion;
            lock(_Sync)
            {
                if(_HasValue)
                {
                    return System.Threading.Tasks.Task.FromResult(_Value!);
                }

                if(_LoadTask != null)
                {
                    // Concurrent callers get the same task, so the factory runs once per version
                    // however many callers wait.
                    return _LoadTask;
                }

                // RunContinuationsAsynchronously keeps awaiters' continuations from running on the
                // worker thread inside TrySetResult.
                completion = new System.Threading.Tasks.TaskCompletionSource<T>(
                    System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                _LoadTask = completion.Task;
                // Saved so _BuildValue can tell whether an Invalidate happened while the factory
                // ran.
                buildVersion = _Version;
            }

            // The factory runs outside the lock on the thread pool, so GetAsync returns without
            // waiting for the scan.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => _BuildValue(completion, buildVersion));
            return completion.Task;
        }

        internal void Invalidate()
        {
            lock(_Sync)
            {
                // A load already running still completes its own task for the callers waiting on
                // it, but its value is not cached. Clearing _LoadTask makes the next GetAsync
                // start a new load.
                _Version++;
                _HasValue = false;
                _Value = default;
                _LoadTask = null;
            }
        }

        private void _BuildValue(System.Threading.Tasks.TaskCompletionSource<T> completion, long buildVersion)
        {
            T value;
            try
            {
                value = _Factory();
                lock(_Sync)
                {
                    if(_Version == buildVersion)
                    {
                        _Value = value;
                        _HasValue = true;
                    }
                    // After an Invalidate and a new GetAsync, _LoadTask belongs to the newer load
                    // and must be left as it is.
                    if(ReferenceEquals(_LoadTask, completion.Task))
                    {
                        _LoadTask = null;
                    }
                }
                completion.TrySetResult(value);
            }
            catch(System.Exception ex)
            {
                // Nothing is cached on failure, so the next GetAsync tries the factory again.
                lock(_Sync)
                {
                    if(ReferenceEquals(_LoadTask, completion.Task))
                    {
                        _LoadTask = null;
                    }
                }
                completion.TrySetException(ex);
            }
        }
    }

    /// <summary>
    /// Each ScheduleAsync replaces the previous one: it raises the generation and cancels the older
    /// token, so only the newest build may publish.
    /// </summary>
    internal sealed class DeferredBackgroundValue<T>
    {
        private readonly System.Func<System.Func<System.Threading.CancellationToken, T>, System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> _RunBackground;
        private System.Threading.CancellationTokenSource? _Cancellation;
        private int _Generation;

        /// <summary>
        /// The default runner uses Task.Run with the token, so a token cancelled before the build
        /// starts cancels the task without running it.
        /// </summary>
        public DeferredBackgroundValue()
            : this((build, cancellationToken)
                => System.Threading.Tasks.Task.Run(() => build(cancellationToken), cancellationToken))
        {
        }

        /// <summary>
        /// Lets a different runner be supplied in place of Task.Run.
        /// </summary>
        internal DeferredBackgroundValue(
            System.Func<System.Func<System.Threading.CancellationToken, T>, System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> runBackground)
        {
            System.ArgumentNullException.ThrowIfNull(runBackground);
            _RunBackground = runBackground;
        }

        public System.Threading.Tasks.Task ScheduleAsync(
            System.Func<System.Threading.CancellationToken, T> build,
            System.Action<System.Action> schedulePublication,
            System.Func<bool> canPublish,
            System.Action<T> publish,
            System.Action? publishFailure = null)
        {
            System.ArgumentNullException.ThrowIfNull(build);
            System.ArgumentNullException.ThrowIfNull(schedulePublication);
            System.ArgumentNullException.ThrowIfNull(canPublish);
            System.ArgumentNullException.ThrowIfNull(publish);

            // The captured generation is checked after the build and again when the publication
            // callback runs.
            int generation = System.Threading.Interlocked.Increment(ref _Generation);
            var cancellation = new System.Threading.CancellationTokenSource();
            // Exchange swaps the source atomically, so each replaced source is cancelled by
            // exactly one caller.
            var previous = System.Threading.Interlocked.Exchange(ref _Cancellation, cancellation);
            previous?.Cancel();
            return _ExecuteAsync(generation, cancellation, build, schedulePublication, canPublish, publish, publishFailure);
        }

        public void Cancel()
        {
            // Raising the generation also stops publication of a build that finishes without ever
            // checking its token.
            System.Threading.Interlocked.Increment(ref _Generation);
            var previous = System.Threading.Interlocked.Exchange(ref _Cancellation, null);
            previous?.Cancel();
        }

        private async System.Threading.Tasks.Task _ExecuteAsync(
            int generation,
            System.Threading.CancellationTokenSource cancellation,
            System.Func<System.Threading.CancellationToken, T> build,
            System.Action<System.Action> schedulePublication,
            System.Func<bool> canPublish,
            System.Action<T> publish,
            System.Action? publishFailure)
        {
            T value = default!;
            bool succeeded = false;
            try
            {
                value = await _RunBackground(build, cancellation.Token).ConfigureAwait(false);
                succeeded = true;
            }
            catch(System.OperationCanceledException) when(cancellation.IsCancellationRequested)
            {
                // Only cancellation of this run's own token ends silently. Any other exception
                // leaves succeeded false, which leads to publishFailure.
                return;
            }
            catch
            {
            }
            finally
            {
                // Clears the field only if it still holds this run's source, so a newer run's
                // source is not dropped.
                System.Threading.Interlocked.CompareExchange(ref _Cancellation, null, cancellation);
            }

            // Skips scheduling a result that has already been replaced by a newer run.
            if(generation != System.Threading.Volatile.Read(ref _Generation))
            {
                return;
            }

            try
            {
                // The check is repeated inside the callback because a newer run or Cancel may come
                // between scheduling and running, and canPublish lets the target refuse.
                // Exceptions thrown by schedulePublication itself are swallowed.
                schedulePublication(() =>
                {
                    if(generation != System.Threading.Volatile.Read(ref _Generation) || !canPublish())
                    {
                        return;
                    }
                    if(succeeded)
                    {
                        publish(value);
                    }
                    else
                    {
                        publishFailure?.Invoke();
                    }
                });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds at most one pending value while closed; a newer value replaces an older one. It uses
    /// no locking.
    /// </summary>
    internal sealed class DeferredPublicationGate<T>
    {
        private bool _IsOpen;
        private bool _HasPendingValue;
        private T? _PendingValue;

        public bool IsOpen => _IsOpen;

        /// <summary>
        /// Closes the gate and drops any pending value without publishing it.
        /// </summary>
        public void Reset()
        {
            _IsOpen = false;
            _HasPendingValue = false;
            _PendingValue = default;
        }

        public void Queue(T value, System.Action<T> publish)
        {
            System.ArgumentNullException.ThrowIfNull(publish);
            if(!_IsOpen)
            {
                // Queueing A and then B while closed leaves only B to be published by Open.
                _PendingValue = value;
                _HasPendingValue = true;
                return;
            }

            publish(value);
        }

        public void Open(System.Action<T> publish)
        {
            System.ArgumentNullException.ThrowIfNull(publish);
            // The gate is marked open before publishing, so a Queue call made inside publish goes
            // straight through. The pending slot is emptied first, so that value cannot be
            // published twice.
            _IsOpen = true;
            if(!_HasPendingValue)
            {
                return;
            }

            T value = _PendingValue!;
            _PendingValue = default;
            _HasPendingValue = false;
            publish(value);
        }
    }
}
