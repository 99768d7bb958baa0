/*
 * Turns objects into a text format and back by reflection. Writing goes from Serialize through
 * GetSerializer and TypeSerializer.Write into WriteValue, which picks a form by the value's kind
 * and, for types with a TypeEntry, calls WriteObject, which recurses into WriteValue for each
 * member. Reading goes from Deserialize into ReadValue, which chooses ReadObject, ReadList,
 * ReadDictionary, ReadBytes or ParseSimple from the target type and the next character, then calls
 * reader.ApplyRedirects once the whole value is read. Three static concurrent caches (type
 * entries, resolved type names, serializers) are shared by all threads and passes, while the
 * errors and options of one pass live in its SerializationContext, Reader and Writer.
 */
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;

namespace TELVIBEX.Common.Serialization;

/// <summary>
/// The document format. An object of a [SerializeType] type is written as the named-object marker,
/// its namespace-aliased full type name and a map of its [SerializeMember] properties:
/// <c>!~Core.Shapes.Text{Guid:…,Name:"A",Points:[…]}</c>. Strings are quoted, other simple values
/// (numbers, enums, Guids, dates) are value strings in the invariant culture, byte arrays are
/// base64 or <c>blob_N</c> when the context has a blob archive, collections are lists, dictionaries
/// are maps, and null is an empty value. An instance with a [SerializeReferenceId] met again is
/// written as <c>@id</c>. Structs without the attribute are maps of their public fields and
/// settable properties.
/// Reading collects malformed text, unknown types and members and exceeded budgets as context
/// errors; exceptions thrown by the objects themselves pass through.
/// </summary>
public static class Serializer
{
    public const char NamedObjectMarker = '!';
    internal const char ReferenceMarker = '@';

    /// <summary>
    /// Every occurrence of this prefix becomes the alias when a type name is written, so
    /// "TELVIBEX.Core.Shapes.Text" is written as "~Core.Shapes.Text", and every "~" turns back into
    /// the prefix when the name is read.
    /// </summary>
    private const string _Namespace = "TELVIBEX.";
    private const string _NamespaceAlias = "~";
    private const string _BlobPrefix = "blob_";

    /// <summary>
    /// Null is cached as well, for types that have no entry, so strings, lists and dictionaries are
    /// not reflected over again on each write.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, TypeEntry?> _Entries = new();
    private static readonly ConcurrentDictionary<string, Type> _Types = new();
    /// <summary>
    /// One TypeSerializer per runtime type, made on first request and reused afterwards.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, TypeSerializer> _Serializers = new();

    public static string ApplyNamespaceAlias(string fullName)
    {
        return fullName.Replace(_Namespace, _NamespaceAlias, StringComparison.Ordinal);
    }

    public static string ResolveNamespaceAlias(string alias)
    {
        return alias.Replace(_NamespaceAlias, _Namespace, StringComparison.Ordinal);
    }

    public static string Serialize(object value)
    {
        // Without a context, errors go to a throwaway context created in TypeSerializer.Write, so
        // the caller cannot see them.
        return Serialize(value, null);
    }

    /// <summary>The text of value; empty for null. Errors are recorded in the context.</summary>
    public static string Serialize(object value, SerializationContext? context)
    {
        if (value == null)
        {
            return string.Empty;
        }
        var writer = new Writer();
        Serialize(writer, value, context);
        return writer.GetText();
    }

    /// <summary>Writes value; false when the pass recorded an error.</summary>
    public static bool Serialize(Writer writer, object value, SerializationContext? context)
    {
        // The serializer is picked by the runtime type, not the declared one. Null maps to the
        // object serializer, and WriteValue then writes nothing for it.
        return GetSerializer(value?.GetType() ?? typeof(object)).Write(writer, value, context);
    }

    public static TypeSerializer GetSerializer(Type type)
    {
        return _Serializers.GetOrAdd(type, static t => new TypeSerializer(t));
    }

    public static T? Deserialize<T>(string text)
    {
        return Deserialize<T>(new Reader(ref text), null);
    }

    public static T? Deserialize<T>(string text, SerializationContext? context)
    {
        return Deserialize<T>(new Reader(ref text), context);
    }

    public static T? Deserialize<T>(Reader reader)
    {
        return Deserialize<T>(reader, null);
    }

