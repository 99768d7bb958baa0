namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel
    {
        /// <summary>
        /// The factor that brings one axis of the model into the room the crystal leaves on that
        /// axis: 70 mm of room for a 35 mm model gives 2. An axis on which the model is flat does
        /// not limit the scale, so it gives positive infinity and the other axes decide.
        /// </summary>
        private static double FitScale(double availableMm, double extentMm) =>
            extentMm > 1e-9 ? availableMm / extentMm : double.PositiveInfinity;
    }
}
