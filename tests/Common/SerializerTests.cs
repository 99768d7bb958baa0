/*
 * Round-trips document objects and a hook-bearing test class through Serializer and checks scope
 * rules. Document text must survive formatting unchanged, and an object written twice must come
 * back as one instance. Copy scope must issue new ids, redirect references and drop excluded
 * members. Other tests feed damaged or oversized text and expect null with a recorded error, and
 * one walks a map by hand with Reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using Xunit;

namespace TELVIBEX.Tests.Common;

// The round trips use the first commit's document classes that are in the build (Model, its
// LayerCollection, Layer, Workspace, Color, ReliefStockDrawingReference). No class of the build
// has a ReaderFunc/WriterFunc pair, an ExcludeFromCopyPaste member or a dictionary, so Hooks
// below is a small class of the same shape.
public class SerializerTests
{
    [SerializeType]
    public class Hooks
    {
        [SerializeMember] public Dictionary<string, int> Counts { get; set; }
        [SerializeMember(ExcludeFromCopyPaste = true)] public string Source { get; set; }
        /// <summary>
        /// Code is written and read only through WriteCode and ReadCode, named here by method name.
        /// </summary>
        [SerializeMember(ReaderFunc = nameof(ReadCode), WriterFunc = nameof(WriteCode))] public int Code { get; set; }

        private bool WriteCode(Writer writer, SerializationContext context)
        {
            string text = "C" + Code;
            writer.WriteValueString(in text);
            return true;
        }

        private bool ReadCode(Reader reader, SerializationContext context)
        {
            // Substring(1) strips the C prefix that WriteCode adds, so 42 travels as C42.
            Code = int.Parse(reader.ReadValueString()!.Substring(1));
            return true;
        }
    }

    private static Model CreateDocument(out Layer cut)
    {
        var model = new Model();
        // The name holds quotes, a comma, braces and a colon, so string escaping is exercised; the
        // guides include a tiny negative exponent value.
        cut = new Layer { Name = "a \"quoted\", {odd}: name", Color = new Color(1f, 0.5f, 0f), IsLocked = true, LineThickness = 0.25 };
        model.Layers.Add(cut, false);
        model.Layers.ActiveLayer = cut;
        model.Workspaces[0].GridStepX = 2.5;
        model.Workspaces[0].HorizontalGuides = new[] { 0.1, -2.5e-7 };
        return model;
    }

    [Fact]
    public void FormattedDocumentReadsBackEqualWithSharedReferences()
    {
        var model = CreateDocument(out var cut);
        var scope = new SerializationContext(SerializationScope.Document);
        string text = Serializer.Serialize(model, scope);
        var context = new SerializationContext(SerializationScope.Document);

        // Reads the pretty-printed form of the text.
        var copy = Serializer.Deserialize<Model>(Serializer.Format(text), context);
        string shared = Serializer.Serialize(new Entity[] { model.Layers, cut });
        var pair = Serializer.Deserialize<Entity[]>(shared);

        Assert.False(context.HasErrors, string.Join("; ", context.Errors));
        // Re-serializing the copy is expected to give the original text character for character.
        Assert.Equal(text, Serializer.Serialize(copy, new SerializationContext(SerializationScope.Document)));
        Assert.Equal(cut.Name, copy.Layers.ActiveLayer.Name);
        Assert.Equal(new Color(1f, 0.5f, 0f), copy.Layers.ActiveLayer.Color);
        Assert.StartsWith("!" + Serializer.ApplyNamespaceAlias(typeof(Model).FullName!) + "{", text);
        // The layer appears both in the collection and on its own in one array; reading must give
        // the same instance in both places.
        Assert.Same(((LayerCollection)pair[0]).Find(cut.Guid), pair[1]);
    }

    [Fact]
    public void CopyScopeGivesNewIdsAndRedirectsMembersThatNameThem()
    {
        var layer = new Layer { Name = "cut" };
        var reference = new ReliefStockDrawingReference(layer.Guid);
        string text = Serializer.Serialize(new object[] { layer, reference }, new SerializationContext(SerializationScope.Copy));
        // The reader is kept so that its old-to-new id lookup can be checked after reading.
        var reader = new Reader(ref text);

        var copy = Serializer.Deserialize<object[]>(reader, new SerializationContext(SerializationScope.Copy));

        var copied = (Layer)copy[0];
        Assert.NotEqual(layer.Guid, copied.Guid);
        Assert.Same(copied, reader.Get(layer.Guid));
        // The reference named the original layer's id and must now name the copy's id.
        Assert.Equal(copied.Guid, ((ReliefStockDrawingReference)copy[1]).BodyId);
    }

    [Fact]
    public void MemberHooksDictionariesAndCopyExclusionRoundTrip()
    {
        var hooks = new Hooks { Counts = new() { ["x:y"] = 3 }, Source = "file.xd", Code = 42 };

        var read = Serializer.Deserialize<Hooks>(Serializer.Serialize(hooks));
        var copied = Serializer.Deserialize<Hooks>(Serializer.Serialize(hooks, new SerializationContext(SerializationScope.Copy)));

        Assert.Equal(42, read.Code);
        Assert.Equal(3, read.Counts["x:y"]);
        Assert.Equal("file.xd", read.Source);
        // Source is dropped only in copy scope; a plain round trip keeps it.
        Assert.Null(copied.Source);
    }

    [Fact]
    public void UnknownMemberIsSkippedAndReportedUnlessSkipInvalidProperty()
    {
        var layer = new Layer { Name = "cut", LineThickness = 0.25 };
        // Inserts an unknown member whose value nests a map and a list holding the quoted text
        // "]". Skipping that value must not stop at the bracket inside the string.
        string text = Serializer.Serialize(layer).Replace("LineThickness:", "Gone:{a:[1,\"]\"]},LineThickness:");

        var strict = new SerializationContext();
        var read = Serializer.Deserialize<Layer>(text, strict);
        var lenient = new SerializationContext();
        lenient.SetInstance(ReadOptions.SkipInvalidProperty);
        Serializer.Deserialize<Layer>(text, lenient);

        // The strict read still continues past Gone and reads the member after it, but records an
        // error naming Gone.
        Assert.Equal(0.25, read.LineThickness);
        Assert.Contains(strict.Errors, e => e.Contains("Gone"));
        Assert.False(lenient.HasErrors);
    }

    /// <summary>
    /// The cases are an unknown type, text that ends after a key, and two members with no comma
    /// between them.
    /// </summary>
    [Theory]
    [InlineData("!~Unknown.Type{}")]
    [InlineData("!~Core.Topology.Layer{Name:")]
    [InlineData("!~Core.Topology.Layer{Name:a IsLocked:True}")]
    public void MalformedTextGivesNullAndAnError(string text)
    {
        var context = new SerializationContext();

        Assert.Null(Serializer.Deserialize<Layer>(text, context));
        Assert.True(context.HasErrors);
    }

    [Theory]
    [InlineData(2, 100)]
    [InlineData(100, 1)]
    public void ExceededReadBudgetGivesNullAndAnError(int maxObjects, int maxCollectionItems)
    {
        // Each case sets one limit below what this document needs, such as its two horizontal
        // guides against a limit of one item.
        string text = Serializer.Serialize(CreateDocument(out _));
        var context = new SerializationContext();

        var read = Serializer.Deserialize<Model>(new Reader(ref text, ReadOptions.None, maxObjects, maxCollectionItems), context);

        Assert.Null(read);
        Assert.Contains(context.Errors, e => e.Contains("more than"));
    }

    [Fact]
    public void HandWrittenParserReadsAMapTokenByToken()
    {
        // The map holds a quoted value with an escaped quote, a list to skip, and an unquoted
        // value padded with spaces.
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

        // Once trailing whitespace is eaten, nothing may be left after the map is closed.
        Assert.False(reader.AnyLeft);
        Assert.Equal("x\"y", values["Data"]);
        Assert.Equal("blk", values["Kind"]);
    }
}
