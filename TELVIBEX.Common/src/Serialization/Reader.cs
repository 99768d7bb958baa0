using System.Text;

namespace TELVIBEX.Common.Serialization;

/// <summary>
/// Reads serializer text token by token, for the Serializer and for hand-written parsers. It also
/// keeps what a read recreated: the instances by the id the text gave them, and each such id with
/// the id the instance got (a new one in Copy and Clipboard reads, else the same).
/// </summary>
public class Reader
{
    public const int DefaultMaxObjects = 1_000_000;
    public const int DefaultMaxCollectionItems = 10_000_000;

    private readonly string _Text;
    private int _Position;
    // One entry per open map or list: true while no item has been read from it.
    private readonly Stack<bool> _Open = new();
    private readonly Dictionary<Guid, object> _Instances = new();
    private readonly Dictionary<Guid, Guid> _RecreatedGuids = new();
    private readonly List<Action> _Redirects = new();
    private int _Objects;

    public Reader(ref string text, ReadOptions options = ReadOptions.None,
        int maxObjects = DefaultMaxObjects, int maxCollectionItems = DefaultMaxCollectionItems)
    {
        _Text = text ?? string.Empty;
        Options = options;
        MaxObjects = maxObjects;
        MaxCollectionItems = maxCollectionItems;
    }

    public Reader(SerializedText text, ReadOptions options = ReadOptions.None,
        int maxObjects = DefaultMaxObjects, int maxCollectionItems = DefaultMaxCollectionItems)
    {
        _Text = text?.ToString() ?? string.Empty;
        Options = options;
        MaxObjects = maxObjects;
        MaxCollectionItems = maxCollectionItems;
    }

    internal ReadOptions Options { get; }
    internal int MaxObjects { get; }
    internal int MaxCollectionItems { get; }

    public bool AnyLeft => _Position < _Text.Length;

    /// <summary>Original id to the id the recreated instance carries.</summary>
    public IReadOnlyDictionary<Guid, Guid> RecreatedGuids => _RecreatedGuids;

    /// <summary>The instance recreated for the id the text gave it, or null.</summary>
    public object? Get(Guid id)
    {
        return _Instances.TryGetValue(id, out var instance) ? instance : null;
    }

    public bool TryGetInstance(Guid id, out object? instance)
    {
        instance = Get(id);
        return instance != null;
    }

    public bool TryGetInstance(ref Guid id, ref object? instance)
    {
        instance = Get(id);
        return instance != null;
    }

    public void EatWhiteSpaces()
    {
        while (_Position < _Text.Length)
        {
            char c = _Text[_Position];
            if (char.IsWhiteSpace(c))
            {
                _Position++;
            }
            else if ((Options & ReadOptions.AllowComments) != 0 && c == '/' && _Position + 1 < _Text.Length
                && _Text[_Position + 1] is '/' or '*')
            {
                bool line = _Text[_Position + 1] == '/';
                int end = _Text.IndexOf(line ? "\n" : "*/", _Position + 2, StringComparison.Ordinal);
                _Position = end < 0 ? _Text.Length : end + (line ? 1 : 2);
            }
            else
            {
                return;
            }
        }
    }

    /// <summary>The next character, or '\0' at the end; nothing is skipped.</summary>
    public char PeekChar()
    {
        return _Position < _Text.Length ? _Text[_Position] : '\0';
    }

    public char ReadChar()
    {
        return _Position < _Text.Length ? _Text[_Position++] : '\0';
    }

    /// <summary>
    /// Reads an unquoted value up to the next <c>{ } [ ] , :</c>, or a quoted one. Returns null
    /// for an empty value.
    /// </summary>
    public string? ReadValueString()
    {
        EatWhiteSpaces();
        if (PeekChar() is '"' or '\'')
        {
            return ReadQuotedString();
        }
        var value = new StringBuilder();
        int significant = 0;
        while (_Position < _Text.Length)
        {
            char c = _Text[_Position];
            if (c is '{' or '}' or '[' or ']' or ',' or ':')
            {
                break;
            }
            _Position++;
            if (c == '\\')
            {
                if (_Position >= _Text.Length)
                {
                    throw Error("Escape at the end of the text");
                }
                value.Append(_Text[_Position++]);
                significant = value.Length;
                continue;
            }
            value.Append(c);
            if (!char.IsWhiteSpace(c))
            {
                significant = value.Length;
            }
        }
        return significant == 0 ? null : value.ToString(0, significant);
    }

