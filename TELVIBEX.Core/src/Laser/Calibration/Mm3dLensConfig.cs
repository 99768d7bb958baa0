/*
 * Holds the parsed values of one lens configuration and decides whether that lens may be used with
 * a given working field and correction grid. The constructor stores the values, turning null
 * strings and null metadata into empty values and defaulting the coordinate span to the field.
 * Derived flags classify the calibration from its schema, scope and usage strings. Both grid
 * validators share one field-and-name check and then demand a file extension.
 * ValidateVerifiedZeroPlaneFocus rereads a focus session file stored beside the lens, checks that
 * file and the COR against stored SHA-256 values, and requires the COR's Z plane to equal what the
 * session rebuilds and to be zero.
 */
namespace TELVIBEX.Core.Laser.Calibration
{
    using System.IO;
    using System.Text;
    using TELVIBEX.Resources.Localization;

    /// <summary>
    /// Parsed MM3D lens configuration.
    /// </summary>
    public sealed class Mm3dLensConfig
    {
        internal Mm3dLensConfig(
            double fieldMm,
            double trueFieldMm,
            string correctionBaseName,
            Mm3dLensCorrectionMethod correctionMethod,
            string sourceSha256,
            IReadOnlyList<string> metadataLines,
            double? coordinateSpanMm = null,
            string calibrationSchema = null,
            bool planarFocusVerified = false,
            string planarFocusEvidenceFile = null,
            string planarFocusEvidenceSha256 = null,
            string planarFocusCorSha256 = null,
            string calibrationScope = null,
            bool nativeThreeDFlag = true,
            short? fixedFocusS = null,
            bool syntheticTestData = false,
            bool stepTesting = false,
            string calibrationUsage = null,
            bool useCorrectionFile = true,
            bool hasParentAdjustment = false,
            string remarks = null)
        {
            FieldMm = fieldMm;
            TrueFieldMm = trueFieldMm;
            CorrectionBaseName = correctionBaseName;
            CorrectionMethod = correctionMethod;
            SourceSha256 = sourceSha256;
            MetadataLines = metadataLines ?? Array.Empty<string>();
            // A null span falls back to fieldMm. For example, a 110 mm field with no span gives
            // CoordinateSpanMm 110, which the zero-plane check compares against the session's
            // width and height.
            CoordinateSpanMm = coordinateSpanMm ?? fieldMm;
            CalibrationSchema = calibrationSchema ?? string.Empty;
            CalibrationScope = calibrationScope ?? string.Empty;
            NativeThreeDFlag = nativeThreeDFlag;
            FixedFocusS = fixedFocusS;
            PlanarFocusVerified = planarFocusVerified;
            PlanarFocusEvidenceFile = planarFocusEvidenceFile ?? string.Empty;
            PlanarFocusEvidenceSha256 = planarFocusEvidenceSha256 ?? string.Empty;
            PlanarFocusCorSha256 = planarFocusCorSha256 ?? string.Empty;
            SyntheticTestData = syntheticTestData;
            StepTesting = stepTesting;
            CalibrationUsage = calibrationUsage ?? string.Empty;
            UseCorrectionFile = useCorrectionFile;
            HasParentAdjustment = hasParentAdjustment;
            Remarks = remarks ?? string.Empty;
        }

        /// <summary>MM3D Field; must match the working field before bind.</summary>
        public double FieldMm { get; }

        /// <summary>MM3D TrueField.</summary>
        public double TrueFieldMm { get; }
        public bool UseCorrectionFile { get; }
        public bool HasParentAdjustment { get; }
        public string Remarks { get; }
        public bool NativeThreeDFlag { get; }
        /// <summary>
        /// Uses an exact, case-sensitive comparison, so any other spelling of the schema string
        /// does not count as blank.
        /// </summary>
        public bool IsBlank =>
            CalibrationSchema == "Blank/1";

        public short? FixedFocusS { get; }

        /// <summary>
        /// Selection-time gate: the lens Field must equal the active working
        /// field; a Full/1 lens without a parent adjustment must also match
        /// on TrueField.
        /// </summary>
        public bool MatchesWorkingField(int fieldMm) =>
            fieldMm >= 1 && fieldMm <= 10000 &&
            MatchesWorkingField((double)fieldMm);

        /// <summary>
        /// The field must equal FieldMm exactly, with no tolerance. Under schema Full/1 without a
        /// parent adjustment, TrueFieldMm must equal it as well. For example, Field 110 with
        /// TrueField 112 matches 110 only when HasParentAdjustment is set.
        /// </summary>
        public bool MatchesWorkingField(double fieldMm) =>
            Mm3dFieldSize.IsValid(fieldMm) && FieldMm == fieldMm &&
            (CalibrationSchema != "Full/1" ||
                HasParentAdjustment || TrueFieldMm == fieldMm);

