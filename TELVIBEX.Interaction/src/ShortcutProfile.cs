/*
 * Maps binding ids to gestures, stored under SettingsKey. Copy treats null Bindings as empty and
 * drops null entries. It copies each gesture into a new ordinal dictionary, so editing the copy
 * leaves the source unchanged.
 */
using System.Linq;
using System.Windows.Input;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Interaction;

[SerializeType]
public sealed class ShortcutProfile
{
    public const string SettingsKey = "SOLROVIA.Shortcuts";

    [SerializeMember]
    public System.Collections.Generic.Dictionary<
        string,
        ShortcutGesture> Bindings { get; set; } = new();

    public ShortcutProfile Copy() => new()
    {
        Bindings = (Bindings ?? new System.Collections.Generic.Dictionary<string, ShortcutGesture>())
            .Where(p => p.Value != null)
            .ToDictionary(
                p => p.Key,
                p => p.Value.Copy(),
                System.StringComparer.Ordinal)
    };
}