    /// <summary>
    /// Reads one value at the reader's position. Malformed text gives default(T) with the error
    /// recorded in the context.
    /// </summary>
    public static T? Deserialize<T>(Reader reader, SerializationContext? context)
    {
        // A fresh context gives errors somewhere to go; a caller that passed null cannot see them.
        context ??= new SerializationContext();
        try
        {
            object? value = ReadValue(reader, typeof(T), context, null);
            // Redirects run only after the whole value is read, so they see every id registered
            // anywhere in the text, including ids read after the member that refers to them.
            reader.ApplyRedirects();
            // A value of the wrong type gives default(T) with no error recorded. An empty value
            // read as int comes back from ReadValue as a boxed 0, so the result is 0.
            return value is T result ? result : default;
        }
        catch (SerializationFormatException exception)
        {
            context.AddErrors(exception.Message);
            return default;
        }
    }

    /// <summary>
    /// Lays text out one member or item per line, indented by depth, for files people may read.
    /// The result reads back the same.
    /// </summary>
    public static string Format(string text)
    {
        var result = new StringBuilder(text.Length * 2);
        int depth = 0;
        int i = 0;
        // Starts a new line indented two spaces per level of depth.
        void NewLine() => result.Append(Environment.NewLine).Append(' ', depth * 2);
        while (i < text.Length)
        {
            char c = text[i];
            // Whitespace outside quoted strings is dropped, because the layout below puts its own
            // line breaks and indents in its place.
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            switch (c)
            {
                case '{':
                case '[':
                    result.Append(c);
                    i++;
                    // An empty map or list stays on one line: "[ ]" becomes "[]", and depth does
                    // not change.
                    int next = i;
                    while (next < text.Length && char.IsWhiteSpace(text[next]))
                    {
                        next++;
                    }
                    if (next < text.Length && text[next] == (c == '{' ? '}' : ']'))
                    {
                        result.Append(text[next]);
                        i = next + 1;
                        break;
                    }
                    depth++;
                    NewLine();
                    break;
                case '}':
                case ']':
                    // Clamped at zero, so extra closing brackets in malformed text cannot give a
                    // negative indent.
                    depth = Math.Max(0, depth - 1);
                    NewLine();
                    result.Append(c);
                    i++;
                    break;
                case ',':
                    result.Append(c);
                    i++;
                    NewLine();
                    break;
                case ':':
                    result.Append(": ");
                    i++;
                    break;
                case '"':
                case '\'':
                    // Quoted strings are copied unchanged, whitespace included. A backslash skips
                    // the next character, so an escaped quote does not end the string.
                    int start = i++;
                    while (i < text.Length && text[i] != c)
                    {
                        i += text[i] == '\\' ? 2 : 1;
                    }
                    // Clamped because a backslash at the very end of unterminated text moves i
                    // past the end.
                    i = Math.Min(i + 1, text.Length);
                    result.Append(text, start, i - start);
                    break;
                default:
                    // A bare token, such as "!~Core.Shapes.Text" before its '{', runs up to the
                    // next structural character. end moves only past non-whitespace or escaped
                    // characters, so trailing spaces are trimmed: "abc  ," keeps "abc".
                    int begin = i, end = i;
                    while (i < text.Length && text[i] is not ('{' or '}' or '[' or ']' or ',' or ':'))
                    {
                        bool escaped = text[i] == '\\';
                        i = Math.Min(i + (escaped ? 2 : 1), text.Length);
                        if (escaped || !char.IsWhiteSpace(text[i - 1]))
                        {
                            end = i;
                        }
                    }
                    result.Append(text, begin, end - begin);
                    break;
            }
        }
        return result.ToString();
    }

