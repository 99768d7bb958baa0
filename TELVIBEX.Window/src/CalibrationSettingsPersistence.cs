/*
 * Builds the serialized settings documents for one save and hands them to SettingsFileBatch to be
 * written together. There are up to three documents: the active external CFG, the global
 * ConfigParametersSettings file and the BoardConfigProfiles file, each keyed by its full path.
 * Each public save method goes through SaveCore, which runs Prepare and then CommitDocuments.
 * Prepare checks its inputs and reads existing files but writes nothing, so anything it throws
 * stops the save before any file changes. The external CFG and the global file receive the same
 * encoded bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window {
    /// <summary>将生效的 CFG 与选定板卡运行态分别种子化为内部设置。</summary>
    internal static class CalibrationSettingsPersistence {
        /// <summary>
        /// The profile entry is chosen from the board connection through
        /// BoardConfigProfileStore.PrepareSave, because no stable id is passed.
        /// </summary>
        internal static void Save(string localAppDataDirectory, ConfigParametersSettings settings, TELVIBEX.Laser.Protocol.LaserBoardConnection board, Action<int>? beforeReplace = null)
            => SaveCore(localAppDataDirectory, settings, board, null, beforeReplace);

        /// <summary>
        /// A blank id is rejected before any file is read, so it cannot reach the profile lookup in
        /// Prepare.
        /// </summary>
        internal static void SaveForStableId(string localAppDataDirectory, ConfigParametersSettings settings, string stableId, Action<int>? beforeReplace = null) {
            if(string.IsNullOrWhiteSpace(stableId)) throw new ArgumentException("A board profile identity is required.", nameof(stableId));
            SaveCore(localAppDataDirectory, settings, null, stableId, beforeReplace);
        }
        /// <summary>
        /// Leaves the global settings document out of the batch and passes no beforeReplace
        /// callback. If the settings use a CFG file, the external CFG is still rewritten.
        /// </summary>
        internal static void SaveProfileForStableId(string localAppDataDirectory, ConfigParametersSettings settings, string stableId) {
            if(string.IsNullOrWhiteSpace(stableId)) throw new ArgumentException("A board profile identity is required.", nameof(stableId));
            SaveCore(localAppDataDirectory, settings, null, stableId, null, false);
        }

        private static void SaveCore(string localAppDataDirectory, ConfigParametersSettings settings, TELVIBEX.Laser.Protocol.LaserBoardConnection? board, string? stableId, Action<int>? beforeReplace, bool includeGlobal = true) {
            var (documents, externalPath) = Prepare(localAppDataDirectory, settings, board, stableId, includeGlobal);
            CommitDocuments(documents, beforeReplace, externalPath);
        }

        /// <summary>
        /// Returns the path-to-bytes map together with the external CFG path. SaveCore passes that
        /// path to CommitDocuments as retainBackupForPath. Keys ignore case, so one path written in
        /// two casings counts as one document.
        /// </summary>
        internal static (Dictionary<string, byte[]> Documents, string? RestoreAuthorityPath) Prepare(string localAppDataDirectory, ConfigParametersSettings settings, TELVIBEX.Laser.Protocol.LaserBoardConnection? board, string? stableId = null, bool includeGlobal = true) {
            ArgumentNullException.ThrowIfNull(settings);
            if(string.IsNullOrWhiteSpace(localAppDataDirectory))
                throw new ArgumentException("A settings directory is required.");
            // All three internal paths are built from the full directory path, so the alias
            // comparisons below compare full paths with full paths.
            string settingsDirectory = Path.Combine(Path.GetFullPath(localAppDataDirectory), "Settings");
            string globalPath = Path.Combine(settingsDirectory, "ConfigParametersSettings");
            string profilesPath = Path.Combine(settingsDirectory, "BoardConfigProfiles");
            string? externalPath = null;
            var documents = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Existing profiles are loaded only when a stable id is given. They are used only for
            // the shared-CFG check below.
            var existingProfiles = stableId is not null && File.Exists(profilesPath)
                ? Serializer.Deserialize<BoardConfigProfileSettings>(File.ReadAllText(profilesPath, Encoding.UTF8), new SerializationContext(SerializationScope.ApplicationSettings))
                : null;
            // Encoded once and reused for both the external CFG and the global document.
            byte[] encoded = Encode(settings);
            if(settings.UseConfigFile) {
                if(string.IsNullOrWhiteSpace(settings.ConfigFilePath))
                    throw new InvalidDataException("The active external CFG path is empty.");
                externalPath = Path.GetFullPath(settings.ConfigFilePath);
                // Throws when a profile with a different stable id already points at the same
                // external CFG. Paths are made full and compared ignoring case, so two board
                // profiles cannot share one CFG file.
                if(stableId is not null && existingProfiles is not null && existingProfiles.Profiles?.Any(profile => profile is not null
                    && !string.Equals(profile.StableId, stableId, StringComparison.OrdinalIgnoreCase)
                    && profile.Settings?.UseConfigFile == true
                    && !string.IsNullOrWhiteSpace(profile.Settings.ConfigFilePath)
                    && string.Equals(Path.GetFullPath(profile.Settings.ConfigFilePath!), externalPath, StringComparison.OrdinalIgnoreCase)) == true)
                    throw new InvalidOperationException(Tr.T("ReferenceUi_SharedHeadConfig"));
                // The external path must not equal the global or profiles path. Otherwise the Add
                // calls below would collide on one key, and one file would get two contents.
                if(string.Equals(externalPath, globalPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(externalPath, profilesPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("An external CFG cannot alias an internal settings file.");
                if(!File.Exists(externalPath))
                    throw new FileNotFoundException("The active external CFG must already exist.", externalPath);
                // The existing external file is read before it is queued for writing. The returned
                // value is not used.
                ConfigParametersSettingsExtensions.ReadExternalConfigFile(externalPath);
                documents.Add(externalPath, encoded);
            }
            // Only SaveProfileForStableId passes false here.
            if(includeGlobal) documents.Add(globalPath, encoded);
            // The profiles document is added only when a board or stable id identifies a profile.
            // The file is read again here instead of reusing the copy from above, and a missing
            // file starts from an empty profile set.
            if(board is not null || stableId is not null) {
                string path = profilesPath;
                var profiles = File.Exists(path)
                    ? Serializer.Deserialize<BoardConfigProfileSettings>(File.ReadAllText(path, Encoding.UTF8), new SerializationContext(SerializationScope.ApplicationSettings))
                    : new BoardConfigProfileSettings();
                if(profiles is null) throw new InvalidDataException("The board settings file could not be read.");
                // A stable id takes priority over the board. board can be null-forgiven because
                // the if-condition guarantees a board whenever stableId is null.
                documents[path] = Encode(stableId is null ? BoardConfigProfileStore.PrepareSave(profiles, board!, settings) : BoardConfigProfileStore.PrepareSaveForStableId(profiles, stableId, settings));
            }
            return (documents, externalPath);
        }

        /// <summary>
        /// Serializes with the application-settings scope, formats the result and encodes it as
        /// UTF-8 without a byte-order mark. Blank serializer output is rejected, so an empty file
        /// is never queued.
        /// </summary>
        private static byte[] Encode(object value) {
            string xml = Serializer.Serialize(value, new SerializationContext(SerializationScope.ApplicationSettings));
            if(string.IsNullOrWhiteSpace(xml)) throw new InvalidDataException("The calibration settings could not be serialized.");
            return new UTF8Encoding(false).GetBytes(Serializer.Format(xml));
        }

        internal static void CommitDocuments(IReadOnlyDictionary<string, byte[]> documents, Action<int>? beforeReplace = null, string? retainBackupForPath = null)
            => SettingsFileBatch.Commit(documents, beforeReplace, retainBackupForPath);
    }
}
