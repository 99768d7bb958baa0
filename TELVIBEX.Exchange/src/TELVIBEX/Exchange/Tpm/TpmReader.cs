using System.Threading;

namespace TELVIBEX.Exchange.Tpm;

/// <summary>
/// Opens TPM toolpath files (*.tpm) for the preview. The file's binary layout is not described
/// anywhere in this code base, so reading stops with an error once the file is found.
/// </summary>
public static class TpmReader
{
    /// <summary>
    /// True for a path with the .tpm extension, in any case.
    /// </summary>
    public static bool IsTpmPath(string? path) =>
        !string.IsNullOrEmpty(path) && string.Equals(Path.GetExtension(path), ".tpm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws FileNotFoundException for a missing file and NotSupportedException for any other,
    /// since the layout of the data is unknown.
    /// </summary>
    public static TpmDocument Read(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(path))
            throw new FileNotFoundException("The TPM file was not found.", path);
        throw new NotSupportedException("The layout of TPM files is not known to this build: " + path);
    }
}
