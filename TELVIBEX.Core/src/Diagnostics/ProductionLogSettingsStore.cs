/*
 * Reads production log settings from a text file in the project's serialization format, returning
 * null when the file or its folder does not exist. A header check that the text names
 * ProductionLogSettings and is wrapped in braces runs before full deserialization, and
 * deserialization errors or leftover text throw InvalidDataException.
 */
using System.Text;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Diagnostics;

public static class ProductionLogSettingsStore
{
    public static ProductionLogSettings Load(string path)
    {
        if (Directory.Exists(path))
        {
            throw new IOException(
                $"The production log settings path is a directory: {path}");
        }

        string text;
        try
        {
            text = File.ReadAllText(path, Encoding.UTF8).Trim();
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }

        var reader = new Reader(ref text);
        if (reader.ReadChar() != '!' ||
            Serializer.ResolveNamespaceAlias(reader.ReadValueString() ?? "") !=
            typeof(ProductionLogSettings).FullName ||
            reader.PeekChar() != '{' ||
            !text.EndsWith('}'))
        {
            throw new InvalidDataException(
                $"The production log settings file could not be read: {path}");
        }

        // A fresh reader starts again from the beginning, since the header check consumed part of
        // the text.
        reader = new(ref text);
        var context = new SerializationContext();
        var settings = Serializer.Deserialize<ProductionLogSettings>(reader, context);
        reader.EatWhiteSpaces();
        if (settings == null || context.HasErrors || reader.AnyLeft)
        {
            throw new InvalidDataException(
                $"The production log settings file contains invalid data: {path}");
        }

        return settings;
    }
}
