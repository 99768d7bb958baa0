/*
 * Pairs a date auto-text resource with a task slot (0 to 15) and a description, and stores it as
 * version-1 JSON. Save writes to a ".tmp" sibling, flushes it to disk and then moves it over the
 * target, so an interrupted write never leaves a half-written target. Load rebuilds the draft
 * through the constructor, so the slot range and the null checks apply again to file data.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window.SystemParameters
{
    /// <summary>保存和读取日期编码资源草稿。</summary>
    internal sealed class Cc3dDateResourceDraft
    {
        public int TaskSlot { get; }
        public string Description { get; }
        public CC3DAutoTextResource Resource { get; }
        public Cc3dDateResourceDraft(int taskSlot, string? description, CC3DAutoTextResource resource)
        {
            if (taskSlot < 0 || taskSlot > 15) throw new ArgumentOutOfRangeException(nameof(taskSlot));
            TaskSlot = taskSlot; Description = description ?? ""; Resource = resource ?? throw new ArgumentNullException(nameof(resource));
        }
        public void Save(string path)
        {
            // A blank path is silently ignored rather than treated as an error.
            if (string.IsNullOrWhiteSpace(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temporary = path + ".tmp";
            var stored = new Stored { Version = 1, TaskSlot = TaskSlot, Description = Description, Slot = Resource.Slot, Header = Resource.Header, Font = Resource.Font, Glyphs = Resource.Glyphs };
            // Flush(true) pushes the data to the disk before the move replaces the existing file.
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(output, stored); output.Flush(true); }
            File.Move(temporary, path, true);
        }
        public static Cc3dDateResourceDraft? Load(string path)
        {
            // A missing file is reported as null, not as an exception.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files over 2 MiB (2,097,152 bytes) are rejected before they are parsed.
            if (input.Length > 2L * 1024 * 1024) throw new InvalidDataException("日期草稿超过可读取大小。");
            var stored = JsonSerializer.Deserialize<Stored>(input) ?? throw new InvalidDataException("日期草稿为空。");
            // Any version other than 1, or a missing header, font or glyph array, makes the whole
            // file invalid.
            if (stored.Version != 1 || stored.Header == null || stored.Font == null || stored.Glyphs == null) throw new InvalidDataException("日期草稿格式不受支持。");
            return new Cc3dDateResourceDraft(stored.TaskSlot, stored.Description, new CC3DAutoTextResource(stored.Slot, stored.Header, stored.Font, stored.Glyphs));
        }
        /// <summary>
        /// Deleting a path that does not exist is a no-op.
        /// </summary>
        public static void Remove(string path) { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); }
        /// <summary>
        /// Serialisable copy of the draft with public setters; a null Description becomes an empty
        /// string when the draft is loaded.
        /// </summary>
        public sealed class Stored
        {
            public int Version { get; set; }
            public int TaskSlot { get; set; }
            public string? Description { get; set; }
            public int Slot { get; set; }
            public byte[]? Header { get; set; }
            public byte[][]? Font { get; set; }
            public CC3DAutoTextGlyph[]? Glyphs { get; set; }
        }
    }
}
