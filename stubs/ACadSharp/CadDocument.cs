// Stand-in for ACadSharp (not served by any registry): the document, its header, block records
// and notifications as TELVIBEX.Exchange uses them.
using ACadSharp.Entities;

namespace ACadSharp
{
    public enum NotificationType
    {
        NotImplemented = -1,
        None = 0,
        NotSupported = 1,
        Warning = 2,
        Error = 3,
    }

    public sealed class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(string message, NotificationType notificationType = NotificationType.None, Exception? exception = null)
        {
            Message = message;
            NotificationType = notificationType;
            Exception = exception;
        }

        public string Message { get; }
        public NotificationType NotificationType { get; }
        public Exception? Exception { get; }
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public enum UnitsType : short
    {
        Unitless = 0,
        Inches = 1,
        Feet = 2,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
    }

    public sealed class CadHeader
    {
        /// <summary>$INSUNITS; the DXF code is kept as read even where the enum has no name for it.</summary>
        public UnitsType InsUnits { get; set; }

        /// <summary>$ACADVER as read (AC1015 when none).</summary>
        public string Version { get; set; } = "AC1015";
    }

    public sealed class CadDocument
    {
        public CadHeader Header { get; } = new();

        public Tables.BlockRecord ModelSpace { get; } = new("*Model_Space");

        public Dictionary<string, Tables.BlockRecord> BlockRecords { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Binds every insert to its block record (by name); the flags are accepted for the callers' form.</summary>
        public void UpdateCollections(bool createDictionaries, bool updateReferences)
        {
            foreach (var block in BlockRecords.Values.Append(ModelSpace))
                foreach (var insert in block.Entities.OfType<Insert>())
                    insert.Block = BlockRecords.TryGetValue(insert.BlockName, out var record) ? record : null;
        }
    }
}

namespace ACadSharp.Tables
{
    public sealed class BlockRecord
    {
        public BlockRecord(string name) => Name = name;

        public string Name { get; }

        /// <summary>The BLOCK entity of the definition (base point); null for model space.</summary>
        public Block? BlockEntity { get; internal set; }

        public List<Entity> Entities { get; } = [];
    }
}
