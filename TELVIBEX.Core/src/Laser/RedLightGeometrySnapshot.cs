/*
 * Serializes an object graph into text plus a separate list of byte blobs, charging every
 * character, instance reference and blob to a caller-supplied allocation check before it is
 * recorded. Capture connects one Budget to both a capture-only blob archive and a counting writer,
 * serializes the source, then keeps the text, the blob copies and the final estimate in an
 * immutable snapshot. CreateReadContext later serves those blobs through a read-only archive. The
 * check returns nothing, so it can only stop a capture by throwing.
 */
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Laser;

internal sealed class RedLightGeometrySnapshot
{
    internal SerializedText Text { get; }
    internal ulong BlobBytes { get; }
    internal ulong ResidentManagedEstimate { get; }
    private readonly byte[][] _Blobs;

    private RedLightGeometrySnapshot(SerializedText text, byte[][] blobs, ulong estimate)
    {
        Text = text;
        _Blobs = blobs;
        // This is the raw sum of blob lengths, without the 64 bytes per blob that Budget adds;
        // checked throws OverflowException rather than wrapping.
        BlobBytes = checked((ulong)blobs.Sum(static blob => (long)blob.Length));
        ResidentManagedEstimate = estimate;
    }

    internal static RedLightGeometrySnapshot? Capture(object source, Action<ulong> checkAllocation)
        => Capture(source, checkAllocation, null);

    internal static RedLightGeometrySnapshot? Capture(object source, Action<ulong> checkAllocation, Func<object, object?>? readonlyProxy, SerializationContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(checkAllocation);
        // The fixed 4096 charged up front is the same base term that Estimate includes.
        checkAllocation(4096UL);
        var budget = new Budget(checkAllocation);
        var archive = new CaptureArchive(budget);
        // A caller's context is reused, but its BlobArchive is replaced so blobs go into this
        // snapshot.
        context ??= new SerializationContext(default(SerializationScope));
        context.BlobArchive = archive;
        var writer = new BudgetedWriter(budget, context, readonlyProxy);
        if (!Serializer.Serialize(writer, source, context))
        {
            throw new InvalidOperationException("Complete detached parameter serialization failed.");
        }
        // After serialization succeeds, the final estimate is checked once more as a whole.
        budget.CheckWriterSeal();
        return new RedLightGeometrySnapshot(
            writer.ToSerializedText() ?? throw new InvalidOperationException("Detached parameter writer is incomplete."),
            archive.Blobs.ToArray(),
            budget.Estimate);
    }

    internal SerializationContext CreateReadContext()
        => new(default(SerializationScope)) { BlobArchive = new ReadArchive(_Blobs) };

    private sealed class ReadArchive : IBlobArchive
    {
        private readonly byte[][] _Blobs;
        internal ReadArchive(byte[][] blobs) => _Blobs = blobs;
        public int WriteBlob(byte[] data) => throw new InvalidOperationException("Snapshot read context cannot write.");
        /// <summary>
        /// Each read returns a fresh clone, so callers cannot change the stored blob; an
        /// out-of-range reference throws IndexOutOfRangeException.
        /// </summary>
        public byte[]? ReadBlob(int reference) => (byte[])_Blobs[reference].Clone();
    }

    private sealed class CaptureArchive : IBlobArchive
    {
        private readonly Budget _Budget;
        internal readonly List<byte[]> Blobs = new();
        internal CaptureArchive(Budget budget) => _Budget = budget;
        public int WriteBlob(byte[] data)
        {
            _Budget.AddBlob((ulong)data.Length);
            var index = Blobs.Count;
            // The returned index is the blob's position in Blobs, which later becomes the
            // reference given to ReadBlob.
            Blobs.Add((byte[])data.Clone());
            return index;
        }
        public byte[]? ReadBlob(int reference) => throw new InvalidOperationException("Capture context cannot read.");
    }

