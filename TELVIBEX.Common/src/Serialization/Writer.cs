using System.Text;

namespace TELVIBEX.Common.Serialization;

/// <summary>
/// Writes serializer text token by token: maps <c>{key:value,…}</c>, lists <c>[value,…]</c>,
/// value strings (escaped) and quoted strings. Subclasses may override the token methods; the
/// base methods append to the text directly and never call each other.
/// </summary>
public class Writer
{
    private readonly StringBuilder _Text = new();
    // One entry per open map or list: true while no item has been written to it.
    private readonly Stack<bool> _Open = new();
    private readonly HashSet<Guid> _Written = new();

    public virtual void WriteChar(in char value)
    {
        _Text.Append(value);
    }

    public virtual void WriteRawString(in string value)
    {
        _Text.Append(value);
    }

    /// <summary>
    /// Writes an unquoted value. The characters <c>{ } [ ] , ' " \ :</c>, a leading marker and
    /// leading or trailing white space are escaped with a backslash. An empty value reads back as
    /// null.
    /// </summary>
    public virtual void WriteValueString(in string value)
    {
        if (value == null)
        {
            return;
        }
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c is '{' or '}' or '[' or ']' or ',' or '\'' or '"' or '\\' or ':'
                || (i == 0 && c is Serializer.NamedObjectMarker or Serializer.ReferenceMarker)
                || ((i == 0 || i == value.Length - 1) && char.IsWhiteSpace(c)))
            {
                _Text.Append('\\');
            }
            _Text.Append(c);
        }
    }

    /// <summary>Writes a string in double quotes; only <c>"</c> and <c>\</c> are escaped.</summary>
    public virtual void WriteQuotedString(in string value)
    {
        _Text.Append('"');
        foreach (char c in value ?? string.Empty)
        {
            if (c is '"' or '\\')
            {
                _Text.Append('\\');
            }
            _Text.Append(c);
        }
        _Text.Append('"');
    }

    /// <summary>
    /// Called before an instance with a reference id is written. The first time an id is met it
    /// is recorded and false is returned, so the instance is written in full; later it is written
    /// as a reference to the id and true is returned. An empty id is never shared.
    /// </summary>
    public virtual bool WriteInstanceReference(object? instance, in Guid guid)
    {
        if (guid == Guid.Empty || (instance != null && _Written.Add(guid)))
        {
            return false;
        }
        _Text.Append(Serializer.ReferenceMarker).Append(guid.ToString("D"));
        return true;
    }

    public virtual void BeginMap()
    {
        _Text.Append('{');
        _Open.Push(true);
    }

    public virtual void BeginMapKey()
    {
        NextItem();
    }

    public virtual void BeginMapValue()
    {
        _Text.Append(':');
    }

    public virtual void EndMap()
    {
        _Open.TryPop(out _);
        _Text.Append('}');
    }

    public virtual void BeginList()
    {
        _Text.Append('[');
        _Open.Push(true);
    }

    public virtual void BeginListValue()
    {
        NextItem();
    }

    public virtual void EndList()
    {
        _Open.TryPop(out _);
        _Text.Append(']');
    }

    /// <summary>The text written so far, or null while a map or list is still open.</summary>
    public SerializedText? ToSerializedText()
    {
        return _Open.Count == 0 ? new SerializedText(_Text) : null;
    }

    internal string GetText()
    {
        return _Text.ToString();
    }

    private void NextItem()
    {
        if (_Open.TryPop(out bool first))
        {
            _Open.Push(false);
        }
        if (!first)
        {
            _Text.Append(',');
        }
    }
}
