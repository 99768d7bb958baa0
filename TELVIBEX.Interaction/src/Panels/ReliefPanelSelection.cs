namespace TELVIBEX.Interaction.Panels;

/// <summary>
/// Browser node kinds that can be selected: advanced parameters, a polishing curve, or an
/// ordinary object (marked as explicitly selected, with no bodies passed).
/// </summary>
public enum ReliefBrowserSelectionKind { AdvancedParameters, PolishingCurve, OrdinaryObject }

public enum ReliefNodeEditAction { Delete, Copy, Cut, Paste, Duplicate }
