/*
 * Holds the inputs for one factory operation as init-only properties. DevicePath, Package,
 * SignatureVerifier and OperationLease stay null unless they are set, and Scope defaults to 1.
 */
using System;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DFactoryRequest
{
    internal CC3DFactoryOperation Operation { get; init; }
    internal string DevicePath { get; init; } = null!;
    internal UfuPackage Package { get; init; } = null!;
    internal IUfw2SignatureVerifier SignatureVerifier { get; init; } = null!;
    internal uint Scope { get; init; } = 1;
    internal CC3DFactoryPlan? Plan { get; init; }
    internal IDisposable OperationLease { get; init; } = null!;
    internal string? AuditRoot { get; init; }
}
