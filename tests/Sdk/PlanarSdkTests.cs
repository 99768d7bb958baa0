/*
 * Exercises the planar SDK workspace with no device attached: adding circles, curves and encoded
 * graphics, building and validating a PlanarJob, exporting and importing documents, and the error
 * codes for each refusal. Encoded graphics are checked by drawing their module matrix as a
 * grayscale bitmap and scanning it with ZXing, so the content is confirmed by an independent
 * reader. Ready returns an initialized workspace, which BuildJob needs.
 */
using SOLROVIA.PlanarMarking.Sdk;
using Xunit;
using ZXing;
using ZXing.Common;

namespace TELVIBEX.Tests.Sdk;

public class PlanarSdkTests
{
    /// <summary>
    /// Every entity in these tests uses pen profile index 0.
    /// </summary>
    private static readonly PenProfileIndex Pen = new(0);

    private static PlanarWorkspace Ready()
    {
        var workspace = PlanarWorkspace.Create(new PlanarWorkspaceOptions());
        Assert.True(workspace.Initialize().Succeeded);
        return workspace;
    }

    /// <summary>
    /// Uses a module size of 0.5, a quiet zone of 10 and an included check character unless a test
    /// asks for something else.
    /// </summary>
    private static EntityMutationResult AddCode(PlanarWorkspace workspace, string name, string content,
        EncodedGraphicFormat format, int quietZone = 10, EncodedChecksumMode checksum = EncodedChecksumMode.Include) =>
        workspace.Entities.AddEncodedGraphic(new AddEncodedGraphicRequest(new EntityName(name), new TextContent(content),
            new Point2(0, 0), new EncodedGraphicOptions(format, 0.5, quietZone, false, checksum), Pen));

