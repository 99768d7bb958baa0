// Stand-in for ACadSharp (not served by any registry): ASCII DXF reading and writing of the
// header units, blocks and entities; DWG is a closed binary format this stand-in does not read or
// write (it reports that through the notification handler and throws NotSupportedException).
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp.IO
{
    public sealed class DxfReader : IDisposable
    {
        private readonly Stream _Stream;
        private readonly bool _OwnsStream;
        private readonly NotificationEventHandler? _Notification;

        public DxfReader(string fileName) : this(File.OpenRead(fileName), null) => _OwnsStream = true;

        public DxfReader(Stream stream, NotificationEventHandler? notification)
        {
            _Stream = stream;
            _Notification = notification;
        }

        /// <summary>
        /// ACadSharp also reads the CLASSES, TABLES and OBJECTS sections; this stub reads only
        /// $INSUNITS and $ACADVER from HEADER, plus the BLOCKS and ENTITIES sections, and skips
        /// every other group.
        /// </summary>
        public CadDocument Read()
        {
            var pairs = _ReadPairs();
            var document = new CadDocument();
            string section = "";
            string? variable = null;
            BlockRecord? block = null;
            for (int i = 0; i < pairs.Count;)
            {
                var (code, value) = pairs[i];
                if (code != 0)
                {
                    if (section == "HEADER")
                    {
                        if (code == 9) variable = value.Trim();
                        else if (variable == "$INSUNITS" && code == 70) document.Header.InsUnits = (UnitsType)short.Parse(value.Trim(), CultureInfo.InvariantCulture);
                        else if (variable == "$ACADVER" && code == 1) document.Header.Version = value.Trim();
                    }
                    i++;
                    continue;
                }
                string name = value.Trim();
                if (name == "SECTION")
                {
                    section = i + 1 < pairs.Count && pairs[i + 1].Code == 2 ? pairs[i + 1].Value.Trim() : "";
                    i += 2;
                    continue;
                }
                if (name == "ENDSEC" || name == "EOF") { section = ""; i++; continue; }
                if (section != "ENTITIES" && section != "BLOCKS") { i++; continue; }
                // One entity: its groups run to the next group 0, or past SEQEND for POLYLINE.
                int start = ++i;
                while (i < pairs.Count && pairs[i].Code != 0) i++;
                if (name == "POLYLINE")
                    while (i < pairs.Count && !(pairs[i].Code == 0 && pairs[i].Value.Trim() is not "VERTEX"))
                        do i++; while (i < pairs.Count && pairs[i].Code != 0);
                var groups = pairs.GetRange(start, i - start);
                if (name == "POLYLINE" && i < pairs.Count && pairs[i].Value.Trim() == "SEQEND")
                    do i++; while (i < pairs.Count && pairs[i].Code != 0);
                if (name == "BLOCK")
                {
                    string blockName = groups.FirstOrDefault(g => g.Code == 2).Value?.Trim() ?? "";
                    block = new BlockRecord(blockName) { BlockEntity = _Load(new Block(), groups) };
                    if (!blockName.StartsWith('*') || !blockName.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase))
                        document.BlockRecords[blockName] = block;
                    continue;
                }
                if (name == "ENDBLK") { block = null; continue; }
                Entity entity = name == "POLYLINE"
                    ? EntityFactory.CreatePolyline(groups.FirstOrDefault(g => g.Code == 70).Value is { } f ? int.Parse(f.Trim(), CultureInfo.InvariantCulture) : 0)
                    : EntityFactory.Create(name);
                if (entity is UnknownEntity)
                    _Notification?.Invoke(this, new NotificationEventArgs($"Entity {name} is kept but not read.", NotificationType.NotImplemented));
                _Load(entity, groups);
                (section == "BLOCKS" ? block ?? document.ModelSpace : document.ModelSpace).Entities.Add(entity);
            }
            document.UpdateCollections(true, true);
            return document;
        }

        private static T _Load<T>(T entity, List<(int Code, string Value)> groups) where T : Entity
        {
            entity.Groups.AddRange(groups);
            if (groups.FirstOrDefault(g => g.Code == 5).Value is { } handle)
                entity.Handle = ulong.Parse(handle.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (groups.FirstOrDefault(g => g.Code == 8).Value is { } layer)
                entity.Layer = layer;
            try
            {
                entity.Load();
            }
            catch (FormatException e)
            {
                throw new InvalidDataException($"DXF {entity.ObjectName} entity has an invalid value.", e);
            }
            return entity;
        }

        /// <summary>
        /// ACadSharp also reads binary DXF; this stub reads text lines only, so a binary file fails
        /// here with an invalid group code.
        /// </summary>
        private List<(int Code, string Value)> _ReadPairs()
        {
            using var reader = new StreamReader(_Stream, Encoding.UTF8, true, 4096, leaveOpen: true);
            var pairs = new List<(int, string)>();
            while (reader.ReadLine() is { } codeLine)
            {
                if (codeLine.Trim().Length == 0 && reader.Peek() < 0) break;
                string value = reader.ReadLine() ?? throw new InvalidDataException("DXF group code without a value.");
                if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    throw new InvalidDataException($"Invalid DXF group code '{codeLine.Trim()}'.");
                pairs.Add((code, value));
                if (code == 0 && value.Trim() == "EOF") break;
            }
            return pairs;
        }

        public void Dispose()
        {
            if (_OwnsStream) _Stream.Dispose();
        }
    }

    public sealed class DxfWriterConfiguration
    {
        /// <summary>Whether the writer closes the stream it writes to.</summary>
        public bool CloseStream { get; set; } = true;
    }

    public static class DxfWriter
    {
        /// <summary>Writes the document as ASCII DXF; binary DXF is not written by this stand-in.</summary>
        public static void Write(string fileName, CadDocument document, bool binary, DxfWriterConfiguration? configuration, NotificationEventHandler? notification)
        {
            // ACadSharp's DxfWriter can write binary DXF and passes its notifications to the
            // handler; this stub throws for binary, never calls the handler, and writes no TABLES
            // or OBJECTS section.
            if (binary)
                throw new NotSupportedException("Binary DXF is not written by the ACadSharp stand-in.");
            using var stream = File.Create(fileName);
            Write(stream, document, configuration ?? new DxfWriterConfiguration());
        }

        private static void Write(Stream stream, CadDocument document, DxfWriterConfiguration configuration)
        {
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: !configuration.CloseStream);
            void Pair(int code, string value)
            {
                writer.Write(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
                writer.Write("\r\n");
                writer.Write(value);
                writer.Write("\r\n");
            }
            void Entity(Entity entity)
            {
                Pair(0, entity.ObjectName);
                foreach (var (code, value) in entity.Groups) Pair(code, value);
                if (entity is PolylineEntity or Polyline2D) Pair(0, "SEQEND");
            }
            Pair(0, "SECTION"); Pair(2, "HEADER");
            Pair(9, "$ACADVER"); Pair(1, document.Header.Version);
            Pair(9, "$INSUNITS"); Pair(70, ((short)document.Header.InsUnits).ToString(CultureInfo.InvariantCulture));
            Pair(0, "ENDSEC");
            Pair(0, "SECTION"); Pair(2, "BLOCKS");
            foreach (var block in document.BlockRecords.Values)
            {
                if (block.BlockEntity != null) Entity(block.BlockEntity);
                else { Pair(0, "BLOCK"); Pair(2, block.Name); Pair(70, "0"); Pair(10, "0"); Pair(20, "0"); Pair(30, "0"); Pair(3, block.Name); }
                foreach (var entity in block.Entities) Entity(entity);
                Pair(0, "ENDBLK");
            }
            Pair(0, "ENDSEC");
            Pair(0, "SECTION"); Pair(2, "ENTITIES");
            foreach (var entity in document.ModelSpace.Entities) Entity(entity);
            Pair(0, "ENDSEC");
            Pair(0, "EOF");
        }
    }

    public sealed class DwgReader : IDisposable
    {
        private readonly string _FileName;
        private readonly NotificationEventHandler? _Notification;

        public DwgReader(string fileName, NotificationEventHandler? notification)
        {
            _FileName = fileName;
            _Notification = notification;
        }

        public CadDocument Read()
        {
            // ACadSharp's DwgReader reads the file; this stub keeps the file name and never opens
            // it.
            const string message = "DWG files are not read by the ACadSharp stand-in (DXF only).";
            _Notification?.Invoke(this, new NotificationEventArgs(message, NotificationType.NotSupported));
            throw new NotSupportedException(message);
        }

        public void Dispose() { }
    }

    public sealed class DwgWriterConfiguration { }

    public static class DwgWriter
    {
        public static void Write(string fileName, CadDocument document, DwgWriterConfiguration? configuration, NotificationEventHandler? notification)
        {
            // ACadSharp writes the DWG file; here the document and configuration go unused, no
            // file is created, and the handler gets null as its sender.
            const string message = "DWG files are not written by the ACadSharp stand-in (DXF only).";
            notification?.Invoke(null!, new NotificationEventArgs(message, NotificationType.NotSupported));
            throw new NotSupportedException(message);
        }
    }
}
