/*
 * Keeps rotary-follow drafts per open document in memory, backed by a JSON file. Load returns a
 * document's cached draft; otherwise it copies a per-path baseline, read from disk once and
 * falling back to built-in values, and caches that copy for the document. With no document, Load
 * reads the disk directly. Save updates the document's cached copy, then writes the file through a
 * temporary file that is moved into place.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Window
{
    internal static class RotaryFollowDraftStore
    {
        /// <summary>
        /// 本机配置根目录下的 <c>rotary_follow_mark.json</c>。
        /// </summary>
        internal static string DefaultPath => Path.Combine(ExtensionAxisConfigPaths.ConfigRootDirectory, "rotary_follow_mark.json");

        /// <summary>
        /// Entries are keyed by document object identity and disappear when the document is
        /// garbage-collected, so nothing has to remove them.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Holder> Documents = new();
        /// <summary>
        /// Keyed by full path and compared case-insensitively, so "a.json" and "A.JSON" share one
        /// baseline.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Holder> SessionDefaults = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>读取草稿；同一文档会话不重读磁盘。</summary>
        internal static RotaryFollowDraft? Load(object? document, string? path = null)
        {
            if (document is not null && Documents.TryGetValue(document, out Holder? cached))
                return cached.Value;

            path ??= DefaultPath;
            if (document is null)
                return ReadDisk(path);

            var baseline = Baseline(path);
            // The `with { }` gives each document its own copy, so edits to one document never
            // reach the shared baseline.
            return Documents.GetValue(document, _ => new Holder { Value = baseline with { } }).Value;
        }

        private static RotaryFollowDraft Baseline(string path)
        {
            // 启动快照：每个路径只读一次磁盘，之后新打开的文档都沿用这份基线
            return SessionDefaults.GetOrAdd(Path.GetFullPath(path),
                p => new Holder { Value = ReadDisk(p) ?? new RotaryFollowDraft("40", "6", "0", true) }).Value!;
        }

        private static RotaryFollowDraft? ReadDisk(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                const int cap = 32 * 1024;
                // A file larger than 32 KiB (32768 bytes) is treated like a missing file.
                if (new FileInfo(path).Length > cap)
                    return null;
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<RotaryFollowDraft>(json);
            }
            catch (Exception)
            {
                // Any read or parse failure yields null, and Baseline then uses the built-in
                // defaults.
                return null;
            }
        }

        internal static bool Save(object? document, RotaryFollowDraft draft, string? path = null)
        {
            if (draft is null)
                return false;
            if (document is not null)
                Documents.GetValue(document, _ => new Holder()).Value = draft with { };

            string? tempPath = null;
            try
            {
                path ??= DefaultPath;
                // Forcing the baseline before writing makes the session snapshot hold the file as
                // it was before this first save. Documents opened later start from that snapshot,
                // not from the saved draft.
                Baseline(path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // 临时文件 + Move：避免异常/断电时半截 JSON 顶掉配置根目录上一份可用草稿
                tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(draft,
                    new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tempPath, path, overwrite: true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // After a successful Move the temporary file is gone, so this only cleans up after
                // a failure, ignoring any delete error.
                if (tempPath is not null && File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        private sealed class Holder
        {
            internal RotaryFollowDraft? Value;
        }
    }
}
