/*
 * Plain data carriers for one UFU1 update: the request holds the target device, package, optional
 * signature verifier and operation lease, the result reports the outcome and its manifest path,
 * and the exception carries that manifest path with its message.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using TELVIBEX.Resources;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DUfuUpdateRequest
{
    internal string DevicePath { get; init; } = null!;
    internal string PackagePath { get; init; } = null!;
    internal UfuPackage Package { get; init; } = null!;
    internal IUfw2SignatureVerifier? SignatureVerifier { get; init; }
    internal IDisposable? OperationLease { get; init; }
    internal string? ManifestDirectory { get; init; }
}

internal sealed class CC3DUfuUpdateResult
{
    internal bool Succeeded { get; init; }
    internal bool AlreadyConfirmed { get; init; }
    internal uint RunningFirmwareVersion { get; init; }
    internal CC3DAuthStatus Authentication { get; init; }
    internal string ManifestPath { get; init; } = null!;
}

/// <summary>
/// DisplayText joins Message, ManifestPath and a fixed note that install, restart and confirm were
/// not re-sent.
/// </summary>
internal sealed class CC3DUfuUpdateException(string message, string path, Exception? inner = null) : Exception(message, inner)
{
    internal string ManifestPath => path;
    internal string DisplayText => $"UFU1 更新未完成：{Message}\n操作记录：{ManifestPath}\n未自动重发安装、重启或确认，也未切回旧升级协议。";
}
