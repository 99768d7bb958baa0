namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// The user interface an auto text asks for operator input (keyboard auto texts).
    /// </summary>
    public interface IAutoTextUIProvider
    {
        /// <summary>
        /// Asks the operator for the text; null when the operator cancels.
        /// </summary>
        string? RequestKeyboardInput(AutoTextConfig config);
    }
}
