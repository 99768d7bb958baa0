namespace TELVIBEX.Presentation;

/// <summary>
/// Where an editor's property panel is shown.
/// </summary>
public enum PropertiesPanelType
{
    PrimaryObjectPanel,
}
