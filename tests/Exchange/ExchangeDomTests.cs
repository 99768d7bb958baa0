/*
 * Reads small SVG documents into the SvgDocument tree and writes a minimal PdfDomDocument to check
 * its output text. The Svg helper puts each body inside a 100 mm square whose viewBox is also 100
 * units, so one user unit is one millimetre.
 */
using System.IO;
using System.Text;
using TELVIBEX.Exchange.Pdf;
using TELVIBEX.Exchange.Svg;
using Xunit;

namespace TELVIBEX.Tests.Exchange;

public class ExchangeDomTests
{
    private static SvgDocument Svg(string body)
    {
        var svg = new SvgDocument();
        Assert.True(svg.ReadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(
            "<svg xmlns='http://www.w3.org/2000/svg' width='100mm' height='100mm' viewBox='0 0 100 100'>" + body + "</svg>")), 96.0));
        return svg;
    }

    [Fact]
    public void SvgCircleIsReadThroughItsGroupTransformWithYUp()
    {
        var circle = Assert.IsType<SvgDomCircle>(Assert.Single(Svg(
            "<g transform='translate(10 20)'><circle cx='5' r='2'/></g>").Children[0].Children));
        // With cy absent the centre is (5,0); translated by (10,20) it lands at (15,20), and Y is
        // negated on the way in.
        Assert.Equal(15, circle.Center.X, 9);
        Assert.Equal(-20, circle.Center.Y, 9);
        Assert.Equal(2, circle.Radius, 9);
    }

    [Fact]
    public void SvgCircleWithoutRadiusIsRejectedAndLeavesTheTransformStack()
    {
        // The circle without r is dropped; the next one still sees only its group's transform.
        var group = Svg("<g transform='translate(10 0)'><circle cx='1' cy='1'/><circle cx='1' cy='1' r='1'/></g>").Children[0];
        var circle = Assert.IsType<SvgDomCircle>(Assert.Single(group.Children));
        // cx 1 plus the group's 10 gives 11: only the group's translation applies to the surviving
        // circle.
        Assert.Equal(11, circle.Center.X, 9);
    }

    [Fact]
    public void PdfCatalogWritesItselfThenOutlinesAndPagesWithAnAnnotationRect()
    {
        var document = new PdfDomDocument();
        var annotation = new PdfDomAnnotation(document, "Square", [0, 0, 100, 50]);
        document.Catalog.Pages.Kids.Add(annotation);
        var stream = new MemoryStream();
        document.Save(stream);
        string pdf = Encoding.Latin1.GetString(stream.ToArray());

        int catalog = pdf.IndexOf("/Type /Catalog"), outlines = pdf.IndexOf("/Type /Outlines"), pages = pdf.IndexOf("/Type /Pages");
        Assert.True(catalog > 0 && catalog < outlines && outlines < pages);
        Assert.Contains("/Outlines 2 0 R /Pages 3 0 R", pdf);
        // The Rect given in millimetres is written in points: 100 × 72 / 25.4 = 283.46457, and 50
        // gives 141.73228.
        Assert.Contains("/Rect [0 0 283.46457 141.73228]", pdf);
        Assert.Contains("/Count 1", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
    }
}