    /// <summary>Reads the module grid back with ZXing's readers, four pixels per module.</summary>
    private static string Decode(EncodedGraphicMatrix matrix)
    {
        // Each module becomes a 4 × 4 block of pixels. Dividing x and y by scale maps a pixel back
        // to its module, so pixel (9, 2) takes its colour from module (2, 0).
        const int scale = 4;
        int width = matrix.Width * scale, height = matrix.Height * scale;
        var pixels = new byte[width * height];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            pixels[y * width + x] = matrix.IsDark(x / scale, y / scale) ? (byte)0 : (byte)255;
        // Gray8 takes one byte per pixel: 0 for a dark module and 255 for a light one.
        var source = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8);
        // TRY_HARDER widens the search. ASSUME_CODE_39_CHECK_DIGIT makes ZXing verify and strip
        // the Code 39 check character, so "AB-12" reads back without it.
        var hints = new Dictionary<DecodeHintType, object>
        {
            [DecodeHintType.TRY_HARDER] = true,
            [DecodeHintType.ASSUME_CODE_39_CHECK_DIGIT] = true,
        };
        // When no symbol is found, decode returns null and the null-conditional passes a null
        // string on, which then fails the equality check.
        return new MultiFormatReader().decode(new BinaryBitmap(new HybridBinarizer(source)), hints)?.Text;
    }

    [Fact]
    public void PlanarJob_IsBuiltValidatedAndCarriesTheEncodedQrCode()
    {
        using var workspace = Ready();
        Assert.True(workspace.Entities.AddCircle(new AddCircleRequest(new EntityName("ring"), new Point2(20, 20), 5, Pen)).Succeeded);
        Assert.True(workspace.Entities.AddCurve(new AddCurveRequest(new EntityName("line"),
            [new Point2(0, 0), new Point2(30, 10)], Pen)).Succeeded);
        const string content = "https://example.com/planar/42";
        var code = AddCode(workspace, "qr", content, EncodedGraphicFormat.QrCodeModel2, 4);
        Assert.True(code.Succeeded, code.Error.Message);

        var job = workspace.BuildJob();

        Assert.True(PlanarJobValidator.Validate(job).IsValid);
        // The circle is emitted as a closed polyline of 128 points. More than ten polylines in all
        // shows that the QR code adds geometry beyond the circle and the line.
        Assert.Contains(job.Entities, entity => entity is PolylineEntity { Closed: true, Points.Count: 128 });
        Assert.True(job.Entities.OfType<PolylineEntity>().Count() > 10);
        Assert.Equal(content, Decode(workspace.Encoding.GetEncodedGraphicMatrix(code.Id).Matrix));
    }

    /// <summary>
    /// The EAN-13 case passes twelve digits and expects the check digit 7 appended in both the scan
    /// and the caption. The other formats read back exactly as given.
    /// </summary>
    [Theory]
    [InlineData(EncodedGraphicFormat.QrCodeModel2, "PLANAR-01", "PLANAR-01")]
    [InlineData(EncodedGraphicFormat.Code39, "AB-12", "AB-12")]
    [InlineData(EncodedGraphicFormat.Code128B, "Lot 42", "Lot 42")]
    [InlineData(EncodedGraphicFormat.Ean13, "590123412345", "5901234123457")]
    public void EncodedGraphic_ScansBackAsItsCaption(EncodedGraphicFormat format, string content, string expected)
    {
        using var workspace = Ready();
        var code = AddCode(workspace, "code", content, format);
        Assert.True(code.Succeeded, code.Error.Message);

        var matrix = workspace.Encoding.GetEncodedGraphicMatrix(code.Id).Matrix;

        Assert.Equal(expected, Decode(matrix));
        Assert.Equal(expected, workspace.Encoding.GetEncodedGraphicTextOptions(code.Id).DisplayText);
        // This short content fits a version 1 QR code, which is 21 modules wide, plus the default
        // quiet zone of 10 modules on each side: 21 + 20 = 41.
        if (format == EncodedGraphicFormat.QrCodeModel2) Assert.Equal(21 + 2 * 10, matrix.Width);
    }

    [Fact]
    public void Document_ExportsAndImportsWithTheSameContent()
    {
        using var source = Ready();
        source.Entities.AddCircle(new AddCircleRequest(new EntityName("ring"), new Point2(5, 5), 2, Pen));
        AddCode(source, "code", "AB-12", EncodedGraphicFormat.Code39);
        var exported = source.Documents.ExportDocument();
        Assert.True(exported.Succeeded);
        // The exported bytes open with the ASCII signature X2D1.
        Assert.Equal("X2D1"u8.ToArray(), exported.Document.Content[..4]);

        using var target = Ready();
        var imported = target.Documents.ImportDocument(new ImportDocumentRequest(exported.Document));

        Assert.True(imported.Succeeded, imported.Error.Message);
        Assert.Equal(2, imported.EntityCount);
        // Exporting the imported workspace again gives the same SHA-256, so the import lost
        // nothing the export writes.
        Assert.Equal(exported.Document.ContentSha256, target.Documents.ExportDocument().Document.ContentSha256);
    }

    [Fact]
    public void Document_ImportRejectsDamagedOrForeignContent()
    {
        using var workspace = Ready();
        workspace.Entities.AddCircle(new AddCircleRequest(new EntityName("ring"), new Point2(5, 5), 2, Pen));
        var document = workspace.Documents.ExportDocument().Document;

        // Dropping the last byte must be caught as a damaged document. The intact bytes labelled
        // format version 1 must be caught as a format the importer does not take.
        var truncated = workspace.Documents.ImportDocument(new ImportDocumentRequest(
            new MemoryDocument(document.FormatVersion, document.Content[..^1])));
        var otherVersion = workspace.Documents.ImportDocument(new ImportDocumentRequest(
            new MemoryDocument(1, document.Content)));

        Assert.Equal(PlanarWorkspaceErrorCode.InvalidDocument, truncated.Error.Code);
        Assert.Equal(PlanarWorkspaceErrorCode.UnsupportedFormat, otherVersion.Error.Code);
        // Both failed imports leave the workspace with its single circle.
        Assert.Equal(1, workspace.GetStatus().EntityCount);
    }

    [Fact]
    public void EncodedGraphic_RejectsUnsupportedSymbolsAndOmittedMandatoryChecks()
    {
        using var workspace = Ready();

        Assert.Equal(PlanarWorkspaceErrorCode.UnsupportedFormat,
            AddCode(workspace, "maxi", "12345", EncodedGraphicFormat.MaxiCode).Error.Code);
        // ITF with its check digit omitted is refused as UnsupportedFormat rather than built.
        Assert.Equal(PlanarWorkspaceErrorCode.UnsupportedFormat,
            AddCode(workspace, "itf", "1234", EncodedGraphicFormat.Itf, checksum: EncodedChecksumMode.Omit).Error.Code);
        // A quiet zone of 65 is refused by the options constructor itself, before any workspace
        // call.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            new EncodedGraphicOptions(EncodedGraphicFormat.Code39, 0.5, 65, false, EncodedChecksumMode.Include));
    }

    [Fact]
    public void Job_FailsWithItsCodesWhenNotReadyOrInvalid()
    {
        var notReady = PlanarWorkspace.Create(new PlanarWorkspaceOptions());
        // A workspace that was created but never initialized makes BuildJob throw
        // WORKSPACE_NOT_READY.
        Assert.Equal("WORKSPACE_NOT_READY", Assert.Throws<PlanarSdkException>(() => notReady.BuildJob()).Code);

        using var empty = Ready();
        // An initialized workspace with no entities fails validation with JOB_EMPTY, thrown as
        // PlanarJobValidationException.
        var invalid = Assert.Throws<PlanarJobValidationException>(() => empty.BuildJob());
        Assert.Contains(invalid.Validation.Issues, issue => issue.Code == "JOB_EMPTY");

        var job = new PlanarJob();
        job.Entities.Add(new CircleEntity { Id = "a", ProfileId = "missing", RadiusMm = 1 });
        job.Entities.Add(new CircleEntity { Id = "a", ProfileId = "default", RadiusMm = 1 });
        // Validate collects more than one issue in a single pass: both the unknown profile and the
        // repeated id "a" are reported.
        var codes = PlanarJobValidator.Validate(job).Issues.Select(issue => issue.Code).ToList();
        Assert.Contains("PROFILE_NOT_FOUND", codes);
        Assert.Contains("ENTITY_ID_DUPLICATE", codes);
    }
}
