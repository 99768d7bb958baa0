/*
 * Normalizes an error message for display, publishes it as error feedback and returns the
 * normalized text so the caller can also show it.
 */
using TELVIBEX.Common;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    internal static class RotaryOperationFeedback
    {
        public static string Error(string message)
        {
            string normalized = OperatorErrorText.ForDisplay(message);
            MarkingOperationFeedback.Publish(normalized, true);
            return normalized;
        }
    }
}
