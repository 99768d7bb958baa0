using System.ComponentModel;
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Common;

/// <summary>
/// Base of the model and view-model objects: property-change notification and the serializer's
/// callbacks, which subclasses override and chain with base calls.
/// </summary>
public abstract class BaseObject : INotifyPropertyChanged, ISerializable
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>True between OnBeginDeserializing and OnDeserialized.</summary>
    protected bool IsDeserializing { get; private set; }

    protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected void RaisePropertyChanged(PropertyChangedEventArgs args)
    {
        PropertyChanged?.Invoke(this, args);
    }

    public virtual void OnBeginSerializing(SerializationContext context)
    {
    }

    public virtual void OnSerialized(SerializationContext context)
    {
    }

    public virtual void OnBeginDeserializing(SerializationContext context)
    {
        IsDeserializing = true;
    }

    public virtual void OnDeserialized(SerializationContext context)
    {
        IsDeserializing = false;
    }
}