        public double CoordinateSpanMm { get; }
        public string CalibrationSchema { get; }
        public string CalibrationScope { get; }
        public bool IsXyOnly =>
            CalibrationScope == "XYOnly";
        /// <summary>
        /// True for a StoredPlane scope, and also for a configuration that has no schema and whose
        /// native 3D flag is off.
        /// </summary>
        public bool HasStoredPlane =>
            CalibrationScope == "StoredPlane" ||
            (CalibrationSchema.Length == 0 && !NativeThreeDFlag);
        public bool SyntheticTestData { get; }
        public bool StepTesting { get; }
        public string CalibrationUsage { get; }
        /// <summary>
        /// Any single marker is enough: synthetic or step-testing data, or a usage equal to
        /// DIAGNOSTIC_ONLY or starting with DIAGNOSTIC_ONLY_, ignoring case.
        /// </summary>
        public bool IsDiagnosticOnly =>
            SyntheticTestData || StepTesting ||
            CalibrationUsage.Equals(
                "DIAGNOSTIC_ONLY",
                StringComparison.OrdinalIgnoreCase) ||
            CalibrationUsage.StartsWith(
                "DIAGNOSTIC_ONLY_",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Localized runtime guard text; empty for a production
        /// calibration.
        /// </summary>
        public string DiagnosticProductionRestriction =>
            IsDiagnosticOnly
                ? Tr.T("LensDiagnosticProductionBlocked")
                : string.Empty;

        /// <summary>
        /// Throws when the lens is marked for diagnostic use only.
        /// </summary>
        public void RequireProductionUse()
        {
            // The exception carries the same message that DiagnosticProductionRestriction exposes.
            if (IsDiagnosticOnly)
                throw new InvalidDataException(
                    DiagnosticProductionRestriction);
        }
        public bool PlanarFocusVerified { get; }
        public string PlanarFocusEvidenceFile { get; }
        public string PlanarFocusEvidenceSha256 { get; }
        public string PlanarFocusCorSha256 { get; }
        public string CorrectionBaseName { get; }
        public Mm3dLensCorrectionMethod CorrectionMethod { get; }
        public string SourceSha256 { get; }
        public IReadOnlyList<string> MetadataLines { get; }
        /// <summary>
        /// The None and Gdx methods take an .scx grid and every other method takes .cor. Device
        /// execution requires .cor regardless of the method.
        /// </summary>
        public string RequiredGridExtension =>
            CorrectionMethod
                is Mm3dLensCorrectionMethod.None
                or Mm3dLensCorrectionMethod.Gdx
                    ? ".scx" : ".cor";

        public string RequiredDeviceGridExtension => ".cor";

        /// <summary>
        /// Verifies that the final COR holds the exact zero plane reproduced
        /// by its hashed planar focus session.
        /// </summary>
        public bool ValidateVerifiedZeroPlaneFocus(
            string lensPath,
            string corPath)
        {
            // An unverified lens returns false without touching any file. Past this point, every
            // failed check throws instead of returning false.
            if (!PlanarFocusVerified) return false;
            if (CalibrationSchema != "Full/1" ||
                CorrectionMethod != Mm3dLensCorrectionMethod.Cor)
                throw new InvalidDataException(
                    "Verified zero focus requires an SOLROVIA Full/1 final COR " +
                    "bundle.");
            // The COR path is checked for field, base name and .cor extension before any file is
            // read.
            ValidateDeviceGridSelection(corPath, FieldMm);
            string directory = Path.GetDirectoryName(
                Path.GetFullPath(lensPath)) ??
                throw new InvalidDataException(
                    "The lens evidence directory is unavailable.");
            // The evidence file name comes from the configuration and is resolved against the
            // directory of the lens file.
            string evidencePath = Path.Combine(
                directory, PlanarFocusEvidenceFile);
            var file = new FileInfo(evidencePath);
            // A missing file, one larger than 1,000,000 bytes, or a reparse point such as a
            // symbolic link is rejected before the file is read whole.
            if (!file.Exists || file.Length > 1_000_000 ||
                (file.Attributes &
                    FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException(
                    "The verified planar focus source session is missing, " +
                    "too large or redirected.");
            // The same byte arrays are both hashed and parsed below, so the content checked
            // against the stored hashes is the content used.
            byte[] rawSource = File.ReadAllBytes(evidencePath);
            byte[] rawCor = File.ReadAllBytes(corPath);
            if (!string.Equals(
                    Convert.ToHexString(
                        System.Security.Cryptography.SHA256
                            .HashData(rawSource)),
                    PlanarFocusEvidenceSha256,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    Convert.ToHexString(
                        System.Security.Cryptography.SHA256
                            .HashData(rawCor)),
                    PlanarFocusCorSha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The verified planar focus evidence or final COR " +
                    "changed after export.");
            // Decoding is strict UTF-8 and throws on invalid bytes. A leading byte order mark is
            // removed before the JSON is parsed.
            var session = Mm3dPlanarFocusSession.FromJson(
                new UTF8Encoding(false, true)
                    .GetString(rawSource)
                    .TrimStart('\uFEFF'));
            // The session must not be cancelled, must match the coordinate span within 1e-8 mm in
            // width and height, and must have an extent ratio of at most 1. It must also hold only
            // confirmed samples at focus 0, and its last sample's radius must reach half the field
            // diagonal; a 110 mm field, for example, needs about 77.78 mm.
            if (session.Cancelled ||
                Math.Abs(session.FieldWidthMm - CoordinateSpanMm) > 1e-8 ||
                Math.Abs(session.FieldHeightMm - CoordinateSpanMm) > 1e-8 ||
                session.CalibrationExtentRatio > 1d ||
                !session.Samples.Any() ||
                session.Samples.Any(row =>
                    !row.Confirmed ||
                    row.FocusS != 0) ||
                session.Samples[^1].RadiusMm + 1e-8 <
                    Math.Sqrt(2d) * FieldMm / 2d)
                throw new InvalidDataException(
                    "The zero-plane source must contain confirmed zero " +
                    "centre, ring and corner measurements covering this " +
                    "working field.");
            Mm3dFullFieldCalibration.ValidateRawCor(rawCor);
            byte[] zero = session.BuildCor(rawCor);
            // The four bytes at offset 8, and every 12 bytes after that, must equal the same bytes
            // of the rebuilt COR and read as a little-endian zero.
            for (int b = 8; b < rawCor.Length; b += 12)
                if (!rawCor.AsSpan(b, 4).SequenceEqual(
                        zero.AsSpan(b, 4)) ||
                    System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(
                        rawCor.AsSpan(b, 4)) != 0)
                    throw new InvalidDataException(
                        "The final COR Z plane is not the exact zero plane " +
                        "reproduced by its source session.");
            return true;
        }

        public void ValidateGridSelection(
            string gridPath,
            int expectedFieldMm)
        {
            // Limits the field to 1 through 10000 before handing it to the double overload.
            if (expectedFieldMm is < 1 or > 10000)
                throw new ArgumentOutOfRangeException(
                    nameof(expectedFieldMm));
            ValidateGridSelection(gridPath,
                (double)expectedFieldMm);
        }

        public void ValidateGridSelection(
            string gridPath,
            double expectedFieldMm)
        {
            // The field and base-name checks run first, so a wrong field is reported as such even
            // when the extension is also wrong.
            ValidateFieldAndBaseName(gridPath, expectedFieldMm);
            if (!string.Equals(
                Path.GetExtension(gridPath),
                RequiredGridExtension,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"MM3D lens LensCorMethod={CorrectionMethod.ToString().ToUpperInvariant()} " +
                    $"requires '{CorrectionBaseName}{RequiredGridExtension}', not " +
                    $"'{Path.GetFileName(gridPath)}'.");
        }

        public void ValidateDeviceGridSelection(
            string gridPath,
            int expectedFieldMm)
        {
            // Limits the field to 1 through 10000 before handing it to the double overload.
            if (expectedFieldMm is < 1 or > 10000)
                throw new ArgumentOutOfRangeException(
                    nameof(expectedFieldMm));
            ValidateDeviceGridSelection(gridPath,
                (double)expectedFieldMm);
        }

        public void ValidateDeviceGridSelection(
            string gridPath,
            double expectedFieldMm)
        {
            // Performs the same shared checks as ValidateGridSelection, but the extension is fixed
            // to .cor whatever the correction method.
            ValidateFieldAndBaseName(gridPath, expectedFieldMm);
            if (!string.Equals(
                Path.GetExtension(gridPath),
                RequiredDeviceGridExtension,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"MM3D controller execution requires the final generated " +
                    $"'{CorrectionBaseName}" +
                    $"{RequiredDeviceGridExtension}', not " +
                    $"'{Path.GetFileName(gridPath)}'.");
        }

        /// <summary>
        /// Shared by both grid validators, which check, in order, for a blank path, an invalid
        /// field, a field mismatch and a base-name mismatch.
        /// </summary>
        private void ValidateFieldAndBaseName(
            string gridPath,
            double expectedFieldMm)
        {
            if (string.IsNullOrWhiteSpace(gridPath))
                throw new ArgumentException(
                    "An MM3D SCX/COR path is required.",
                    nameof(gridPath));
            if (!Mm3dFieldSize.IsValid(expectedFieldMm))
                throw new ArgumentOutOfRangeException(
                    nameof(expectedFieldMm),
                    "A physical lens field must be finite and positive.");
            // Reports both Field and TrueField, because either one can cause the mismatch under
            // schema Full/1.
            if (!MatchesWorkingField(expectedFieldMm))
                throw new InvalidDataException(
                    $"MM3D lens Field/TrueField is {FieldMm:0.###}/" +
                    $"{TrueFieldMm:0.###} mm, not the active " +
                    $"{expectedFieldMm} mm SOLROVIA field.");
            // Compares only the file name, without its directory or extension and ignoring case,
            // so a path ending in Lens110.COR matches base name lens110.
            if (!string.Equals(
                Path.GetFileNameWithoutExtension(gridPath),
                CorrectionBaseName,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"MM3D lens CorName='{CorrectionBaseName}' does not match " +
                    $"selected grid '{Path.GetFileName(gridPath)}'.");
        }
    }
}