    internal static bool WriteValue(Writer writer, object? value, SerializationContext context)
    {
        // Null writes nothing at all, which is the empty value that reads back as null.
        if (value == null)
        {
            return true;
        }
        Type type = value.GetType();
        // String and byte[] are tested first because both are also IEnumerable and would otherwise
        // be written as lists of characters or numbers.
        switch (value)
        {
            case string text:
                writer.WriteQuotedString(text);
                return true;
            case byte[] bytes:
                // With an archive, the bytes are stored there and only the id is written, so an
                // archive id of 3 gives "blob_3".
                string encoded = context.BlobArchive != null
                    ? _BlobPrefix + context.BlobArchive.WriteBlob(bytes).ToString(CultureInfo.InvariantCulture)
                    : Convert.ToBase64String(bytes);
                writer.WriteValueString(encoded);
                return true;
        }
        if (IsSimple(type))
        {
            writer.WriteValueString(FormatSimple(value));
            return true;
        }
        // The entry test comes before the collection tests, so a [SerializeType] type that also
        // implements IEnumerable is written as an object.
        if (GetEntry(type) is { } entry)
        {
            WriteObject(writer, value, entry, context);
            return true;
        }
        if (value is IDictionary dictionary)
        {
            writer.BeginMap();
            foreach (DictionaryEntry item in dictionary)
            {
                writer.BeginMapKey();
                // String keys are written as they are. Other keys go through FormatSimple, which
                // falls back to ToString for keys that are not simple types.
                writer.WriteValueString(item.Key as string ?? FormatSimple(item.Key));
                writer.BeginMapValue();
                // The result of a nested write is ignored here; a failure still shows through the
                // error count checked in TypeSerializer.Write.
                WriteValue(writer, item.Value, context);
            }
            writer.EndMap();
            return true;
        }
        if (value is IEnumerable items)
        {
            writer.BeginList();
            foreach (object? item in items)
            {
                writer.BeginListValue();
                WriteValue(writer, item, context);
            }
            writer.EndList();
            return true;
        }
        // Nothing is written for the value. Inside a map its key and ':' are already out, so the
        // member reads back as an empty value.
        context.AddErrors($"The type {type.FullName} cannot be serialized.");
        return false;
    }

    private static void WriteObject(Writer writer, object value, TypeEntry entry, SerializationContext context)
    {
        // When WriteInstanceReference returns true, nothing more is written for this value: no
        // callbacks, no type marker and no map.
        if (entry.ReferenceId != null && entry.ReferenceId.Get(value) is Guid id
            && writer.WriteInstanceReference(value, id))
        {
            return;
        }
        var callbacks = value as ISerializable;
        // OnSerialized runs only if every member is written without an exception, so a throwing
        // member leaves the begin callback unmatched.
        callbacks?.OnBeginSerializing(context);
        // Unnamed entries, which are plain structs, get no type name and can only be read back
        // into a declared type that has an entry.
        if (entry.IsNamed)
        {
            writer.WriteChar(NamedObjectMarker);
            writer.WriteValueString(ApplyNamespaceAlias(entry.Type.FullName!));
        }
        writer.BeginMap();
        // Copy and clipboard passes leave out members marked ExcludeFromCopyPaste; on reading,
        // those members keep whatever the object's constructor gave them.
        bool copy = context.Scope is SerializationScope.Copy or SerializationScope.Clipboard;
        foreach (var member in entry.Members)
        {
            if (copy && member.ExcludeFromCopyPaste)
            {
                continue;
            }
            writer.BeginMapKey();
            writer.WriteValueString(member.Name);
            writer.BeginMapValue();
            // A WriterFunc that returns true has written the value itself; false falls back to the
            // default write of the member's value.
            if (member.WriterFunc == null || !Invoke(member.WriterFunc, value, writer, context))
            {
                WriteValue(writer, member.Get(value), context);
            }
        }
        writer.EndMap();
        callbacks?.OnSerialized(context);
    }

