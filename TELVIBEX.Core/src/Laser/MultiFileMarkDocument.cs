/*
 * Reads and writes an INI-style text list in which each entry pairs a mark file name with a 16-bit
 * digital input pattern, and picks the entries that the current input word selects. Load reads the
 * whole file, decodes it as strict UTF-8 or else as GB18030, and splits it into case-insensitive
 * sections and keys. It then turns each FILEn section into a MultiFileMarkItem, taking the pattern
 * from a single trigger port first, then from MASK and EXPECTED, then from IOHIGH and IOLOW. Save
 * writes every one of those encodings back. Each item stores only a mask and an expected value;
 * the high and low bits and the trigger port are views computed from that pair.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// List of mark files selected by digital input patterns.
    /// Document extension: .mfd.
    /// </summary>
    public sealed class MultiFileMarkDocument
    {
        public const string FileExtension = "mfd";
        public string FileName { get; private set; } = string.Empty;
        public string LastFileName { get; set; } = string.Empty;
        public List<MultiFileMarkItem> Items { get; } = new List<MultiFileMarkItem>();
        /// <summary>
        /// Returns the first item in list order that matches, or null. Matches already rejects
        /// disabled items and items whose mask is zero.
        /// </summary>
        public MultiFileMarkItem FindMatch(ushort inputValue)
        {
            return Items.FirstOrDefault(item => item.Matches(inputValue));
        }
        /// <summary>
        /// Edge test: an item counts only when it did not match the previous input word and does
        /// match the current one, so an input that stays on does not pick it again. For mask 0x0004
        /// and expected 0x0004, going from 0x0000 to 0x0004 activates the item, but going from
        /// 0x0004 to 0x0006 does not. The first such item in list order wins.
        /// </summary>
        public MultiFileMarkItem FindActivatedItem(ushort previousInputValue, ushort currentInputValue)
        {
            return Items.FirstOrDefault(item =>
                item.Enabled &&
                !item.Matches(previousInputValue) &&
                item.Matches(currentInputValue));
        }
        /// <summary>
        /// Same edge test as FindActivatedItem, but returns every activated item in list order, or
        /// an empty list when none fires.
        /// </summary>
        public List<MultiFileMarkItem> FindActivatedItems(ushort previousInputValue, ushort currentInputValue)
        {
            return Items.Where(item =>
                item.Enabled &&
                !item.Matches(previousInputValue) &&
                item.Matches(currentInputValue)).ToList();
        }
        /// <summary>
        /// ReadSections starts enumerating at once, so a missing or unreadable file throws here and
        /// no document is returned. A file with no sections yields an empty list that still carries
        /// FileName.
        /// </summary>
        public static MultiFileMarkDocument Load(string fileName)
        {
            var doc = new MultiFileMarkDocument { FileName = fileName ?? string.Empty };
            var sections = ReadSections(fileName);
            if (sections.Count == 0)
            {
                return doc;
            }
            // GetSection returns null when there is no FILEDEF section, and the Read helpers then
            // return their fallbacks.
            doc.LastFileName = ReadString(GetSection(sections, "FILEDEF"), "LASTFILE", string.Empty);
            int count = ReadInt(GetSection(sections, "FILEDEF"), "NUM", 0);
            // When NUM is missing, unparsable or not positive, the highest FILE section index sets
            // the count instead. Sections are still looked up as FILE0, FILE1 and so on, so a missing index
            // is skipped and does not shift the rest.
            if (count <= 0)
            {
                // Example: sections FILE0 and FILE3 with no NUM give a count of 4, and indices 1
                // and 2 are skipped by the loop below. A suffix that does not parse, such as
                // FILEX, counts as 0. NumberStyles.None rejects signs and spaces.
                count = sections.Keys.Where(k =>
                    k.StartsWith("FILE", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(k, "FILEDEF", StringComparison.OrdinalIgnoreCase))
                    .Select(k => int.TryParse(k.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n + 1 : 0)
                    .DefaultIfEmpty(0)
                    .Max();
            }
            // Sections at NUM or above are ignored, and a NUM larger than the sections present
            // just skips the missing indices.
            for (int i = 0; i < count; i++)
            {
                var section = GetSection(sections, $"FILE{i}");
                if (section == null)
                {
                    continue;
                }
                string name = ReadString(section, "NAME", string.Empty);
                ushort mask = ReadUShort(section, "MASK", 0);
                ushort expected = ReadUShort(section, "EXPECTED", 0);
                int triggerPort = ReadInt(section, "TRIGGERPORT", -1);
                // A TRIGGERPORT from 0 to 15 replaces MASK and EXPECTED completely. TRIGGERPORT=3
                // with TRIGGERHIGH=1 gives mask 0x0008 and expected 0x0008; with TRIGGERHIGH=0 the
                // expected value is 0.
                if (triggerPort >= 0 && triggerPort <= 15)
                {
                    bool level = ReadBool(section, "TRIGGERHIGH", false);
                    mask = (ushort)(1 << triggerPort);
                    expected = level ? mask : (ushort)0;
                }
                else if (mask == 0 && section.ContainsKey("IOHIGH"))
                {
                    ushort ioHigh = ReadUShort(section, "IOHIGH", 0);
                    ushort ioLow = ReadUShort(section, "IOLOW", 0);
                    mask = (ushort)(ioHigh | ioLow);
                    expected = ioHigh;
                }
                // IoMask is set before IoExpectedValue so that the expected-value setter syncs the
                // preferred trigger level against the final mask. The Count setter also clamps
                // negatives to zero.
                doc.Items.Add(new MultiFileMarkItem
                {
                    FileName = name,
                    IoMask = mask,
                    IoExpectedValue = expected,
                    Count = Math.Max(0, ReadInt(section, "COUNT", 0)),
                    Enabled = ReadBool(section, "ENABLE", true)
                });
            }
            return doc;
        }
        /// <summary>
        /// Sections are renumbered FILE0 to FILEn-1 from the list order, so index gaps in a loaded
        /// file disappear. The file is overwritten as UTF-8 without a BOM, and FileName changes
        /// only after the write succeeds.
        /// </summary>
        public void Save(string fileName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[FILEDEF]");
            // Numbers are formatted with the invariant culture; LASTFILE and NAME are written as
            // they are, and the reader trims values, so spaces at either end of a name are lost.
            sb.AppendLine(FormattableString.Invariant($"NUM={Items.Count}"));
            sb.AppendLine($"LASTFILE={LastFileName ?? string.Empty}");
            sb.AppendLine();
            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                sb.AppendLine(FormattableString.Invariant($"[FILE{i}]"));
                sb.AppendLine($"NAME={item.FileName ?? string.Empty}");
                sb.AppendLine(FormattableString.Invariant($"MASK={item.IoMask}"));
                sb.AppendLine(FormattableString.Invariant($"EXPECTED={item.IoExpectedValue}"));
                // Legacy values are still emitted for older readers.
                sb.AppendLine(FormattableString.Invariant($"IOHIGH={item.IoHigh}"));
                sb.AppendLine(FormattableString.Invariant($"IOLOW={item.IoLow}"));
                // This is -1 unless the mask has exactly one bit. On load, any value from 0 to 15
                // overrides MASK and EXPECTED, and the result matches the same inputs.
                sb.AppendLine(FormattableString.Invariant($"TRIGGERPORT={item.TriggerPortIndex ?? -1}"));
                // Written as 1 or 0. ReadBool accepts these as well as true and false.
                sb.AppendLine(FormattableString.Invariant($"TRIGGERHIGH={((item.TriggerActiveHigh ? 1 : 0))}"));
                sb.AppendLine(FormattableString.Invariant($"COUNT={Math.Max(0, item.Count)}"));
                sb.AppendLine(FormattableString.Invariant($"ENABLE={((item.Enabled ? 1 : 0))}"));
                sb.AppendLine();
            }
            File.WriteAllText(fileName, sb.ToString(), new UTF8Encoding(false));
            FileName = fileName ?? string.Empty;
        }
        /// <summary>
        /// Builds a case-insensitive map from section name to a case-insensitive map of keys. Lines
        /// are trimmed, and blank lines and lines starting with ; or # are skipped. Key lines
        /// before the first header are dropped. A repeated section header replaces the earlier
        /// section, and a repeated key keeps its last value. After an empty header such as [], keys
        /// keep going into the previous section.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadSections(string fileName)
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            foreach (var raw in ReadCompatibleLines(fileName))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    result[name] = current;
                    continue;
                }
                if (current != null)
                {
                    // Splits at the first '=', so a value may itself contain '='. A line with no
                    // '=', or with an empty key, is ignored.
                    int sep = line.IndexOf('=');
                    if (sep > 0)
                    {
                        string key = line.Substring(0, sep).Trim();
                        string value = line.Substring(sep + 1).Trim();
                        current[key] = value;
                    }
                }
            }
            return result;
        }
        private static Dictionary<string, string> GetSection(Dictionary<string, Dictionary<string, string>> sections, string name)
        {
            return sections.TryGetValue(name, out var section) ? section : null;
        }
        private static string ReadString(Dictionary<string, string> section, string key, string fallback)
        {
            return section != null && section.TryGetValue(key, out var value) ? value : fallback;
        }
        /// <summary>
        /// bool.TryParse accepts true and false in any case, and integers are read as nonzero
        /// meaning true. So "1" gives true, "0" gives false, and "yes" gives the fallback.
        /// </summary>
        private static bool ReadBool(Dictionary<string, string> section, string key, bool fallback)
        {
            string text = ReadString(section, key, null);
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }
            if (bool.TryParse(text, out bool value))
            {
                return value;
            }
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
            {
                return intValue != 0;
            }
            return fallback;
        }
        /// <summary>
        /// A missing key gives null text, which makes TryParse fail and returns the fallback.
        /// NumberStyles.Integer allows spaces around the number and a leading sign.
        /// </summary>
        private static int ReadInt(Dictionary<string, string> section, string key, int fallback)
        {
            string text = ReadString(section, key, null);
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
        }
        /// <summary>
        /// Accepts decimal text or hex with a 0x prefix. "0x1F" gives 31. "70000" is over 65535 and
        /// gives the fallback, and "-1" throws inside Convert and also gives the fallback, so
        /// values are never truncated.
        /// </summary>
        private static ushort ReadUShort(Dictionary<string, string> section, string key, ushort fallback)
        {
            string text = ReadString(section, key, null);
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }
            text = text.Trim();
            try
            {
                uint value = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? Convert.ToUInt32(text.Substring(2), 16)
                    : Convert.ToUInt32(text, CultureInfo.InvariantCulture);
                return value <= ushort.MaxValue ? (ushort)value : fallback;
            }
            catch
            {
                return fallback;
            }
        }
        /// <summary>
        /// Runs as an iterator, so the file is read only when enumeration starts. Strict UTF-8
        /// throws on any invalid byte sequence, and the whole file is then decoded as GB18030. That
        /// code page needs CodePagesEncodingProvider to be registered first on .NET Core.
        /// </summary>
        private static IEnumerable<string> ReadCompatibleLines(string fileName)
        {
            byte[] data = File.ReadAllBytes(fileName);
            string text;
            try
            {
                text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(data);
            }
            catch (DecoderFallbackException)
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                text = Encoding.GetEncoding("GB18030").GetString(data);
            }
            // GetString keeps a leading BOM as U+FEFF, and string.Trim does not remove it. Without
            // this step the first header would not start with '[' and its section would be lost.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }
            using var reader = new StringReader(text);
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// The match state is the pair _ioMask and _ioExpectedValue: each bit set in the mask is
    /// checked, and it must equal the same bit of the expected value. Every other IO property is
    /// computed from this pair.
    /// </summary>
    public sealed class MultiFileMarkItem : INotifyPropertyChanged
    {
        private string _fileName = string.Empty;
        private ushort _ioMask;
        private ushort _ioExpectedValue;
        private int _count;
        private bool _enabled = true;
        /// <summary>
        /// Holds the chosen trigger level while the mask is not a single bit, so that a later
        /// TriggerPortIndex assignment builds its expected value from it.
        /// </summary>
        private bool _preferredTriggerActiveHigh;

        public event PropertyChangedEventHandler PropertyChanged;

        public string FileName
        {
            get => _fileName;
            set
            {
                // Null becomes an empty string, so FileName is never null.
                value = value ?? string.Empty;
                if (_fileName == value)
                {
                    return;
                }
                _fileName = value;
                RaisePropertyChanged();
            }
        }

        public ushort IoMask
        {
            get => _ioMask;
            set
            {
                if (_ioMask == value)
                {
                    return;
                }
                _ioMask = value;
                // All IO-derived properties are computed from the mask and the expected value, so
                // each of them is announced as changed.
                RaiseIoPropertiesChanged();
            }
        }

        public ushort IoExpectedValue
        {
            get => _ioExpectedValue;
            set
            {
                if (_ioExpectedValue == value)
                {
                    return;
                }
                _ioExpectedValue = value;
                // While the mask is a single bit, this records that bit's level so that the level
                // survives if the mask is later cleared and a port is chosen again.
                SyncPreferredTriggerLevel();
                RaiseIoPropertiesChanged();
            }
        }

        public int Count
        {
            get => _count;
            set
            {
                // Negative counts are clamped, so -5 is stored as 0.
                int normalized = value < 0 ? 0 : value;
                if (_count == normalized)
                {
                    return;
                }
                _count = normalized;
                RaisePropertyChanged();
            }
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Legacy high-level view. These values remain serialized for old consumers, but the authoritative
        /// matching rule lives in IoMask/IoExpectedValue.
        /// </summary>
        public ushort IoHigh
        {
            // Checked bits that must be 1. Mask 0x03 with expected 0x01 gives IoHigh 0x01 and
            // IoLow 0x02.
            get => (ushort)(IoMask & IoExpectedValue);
            set
            {
                // Keeps the current low bits and rebuilds both fields, so a bit in both sets ends
                // up high. With low 0x02, setting 0x06 gives mask 0x06 and expected 0x06. Each of
                // the two assignments raises its own notifications.
                ushort low = IoLow;
                IoMask = (ushort)(value | low);
                IoExpectedValue = value;
            }
        }

        public ushort IoLow
        {
            get => (ushort)(IoMask & (ushort)~IoExpectedValue);
            set
            {
                // Keeps the high bits, and the expected value stays the high set, so a bit given
                // here that is already high stays high. With high 0x01, setting IoLow to 0x01
                // leaves mask 0x01 and expected 0x01.
                ushort high = IoHigh;
                IoMask = (ushort)(high | value);
                IoExpectedValue = high;
            }
        }

        public int? TriggerPortIndex
        {
            // Null when the mask is zero or has several bits set.
            get => TryGetSingleTriggerBit(IoMask, out int bit) ? bit : (int?)null;
            set
            {
                // The level is read before the fields change, because afterwards it would reflect
                // the new expected value. Values outside 0 to 15 count as null. Null clears the
                // pattern only when a single port is currently set, since a multi-bit mask already
                // reads as null and returns early. Fields are written directly so that both change
                // before any notification. For example, mask 0x0C with a preferred high level, set
                // to 2, gives mask 0x04 and expected 0x04.
                bool preferredHigh = TriggerActiveHigh;
                if (value == null || value < 0 || value > 15)
                {
                    value = null;
                }
                if (TriggerPortIndex == value)
                {
                    return;
                }
                if (value == null)
                {
                    _ioMask = 0;
                    _ioExpectedValue = 0;
                }
                else
                {
                    var bit = (ushort)(1 << value.Value);
                    _ioMask = bit;
                    _ioExpectedValue = preferredHigh ? bit : (ushort)0;
                }
                RaiseIoPropertiesChanged();
            }
        }

        public bool TriggerActiveHigh
        {
            // With a single-bit mask the level comes from the expected value; otherwise the stored
            // preference is returned.
            get => TryGetSingleTriggerBit(IoMask, out int bit) ? (IoExpectedValue & (1 << bit)) != 0 : _preferredTriggerActiveHigh;
            set
            {
                // The preference is always stored, but the expected value is rewritten only for a
                // single-bit mask, which leaves multi-bit patterns untouched. Notifications fire
                // only when the visible level changes.
                bool old = TriggerActiveHigh;
                _preferredTriggerActiveHigh = value;
                if (TryGetSingleTriggerBit(IoMask, out int bit))
                {
                    var mask = (ushort)(1 << bit);
                    _ioExpectedValue = value ? mask : (ushort)0;
                }
                if (old != value)
                {
                    RaiseIoPropertiesChanged();
                }
            }
        }

        /// <summary>
        /// True only while the mask has exactly one bit set.
        /// </summary>
        public bool UsesDirectTrigger => TriggerPortIndex != null;

        public bool Matches(ushort inputValue)
        {
            // A zero mask never matches, and expected bits outside the mask are ignored. With mask
            // 0x05 and expected 0x01, input 0x03 masks to 0x01 and matches, while input 0x07 masks
            // to 0x05 and does not.
            return Enabled && IoMask != 0 && (inputValue & IoMask) == (IoExpectedValue & IoMask);
        }

        /// <summary>
        /// An empty name gives an empty string, and a rooted name is returned unchanged. A relative
        /// name is joined to the directory of the list file after that path is made absolute, so
        /// list /jobs/list.mfd with name parts/a gives /jobs/parts/a. With no list name, or a list
        /// path with no directory, the current directory is used.
        /// </summary>
        public string ResolveFileName(string listFileName)
        {
            if (string.IsNullOrWhiteSpace(FileName))
            {
                return string.Empty;
            }
            if (Path.IsPathRooted(FileName))
            {
                return FileName;
            }
            string baseDir = string.IsNullOrWhiteSpace(listFileName)
                ? Environment.CurrentDirectory
                : Path.GetDirectoryName(Path.GetFullPath(listFileName));
            if (baseDir == null)
            {
                baseDir = Environment.CurrentDirectory;
            }
            return Path.GetFullPath(Path.Combine(baseDir, FileName));
        }

        /// <summary>
        /// Uses the same mapping as the IOHIGH and IOLOW branch of Load. IoMask comes before
        /// IoExpectedValue so that the trigger level syncs against the final mask.
        /// </summary>
        public static MultiFileMarkItem FromLegacyIo(string fileName, ushort ioHigh, ushort ioLow, int count)
        {
            return new MultiFileMarkItem
            {
                FileName = fileName ?? string.Empty,
                IoMask = (ushort)(ioHigh | ioLow),
                IoExpectedValue = ioHigh,
                Count = count < 0 ? 0 : count,
                Enabled = true
            };
        }

        private void RaiseIoPropertiesChanged()
        {
            RaisePropertyChanged(nameof(IoMask));
            RaisePropertyChanged(nameof(IoExpectedValue));
            RaisePropertyChanged(nameof(IoHigh));
            RaisePropertyChanged(nameof(IoLow));
            RaisePropertyChanged(nameof(TriggerPortIndex));
            RaisePropertyChanged(nameof(TriggerActiveHigh));
            RaisePropertyChanged(nameof(UsesDirectTrigger));
        }

        private void SyncPreferredTriggerLevel()
        {
            if (TryGetSingleTriggerBit(_ioMask, out int bit))
            {
                _preferredTriggerActiveHigh = (_ioExpectedValue & (1 << bit)) != 0;
            }
        }

        /// <summary>
        /// mask &amp; (mask - 1) clears the lowest set bit, so a nonzero result means more than one
        /// bit is set. For 0x0008 &amp; 0x0007 = 0 the loop then finds bit 3.
        /// </summary>
        private static bool TryGetSingleTriggerBit(ushort mask, out int bit)
        {
            bit = -1;
            if (mask == 0 || (mask & (mask - 1)) != 0)
            {
                return false;
            }
            for (int i = 0; i < 16; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    bit = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With no argument, CallerMemberName passes the name of the calling property setter.
        /// </summary>
        private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
