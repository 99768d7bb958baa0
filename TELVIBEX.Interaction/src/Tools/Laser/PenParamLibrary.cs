using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Interaction.Tools.Laser
{
    /// <summary>
    /// The local material library: one text file per entry in the library folder, each line
    /// "pen.Name=value" or "object.Name=value" in the preset's invariant text form.
    /// </summary>
    public static class PenParamLibrary
    {
        private const string SettingsKey = "SOLROVIA.MaterialLibrary";
        private const string Extension = ".material";
        private const string PenPrefix = "pen.";
        private const string ObjectPrefix = "object.";

        private static readonly string DefaultDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SOLROVIA",
            "Laser",
            "Materials");

        private static string? _directory;
        private static string? _customDirectory;

        [SerializeType]
        internal sealed class LibrarySettings
        {
            [SerializeMember]
            public string? Directory { get; set; }
        }

        /// <summary>
        /// The folder in use: the one chosen last (kept in the local settings), else the default.
        /// </summary>
        public static string LibraryDirectory
        {
            get
            {
                _directory ??= _SavedOrDefaultDirectory(CoreContext.Current);
                return _directory;
            }
        }

        /// <summary>
        /// Puts the default folder elsewhere (the sandbox); a blank value restores the usual one.
        /// The folder in use is looked up again afterwards.
        /// </summary>
        public static void SetCustomConfigDirectory(string? directory)
        {
            _customDirectory = string.IsNullOrWhiteSpace(directory) ? null : Path.GetFullPath(directory);
            _directory = null;
        }

        /// <summary>
        /// Takes the folder chosen last from the local settings of <paramref name="context"/>, else
        /// the default one.
        /// </summary>
        public static void RestoreSavedConfigDirectory(CoreContext? context)
            => _directory = _SavedOrDefaultDirectory(context);

        private static string _SavedOrDefaultDirectory(CoreContext? context)
        {
            string? stored = context?.LoadLocalSettings<LibrarySettings>(SettingsKey)?.Directory;
            return string.IsNullOrWhiteSpace(stored) ? _customDirectory ?? DefaultDirectory : stored;
        }

        /// <summary>
        /// Makes <paramref name="directory"/> the library folder, creating it when missing, and
        /// keeps the choice in the local settings. Nothing changes when either step fails.
        /// </summary>
        public static bool TrySelectDirectory(CoreContext? context, string directory, out string? error)
        {
            error = null;
            try
            {
                string full = Path.GetFullPath(directory);
                Directory.CreateDirectory(full);
                if (context != null && !context.TrySaveLocalSettings(SettingsKey,
                        new LibrarySettings { Directory = full }, out error))
                    return false;
                _directory = full;
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Entry names, by name or else newest first. A missing folder has no entries.
        /// </summary>
        public static List<string> EntryNames(bool sortByName)
        {
            var folder = new DirectoryInfo(LibraryDirectory);
            if (!folder.Exists) return new List<string>();
            var files = folder.GetFiles("*" + Extension);
            IEnumerable<FileInfo> ordered = sortByName
                ? files.OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                : files.OrderByDescending(file => file.LastWriteTimeUtc);
            return ordered.Select(file => Path.GetFileNameWithoutExtension(file.Name)).ToList();
        }

        /// <summary>
        /// A name is valid when it is not blank, has no surrounding spaces, no path or invalid
        /// file-name characters, and does not end with a dot.
        /// </summary>
        public static bool IsValidEntryName(string? name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && name.Trim() == name
                && !name.EndsWith('.')
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
        }

        public static bool Exists(string name)
            => IsValidEntryName(name) && File.Exists(EntryPath(name));

        /// <summary>
        /// Reads an entry. An unreadable file, an unknown parameter or a value that does not
        /// parse gives null.
        /// </summary>
        public static EngravingMaterialPreset? LoadMaterial(string name)
        {
            if (!Exists(name)) return null;
            try
            {
                var pen = new Dictionary<string, object>();
                var objects = new Dictionary<string, object>();
                foreach (string line in File.ReadAllLines(EntryPath(name), Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    int split = line.IndexOf('=');
                    if (split <= 0) return null;
                    string key = line[..split];
                    bool objectSetting = key.StartsWith(ObjectPrefix, StringComparison.Ordinal);
                    if (!objectSetting && !key.StartsWith(PenPrefix, StringComparison.Ordinal)) return null;
                    string parameter = key[(objectSetting ? ObjectPrefix : PenPrefix).Length..];
                    if (!EngravingMaterialPreset.TryParse(objectSetting, parameter, line[(split + 1)..], out object? value))
                        return null;
                    (objectSetting ? objects : pen)[parameter] = value!;
                }
                return new EngravingMaterialPreset(pen, objects);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes an entry through a temporary file, so a failed write leaves the old entry whole.
        /// </summary>
        public static bool SaveMaterial(string name, EngravingMaterialPreset values)
        {
            if (values is null || !IsValidEntryName(name)) return false;
            string path = EntryPath(name);
            string temporary = path + ".tmp";
            try
            {
                Directory.CreateDirectory(LibraryDirectory);
                var lines = values.PenValues
                    .Select(pair => PenPrefix + pair.Key + "=" + EngravingMaterialPreset.Format(pair.Value))
                    .Concat(values.ObjectValues
                        .Select(pair => ObjectPrefix + pair.Key + "=" + EngravingMaterialPreset.Format(pair.Value)));
                File.WriteAllLines(temporary, lines, Encoding.UTF8);
                File.Move(temporary, path, true);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                try { File.Delete(temporary); } catch (Exception) { }
                return false;
            }
        }

        public static bool Delete(string name)
        {
            if (!Exists(name)) return false;
            try
            {
                File.Delete(EntryPath(name));
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static string EntryPath(string name) => Path.Combine(LibraryDirectory, name + Extension);
    }
}