    private sealed class Budget
    {
        private readonly Action<ulong> _Check;
        private ulong _Characters, _References, _BlobBytes;
        /// <summary>
        /// Example: 100 characters, 2 references and one 1000-byte blob give 4096 + (8292 * 2) +
        /// 512 + 1064 = 22256.
        /// </summary>
        internal ulong Estimate => checked(4096UL + ((_Characters + 8192UL) * 2UL) + (_References * 256UL) + _BlobBytes);
        internal Budget(Action<ulong> check) => _Check = check;
        internal void AddCharacters(ulong count)
        {
            // The new total is checked before the counter is stored, so a throwing check leaves
            // the budget unchanged.
            var next = checked(_Characters + count);
            _Check(checked(4096UL + ((next + 8192UL) * 2UL) + (_References * 256UL) + _BlobBytes));
            _Characters = next;
        }
        internal void AddReference()
        {
            var next = checked(_References + 1UL);
            _Check(checked(4096UL + ((_Characters + 8192UL) * 2UL) + (next * 256UL) + _BlobBytes));
            _References = next;
        }
        internal void AddBlob(ulong count)
        {
            // Each blob is charged 64 bytes on top of its length.
            var next = checked(_BlobBytes + count + 64UL);
            _Check(checked(4096UL + ((_Characters + 8192UL) * 2UL) + (_References * 256UL) + next));
            _BlobBytes = next;
        }
        internal void CheckWriterSeal() => _Check(Estimate);
    }

    private sealed class BudgetedWriter : Writer
    {
        private readonly Budget _Budget;
        private readonly SerializationContext _Context;
        private readonly Func<object, object?>? _ReadonlyProxy;
        internal BudgetedWriter(Budget budget, SerializationContext context, Func<object, object?>? readonlyProxy)
            => (_Budget, _Context, _ReadonlyProxy) = (budget, context, readonlyProxy);
        public override void WriteChar(in char value) { _Budget.AddCharacters(1UL); base.WriteChar(in value); }
        /// <summary>
        /// A null string charges nothing.
        /// </summary>
        public override void WriteRawString(in string value) { _Budget.AddCharacters((ulong)(value?.Length ?? 0)); base.WriteRawString(in value); }
        public override void WriteValueString(in string value)
        {
            ulong occupied = 0;
            foreach (var candidate in value)
            {
                // Each of these seven characters counts as two and any other as one, so "a:b"
                // charges 4.
                occupied = checked(occupied + (candidate is '{' or '}' or ',' or '\'' or '"' or '\\' or ':' ? 2UL : 1UL));
            }
            _Budget.AddCharacters(occupied);
            base.WriteValueString(in value);
        }
        public override void WriteQuotedString(in string value)
        {
            // The count starts at 2 and adds two for each quote or backslash, so ab"c charges 2 +
            // 1 + 1 + 2 + 1 = 7.
            ulong occupied = 2;
            foreach (var candidate in value)
            {
                occupied = checked(occupied + (candidate is '"' or '\\' ? 2UL : 1UL));
            }
            _Budget.AddCharacters(occupied);
            base.WriteQuotedString(in value);
        }
        public override bool WriteInstanceReference(object? instance, in Guid guid)
        {
            // The reference is charged before the proxy decision, so it counts even when a proxy
            // is written instead.
            _Budget.AddReference();
            if (instance is not null && _ReadonlyProxy is not null)
            {
                var proxy = _ReadonlyProxy(instance) ?? throw new InvalidOperationException("Readonly serialization proxy is null.");
                // If the proxy is a different object, it is serialized inline in place of the
                // reference and the base writer is skipped. If it is the same instance, normal
                // reference writing continues.
                if (!ReferenceEquals(instance, proxy))
                {
                    if (!Serializer.GetSerializer(proxy.GetType()).Write(this, proxy, _Context))
                    {
                        throw new InvalidOperationException("Readonly parameter proxy failed to serialize.");
                    }
                    return true;
                }
            }
            return base.WriteInstanceReference(instance, in guid);
        }
        /// <summary>
        /// Each structural token is charged as one character.
        /// </summary>
        public override void BeginMap() { _Budget.AddCharacters(1); base.BeginMap(); }
        public override void BeginMapKey() { _Budget.AddCharacters(1); base.BeginMapKey(); }
        public override void BeginMapValue() { _Budget.AddCharacters(1); base.BeginMapValue(); }
        public override void EndMap() { _Budget.AddCharacters(1); base.EndMap(); }
        public override void BeginList() { _Budget.AddCharacters(1); base.BeginList(); }
        public override void BeginListValue() { _Budget.AddCharacters(1); base.BeginListValue(); }
        public override void EndList() { _Budget.AddCharacters(1); base.EndList(); }
    }
}
