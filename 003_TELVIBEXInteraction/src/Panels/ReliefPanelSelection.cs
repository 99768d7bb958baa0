namespace TELVIBEX.Interaction.Panels;

/// <summary>
/// Browser node kinds that can be selected: advanced parameters or a polishing curve.
/// </summary>
public enum ReliefBrowserSelectionKind { AdvancedParameters, PolishingCurve }

public enum ReliefNodeEditAction { Delete, Copy, Cut, Paste, Duplicate }
