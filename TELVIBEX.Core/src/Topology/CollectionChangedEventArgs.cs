using System.ComponentModel;

namespace TELVIBEX.Core.Topology
{
    /// <summary>What happened to a collection property of an entity.</summary>
    public enum CollectionOperationType
    {
        Addition,
        Removal,
        Replacement,
        Reset
    }

    /// <summary>
    /// A property change raised for a collection property, telling what was done to the
    /// collection. Listeners that only care about changed values can skip additions.
    /// </summary>
    public class CollectionChangedEventArgs : PropertyChangedEventArgs
    {
        public CollectionChangedEventArgs(string? propertyName, CollectionOperationType operation)
            : base(propertyName) => Operation = operation;

        public CollectionOperationType Operation { get; }
    }
}
