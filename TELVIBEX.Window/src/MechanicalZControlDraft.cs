/*
 * Holds a Z control form's raw input text and preset index, with step defaulting to "1.000" and
 * speed to "100".
 */
namespace TELVIBEX.Window;

internal sealed class MechanicalZControlDraft {
	internal int PresetIndex { get; set; }
	internal string Step { get; set; } = "1.000";
	internal string Target { get; set; } = "";
	internal string SpeedPercent { get; set; } = "100";
}
