/*
 * Builds the PDF catalog, creating its own Outlines and Pages objects, referencing them as
 * attributes and writing them directly after itself.
 */
namespace TELVIBEX.Exchange.Pdf;

internal sealed class PdfDomCatalog : PdfDomObject
{
    // Non-shared objects

    public PdfDomObject Outlines { get; }
    public PdfDomPages Pages { get; }

    // Constructors

    public PdfDomCatalog(PdfDomDocument document) :
        base(document, "Catalog")
    {
        Outlines = new PdfDomObject(document, "Outlines");
        Pages = new PdfDomPages(document);
        Attributes["Outlines"] = Outlines;
        Attributes["Pages"] = Pages;
    }

    // Serialization overrides

    public override bool Write(PdfWriter writer)
    {
        // The catalog is written first, then its two children; true is returned whatever
        // base.Write reports.
        base.Write(writer);
        Outlines.Write(writer);
        Pages.Write(writer);
        return true;
    }
}
