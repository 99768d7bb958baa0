/*
 * Builds a PDF annotation object: the subtype becomes a name and each Rect value is converted from
 * millimetres to points.
 */
using System.Linq;

namespace TELVIBEX.Exchange.Pdf;

internal class PdfDomAnnotation : PdfDomObject
{
    public PdfDomAnnotation(PdfDomDocument document, string subtype, double[] rect) :
        base(document, "Annot")
    {
        Attributes["Subtype"] = $"/{subtype}";
        Attributes["Rect"] = rect.Select(v => v * 2.834645669291339); // points per millimetre
    }
}