    private static object? ReadValue(Reader reader, Type type, SerializationContext context, object? existing)
    {
        reader.EatWhiteSpaces();
        char next = reader.PeekChar();
        Type? underlying = Nullable.GetUnderlyingType(type);
        // Nullable<T> is read as its T, and underlying still records the wrapper, so an empty
        // value can become null instead of a zeroed T.
        type = underlying ?? type;
        // An object target takes a quoted value as a string. A bare value such as 5 read into
        // object reaches the error at the end of this method.
        if (type == typeof(string) || (type == typeof(object) && next is '"' or '\''))
        {
            return reader.ReadValueString();
        }
        if (type == typeof(byte[]))
        {
            return ReadBytes(reader.ReadValueString(), context);
        }
        if (IsSimple(type))
        {
            string? text = reader.ReadValueString();
            if (text == null)
            {
                // An empty simple value becomes null for Nullable targets and a zeroed value
                // otherwise, such as 0 for int or Guid.Empty.
                return underlying != null ? null : RuntimeHelpers.GetUninitializedObject(type);
            }
            try
            {
                return ParseSimple(text, type);
            }
            catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException)
            {
                // A bad simple value is recorded and replaced by the zero or null value, and
                // reading goes on with the next member.
                context.AddErrors($"'{text}' is not a valid {type.Name}.");
                return underlying != null ? null : RuntimeHelpers.GetUninitializedObject(type);
            }
        }
        switch (next)
        {
            case ReferenceMarker:
                reader.ReadChar();
                string? reference = reader.ReadValueString();
                // References resolve only to instances registered earlier in the text, which is
                // why reference ids are read first in each object; a forward reference is reported
                // as an error.
                object? instance = Guid.TryParse(reference, out Guid id) ? reader.Get(id) : null;
                if (instance == null || !type.IsInstanceOfType(instance))
                {
                    context.AddErrors($"The reference {reference} names no {type.Name} read before it.");
                    return null;
                }
                return instance;
            case NamedObjectMarker:
                reader.ReadChar();
                string alias = reader.ReadValueString() ?? string.Empty;
                Type? named = FindType(ResolveNamespaceAlias(alias));
                // With AllowJsonTypeFallback, an unknown type name is read as the declared type
                // when that type is concrete; it must still pass the checks below.
                if (named == null && (reader.Options & ReadOptions.AllowJsonTypeFallback) != 0 && IsConcrete(type))
                {
                    named = type;
                }
                // The named type must exist, fit the declared type and carry [SerializeType];
                // otherwise the map after the name is skipped so reading can go on past it.
                if (named == null || !type.IsAssignableFrom(named) || GetEntry(named) is not { IsNamed: true })
                {
                    context.AddErrors($"The type {alias} is unknown or not a {type.Name}.");
                    reader.SkipListOrMapValue();
                    return null;
                }
                return ReadObject(reader, named, context);
            case '{':
                // Maps go to IDictionary<,> targets first. Any other map needs a concrete type
                // with an entry, such as a struct or a [SerializeType] class.
                if (GetGenericArguments(type, typeof(IDictionary<,>)) is { } pair)
                {
                    return ReadDictionary(reader, type, pair[0], pair[1], context, existing);
                }
                if (!IsConcrete(type) || GetEntry(type) == null)
                {
                    context.AddErrors($"A map cannot be read as {type.Name}.");
                    reader.SkipListOrMapValue();
                    return null;
                }
                return ReadObject(reader, type, context);
            case '[':
                return ReadList(reader, type, context, existing);
        }
        // What is left is a bare value or an empty one. An empty value is not an error; it yields
        // null, or a zeroed struct for non-nullable value types.
        string? value = reader.ReadValueString();
        if (value != null)
        {
            context.AddErrors($"'{value}' cannot be read as {type.Name}.");
        }
        return type.IsValueType && underlying == null ? RuntimeHelpers.GetUninitializedObject(type) : null;
    }

    private static object ReadObject(Reader reader, Type type, SerializationContext context)
    {
        reader.CountObject();
        TypeEntry entry = GetEntry(type)!;
        // The instance is created and recorded before its members are read, so GetInstanceList
        // lists a parent before the objects made inside it.
        object instance = Create(type);
        context.AddCreated(instance);
        var callbacks = instance as ISerializable;
        callbacks?.OnBeginDeserializing(context);
        // ReadOptions can also be supplied for the whole pass as a service stored in the context
        // with SetInstance.
        ReadOptions options = reader.Options
            | (context.TryGetInstance(out ReadOptions stored) ? stored : ReadOptions.None);
        // Copy and clipboard reads give each object a new id through Register unless KeepIds is
        // set.
        bool newIds = context.Scope is SerializationScope.Copy or SerializationScope.Clipboard
            && (options & ReadOptions.KeepIds) == 0;
        if (!reader.BeginMap())
        {
            // A missing '{' is a format error: Deserialize records it and the whole read returns
            // default(T).
            throw reader.Error("Expected '{'");
        }
        while (reader.BeginMapKey())
        {
            string key = reader.ReadValueString() ?? string.Empty;
            if (!reader.BeginMapValue())
            {
                throw reader.Error("Expected ':'");
            }
            if (!entry.ByName.TryGetValue(key, out var member))
            {
                // An unknown member is recorded unless SkipInvalidProperty is set; its value is
                // skipped either way.
                if ((options & ReadOptions.SkipInvalidProperty) == 0)
                {
                    context.AddErrors($"{type.FullName} has no member {key}.");
                }
                reader.SkipListOrMapValue();
                continue;
            }
            // A ReaderFunc that returns true has read the value itself; false falls back to the
            // default read.
            if (member.ReaderFunc != null && Invoke(member.ReaderFunc, instance, reader, context))
            {
                continue;
            }
            // A get-only member hands its current value to ReadValue, so a get-only list or
            // dictionary is cleared and filled in place.
            object? current = member.Set == null ? member.Get(instance) : null;
            object? value = ReadValue(reader, member.Type, context, current);
            if (member == entry.ReferenceId && value is Guid original)
            {
                // When ids are renewed, Register returns the new id, and that new id is what gets
                // stored on the instance.
                value = reader.Register(original, instance, newIds);
            }
            if (member.Set != null)
            {
                member.Set(instance, value);
            }
            else if (!ReferenceEquals(value, current))
            {
                context.AddErrors($"{type.FullName}.{key} cannot be set.");
            }
            // The fix-up runs after the whole read. If A's id was renewed from 1 to 9 and B's
            // redirected Guid member holds 1, B's member becomes 9.
            if (member.Redirect && member.Set != null)
            {
                reader.AddRedirect(() =>
                {
                    if (member.Get(instance) is Guid target && reader.RecreatedGuids.TryGetValue(target, out Guid moved)
                        && moved != target)
                    {
                        member.Set(instance, moved);
                    }
                });
            }
        }
        reader.EndMap();
        // OnDeserialized runs before redirects are applied, so at that point redirected Guids
        // still hold the ids as written.
        callbacks?.OnDeserialized(context);
        return instance;
    }

    private static object? ReadList(Reader reader, Type type, SerializationContext context, object? existing)
    {
        // The element type comes from the array, or from the first IEnumerable<T> found, else it
        // is object.
        Type element = type.IsArray ? type.GetElementType()!
            : GetGenericArguments(type, typeof(IEnumerable<>))?[0] ?? typeof(object);
        reader.BeginList();
        var items = new List<object?>();
        while (reader.BeginListValue())
        {
            // At most MaxCollectionItems items are accepted; one more throws a format error, which
            // aborts the whole read.
            if (items.Count >= reader.MaxCollectionItems)
            {
                throw reader.Error($"A list holds more than {reader.MaxCollectionItems} items");
            }
            // Items are always read as new values, even when the list itself is reused.
            items.Add(ReadValue(reader, element, context, null));
        }
        reader.EndList();
        if (type.IsArray)
        {
            // Arrays are always new, so a get-only array member is reported as not settable in
            // ReadObject.
            var array = Array.CreateInstance(element, items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                array.SetValue(items[i], i);
            }
            return array;
        }
        // Interfaces such as IList<T> or IReadOnlyList<T> are read as a List<T>.
        Type fallback = typeof(List<>).MakeGenericType(element);
        // The existing object is reused when there is one. Otherwise a concrete type is created,
        // or List<T> is used when the target interface accepts it, else the items already read are
        // dropped with an error.
        object? target = existing ?? (IsConcrete(type) ? Create(type)
            : type.IsAssignableFrom(fallback) ? Create(fallback) : null);
        if (target is not IList list)
        {
            context.AddErrors($"A list cannot be read as {type.Name}.");
            return null;
        }
        // Cleared so a reused list is replaced, not appended to.
        list.Clear();
        foreach (var item in items)
        {
            list.Add(item);
        }
        return list;
    }

    private static object? ReadDictionary(Reader reader, Type type, Type keyType, Type valueType,
        SerializationContext context, object? existing)
    {
        // An existing dictionary is reused. Otherwise the concrete type is created, or
        // Dictionary<K,V> is used for interface targets.
        var dictionary = (existing ?? (IsConcrete(type) ? Create(type)
            : Create(typeof(Dictionary<,>).MakeGenericType(keyType, valueType)))) as IDictionary;
        if (dictionary == null)
        {
            context.AddErrors($"A map cannot be read as {type.Name}.");
            reader.SkipListOrMapValue();
            return null;
        }
        // Cleared so a reused dictionary is replaced. A key that appears twice keeps the last
        // value, because the indexer overwrites.
        dictionary.Clear();
        reader.BeginMap();
        while (reader.BeginMapKey())
        {
            // The check comes before the next entry is read, so MaxCollectionItems entries are
            // allowed and one more throws.
            if (dictionary.Count >= reader.MaxCollectionItems)
            {
                throw reader.Error($"A map holds more than {reader.MaxCollectionItems} items");
            }
            string key = reader.ReadValueString() ?? string.Empty;
            if (!reader.BeginMapValue())
            {
                throw reader.Error("Expected ':'");
            }
            // The value is read before its key is parsed, so the reader stays in step even when
            // the key turns out to be invalid.
            object? value = ReadValue(reader, valueType, context, null);
            try
            {
                dictionary[keyType == typeof(string) ? key : ParseSimple(key, keyType)] = value;
            }
            catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException)
            {
                // A key that does not parse drops its entry and reading goes on.
                context.AddErrors($"'{key}' is not a valid {keyType.Name} key.");
            }
        }
        reader.EndMap();
        return dictionary;
    }

    private static byte[]? ReadBytes(string? text, SerializationContext context)
    {
        if (text == null)
        {
            return null;
        }
        // A blob id is read only when an archive is present and only digits follow the prefix,
        // since NumberStyles.None allows no sign or whitespace. Otherwise "blob_3" falls to base64
        // and fails, because '_' is not a base64 character.
        if (text.StartsWith(_BlobPrefix, StringComparison.Ordinal) && context.BlobArchive != null
            && int.TryParse(text.AsSpan(_BlobPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int id))
        {
            return context.BlobArchive.ReadBlob(id);
        }
        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            context.AddErrors("Binary data is neither base64 nor a blob reference.");
            return null;
        }
    }

    private static bool IsSimple(Type type)
    {
        // Strings are not simple here; both the read and the write handle them on their own before
        // this test.
        return type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(Guid)
            || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
    }

    private static string FormatSimple(object value)
    {
        // The order matters: enums and doubles are IFormattable too and must match their own cases
        // first. "R", "O" and "c" give text that the parsers in ParseSimple read back to the same
        // value. char is not IFormattable and is written as the character itself.
        return value switch
        {
            bool flag => flag ? "True" : "False",
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            float number => number.ToString("R", CultureInfo.InvariantCulture),
            DateTime time => time.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset time => time.ToString("O", CultureInfo.InvariantCulture),
            TimeSpan span => span.ToString("c", CultureInfo.InvariantCulture),
            Enum => value.ToString()!,
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };
    }

    private static object ParseSimple(string text, Type type)
    {
        if (type.IsEnum)
        {
            // Enum names, including comma-separated flag names and plain numbers, are accepted in
            // any letter case.
            return Enum.Parse(type, text, ignoreCase: true);
        }
        if (type == typeof(Guid))
        {
            return Guid.Parse(text);
        }
        if (type == typeof(DateTime))
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        if (type == typeof(DateTimeOffset))
        {
            return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        if (type == typeof(TimeSpan))
        {
            return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        }
        if (type == typeof(char))
        {
            return text.Length == 1 ? text[0] : throw new FormatException();
        }
        // The remaining numeric types, decimal and bool ("True"/"False") are parsed in the
        // invariant culture.
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private static bool IsConcrete(Type type)
    {
        // object is treated as not concrete, so an object target is never created as an empty
        // object.
        return !type.IsAbstract && !type.IsInterface && type != typeof(object);
    }

    private static Type[]? GetGenericArguments(Type type, Type definition)
    {
        if (type.IsGenericType && type.GetGenericTypeDefinition() == definition)
        {
            return type.GetGenericArguments();
        }
        // The first matching interface wins, so Dictionary<string,int> read as IEnumerable<> gives
        // KeyValuePair<string,int> as its element type.
        return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == definition)
            ?.GetGenericArguments();
    }

    private static object Create(Type type)
    {
        try
        {
            // Non-public parameterless constructors are used too.
            return Activator.CreateInstance(type, nonPublic: true)!;
        }
        catch (MissingMethodException)
        {
            // Records and others without a parameterless constructor start from zeroed fields.
            return RuntimeHelpers.GetUninitializedObject(type);
        }
        catch (TargetInvocationException exception) when (exception.InnerException != null)
        {
            // Rethrows the constructor's own exception with its original stack trace. Throw never
            // returns; the rethrow after it is never reached and only lets the block end without a
            // return.
            ExceptionDispatchInfo.Throw(exception.InnerException);
            throw;
        }
    }

    private static bool Invoke(MethodInfo method, object instance, object tokens, SerializationContext context)
    {
        // Exceptions from the member method pass through unwrapped. Any result other than a boxed
        // true counts as false.
        return method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, new[] { tokens, context }, null) is true;
    }

    private static Type? FindType(string name)
    {
        if (_Types.TryGetValue(name, out var cached))
        {
            return cached;
        }
        Type? found;
        try
        {
            // Assembly names match loaded assemblies by simple name only; a name without an
            // assembly is searched for in every loaded assembly.
            found = Type.GetType(name,
                assemblyName => AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == assemblyName.Name),
                (assembly, typeName, ignoreCase) => assembly != null
                    ? assembly.GetType(typeName, false, ignoreCase)
                    : AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType(typeName, false, ignoreCase))
                        .FirstOrDefault(t => t != null),
                throwOnError: false);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or BadImageFormatException)
        {
            found = null;
        }
        // Misses are not cached: the assembly may load later.
        return found == null ? null : _Types.GetOrAdd(name, found);
    }

    internal static TypeEntry? GetEntry(Type type)
    {
        // A TypeEntry is built on first use. If building throws, as FindFunc does, nothing is
        // cached and the next call tries again.
        return _Entries.GetOrAdd(type, TypeEntry.Create);
    }

    internal sealed class MemberEntry
    {
        public required string Name { get; init; }
        public required Type Type { get; init; }
        public required Func<object, object?> Get { get; init; }
        /// <summary>
        /// Null means the member cannot be set, and ReadObject then reads into the member's current
        /// value.
        /// </summary>
        public Action<object, object?>? Set { get; init; }
        public MethodInfo? ReaderFunc { get; init; }
        public MethodInfo? WriterFunc { get; init; }
        public bool ExcludeFromCopyPaste { get; init; }
        /// <summary>
        /// Only Guid members can be redirected; Property sets this to false for any other type.
        /// </summary>
        public bool Redirect { get; init; }
    }

    internal sealed class TypeEntry
    {
        public required Type Type { get; init; }
        public required bool IsNamed { get; init; }
        public required MemberEntry[] Members { get; init; }
        /// <summary>
        /// Members gives the write order, and ByName finds a member by the key met while reading.
        /// </summary>
        public required Dictionary<string, MemberEntry> ByName { get; init; }
        public MemberEntry? ReferenceId { get; init; }

        public static TypeEntry? Create(Type type)
        {
            // The attribute counts when it is inherited from a base class. Other reference types
            // get no entry and are written as dictionaries or lists, or reported.
            if (type.IsDefined(typeof(SerializeTypeAttribute), true))
            {
                return CreateNamed(type);
            }
            if (!type.IsValueType || IsSimple(type) || Nullable.GetUnderlyingType(type) != null)
            {
                return null;
            }
            var members = new List<MemberEntry>();
            // Struct members come as public fields and then public properties with both accessors.
            // Readonly fields get no setter and are only written.
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                members.Add(new MemberEntry
                {
                    Name = field.Name, Type = field.FieldType,
                    Get = field.GetValue, Set = field.IsInitOnly ? null : field.SetValue,
                });
            }
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.GetIndexParameters().Length == 0 && property.GetMethod != null && property.SetMethod != null)
                {
                    members.Add(Property(property, null));
                }
            }
            return Build(type, false, members, null);
        }

        private static TypeEntry CreateNamed(Type type)
        {
            var members = new List<(MemberEntry Entry, int SortKey, int Depth, int Token)>();
            MemberEntry? referenceId = null;
            var names = new HashSet<string>();
            int depth = 0;
            // Walks from the type itself to its bases. The name set keeps the most derived
            // property when a base declares one with the same name.
            for (Type? level = type; level != null && level != typeof(object); level = level.BaseType, depth++)
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (var property in level.GetProperties(flags))
                {
                    var attribute = property.GetCustomAttribute<SerializeMemberAttribute>(true);
                    // A reference id must be a Guid; a [SerializeReferenceId] property of another
                    // type is ignored unless it also has [SerializeMember].
                    bool isReferenceId = property.IsDefined(typeof(SerializeReferenceIdAttribute), true)
                        && property.PropertyType == typeof(Guid);
                    if ((attribute == null && !isReferenceId) || property.GetIndexParameters().Length != 0
                        || !names.Add(property.Name))
                    {
                        continue;
                    }
                    var entry = Property(property, attribute);
                    if (isReferenceId)
                    {
                        // The id goes first, so references back to this instance from its members resolve.
                        referenceId = entry;
                        members.Add((entry, int.MinValue, 0, 0));
                        continue;
                    }
                    members.Add((entry, attribute!.SortKey, depth, property.MetadataToken));
                }
            }
            // Sorted by SortKey, then base members before derived ones, then by declaration order.
            // A base Name and a derived Points with equal keys are written as Name, Points.
            var ordered = members.OrderBy(m => m.SortKey).ThenByDescending(m => m.Depth).ThenBy(m => m.Token)
                .Select(m => m.Entry).ToList();
            return Build(type, true, ordered, referenceId);
        }

        private static TypeEntry Build(Type type, bool named, List<MemberEntry> members, MemberEntry? referenceId)
        {
            return new TypeEntry
            {
                Type = type,
                IsNamed = named,
                Members = members.ToArray(),
                ByName = members.ToDictionary(m => m.Name),
                ReferenceId = referenceId,
            };
        }

        private static MemberEntry Property(PropertyInfo property, SerializeMemberAttribute? attribute)
        {
            // A property without a getter reads as null. Both accessors may be non-public.
            var getter = property.GetGetMethod(true);
            var setter = property.GetSetMethod(true);
            return new MemberEntry
            {
                Name = property.Name,
                Type = property.PropertyType,
                Get = instance => getter?.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, null, null),
                Set = setter == null ? null
                    : (instance, value) => setter.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, new[] { value }, null),
                ReaderFunc = FindFunc(property.DeclaringType!, attribute?.ReaderFunc, typeof(Reader)),
                WriterFunc = FindFunc(property.DeclaringType!, attribute?.WriterFunc, typeof(Writer)),
                ExcludeFromCopyPaste = attribute?.ExcludeFromCopyPaste == true,
                Redirect = attribute?.Redirect == true && property.PropertyType == typeof(Guid),
            };
        }

        /// <summary>
        /// The method is searched for from the declaring type upward, and it must take exactly
        /// (Reader or Writer, SerializationContext) and return bool.
        /// </summary>
        private static MethodInfo? FindFunc(Type type, string? name, Type tokens)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type? level = type; level != null; level = level.BaseType)
            {
                var method = level.GetMethod(name, flags, null, new[] { tokens, typeof(SerializationContext) }, null);
                if (method != null && method.ReturnType == typeof(bool))
                {
                    return method;
                }
            }
            // Thrown while the entry is built, which is on the first write or read of the type;
            // this exception reaches the caller.
            throw new InvalidOperationException($"{type.FullName} has no method bool {name}({tokens.Name}, SerializationContext).");
        }
    }
}

/// <summary>Writes values of one type; see Serializer.GetSerializer.</summary>
public sealed class TypeSerializer
{
    internal TypeSerializer(Type type)
    {
        Type = type;
    }

    public Type Type { get; }

    /// <summary>Writes value with writer; false when the pass recorded an error.</summary>
    public bool Write(Writer writer, object value, SerializationContext? context)
    {
        context ??= new SerializationContext();
        // Errors are counted before and after the write, so an error deep in a member, whose
        // WriteValue result is ignored, still gives false: 2 errors before and 3 after returns
        // false.
        int errors = context.Errors.Count();
        return Serializer.WriteValue(writer, value, context) && context.Errors.Count() == errors;
    }
}
