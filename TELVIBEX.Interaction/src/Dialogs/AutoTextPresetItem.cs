/*
 * Immutable preset entry pairing a display label with a format, flagged when the preset is
 * user-defined.
 */
namespace TELVIBEX.Interaction.Dialogs
{
    public sealed class AutoTextPresetItem(string display, string format, bool isCustom)
    {
        public string Display { get; } = display;
        public string Format { get; } = format;
        public bool IsCustom { get; } = isCustom;
    }
}
