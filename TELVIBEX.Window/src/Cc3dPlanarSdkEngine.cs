/*
 * Declares the nested types that hold per-device state for the planar SDK engine adapter. A
 * DeviceSession ties one board connection and its hardware service to a token and to the
 * connection epoch captured when the session is created. It keeps prepared jobs and operations in
 * dictionaries keyed by token strings. Each Operation carries its kind, its own token, a
 * stopwatch, a cancellation source for stop requests, an acceptance signal and a completion task.
 * DocumentVariables groups the auto-text and auto-rotate hatch states, which are advanced together
 * after a successful mark.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WpfApplication = System.Windows.Application;
using SOLROVIA.PlanarMarking.Host.Engine;
using SOLROVIA.PlanarMarking.Sdk;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Exchange;

namespace TELVIBEX.Window
{
    public partial class MainWindow
    {
        /// <summary>
        /// Adapts the existing CC3D compiler, motion service, and operation context to the machine-neutral SDK job contract.
        /// </summary>
        private sealed partial class Cc3dPlanarSdkEngine : IPlanarMarkEngine, IAsyncDisposable
        {
            // OperationKind is declared once, in MainWindow.Cc3dPreviewAndReliefBackend.cs (it also names the Z, park and output kinds).

            private sealed class DeviceSession
            {
                /// <summary>
                /// The session token comes from the same Token helper that gives each Operation its
                /// token.
                /// </summary>
                internal readonly string Token;
                internal readonly LaserBoardConnection Board;
                internal readonly SOLROVIALaserHardwareService Service;
                /// <summary>
                /// Only the first item of the tuple from CaptureConnectionEpoch is kept, so the
                /// session records the connection epoch it was opened against and never updates it.
                /// </summary>
                internal readonly long Epoch;
                /// <summary>
                /// Ordinal comparison means prepared-job and operation tokens match only on exact,
                /// case-sensitive equality.
                /// </summary>
                internal readonly Dictionary<string, PreparedJob> Prepared = new(StringComparer.Ordinal);
                internal readonly Dictionary<string, Operation> Operations = new(StringComparer.Ordinal);
                internal Operation Active;
                internal Operation LastZOperation;
                internal MechanicalZCoordinateReference HomedReference;
                internal bool Closing;

                public DeviceSession(LaserBoardConnection board, SOLROVIALaserHardwareService service)
                {
                    Token = Cc3dPlanarSdkEngine.Token();
                    Board = board;
                    Service = service;
                    Epoch = service.CaptureConnectionEpoch().Item1;
                }
            }

            /// <summary>
            /// A prepared job bundles the compiled pen groups and outlines with the field size, an
            /// expiry time, its resource footprint and the document snapshot it was built from.
            /// </summary>
            private sealed record PreparedJob(
                IReadOnlyList<TELVIBEXPenGroup> Groups,
                IReadOnlyList<LaserTrack> Outlines,
                double FieldWidth,
                double FieldHeight,
                DateTimeOffset Expires,
                PreparedJobFootprint Footprint,
                PreparedDocument Document);

            /// <summary>
            /// The footprint counts points and tracks and carries an estimated byte size for the
            /// prepared data.
            /// </summary>
            private readonly record struct PreparedJobFootprint(long Points, long Tracks, long EstimatedBytes);

            private sealed class Operation
            {
                public Operation(OperationKind kind)
                {
                    Kind = kind;
                    Token = Cc3dPlanarSdkEngine.Token();
                    Elapsed = new Stopwatch();
                    Stop = new CancellationTokenSource();
                    // RunContinuationsAsynchronously stops code awaiting Accepted from running
                    // inline on the thread that completes it.
                    Accepted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Completion starts as an already completed task, so awaiting an operation
                    // before any work is attached returns at once instead of blocking.
                    Completion = Task.CompletedTask;
                }

                internal readonly OperationKind Kind;
                internal readonly string Token;
                internal readonly Stopwatch Elapsed;
                internal readonly CancellationTokenSource Stop;
                internal readonly TaskCompletionSource Accepted;
                internal Task Completion;
                internal MarkOperationState State;
                internal PlanarEngineException Failure;
                internal bool PhysicalMarkCompleted;

                internal void RequestStop()
                {
                    // ObjectDisposedException is swallowed, so a stop request made after the
                    // cancellation source has been disposed does nothing instead of throwing.
                    try { Stop.Cancel(); }
                    catch (ObjectDisposedException) { }
                }
            }

            /// <summary>
            /// Owns one source-model snapshot together with its bodies and archive size.
            /// </summary>
            private sealed record PreparedDocument(
                Model Model,
                IReadOnlyList<Body> Bodies,
                long ArchiveBytes);

            private sealed class DocumentVariables : IDisposable
            {
                public DocumentVariables(Model model)
                {
                    Text = new AutoTextMarkingState(model);
                    Hatch = new AutoRotateHatchMarkingState();
                }

                public AutoTextMarkingState Text { get; }

                public AutoRotateHatchMarkingState Hatch { get; }

                public void Advance(MarkOutputAttribution output)
                {
                    // The finally block still advances the hatch state if the text advance throws,
                    // and the text exception still propagates afterwards.
                    try { Text.AdvanceAfterSuccessfulMark(output); }
                    finally { Hatch.AdvanceAfterSuccessfulMark(output); }
                }

                public void Dispose()
                {
                    // Disposing releases the auto-text state.
                    Text.Dispose();
                }
            }
        }
    }
}
