using TELVIBEX.Common;
using TELVIBEX.Occt;

namespace TELVIBEX.Core
{
    /// <summary>
    /// Extension methods for converting between Color types
    /// </summary>
    public static class ColorExtensions
    {
        // ==================== Quantity → Presentation ====================

        public static Color ToColor(this Quantity_Color color)
        {
            // Quantity_Color holds linear components; they are converted back to sRGB, as
            // ToQuantityColor takes them, and narrowed from double to float, so precision beyond
            // float is lost.
            float red = (float)Quantity_Color.Convert_LinearRGB_To_sRGB(color.Red());
            float green = (float)Quantity_Color.Convert_LinearRGB_To_sRGB(color.Green());
            float blue = (float)Quantity_Color.Convert_LinearRGB_To_sRGB(color.Blue());
            return new Color(red, green, blue);
        }

        public static Color ToColor(this Quantity_NameOfColor colorName)
        {
            return new Quantity_Color(colorName).ToColor();
        }

        // ==================== → Quantity ====================

        public static Quantity_Color ToQuantityColor(this Color color)
        {
            // The components are tagged as sRGB, so Quantity_Color treats them as sRGB values in
            // the 0..1 range.
            return new Quantity_Color(
                color.Red, color.Green, color.Blue, Quantity_TypeOfColor.Quantity_TOC_sRGB);
        }

        public static Quantity_Color ToQuantityColor(this Quantity_NameOfColor colorName)
        {
            return new Quantity_Color(colorName);
        }
    }
}
