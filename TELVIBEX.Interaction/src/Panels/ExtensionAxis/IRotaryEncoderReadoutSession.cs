using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>An open reader of one encoder input; each read gives the input's current count and state.</summary>
public interface IRotaryEncoderReadoutSession : IDisposable
{
    Task<RotaryEncoderReadout> ReadAsync(CancellationToken ct);
}
