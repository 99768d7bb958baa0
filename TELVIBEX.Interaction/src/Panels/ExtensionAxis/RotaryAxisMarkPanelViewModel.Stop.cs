namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public partial class RotaryAxisMarkPanelViewModel
    {
        /// <summary>
        /// Stops the controller output first, then the marking run; StopActions runs both even if
        /// the first throws and settles the status.
        /// </summary>
        private void OnStopMark() => StopActions(() => RotaryCc3dOutputHost.StopFor(_controller), _controller.StopMark);

        /// <summary>Stops the controller output and the axis motion, without ending the marking run.</summary>
        private void OnStopMove() => StopActions(() => RotaryCc3dOutputHost.StopFor(_controller), _controller.StopAxis);
    }
}
