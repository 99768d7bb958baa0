namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public partial class RotRingMarkPanelViewModel
    {
        /// <summary>
        /// Stops the controller output first, then the marking run; StopActions runs both even if
        /// the first throws and settles the status.
        /// </summary>
        private void OnStopMark() => StopActions(StopCc3dOutput, _controller.StopMark);

        /// <summary>Stops the controller output and the axis motion, without ending the marking run.</summary>
        private void OnStopMove() => StopActions(StopCc3dOutput, _controller.StopAxis);
    }
}
