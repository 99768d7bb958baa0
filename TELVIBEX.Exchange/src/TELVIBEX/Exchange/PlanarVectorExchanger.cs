/*
 * Turns flat vector files into model bodies or sketch entities. A per-format reader delegate first
 * fills a SketchPreviewGeometry, which is then rebuilt as an in-memory DXF document so the
 * existing DXF importers can do the rest. Subclasses supply only a description, extensions and the
 * reader, and Register adds the AI/EPS and HP-GL instances to ExchangeRegistry. Import validates
 * the request, captures diagnostics while it runs, passes the source-size limit to the reader,
 * checks the part limit and names the bodies after the file. The file-based sketch path writes the
 * DXF document to a stream and hands it to DxfSketchImporter; the clipboard path returns false.
 */
using System;
using System.IO;
using System.Linq;

using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange.Ai;
using TELVIBEX.Exchange.Dxf;
using TELVIBEX.Exchange.Plt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Exchange;

#nullable enable

/// <summary>Imports Adobe Illustrator / EPS and HP-GL vector artwork as planar 2D bodies.</summary>
internal abstract class PlanarVectorExchanger : ModelImporterBase, ISketchImporter, IExchanger
{
	/// <summary>
	/// Shared reader contract. On false, the out error is the text that callers report. The byte
	/// cap and token come from the request limits in Import, and from fixed values in the sketch
	/// path.
	/// </summary>
	protected delegate bool ReadGeometry(
		Stream stream,
		out SketchPreviewGeometry geometry,
		out string error,
		long maximumBytes,
		System.Threading.CancellationToken cancellationToken
	);

	#region Fields

	/// <summary>
	/// Set once by the constructor; Import and the file-based DoImport both call it on a freshly
	/// opened stream.
	/// </summary>
	private readonly ReadGeometry _ReadGeometry;

	#endregion

	#region Properties

	public override ModelImportCapabilities Capabilities { get; }
		= new ModelImportCapabilities {
			Kind = ModelImportKind.Graph,
			SupportsUnits = true,
			SupportsBackgroundRead = true
		};

	public override string Description { get; }

	public override string[] Extensions { get; }

	#endregion

	protected PlanarVectorExchanger(string description, string[] extensions, ReadGeometry readGeometry)
	{
		Description = description;
		Extensions = extensions;
		_ReadGeometry = readGeometry;
	}

	#region Methods

	/// <summary>
	/// Marked AutoRegister; adds one AiExchanger and one PltExchanger to ExchangeRegistry.
	/// </summary>
	[AutoRegister]
	internal static void Register()
	{
		ExchangeRegistry.Register(new AiExchanger());
		ExchangeRegistry.Register(new PltExchanger());
	}

	/// <summary>
	/// Validation, reader, empty-import, part-limit and I/O problems come back as failure results.
	/// Cancellation instead surfaces as OperationCanceledException from the token checks.
	/// </summary>
	public override ModelImportResult Import(ModelImportRequest request)
	{
		if (!TryValidateRequest(request, out FileInfo file, out ModelImportResult failure))
			return failure;

		// Collects messages raised while the capture on the next line is active, so the
		// empty-import failure and the successful result can carry them.
		DxfImportDiagnostics diagnostics = new DxfImportDiagnostics();
		// The capture ends when the method returns. With no CoreContext the expression is null,
		// and the using statement then skips disposal.
		using var _ = CoreContext.Current?.MessageHandler.BeginImportDiagnosticCapture(diagnostics.Capture);
		try
		{
			using var stream = file.OpenRead();
			System.Threading.CancellationToken cancellationToken = request.CancellationToken;
			request.Progress?.Report(Description);

			// A reader failure reports only the reader's error string, not the captured
			// diagnostics.
			if (!_ReadGeometry(stream, out SketchPreviewGeometry geometry, out string error, request.Limits.MaximumSourceBytes, cancellationToken))
				return ModelImportResult.Failure("VECTOR_READ_FAILED", error);

			// Items with non-finite values or near-zero size are dropped during this conversion,
			// before DxfBodyImporter sees them.
			DxfDomDocument document = _CreateDxfDocument(geometry, cancellationToken);
			if (!DxfBodyImporter.ImportDocument(document, request, out System.Collections.Generic.IEnumerable<Body> bodiesEnumerable))
				return diagnostics.Failure("VECTOR_IMPORT_EMPTY", Tr.T("Exchange_ImportReturnedEmpty"));

			// Materialized once so the count check and the renaming loop work on the same list.
			System.Collections.Generic.List<Body> bodies = bodiesEnumerable.ToList();
			cancellationToken.ThrowIfCancellationRequested();
			if (bodies.Count > request.Limits.MaximumPartCount)
				return ModelImportResult.Failure("VECTOR_PART_LIMIT",
					$"The vector file requires more than {request.Limits.MaximumPartCount:N0} model parts.");

			// A single body takes the bare file name, for example logo; three bodies become
			// logo_1, logo_2 and logo_3.
			string baseName = System.IO.Path.GetFileNameWithoutExtension(file.Name);
			for (int i = 0; i < bodies.Count; ++i)
				bodies[i].Name = bodies.Count == 1 ? baseName : $"{baseName}_{i + 1}";

			return new ModelImportResult(bodies, diagnostics.ToDiagnostics(true), null, null, request.BodyDefaults);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return ModelImportResult.Failure("VECTOR_READ_FAILED", exception.Message);
		}
	}

