/*
 * Keeps one crash-recovery snapshot plus a JSON metadata file for each dirty document in a
 * configured directory, both named by the document GUID in 32-digit "N" form. SaveSnapshot writes
 * each file under a unique temporary name and then moves it over the target. FindCandidates lists
 * restorable snapshots and deletes those whose original file changed after the snapshot.
 * TryRestore loads a listed snapshot as an unsaved document with no file path, and the Discard
 * methods remove both files. Every operation on the directory runs under one lock, and all of them
 * do nothing useful until Configure supplies a directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// 无提示恢复保存每个当前脏文档的独立快照。快照只编码已验证的当前可序列化文档；
    /// 保存失败时保留上一份有效快照，脏恢复状态由调用方负责。
    /// </summary>
    public static class CrashRecoveryStore
    {
        /// <summary>
        /// The suffix separates metadata from the ".xd" snapshot that shares the same id prefix.
        /// </summary>
        private const string MetadataSuffix = ".recovery.json";
        /// <summary>
        /// Monitor locks are reentrant, so FindCandidates can call Discard, which takes this lock
        /// again on the same thread.
        /// </summary>
        private static readonly object SyncRoot = new();
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Serialized next to each snapshot. The original file's write time and length recorded at
        /// save time are what FindCandidates compares later.
        /// </summary>
        private sealed class RecoveryMetadata
        {
            public string DocumentId { get; set; }
            public string OriginalFilePath { get; set; }
            /// <summary>
            /// When true, later changes to the original file never discard the snapshot. Only the
            /// internal overload can set it; the public overloads pass false.
            /// </summary>
            public bool PreserveOnOriginalChange { get; set; }
            public DateTimeOffset? OriginalLastWriteTimeUtc { get; set; }
            public long? OriginalFileLength { get; set; }
            public DateTimeOffset SavedAtUtc { get; set; }
        }

        public static string RecoveryDirectory { get; private set; }

        public static void Configure(string recoveryDirectory)
        {
            lock (SyncRoot)
            {
                // A blank value disables recovery. Otherwise the path is stored in full form, so
                // later prefix checks compare absolute paths.
                RecoveryDirectory = string.IsNullOrWhiteSpace(recoveryDirectory)
                    ? null
                    : Path.GetFullPath(recoveryDirectory);
            }
        }

        public static bool SaveSnapshot(Model model)
            => SaveSnapshot(model, out _);

        public static bool SaveSnapshot(Model model, out string error)
            => SaveSnapshot(model, preserveOnOriginalChange: false, out error);

        internal static bool SaveSnapshot(Model model, bool preserveOnOriginalChange, out string error)
        {
            error = string.Empty;
            // A clean document returns false with an empty error, and any snapshot it already has
            // is left in place.
            if (model == null || !model.HasUnsavedChanges)
                return false;

            lock (SyncRoot)
            {
                if (string.IsNullOrWhiteSpace(RecoveryDirectory))
                    return false;

                var documentId = model.Guid.ToString("N");
                var snapshotPath = SnapshotPath(documentId);
                var metadataPath = MetadataPath(documentId);
                // The random suffixes keep concurrent or leftover temporary files apart from each
                // other and from the final names, and these names do not end with either search
                // pattern used by FindCandidates.
                var tempSnapshot = snapshotPath + ".tmp-" + Guid.NewGuid().ToString("N");
                var tempMetadata = metadataPath + ".tmp-" + Guid.NewGuid().ToString("N");
                var originalPath = model.FilePath;
                DateTimeOffset? originalWriteTime = null;
                long? originalLength = null;
                try
                {
                    // Both values stay null when there is no original file or its information
                    // cannot be read.
                    if (!string.IsNullOrWhiteSpace(originalPath) && File.Exists(originalPath))
                    {
                        var info = new FileInfo(originalPath);
                        originalWriteTime = info.LastWriteTimeUtc;
                        originalLength = info.Length;
                    }
                }
                catch
                {
                    // 原文件信息不可读时不阻断快照；候选校验会退回按快照时间比较。
                }

                try
                {
                    Directory.CreateDirectory(RecoveryDirectory);
                    if (!model.WriteRecoveryCopy(tempSnapshot))
                    {
                        error = snapshotPath;
                        return false;
                    }

                    // Overwriting by move replaces the previous snapshot only once a complete new
                    // copy exists, so a failed write leaves the last good snapshot in place.
                    File.Move(tempSnapshot, snapshotPath, overwrite: true);
                    var metadata = new RecoveryMetadata
                    {
                        DocumentId = documentId,
                        OriginalFilePath = originalPath ?? string.Empty,
                        PreserveOnOriginalChange = preserveOnOriginalChange,
                        OriginalLastWriteTimeUtc = originalWriteTime,
                        OriginalFileLength = originalLength,
                        SavedAtUtc = DateTimeOffset.UtcNow
                    };
                    // Metadata is written after the snapshot. If this step fails, the new snapshot
                    // keeps whatever metadata was already there, or none, and a snapshot with no
                    // metadata is still found by the second pass of FindCandidates.
                    File.WriteAllText(tempMetadata, JsonSerializer.Serialize(metadata, JsonOptions));
                    File.Move(tempMetadata, metadataPath, overwrite: true);
                    return true;
                }
                catch (Exception ex)
                {
                    // Only the temporary files are removed; a snapshot that was already moved into
                    // place stays.
                    error = snapshotPath + ": " + ex.Message;
                    TryDelete(tempSnapshot);
                    TryDelete(tempMetadata);
                    return false;
                }
            }
        }

        public static IReadOnlyList<RecoveryCandidate> FindCandidates()
        {
            lock (SyncRoot)
            {
                if (string.IsNullOrWhiteSpace(RecoveryDirectory) || !Directory.Exists(RecoveryDirectory))
                    return Array.Empty<RecoveryCandidate>();

                string[] metadataFiles;
                string[] snapshotFiles;
                try
                {
                    // Both listings are taken up front, and any failure to list yields no
                    // candidates.
                    metadataFiles = Directory.GetFiles(RecoveryDirectory, "*" + MetadataSuffix);
                    snapshotFiles = Directory.GetFiles(RecoveryDirectory, "*.xd");
                }
                catch
                {
                    return Array.Empty<RecoveryCandidate>();
                }

                // Keys ignore case, so the second pass recognizes ids that the first pass already
                // added.
                var candidates = new Dictionary<string, RecoveryCandidate>(StringComparer.OrdinalIgnoreCase);
                foreach (var metadataFile in metadataFiles)
                {
                    try
                    {
                        var metadata = JsonSerializer.Deserialize<RecoveryMetadata>(File.ReadAllText(metadataFile));
                        // Metadata is skipped unless its id is a valid "N" GUID and the file name
                        // is exactly that id plus the suffix, so a renamed or copied metadata file
                        // cannot point at another document's snapshot.
                        if (metadata == null || !Guid.TryParseExact(metadata.DocumentId, "N", out var _) ||
                            !string.Equals(Path.GetFileName(metadataFile), metadata.DocumentId + MetadataSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var snapshotPath = SnapshotPath(metadata.DocumentId);
                        if (!File.Exists(snapshotPath))
                            continue;
                        // The staleness check applies only to snapshots that are not marked to be
                        // preserved.
                        if (!metadata.PreserveOnOriginalChange && OriginalWasSavedAfterSnapshot(metadata, snapshotPath))
                        {
                            // 原文件已由当前应用保存，或已被外部修改；删除过期快照。
                            Discard(metadata.DocumentId);
                            continue;
                        }

                        // A SavedAtUtc missing from the JSON deserializes as default, and the
                        // snapshot's file time is used instead.
                        var savedAt = metadata.SavedAtUtc == default
                            ? new DateTimeOffset(File.GetLastWriteTimeUtc(snapshotPath))
                            : metadata.SavedAtUtc;
                        candidates[metadata.DocumentId] = new RecoveryCandidate(
                            metadata.DocumentId,
                            snapshotPath,
                            metadata.OriginalFilePath ?? string.Empty,
                            savedAt);
                    }
                    catch
                    {
                        // 单个损坏元数据不能阻止启动。
                    }
                }

                // 快照已经落盘但元数据没有写入时，仍应让下一次启动发现这个快照。
                foreach (var snapshotFile in snapshotFiles)
                {
                    try
                    {
                        var documentId = Path.GetFileNameWithoutExtension(snapshotFile);
                        // The existence check is repeated because the first pass may already have
                        // discarded this snapshot. Snapshots with missing or rejected metadata
                        // land here with an empty original path and their file time.
                        if (!File.Exists(snapshotFile) || !Guid.TryParseExact(documentId, "N", out var _) ||
                            candidates.ContainsKey(documentId))
                        {
                            continue;
                        }
                        candidates[documentId] = new RecoveryCandidate(
                            documentId,
                            snapshotFile,
                            string.Empty,
                            new DateTimeOffset(File.GetLastWriteTimeUtc(snapshotFile)));
                    }
                    catch
                    {
                        // 忽略单个不可读快照；其它有效候选仍然可用。
                    }
                }

                // Newest snapshots come first.
                return candidates.Values.OrderByDescending(candidate => candidate.SavedAtUtc).ToArray();
            }
        }

        public static bool TryRestore(RecoveryCandidate candidate, out Model model, out string error)
        {
            model = null;
            error = string.Empty;
            lock (SyncRoot)
            {
                // IsOwnedSnapshot requires the candidate's path to be exactly the path this store
                // computes for its id.
                if (candidate == null || !IsOwnedSnapshot(candidate))
                {
                    error = "Invalid recovery snapshot path.";
                    return false;
                }

                try
                {
                    var context = new SerializationContext(SerializationScope.Full);
                    model = Model.CreateFromFile(candidate.SnapshotPath, context);
                    if (model == null)
                    {
                        // The first collected error is preferred, with the overall result as the
                        // message when no error was recorded.
                        error = context.Errors.FirstOrDefault() ?? context.Result.ToString();
                        return false;
                    }

                    // 恢复后的工作记录必须始终要求用户显式 Save As，不能把临时快照作为原文件保存。
                    model.FilePath = null;
                    model.MarkAsUnsaved();
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    model = null;
                    return false;
                }
            }
        }

        public static void DiscardSnapshot(Model model)
        {
            if (model != null)
                Discard(model.Guid.ToString("N"));
        }

        public static void DiscardSnapshots(IEnumerable<Model> models)
        {
            if (models == null)
                return;
            // Null entries are dropped and a repeated model is discarded only once.
            foreach (var model in models.Where(model => model != null).Distinct())
                DiscardSnapshot(model);
        }

        public static void Discard(RecoveryCandidate candidate)
        {
            if (candidate != null)
                Discard(candidate.DocumentId);
        }

        private static void Discard(string documentId)
        {
            // A non-GUID id returns before any path is built, so the id can never add separators
            // or ".." to the path.
            if (!Guid.TryParseExact(documentId, "N", out var _))
                return;

            lock (SyncRoot)
            {
                if (string.IsNullOrWhiteSpace(RecoveryDirectory))
                    return;

                TryDelete(SnapshotPath(documentId));
                TryDelete(MetadataPath(documentId));
            }
        }

        private static string SnapshotPath(string documentId)
            => Path.Combine(RecoveryDirectory, documentId + ".xd");

        private static string MetadataPath(string documentId)
            => Path.Combine(RecoveryDirectory, documentId + MetadataSuffix);

        private static bool OriginalWasSavedAfterSnapshot(RecoveryMetadata metadata, string snapshotPath)
        {
            // A snapshot with no recorded original, or whose original no longer exists, is never
            // stale.
            if (metadata == null || string.IsNullOrWhiteSpace(metadata.OriginalFilePath) || !File.Exists(metadata.OriginalFilePath))
                return false;

            var info = new FileInfo(metadata.OriginalFilePath);
            if (metadata.OriginalLastWriteTimeUtc.HasValue)
            {
                // Example: a recorded length of 500 against a current length of 520 marks the
                // snapshot stale even when the write time is unchanged. Without a recorded time,
                // the original counts as saved after the snapshot if it is not older than the
                // snapshot file.
                return info.LastWriteTimeUtc > metadata.OriginalLastWriteTimeUtc.Value.UtcDateTime ||
                    (metadata.OriginalFileLength.HasValue && info.Length != metadata.OriginalFileLength.Value);
            }

            return info.LastWriteTimeUtc >= File.GetLastWriteTimeUtc(snapshotPath);
        }

        private static bool IsOwnedSnapshot(RecoveryCandidate candidate)
        {
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.SnapshotPath) ||
                string.IsNullOrWhiteSpace(RecoveryDirectory) ||
                !Guid.TryParseExact(candidate.DocumentId, "N", out var _))
            {
                return false;
            }

            try
            {
                // The trailing separator stops a sibling directory such as "Recovery2" from
                // passing the prefix test for "Recovery".
                var directory = Path.GetFullPath(RecoveryDirectory).TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(candidate.SnapshotPath);
                var expected = Path.GetFullPath(SnapshotPath(candidate.DocumentId));
                // All three checks must hold, and any failure to resolve a path returns false.
                return full.StartsWith(directory, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(full, expected, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetExtension(full), ".xd", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // 清理失败不影响主流程；后续启动会重新校验候选。
            }
        }
    }

    /// <summary>
    /// Immutable description of one restorable snapshot. OriginalFilePath is empty when the
    /// snapshot had no readable metadata.
    /// </summary>
    public sealed class RecoveryCandidate
    {
        public string DocumentId { get; }
        public string SnapshotPath { get; }
        public string OriginalFilePath { get; }
        public DateTimeOffset SavedAtUtc { get; }

        public RecoveryCandidate(string documentId, string snapshotPath, string originalFilePath, DateTimeOffset savedAtUtc)
        {
            DocumentId = documentId;
            SnapshotPath = snapshotPath;
            OriginalFilePath = originalFilePath;
            SavedAtUtc = savedAtUtc;
        }
    }
}