    public string ReadQuotedString()
    {
        EatWhiteSpaces();
        char quote = PeekChar();
        if (quote is not ('"' or '\''))
        {
            throw Error("Expected a quoted string");
        }
        _Position++;
        var value = new StringBuilder();
        while (true)
        {
            if (_Position >= _Text.Length)
            {
                throw Error("Unterminated string");
            }
            char c = _Text[_Position++];
            if (c == quote)
            {
                return value.ToString();
            }
            if (c == '\\')
            {
                if (_Position >= _Text.Length)
                {
                    throw Error("Unterminated string");
                }
                c = _Text[_Position++];
            }
            value.Append(c);
        }
    }

    /// <summary>Consumes '{' and returns true, or returns false if the next token is not '{'.</summary>
    public bool BeginMap()
    {
        return Begin('{');
    }

    /// <summary>True when another key follows (the separating ',' is consumed); false at '}'.</summary>
    public bool BeginMapKey()
    {
        return NextItem('}');
    }

    public bool BeginMapValue()
    {
        EatWhiteSpaces();
        if (PeekChar() != ':')
        {
            return false;
        }
        _Position++;
        return true;
    }

    public void EndMap()
    {
        End('}');
    }

    public bool BeginList()
    {
        return Begin('[');
    }

    public bool BeginListValue()
    {
        return NextItem(']');
    }

    public void EndList()
    {
        End(']');
    }

    /// <summary>Skips one value of any kind: an object, reference, map, list or string.</summary>
    public void SkipListOrMapValue()
    {
        EatWhiteSpaces();
        switch (PeekChar())
        {
            case Serializer.NamedObjectMarker:
                _Position++;
                ReadValueString();
                SkipListOrMapValue();
                return;
            case Serializer.ReferenceMarker:
                _Position++;
                ReadValueString();
                return;
            case '{':
            case '[':
                break;
            default:
                ReadValueString();
                return;
        }
        int depth = 0;
        do
        {
            if (_Position >= _Text.Length)
            {
                throw Error("Unterminated map or list");
            }
            char c = _Text[_Position];
            if (c is '"' or '\'')
            {
                ReadQuotedString();
                continue;
            }
            _Position += c == '\\' ? 2 : 1;
            if (c is '{' or '[')
            {
                depth++;
            }
            else if (c is '}' or ']')
            {
                depth--;
            }
        }
        while (depth > 0);
    }

    internal Exception Error(string message)
    {
        return new SerializationFormatException($"{message} at offset {_Position}.");
    }

    internal void CountObject()
    {
        if (++_Objects > MaxObjects)
        {
            throw Error($"The text holds more than {MaxObjects} objects");
        }
    }

    /// <summary>
    /// Records an instance read with the id the text gave it and returns the id it gets.
    /// </summary>
    internal Guid Register(Guid original, object instance, bool newId)
    {
        if (original == Guid.Empty)
        {
            return original;
        }
        Guid assigned = newId ? Guid.NewGuid() : original;
        _Instances[original] = instance;
        _RecreatedGuids[original] = assigned;
        return assigned;
    }

    internal void AddRedirect(Action redirect)
    {
        _Redirects.Add(redirect);
    }

    /// <summary>Points redirected ids at the new ids, once everything they may name is read.</summary>
    internal void ApplyRedirects()
    {
        foreach (var redirect in _Redirects)
        {
            redirect();
        }
        _Redirects.Clear();
    }

    private bool Begin(char open)
    {
        EatWhiteSpaces();
        if (PeekChar() != open)
        {
            return false;
        }
        _Position++;
        _Open.Push(true);
        return true;
    }

    private bool NextItem(char close)
    {
        EatWhiteSpaces();
        if (_Open.TryPop(out bool first))
        {
            _Open.Push(false);
        }
        char c = PeekChar();
        if (c == close || _Position >= _Text.Length)
        {
            return false;
        }
        if (!first)
        {
            if (c != ',')
            {
                throw Error($"Expected ',' or '{close}'");
            }
            _Position++;
        }
        return true;
    }

    private void End(char close)
    {
        EatWhiteSpaces();
        if (PeekChar() != close)
        {
            throw Error($"Expected '{close}'");
        }
        _Position++;
        _Open.TryPop(out _);
    }
}

/// <summary>Malformed text or an exceeded read budget.</summary>
internal sealed class SerializationFormatException : FormatException
{
    public SerializationFormatException(string message) : base(message)
    {
    }
}
