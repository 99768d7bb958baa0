/*
 * Keeps per-board configuration profiles in local settings, looked up case-insensitively by an
 * identity string, and records which configuration was last applied to each hardware service. A
 * profile first stored under a device path moves to the board's serial identity once a serial is
 * known. Settings are copied through a serialize-and-deserialize round trip on the way into and
 * out of the store, so callers normally share no instances with it. A separate queue runs
 * configuration applies one at a time per service: a newer generation cancels the older apply and
 * then waits for it, while an identical request joins the one already running.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Window;

internal static class BoardConfigProfileStore
{
	internal const string SettingsKey = "BoardConfigProfiles";
	private static readonly object AppliedGate = new();
	/// <summary>
	/// Keyed by service instance without keeping the service alive; each value holds a snapshot and
	/// the revision it was given.
	/// </summary>
	private static readonly ConditionalWeakTable<ILaserHardwareService, AppliedConfiguration> Applied = new();
	/// <summary>
	/// Process-wide counter changed only under AppliedGate, so revisions rise across all services
	/// and an old revision never matches again.
	/// </summary>
	private static long _appliedRevision;

	private sealed record AppliedConfiguration(ConfigParametersSettings Settings, long Revision);

	/// <summary>
	/// Replaces any earlier record for the service with a fresh copy and the next revision; Remove
	/// comes first because Add throws for a key already present.
	/// </summary>
	internal static void RecordAppliedConfiguration(
		ILaserHardwareService service,
		ConfigParametersSettings settings)
	{
		lock (AppliedGate)
		{
			Applied.Remove(service);
			var snapshot = Clone(settings)
				?? throw new InvalidOperationException("Cannot snapshot the applied board configuration.");
			Applied.Add(
				service,
				new AppliedConfiguration(snapshot, ++_appliedRevision));
		}
	}

	/// <summary>
	/// Returns a copy the caller may edit freely, plus the revision to pass to
	/// IsAppliedConfigurationCurrent later. Returns false for a null board, a service with no
	/// record, or a copy that comes out null.
	/// </summary>
	internal static bool TryGetAppliedConfiguration(
		LaserBoardConnection board,
		out ConfigParametersSettings settings,
		out long revision)
	{
		lock (AppliedGate)
		{
			settings = null;
			revision = 0;
			if (board == null || !Applied.TryGetValue(board.Service, out var applied))
				return false;
			settings = Clone(applied.Settings);
			revision = applied.Revision;
			return settings != null;
		}
	}

	/// <summary>
	/// True only while no later RecordAppliedConfiguration for the same service has raised the
	/// revision.
	/// </summary>
	internal static bool IsAppliedConfigurationCurrent(LaserBoardConnection board, long revision)
	{
		lock (AppliedGate)
		{
			return board != null
				&& Applied.TryGetValue(board.Service, out var applied)
				&& applied.Revision == revision;
		}
	}

	/// <summary>
	/// Without a board, returns a copy of the fallback. Otherwise it migrates any path profile,
	/// creates a profile seeded from the fallback if none exists, and writes the store only when
	/// one of those steps changed it.
	/// </summary>
	public static ConfigParametersSettings LoadOrCreate(LaserBoardConnection board, ConfigParametersSettings fallback)
	{
		if (board is null)
			return Clone(fallback) ?? new ConfigParametersSettings();

		var store = LoadStore();
		var changed = MigratePathIdentity(store, board);
		var key = board.StableId;
		var entry = store.Profiles.FirstOrDefault(item => SameId(item.StableId, key));
		if (entry is null)
		{
			entry = new BoardConfigProfileEntry
			{
				StableId = key,
				Settings = Clone(fallback) ?? new ConfigParametersSettings(),
			};
			store.Profiles.Add(entry);
			changed = true;
		}

		if (changed)
			SaveStore(store);
		return Clone(entry.Settings) ?? new ConfigParametersSettings();
	}

	/// <summary>
	/// Unlike LoadOrCreate, returns null for a board with no serial and never creates or saves a
	/// profile.
	/// </summary>
	internal static ConfigParametersSettings LoadExisting(LaserBoardConnection board)
	{
		if (board is null || string.IsNullOrWhiteSpace(board.SerialNumber))
			return null;
		return Clone(LoadStore().Profiles.FirstOrDefault(
			item => SameId(item.StableId, board.StableId))?.Settings);
	}

	internal static ConfigParametersSettings LoadExistingForStableId(string stableId)
	{
		return string.IsNullOrWhiteSpace(stableId)
			? null
			: Clone(LoadStore().Profiles.FirstOrDefault(
				item => SameId(item.StableId, stableId))?.Settings);
	}

	public static void Save(LaserBoardConnection board, ConfigParametersSettings settings)
	{
		if (board is null || settings is null) return;
		SaveStore(PrepareSave(LoadStore(), board, settings));
	}

	/// <summary>
	/// Works on a deep copy of source, so the caller's store stays untouched until it saves the
	/// result; path-to-serial migration runs before the entry lookup.
	/// </summary>
	internal static BoardConfigProfileSettings PrepareSave(
		BoardConfigProfileSettings source,
		LaserBoardConnection board,
		ConfigParametersSettings settings)
	{
		ArgumentNullException.ThrowIfNull(board);
		ArgumentNullException.ThrowIfNull(settings);
		var serializationContext = new SerializationContext();
		var store = source == null
			? new BoardConfigProfileSettings()
			: Serializer.Deserialize<BoardConfigProfileSettings>(
				Serializer.Serialize(source, serializationContext),
				serializationContext);
		store.Profiles ??= [];
		store.Profiles.RemoveAll(item => item == null);
		MigratePathIdentity(store, board);
		var key = board.StableId;
		var entry = store.Profiles.FirstOrDefault(item => SameId(item.StableId, key));
		if (entry is null)
		{
			entry = new BoardConfigProfileEntry { StableId = key };
			store.Profiles.Add(entry);
		}

		// If the copy fails, the caller's own instance is stored.
		entry.Settings = Clone(settings) ?? settings;
		return store;
	}

	/// <summary>
	/// Same as PrepareSave but for a known identity: no migration, and a failed copy throws instead
	/// of storing the caller's instance.
	/// </summary>
	internal static BoardConfigProfileSettings PrepareSaveForStableId(
		BoardConfigProfileSettings source,
		string stableId,
		ConfigParametersSettings settings)
	{
		if (string.IsNullOrWhiteSpace(stableId))
			throw new ArgumentException("A board profile identity is required.", nameof(stableId));
		ArgumentNullException.ThrowIfNull(settings);

		var serializationContext = new SerializationContext();
		var store = source == null
			? new BoardConfigProfileSettings()
			: Serializer.Deserialize<BoardConfigProfileSettings>(
				Serializer.Serialize(source, serializationContext),
				serializationContext);
		store.Profiles ??= [];
		store.Profiles.RemoveAll(item => item == null);

		var entry = store.Profiles.FirstOrDefault(item => SameId(item.StableId, stableId));
		if (entry is null)
		{
			entry = new BoardConfigProfileEntry { StableId = stableId };
			store.Profiles.Add(entry);
		}

		entry.Settings = Clone(settings)
			?? throw new InvalidOperationException("Cannot snapshot board parameters.");
		return store;
	}

	// Keep the saved values of a serial-identified board under its durable SN
	// and remove the temporary path profile.  If the SN profile already exists,
	// it remains the preferred identity and the duplicate path profile is discarded.
	public static void MigrateIdentity(LaserBoardConnection board)
	{
		if (board is null || string.IsNullOrWhiteSpace(board.SerialNumber)) return;
		var store = LoadStore();
		if (MigratePathIdentity(store, board)) SaveStore(store);
	}

	/// <summary>
	/// Example: serial " ab12 " with a path profile and no "SN:AB12" entry renames the path entry
	/// to "SN:AB12"; if both exist, the path entry is dropped. Returns true whenever a path entry
	/// was found, telling the caller to save.
	/// </summary>
	private static bool MigratePathIdentity(BoardConfigProfileSettings store, LaserBoardConnection board)
	{
		if (string.IsNullOrWhiteSpace(board.SerialNumber)) return false;
		var snId = "SN:" + board.SerialNumber.Trim().ToUpperInvariant();
		var pathId = PathId(board.DevicePath);
		var snEntry = store.Profiles.FirstOrDefault(item => SameId(item.StableId, snId));
		var pathEntry = store.Profiles.FirstOrDefault(item => SameId(item.StableId, pathId));
		if (pathEntry is null) return false;
		if (snEntry is null)
			pathEntry.StableId = snId;
		else
			store.Profiles.Remove(pathEntry);
		return true;
	}

	private static BoardConfigProfileSettings LoadStore()
	{
		// With no current context this yields an empty store, and SaveStore then does nothing.
		var store = AppContext.Current?.LoadLocalSettings<BoardConfigProfileSettings>(SettingsKey)
			?? new BoardConfigProfileSettings();
		store.Profiles ??= [];
		store.Profiles.RemoveAll(item => item == null);
		return store;
	}
	private static void SaveStore(BoardConfigProfileSettings store)
		=> AppContext.Current?.SaveLocalSettings(SettingsKey, store);
	private static string PathId(string path) => "PATH:" + (path ?? string.Empty).ToUpperInvariant();
	private static bool SameId(string left, string right)
		=> string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Returns null when serialization yields empty text; callers then fall back to a new instance
	/// or throw.
	/// </summary>
	private static ConfigParametersSettings Clone(ConfigParametersSettings source)
	{
		if (source is null) return null;
		var serializationContext = new SerializationContext();
		var text = Serializer.Serialize(source, serializationContext);
		return text.IsNullOrEmpty()
			? null
			: Serializer.Deserialize<ConfigParametersSettings>(Serializer.Format(text), serializationContext);
	}
}

/// <summary>
/// Runs configuration applies one at a time per service object, keeping a single current entry for
/// each service.
/// </summary>
internal sealed class BoardConfigurationApplyQueue
{
	private readonly ConditionalWeakTable<object, ServiceState> _services = [];

	internal Task EnqueueAsync(
		object service,
		long generation,
		string configuration,
		Func<CancellationToken, Task> apply,
		CancellationToken cancellationToken = default,
		Action publishSettings = null)
	{
		ArgumentNullException.ThrowIfNull(service);
		ArgumentNullException.ThrowIfNull(configuration);
		ArgumentNullException.ThrowIfNull(apply);
		cancellationToken.ThrowIfCancellationRequested();

		var state = _services.GetValue(service, _ => new ServiceState());
		Entry owned;
		Entry current;
		Entry displaced = null;
		lock (state.Gate)
		{
			current = state.Current;
			// A request older than the current one is returned as canceled, so a late caller
			// cannot overwrite a newer configuration.
			if (current is not null && generation < current.Generation)
				return Task.FromCanceled(new CancellationToken(canceled: true));
			// A new entry starts unless the current one has the same generation and text, is still
			// running and is not canceled; otherwise the caller just observes the running one.
			if (current is null ||
				current.Generation != generation ||
				!string.Equals(current.Configuration, configuration, StringComparison.Ordinal) ||
				current.Completion.IsCompleted ||
				current.CancellationRequested)
			{
				// publishSettings runs only when a new apply is started, and inside the lock.
				publishSettings?.Invoke();
				displaced = current;
				current = new Entry(generation, configuration);
				state.Current = current;
				owned = current;
				Task predecessor = displaced?.Completion;
				owned.Completion = Task.Run(async () =>
				{
					try
					{
						// Waiting for the displaced apply keeps two applies from overlapping on
						// one service; its failure or cancellation is ignored.
						if (predecessor is not null)
						{
							try
							{
								await predecessor.ConfigureAwait(false);
							}
							catch
							{
							}
						}
						owned.Cancellation.Token.ThrowIfCancellationRequested();
						await apply(owned.Cancellation.Token).ConfigureAwait(false);
						// A cancel that arrives during apply still ends the task as canceled.
						owned.Cancellation.Token.ThrowIfCancellationRequested();
					}
					finally
					{
						await owned.FinishAsync().ConfigureAwait(false);
					}
				});
			}
		}

		// Canceled outside the lock, once the new entry is already in place.
		displaced?.Cancel();
		return ObserveAsync(current, cancellationToken);
	}
	/// <summary>
	/// Canceling the caller's token cancels the shared entry, which also affects every other caller
	/// observing it; the check after the await reports cancellation even if the apply completed.
	/// </summary>
	private static async Task ObserveAsync(Entry entry, CancellationToken cancellationToken)
	{
		using var registration = cancellationToken.Register(entry.Cancel);
		await entry.Completion.ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
	}

	private sealed class ServiceState
	{
		internal readonly object Gate = new();
		internal Entry Current;
	}

	private sealed class Entry
	{
		internal readonly long Generation;
		internal readonly string Configuration;
		internal readonly CancellationTokenSource Cancellation = new();
		internal Task Completion;
		private readonly object _cancelGate = new();
		private Task _cancelCompletion;
		private bool _finished;
		private bool _cancelRequested;

		internal Entry(long generation, string configuration)
		{
			Generation = generation;
			Configuration = configuration;
		}

		internal bool CancellationRequested => Volatile.Read(ref _cancelRequested);
		internal void Cancel()
		{
			lock (_cancelGate)
			{
				// Once finished, the token source may already be disposed, so cancel must not
				// touch it.
				if (_finished || _cancelRequested) return;
				Volatile.Write(ref _cancelRequested, true);
				_cancelCompletion = Cancellation.CancelAsync();
			}
		}

		/// <summary>
		/// Marks the entry finished under the gate, then waits for any pending CancelAsync before
		/// disposing, so disposal never overlaps a running cancel.
		/// </summary>
		internal async Task FinishAsync()
		{
			var cancelCompletion = default(Task);
			lock (_cancelGate)
			{
				_finished = true;
				cancelCompletion = _cancelCompletion ?? Task.CompletedTask;
			}

			try
			{
				await cancelCompletion.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				HardwareRuntimeLog.Write("LORBEVO.BoardProfile.CancelFailed", exception: ex);
			}
			finally
			{
				Cancellation.Dispose();
			}
		}
	}
}
