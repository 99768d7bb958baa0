using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELVIBEX.Window;

/// <summary>
/// Keeps the operator accounts in UserAccess.json under the program's local data folder. A save
/// is prepared first (checked and encoded), written by the caller's settings batch, and adopted
/// by CompletePreparedSave once the write has succeeded.
/// </summary>
public static class UserAccessStore
{
    internal const string FileName = "UserAccess.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly object Sync = new();
    private static string? _directory;
    private static UserAccessSettings _current = new();
    private static UserAccessSettings? _pending;

    public static string? FilePath => _directory is null ? null : Path.Combine(_directory, FileName);

    public static UserAccessSettings Current
    {
        get { lock (Sync) return _current.Copy(); }
    }

    /// <summary>
    /// Points the store at its folder and reads it. A missing or unreadable file leaves access
    /// control off.
    /// </summary>
    public static UserAccessSettings Configure(string directory)
    {
        lock (Sync)
        {
            _directory = directory;
            _pending = null;
            _current = Read(FilePath!);
            return _current.Copy();
        }
    }

    private static UserAccessSettings Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new UserAccessSettings();
            return JsonSerializer.Deserialize<UserAccessSettings>(File.ReadAllText(path), JsonOptions)
                ?? new UserAccessSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Trace.TraceError($"User access store {path}: {ex.Message}");
            return new UserAccessSettings();
        }
    }

    /// <summary>
    /// Checks the draft and encodes it for the settings batch. Names must be present and unique
    /// (ignoring case); signing in can only be required when there is an account to sign in
    /// with.
    /// </summary>
    public static (UserAccessSettings Settings, IReadOnlyDictionary<string, byte[]> Files) PrepareSave(
        UserAccessSettings draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var settings = draft.Copy();
        if (settings.Users.Any(user => string.IsNullOrWhiteSpace(user.Name)))
            throw new InvalidOperationException("Every account needs a name.");
        var duplicate = settings.Users.GroupBy(user => user.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
            throw new InvalidOperationException($"The account name '{duplicate.Key}' is used twice.");
        if (settings.RequirePassword && settings.Users.Count == 0)
            throw new InvalidOperationException("Signing in requires at least one account.");
        lock (Sync)
        {
            var path = FilePath ?? throw new InvalidOperationException("No user access store is available.");
            _pending = settings;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, JsonOptions);
            return (settings.Copy(), new Dictionary<string, byte[]> { [path] = bytes });
        }
    }

    public static void CompletePreparedSave()
    {
        lock (Sync)
        {
            if (_pending is null)
                return;
            _current = _pending;
            _pending = null;
        }
    }
}
