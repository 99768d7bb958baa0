/*
 * Persisted multi-head options: an enable flag, a placement lock that defaults to true, and the
 * layout, plus a deep copy.
 */
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;
namespace TELVIBEX.Window
{
    [SerializeType]
    public sealed class MultiHeadLayoutSettings
    {
        [SerializeMember]
        public bool Enabled { get; set; }
        [SerializeMember]
        public bool PlacementLocked { get; set; } = true;
        [SerializeMember]
        public MultiHeadLayout Layout { get; set; } = new MultiHeadLayout();
        public MultiHeadLayoutSettings DeepClone()
        {
            return new MultiHeadLayoutSettings
            {
                Enabled = Enabled,
                PlacementLocked = PlacementLocked,
                Layout = (Layout ?? new MultiHeadLayout()).DeepClone()
            };
        }
    }
}
