/*
 * Loads the XY tiled-marking settings and the mechanical Z axis configuration, keeping their raw
 * bytes as a baseline, and hands the editor a cloned Z draft. On save it checks that the files on
 * disk still match that baseline. It then commits the XY JSON, plus a Z document built from the
 * live configuration when the draft differs. The Z change reaches the live configuration only
 * through the action that Save returns, which PublishSaved can run next to the XY publication.
 * Every entry point first demands the ManageMachineConfig permission.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using TELVIBEX.Core;
using TELVIBEX.Exchange;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Editable copy of the mechanical Z fields. Clone is a memberwise copy, and because every
    /// property is a value type the copies are fully independent.
    /// </summary>
    internal sealed class MechanicalZAxisDraft
    {
        public bool Cc3dMechanicalZEnabled { get; set; }
        public uint PulsesPerRevolution { get; set; }
        public float LengthPerRevolution { get; set; }
        public uint RunSpeed { get; set; }
        public uint StartSpeed { get; set; }
        public float AccelTime { get; set; }
        public float DecelTime { get; set; }
        public double ScaleCompensation { get; set; } = 1;
        public float MinCoord { get; set; }
        public float MaxCoord { get; set; }
        public bool InvertDirection { get; set; }
        public bool LimitEnabled { get; set; }

        internal MechanicalZAxisDraft Clone() => (MechanicalZAxisDraft)MemberwiseClone();
    }

    internal sealed class MechanicalAxisSettingsPersistence
    {
        private readonly string _xyPath;
        private readonly string _zPath;
        private readonly byte[]? _originalXy;
        private readonly byte[]? _originalZ;
        private readonly MechanicalZAxisDraft? _originalDraft;

        internal TiledMarkingSettings Settings { get; }
        /// <summary>
        /// Each read returns a fresh clone, so callers cannot alter the baseline that Save compares
        /// against. It is null when the Z configuration failed to load.
        /// </summary>
        internal MechanicalZAxisDraft? ZDraft => _originalDraft?.Clone();

        internal static MechanicalAxisSettingsPersistence Open(CoreContext context, string xyPath)
        {
            DemandPermission();
            // Only an AppContext with a non-blank local data directory can give the Z file a
            // location, so any other context is rejected.
            if (context is not AppContext appContext || string.IsNullOrWhiteSpace(appContext.LocalAppDataDirectory))
                throw new InvalidOperationException(Resources.Localization.Tr.T("Core_LocalSettingsSaveUnavailable"));
            return new MechanicalAxisSettingsPersistence(appContext.LocalAppDataDirectory, xyPath);
        }

        internal MechanicalAxisSettingsPersistence(string localDirectory, string xyPath)
        {
            DemandPermission();
            if (string.IsNullOrWhiteSpace(localDirectory) || string.IsNullOrWhiteSpace(xyPath))
                throw new ArgumentException("A settings directory and XY settings path are required.");
            _xyPath = Path.GetFullPath(xyPath);
            // The Z file sits at a fixed location under the local directory. The case-insensitive
            // comparison stops an XY path from naming the same file.
            _zPath = Path.Combine(Path.GetFullPath(localDirectory), "Settings", "ZAxisConfig");
            if (string.Equals(_xyPath, _zPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The XY and Z settings targets must be different.");
            // The bytes are read before Load and checked again after it, so Settings matches the
            // stored baseline. A write in between throws out of the constructor.
            _originalXy = ReadExisting(_xyPath);
            Settings = TiledMarkingSettings.Load(_xyPath);
            RequireUnchanged(_xyPath, _originalXy);
            // A Z failure is recorded and swallowed, leaving the draft null so XY editing still
            // works. A missing Z file is not a failure: it yields a snapshot of a default
            // configuration.
            try
            {
                _originalZ = ReadExisting(_zPath);
                var zConfig = _originalZ is null
                    ? new TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig()
                    : ReadZ(Encoding.UTF8.GetString(_originalZ));
                _originalDraft = MechanicalZAxisConfiguration.Snapshot(zConfig);
                RequireUnchanged(_zPath, _originalZ);
            }
            catch (Exception ex)
            {
                _originalDraft = null;
                Resources.Localization.OperatorErrorText.RecordDiagnostic(ex.ToString());
            }
        }

        internal Action Save(
            TiledMarkingSettings edited,
            MechanicalZAxisDraft? zDraft,
            Func<TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig?> getLiveZ,
            Action<TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig> configurationChanged,
            Action<int>? beforeReplace = null)
        {
            DemandPermission();
            ArgumentNullException.ThrowIfNull(edited);
            // Presence must match: pass a null draft exactly when the Z configuration was
            // unavailable at open.
            if ((_originalDraft is null) != (zDraft is null))
                throw new InvalidOperationException(Resources.Localization.AxisSettingsText.T("ZUnavailable"));
            // The frozen clone isolates the write and the deferred live update from later edits
            // the caller makes to zDraft.
            MechanicalZAxisDraft? frozenDraft = zDraft?.Clone();
            bool zChanged = !MechanicalZAxisConfiguration.Same(_originalDraft, frozenDraft);
            RequireUnchanged(_xyPath, _originalXy);
            // The Z file is only required to be unchanged when it will be overwritten, so an
            // untouched Z file may change on disk without blocking the save.
            if (zChanged) RequireUnchanged(_zPath, _originalZ);
            // The XY file is always written, as indented JSON encoded in UTF-8 without a BOM.
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
            {
                [_xyPath] = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(edited,
                    new JsonSerializerOptions { WriteIndented = true }))
            };
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig? live = null;
            if (zChanged)
            {
                ArgumentNullException.ThrowIfNull(getLiveZ);
                ArgumentNullException.ThrowIfNull(configurationChanged);
                live = getLiveZ() ?? throw new InvalidOperationException(Resources.Localization.Tr.T("Core_LocalSettingsSaveUnavailable"));
                // Serializing the live configuration and reading it back gives a separate object
                // to apply the draft to. The live instance is not modified until the returned
                // action runs.
                var mechanicalZ = ReadZ(SerializeZ(live));
                MechanicalZAxisConfiguration.Apply(frozenDraft!, mechanicalZ);
                files.Add(_zPath, new UTF8Encoding(false).GetBytes(Common.Serialization.Serializer.Format(
                    SerializeZ(mechanicalZ))));
            }
            // beforeReplace is called for every index. The permission and content checks run again
            // only at index 0.
            SettingsFileBatch.Commit(files, index =>
            {
                beforeReplace?.Invoke(index);
                if (index != 0) return;
                DemandPermission();
                RequireUnchanged(_xyPath, _originalXy);
                if (zChanged) RequireUnchanged(_zPath, _originalZ);
            }, null);
            // When Z is unchanged the action does nothing. Otherwise it applies the frozen draft
            // to the live object fetched during Save and raises configurationChanged with it.
            return () =>
            {
                if (!zChanged) return;
                MechanicalZAxisConfiguration.Apply(frozenDraft!, live!);
                configurationChanged(live!);
            };
        }

        private static void DemandPermission()
        {
            if (!UserSession.HasPermission(Common.UserPermission.ManageMachineConfig))
                throw new UnauthorizedAccessException(Resources.Localization.Tr.T("UserAccess_NoPermission"));
        }

        /// <summary>
        /// Runs Z first and then XY, each in its own try, so one failure does not skip the other.
        /// Errors are returned rather than thrown because the files are already saved; null means
        /// both succeeded.
        /// </summary>
        internal static AggregateException? PublishSaved(Action publishZ, Action publishXy)
        {
            ArgumentNullException.ThrowIfNull(publishZ);
            ArgumentNullException.ThrowIfNull(publishXy);
            var errors = new List<Exception>();
            try { publishZ(); } catch (Exception ex) { errors.Add(ex); }
            try { publishXy(); } catch (Exception ex) { errors.Add(ex); }
            return errors.Count == 0
                ? null
                : new AggregateException("Axis settings were saved, but runtime publication failed.", errors);
        }

        /// <summary>
        /// A missing file or a missing parent directory reads as null. A directory or a reparse
        /// point at the path throws instead of being followed.
        /// </summary>
        private static byte[]? ReadExisting(string path)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            if ((attributes & FileAttributes.Directory) != 0)
                throw new IOException("A directory occupies the settings path: " + path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A settings target is redirected: " + path);
            return File.ReadAllBytes(path);
        }

        private static void RequireUnchanged(string path, byte[]? original)
        {
            byte[]? current = ReadExisting(path);
            // A file that appeared or disappeared counts as changed. For example, if the original
            // is null and a file now exists, this throws.
            if ((current is null) != (original is null) || (current is not null && !current.AsSpan().SequenceEqual(original)))
                throw new IOException("Settings changed while the editor was open; reopen the editor: " + path);
        }

        private static string SerializeZ(TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig value)
        {
            var context = new Common.Serialization.SerializationContext(
                Common.Serialization.SerializationScope.Json);
            string text = Common.Serialization.Serializer.Serialize(value, context);
            if (context.HasErrors || string.IsNullOrWhiteSpace(text))
                throw new InvalidDataException("The mechanical Z settings could not be serialized.");
            return text;
        }

        private static TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig ReadZ(string data)
        {
            // Leading BOM characters and surrounding whitespace are removed before the text is
            // parsed.
            data = data.TrimStart('\uFEFF').Trim();
            if (string.IsNullOrWhiteSpace(data))
                throw new InvalidDataException("The mechanical Z settings file is empty.");
            // This reader only checks the header: a '!' then a type name that must resolve to the
            // ExtensionAxisConfig full name, then '{', and the whole text must end with '}'. A
            // second reader then parses from the start.
            var header = new Common.Serialization.Reader(
                ref data, Common.Serialization.ReadOptions.None, int.MaxValue, int.MaxValue);
            if (header.ReadChar() != '!'
                || Common.Serialization.Serializer.ResolveNamespaceAlias(header.ReadValueString() ?? string.Empty)
                    != typeof(TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig).FullName
                || header.PeekChar() != '{' || !data.EndsWith('}'))
                throw new InvalidDataException("The settings file is not a mechanical Z document.");
            var reader = new Common.Serialization.Reader(
                ref data, Common.Serialization.ReadOptions.None, int.MaxValue, int.MaxValue);
            var context = new Common.Serialization.SerializationContext(
                Common.Serialization.SerializationScope.Json);
            var value = Common.Serialization.Serializer.Deserialize<TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig>(reader, context);
            // After trailing whitespace is skipped, any remaining text, a null result or
            // serializer errors reject the document.
            reader.EatWhiteSpaces();
            if (value is null || context.HasErrors || reader.AnyLeft)
                throw new InvalidDataException("The mechanical Z settings file contains invalid data.");
            return value;
        }
    }
}
