namespace TELVIBEX.Interaction.Dialogs
{
    /// <summary>
    /// Data for creating a rectangle text entity, including its dimensions and content.
    /// </summary>
    /// <param name="CenterX">The X coordinate of the center of the rectangle.</param>
    /// <param name="CenterY">The Y coordinate of the center of the rectangle.</param>
    /// <param name="Width">The width of the rectangle.</param>
    /// <param name="Height">The height of the rectangle.</param>
    /// <param name="Top">The top edge coordinate of the rectangle.</param>
    /// <param name="Bottom">The bottom edge coordinate of the rectangle.</param>
    /// <param name="Left">The left edge coordinate of the rectangle.</param>
    /// <param name="Right">The right edge coordinate of the rectangle.</param>
    /// <param name="ShowFrame">Indicates whether to show the frame around the rectangle.</param>
    /// <param name="Content">The text content within the rectangle.</param>
    public sealed record RectangleTextCreationData(
        double CenterX, double CenterY, 
        double Width, double Height, 
        double Top, double Bottom, 
        double Left, double Right, 
        bool ShowFrame, string Content
        );
}
