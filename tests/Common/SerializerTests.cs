using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using Xunit;

namespace TELVIBEX.Tests.Common;

// The first commit's [SerializeType] classes live in parts that do not compile yet, so these
// tests use small classes of the same shape.
public class SerializerTests
{
    public enum Kind { Line, Arc }

    [SerializeType]
    public class Item
    {
        [SerializeMember, SerializeReferenceId] public Guid Guid { get; private set; } = Guid.NewGuid();
        [SerializeMember] public string Name { get; set; }
        [SerializeMember] public Kind Kind { get; set; }
        [SerializeMember] public double[] Values { get; set; }
    }

    [SerializeType]
    public class Root
    {
        [SerializeMember(SortKey = 10)] public List<Item> Items { get; set; } = new();
        [SerializeMember] public Item Selected { get; set; }
        [SerializeMember(Redirect = true)] public Guid SelectedId { get; set; }
        [SerializeMember] public Dictionary<string, int> Counts { get; set; }
        [SerializeMember(ExcludeFromCopyPaste = true)] public string Source { get; set; }
        [SerializeMember(ReaderFunc = nameof(ReadCode), WriterFunc = nameof(WriteCode))] public int Code { get; set; }

        private bool WriteCode(Writer writer, SerializationContext context)
        {
            string text = "C" + Code;
            writer.WriteValueString(in text);
            return true;
        }

        private bool ReadCode(Reader reader, SerializationContext context)
        {
            Code = int.Parse(reader.ReadValueString()!.Substring(1));
            return true;
        }
    }

    private static Root CreateGraph()
    {
        var shared = new Item { Name = "a \"quoted\", {odd}: name", Kind = Kind.Arc, Values = new[] { 0.1, -2.5e-7, double.NaN } };
        return new Root
        {
            Items = { shared, new Item { Name = null, Values = Array.Empty<double>() } },
            Selected = shared,
            SelectedId = shared.Guid,
            Counts = new() { ["x:y"] = 3 },
            Source = "file.xd",
            Code = 42,
        };
    }

    [Fact]
    public void FormattedGraphReadsBackEqualWithSharedReferences()
    {
        var source = CreateGraph();
        string text = Serializer.Format(Serializer.Serialize(source));
        var context = new SerializationContext();

        var copy = Serializer.Deserialize<Root>(text, context);

        Assert.False(context.HasErrors, string.Join("; ", context.Errors));
        Assert.Equal(Serializer.Serialize(source), Serializer.Serialize(copy));
        Assert.Same(copy.Items[0], copy.Selected);
        Assert.Null(copy.Items[1].Name);
        Assert.Equal(42, copy.Code);
        Assert.StartsWith("!" + Serializer.ApplyNamespaceAlias(typeof(Root).FullName!) + "{", text);
    }

    [Fact]
    public void CopyScopeGivesNewIdsAndRedirectsMembersThatNameThem()
    {
        var source = CreateGraph();
        string text = Serializer.Serialize(source, new SerializationContext(SerializationScope.Copy));
        var reader = new Reader(ref text);

        var copy = Serializer.Deserialize<Root>(reader, new SerializationContext(SerializationScope.Copy));

        Assert.Null(copy.Source);
        Assert.Same(copy.Selected, reader.Get(source.Selected.Guid));
        Assert.NotEqual(source.Selected.Guid, copy.Selected.Guid);
        Assert.Equal(copy.Selected.Guid, copy.SelectedId);
        Assert.Equal(2, reader.RecreatedGuids.Count);
    }

    [Fact]
    public void UnknownMemberIsSkippedAndReportedUnlessSkipInvalidProperty()
    {
        string text = Serializer.Serialize(CreateGraph()).Replace("Code:", "Gone:{a:[1,\"]\"]},Code:");

        var strict = new SerializationContext();
        var read = Serializer.Deserialize<Root>(text, strict);
        var lenient = new SerializationContext();
        lenient.SetInstance(ReadOptions.SkipInvalidProperty);
        Serializer.Deserialize<Root>(text, lenient);

        Assert.Equal(42, read.Code);
        Assert.Contains(strict.Errors, e => e.Contains("Gone"));
        Assert.False(lenient.HasErrors);
    }

    [Theory]
    [InlineData("!~Unknown.Type{}")]
    [InlineData("{Items:[")]
    [InlineData("{Counts:{a:1} Code:C1}")]
    public void MalformedTextGivesNullAndAnError(string text)
    {
        var context = new SerializationContext();

        Assert.Null(Serializer.Deserialize<Root>(text, context));
        Assert.True(context.HasErrors);
    }

    [Theory]
    [InlineData(2, 100)]
    [InlineData(100, 1)]
    public void ExceededReadBudgetGivesNullAndAnError(int maxObjects, int maxCollectionItems)
    {
        string text = Serializer.Serialize(CreateGraph());
        var context = new SerializationContext();

        var read = Serializer.Deserialize<Root>(new Reader(ref text, ReadOptions.None, maxObjects, maxCollectionItems), context);

        Assert.Null(read);
        Assert.Contains(context.Errors, e => e.Contains("more than"));
    }

    [Fact]
    public void HandWrittenParserReadsAMapTokenByToken()
    {
        string text = "{Data:\"x\\\"y\", Skip: [{a:1}], Kind:  blk }";
        var reader = new Reader(ref text);
        var values = new Dictionary<string, string>();

        Assert.True(reader.BeginMap());
        while (reader.BeginMapKey())
        {
            string key = reader.ReadValueString()!;
            Assert.True(reader.BeginMapValue());
            if (key == "Skip") reader.SkipListOrMapValue();
            else values[key] = Serializer.Deserialize<string>(reader);
        }
        reader.EndMap();
        reader.EatWhiteSpaces();

        Assert.False(reader.AnyLeft);
        Assert.Equal("x\"y", values["Data"]);
        Assert.Equal("blk", values["Kind"]);
    }
}
