/*
 * Base keys for AddPanel and HidePanels, in ascending order: 65536, 98304 (65536 + 32768), 131072,
 * 262144, 524288. The gaps between them leave room for other keys.
 */
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Dialogs.Tpm;

namespace TELVIBEX.Interaction.Panels;

public static class PropertyPanelSortingKey
{
    public const int Body = 65536;
    public const int BodyShape = 98304;
    public const int Shapes = 131072;
    public const int Components = 262144;
    public const int Tools = 524288;
}
