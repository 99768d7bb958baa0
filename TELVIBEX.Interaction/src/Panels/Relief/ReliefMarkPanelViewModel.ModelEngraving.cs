using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Panels.Relief
{
    // The model-engraving field mask, moved here from TELVIBEXMainWindow_Relief_AppWindow.MarkPanel.cs
    // so that the relief engine's frozen process parameters build with the part of the view model
    // that compiles.
    public sealed partial class ReliefMarkPanelViewModel
    {
        internal static ObjectProcessField ModelEngravingFields(LaserPhysicalType type, PenConfig pen)
        {
            // Fiber never exposes pulse width, and CW fiber also hides frequency. First-pulse kill
            // stays only for pulsed Fiber or Mopa sources that are not CW.
            var fields = ObjectProcessField.All;
            bool cw = pen?.Cw ?? false;
            if (type == LaserPhysicalType.Fiber)
            {
                fields &= ~ObjectProcessField.PulseWidth;
                if (cw)
                    fields &= ~ObjectProcessField.Frequency;
            }
            bool pulsedSource = type == LaserPhysicalType.Fiber || type == LaserPhysicalType.Mopa;
            if (!pulsedSource || cw)
                fields &= ~ObjectProcessField.FirstPulseKill;
            return fields;
        }
    }
}
