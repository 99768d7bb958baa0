using System.Collections.Generic;

namespace TELVIBEX.Core.Shapes
{
    public partial class EngravingConfig
    {
        private sealed partial class PreparedConfiguration
        {
            /// <summary>
            /// The value a field has once this edit installs (the written value, else the value
            /// captured before the edit), or, with after false, the value before the edit.
            /// </summary>
            private T OffsetCurrentValue<T>(ObjectEditField field, bool after = true) =>
                after && Writes.TryGetValue(field, out var value) ? (T)value : (T)Before[field];
        }
    }
}
