/*
 * Creates a blank lens package on disk and returns it as read back by
 * Mm3dLensPackageService.Inspect. Each call makes a new directory under the library holding a
 * zero-filled .cor file and a UTF-16 .lens config that names it. Create accepts only integer field
 * sizes that CalibrationSet allows; CreateExact accepts any positive finite size.
 */
namespace TELVIBEX.Window;

using System;
using System.Globalization;
using System.IO;
using System.Text;

internal static class EmptyLensPackageFactory
{
    internal const short DefaultFixedFocusS = 0;
    internal static Mm3dLensPackage Create(string library, string name, int fieldMm,
        short fixedFocusS = DefaultFixedFocusS)
    {
        if (!CalibrationSet.IsValidThreeDFieldSize(fieldMm)) throw new ArgumentOutOfRangeException(nameof(fieldMm));
        return CreateExact(library, name, fieldMm, fixedFocusS);
    }
    internal static Mm3dLensPackage CreateExact(string library, string name, double fieldMm,
        short fixedFocusS = DefaultFixedFocusS)
    {
        // The name is trimmed, then rejected if it is empty, longer than 80 characters, holds
        // characters invalid in file names, ends with a dot, or is "." or "..", because it becomes
        // part of the file names.
        name = name?.Trim(); if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith('.') || name is "." or "..") throw new ArgumentException("请输入有效的配置名称。");
        if (!double.IsFinite(fieldMm) || fieldMm <= 0d) throw new ArgumentOutOfRangeException(nameof(fieldMm));
        // Round-trip invariant formatting, so 110.5 is written as "110.5" whatever the current
        // culture.
        var fieldText = fieldMm.ToString("R", CultureInfo.InvariantCulture);
        var instanceId = Guid.NewGuid().ToString("N");
        // A fresh GUID directory keeps packages with the same name apart, and the same id is
        // written into the config as the instance id.
        var directory = Path.Combine(Path.GetFullPath(library), "new-" + instanceId);
        Directory.CreateDirectory(directory);
        var stem = "Lens_" + name;
        File.WriteAllBytes(Path.Combine(directory, stem + ".cor"), new byte[50700]);
        // The field text is used for Field, TrueField and the coordinate span, and CorName points
        // at the .cor file written above.
        var text = "[config]\r\nField=" + fieldText + "\r\nTrueField=" + fieldText + "\r\n3D=0\r\nUseCor=1\r\nCorName=" + stem + "\r\n"
            + "[Setting]\r\nLensCorMethod=COR\r\nK=1\r\nScaleX=1\r\nScaleY=1\r\nOffsetX=0\r\nOffsetY=0\r\nRotateAngle=0\r\n"
            + "SOLROVIACalibrationSchema=Blank/1\r\nSOLROVIACoordinateSpanMm=" + fieldText + "\r\nSOLROVIAFixedFocusS=" + fixedFocusS.ToString(CultureInfo.InvariantCulture) + "\r\n"
            + "SOLROVIALensInstanceId=" + instanceId + "\r\n";
        var isolated = Path.Combine(directory, stem + ".lens");
        File.WriteAllText(isolated, text, Encoding.Unicode);
        return Mm3dLensPackageService.Inspect(isolated, false);
    }
}
