/*
 * Writes a set of files as one batch. Each document's bytes are first staged to a pending file
 * beside its target, then the targets are replaced in order. If anything fails, the replacements
 * already applied are undone in reverse order. Existing targets are swapped with File.Replace,
 * which keeps the prior contents as a backup file; new targets are simply moved in. Before each
 * swap the target is compared with what was read during staging, so any change made in the
 * meantime aborts the batch. Backups are deleted afterwards unless one path asks to keep a
 * timestamped .bak, or unless rollback itself fails.
 */
using System.IO;

namespace TELVIBEX.Window;

internal static class SettingsFileBatch
{
    /// <summary>
    /// Per-target state. Applied marks which entries rollback must undo, and WrittenContents is
    /// what rollback expects to find on disk before it restores anything.
    /// </summary>
    private sealed class Replacement
    {
        public string Path = "", Temporary = "", Backup = "";
        public bool Existed, Applied, RetainBackup;
        public byte[] WrittenContents = [];
        public byte[]? OriginalContents;
    }

    /// <summary>
    /// beforeReplace receives the zero-based index just before each target is checked and replaced.
    /// retainBackupForPath must name a target that already exists, or staging throws.
    /// </summary>
    internal static void Commit(IReadOnlyDictionary<string, byte[]> documents, Action<int>? beforeReplace = null, string? retainBackupForPath = null)
    {
        var staged = new List<Replacement>();
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var retainedBackupPath = retainBackupForPath is null ? null : Path.GetFullPath(retainBackupForPath);
        var preserveRecoveryFiles = false;
        var committed = false;
        try
        {
            foreach (var document in documents)
            {
                var path = Path.GetFullPath(document.Key);
                // Paths are compared after full-path normalization and without case, so "a.cfg"
                // and "A.CFG" in the same batch are rejected.
                if (!targets.Add(path)) throw new IOException("Duplicate settings target: " + path);
                if (Directory.Exists(path))
                    throw new IOException("A directory occupies the settings path: " + path);
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("A settings target is redirected: " + path);
                var id = Guid.NewGuid().ToString("N");
                var retainBackup = string.Equals(path, retainedBackupPath, StringComparison.OrdinalIgnoreCase);
                // Only the retained path gets a timestamped .bak that survives a successful
                // commit; every other backup uses a rollback name and is deleted in the finally
                // block.
                var replacement = new Replacement
                {
                    Path = path,
                    Temporary = path + ".pending-" + id,
                    Backup = retainBackup
                        ? path + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "-" + id + ".bak"
                        : path + ".rollback-" + id,
                    Existed = File.Exists(path),
                    RetainBackup = retainBackup,
                    WrittenContents = (byte[])document.Value.Clone()
                };
                if (retainBackup && !replacement.Existed)
                    throw new FileNotFoundException("Cannot back up a missing external CFG.", path);
                replacement.OriginalContents = replacement.Existed ? File.ReadAllBytes(path) : null;
                // The entry is added before its pending file is written, so the finally block also
                // deletes a partly written pending file.
                staged.Add(replacement);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew fails rather than reusing an existing pending file, and flushing to
                // disk happens before any target is touched.
                using var stream = new FileStream(replacement.Temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(replacement.WrittenContents, 0, replacement.WrittenContents.Length);
                stream.Flush(flushToDisk: true);
            }

            for (var index = 0; index < staged.Count; index++)
            {
                var replacement = staged[index];
                beforeReplace?.Invoke(index);
                // Aborts if a directory has appeared, if the target's existence has flipped, or if
                // an existing target has become a reparse point or no longer matches the bytes
                // read during staging.
                if (Directory.Exists(replacement.Path) ||
                    File.Exists(replacement.Path) != replacement.Existed ||
                    replacement.Existed &&
                    ((File.GetAttributes(replacement.Path) & FileAttributes.ReparsePoint) != 0 ||
                     !File.ReadAllBytes(replacement.Path).AsSpan().SequenceEqual(replacement.OriginalContents)))
                    throw new IOException("The settings target changed before replacement: " + replacement.Path);

                // File.Replace moves the old contents into Backup; rollback later moves that
                // backup back over the target.
                if (replacement.Existed) File.Replace(replacement.Temporary, replacement.Path, replacement.Backup);
                else File.Move(replacement.Temporary, replacement.Path);
                replacement.Applied = true;
            }
            committed = true;
        }
        catch (Exception exception)
        {
            var rollbackExceptions = new List<Exception> { exception };
            for (var index = staged.Count - 1; index >= 0; index--)
            {
                var replacement = staged[index];
                if (!replacement.Applied) continue;
                try
                {
                    // If the target no longer holds exactly the bytes this batch wrote, it is left
                    // alone and the mismatch is recorded as a rollback failure.
                    if (!File.Exists(replacement.Path) || !File.ReadAllBytes(replacement.Path).AsSpan().SequenceEqual(replacement.WrittenContents))
                        throw new IOException("The settings target changed concurrently; recovery will not overwrite it: " + replacement.Path);
                    if (replacement.Existed) File.Move(replacement.Backup, replacement.Path, true);
                    else File.Delete(replacement.Path);
                }
                catch (Exception rollbackException) { rollbackExceptions.Add(rollbackException); }
            }
            // More than the one original exception means some rollback step failed. The backups
            // are then kept, and the AggregateException lists the original exception first.
            preserveRecoveryFiles = rollbackExceptions.Count > 1;
            if (preserveRecoveryFiles)
                throw new AggregateException("Settings rollback failed; .rollback / .bak recovery files were retained.", rollbackExceptions);
            throw;
        }
        finally
        {
            foreach (var replacement in staged)
            {
                try { if (File.Exists(replacement.Temporary)) File.Delete(replacement.Temporary); }
                catch { }
                // Example: after a committed batch, only the RetainBackup path keeps its .bak.
                // After a failure that rolled back cleanly, every backup is deleted, including the
                // .bak.
                if (!preserveRecoveryFiles && (!committed || !replacement.RetainBackup))
                    try { if (File.Exists(replacement.Backup)) File.Delete(replacement.Backup); }
                    catch { }
            }
        }
    }
}
