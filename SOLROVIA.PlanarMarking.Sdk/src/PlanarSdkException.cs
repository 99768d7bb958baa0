namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// An SDK failure with a stable code, e.g. WORKSPACE_NOT_READY or IPC_PAYLOAD_INVALID.
/// </summary>
public class PlanarSdkException : Exception
{
    public PlanarSdkException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>
/// Thrown when a built job fails PlanarJobValidator; Validation holds every issue found.
/// </summary>
public sealed class PlanarJobValidationException : Exception
{
    public PlanarJobValidationException(PlanarJobValidationResult validation)
        : base("The planar job is invalid: " + string.Join("; ", validation.Issues
            .Where(issue => issue.Severity == ValidationSeverity.Error)
            .Select(issue => $"{issue.Code}: {issue.Message}")))
    {
        Validation = validation;
    }

    public PlanarJobValidationResult Validation { get; }
}