	#region ISketchImporter impl.

	/// <summary>
	/// Ignores any request limits: reads are capped at a fixed 268435456 bytes (256 MiB), cannot be
	/// cancelled, and constraints always stay null.
	/// </summary>
	bool ISketchImporter.DoImport(
		string fileName,
		out System.Collections.Generic.IDictionary<int, Occt.Pnt2d>? points,
		out System.Collections.Generic.IDictionary<int, TELVIBEX.Core.Shapes.SketchSegment>? segments,
		out System.Collections.Generic.IEnumerable<TELVIBEX.Core.Shapes.SketchConstraint>? constraints)
	{
		points = null;
		segments = null;
		constraints = null;

		try
		{
			using var stream = File.OpenRead(fileName);
			if (!_ReadGeometry(stream, out SketchPreviewGeometry geometry, out string error,
				268435456L, System.Threading.CancellationToken.None))
			{
				// Errors go to Messages because this interface only returns a boolean.
				Messages.Error(error, null, null);
				return false;
			}

			// The serialized document is rewound to the start so DxfSketchImporter parses it from
			// its first byte.
			using var document = _CreateDxfDocument(geometry, System.Threading.CancellationToken.None).WriteToStream();
			document.Position = 0L;
			return DxfSketchImporter.Import(document, out points, out segments);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Messages.Error(exception.Message, null, null);
			return false;
		}
	}

	/// <summary>
	/// Clipboard input is not read: every output is set to null and the result is false.
	/// </summary>
	bool ISketchImporter.DoImport(
		Clipboard clipboard,
		out System.Collections.Generic.IDictionary<int, Occt.Pnt2d>? points,
		out System.Collections.Generic.IDictionary<int, TELVIBEX.Core.Shapes.SketchSegment>? segments,
		out System.Collections.Generic.IEnumerable<TELVIBEX.Core.Shapes.SketchConstraint>? constraints)
	{
		points = null;
		segments = null;
		constraints = null;
		return false;
	}

	#endregion ISketchImporter impl.

	/// <summary>
	/// Lines shorter than 1e-9, circles with a radius at or below 1e-9, and ellipses with an axis
	/// at or below 1e-9 are skipped, as is anything with a non-finite value. The token is checked
	/// before each item so long lists can be cancelled.
	/// </summary>
	private static DxfDomDocument _CreateDxfDocument(
		SketchPreviewGeometry geometry,
		System.Threading.CancellationToken cancellationToken)
	{
		DxfDomDocument document = new DxfDomDocument(DxfVersion.Latest, DxfFlags.None);
		foreach ((Occt.Pnt2d start, Occt.Pnt2d end) in geometry.Lines)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!_IsFinite(start) || !_IsFinite(end) || start.Distance(end) < 1.0e-9)
				continue;

			document.Entities.Add(new DxfDomLine("0", start, end));
		}

		foreach ((Occt.Pnt2d center, double radius) in geometry.Circles)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!_IsFinite(center) || !double.IsFinite(radius) || radius <= 1.0e-9)
				continue;

			document.Entities.Add(new DxfDomCircle("0", center, radius));
		}

		foreach ((Occt.Pnt2d center, double major, double minor, double rotation) in geometry.Ellipses)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!_IsFinite(center) || !double.IsFinite(major) || major <= 1.0e-9 ||
				!double.IsFinite(minor) || minor <= 1.0e-9 || !double.IsFinite(rotation))
			{
				continue;
			}

			// The DXF ellipse form takes the major axis as an offset vector plus a minor/major
			// ratio, so the larger value becomes the major axis and the angle turns 90° when the
			// second value is larger. For example, major 2, minor 4 and rotation 0 give semiMajor
			// 4, axisAngle π/2, offset (0, 4) and ratio 0.5.
			double semiMajor = Math.Max(major, minor);
			double semiMinor = Math.Min(major, minor);
			double axisAngle = major >= minor ? rotation : rotation + (Math.PI * 0.5);
			Occt.Pnt2d axisOffset = new Occt.Pnt2d(
				semiMajor * Math.Cos(axisAngle),
				semiMajor * Math.Sin(axisAngle));
			document.Entities.Add(new DxfDomEllipse("0", center, axisOffset, semiMinor / semiMajor));
		}

		return document;
	}

	private static bool _IsFinite(Occt.Pnt2d point)
	{
		return double.IsFinite(point.X) && double.IsFinite(point.Y);
	}
	#endregion Methods
}
