/*
 * Drives the stage to one tiled-marking tile and records where it ended up. The first call on an
 * instance runs a one-time position check. That check compares the CC3D identity captured for the
 * datum with the current board and reads the stage position. On a reconnect resume it validates
 * that reading against the checkpoint; otherwise it returns to the start point unless the position
 * is already verified. Each call then records the expected move in the checkpoint, moves the
 * logical stage, and stores the arrival in both the session and the checkpoint. Finally it
 * replaces the session's motion guard, built from the arrival position mapped back to device axes.
 */
using AvalonDock;
using AvalonDock.Layout;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Occt;
using Keyboard = System.Windows.Input.Keyboard;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using MsGroup = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using ComboBox = System.Windows.Controls.ComboBox;
using SWPoint = System.Windows.Point;
using MsVector = System.Windows.Media.Media3D.Vector3D;
using TextBox = System.Windows.Controls.TextBox;

#region alias

using UIBrushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Type = System.Type;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Label = System.Windows.Controls.Label;
using Rectangle = System.Windows.Shapes.Rectangle;
using AvalonDockPane = AvalonDock.Layout.LayoutAnchorable;
using ImageSource = System.Windows.Media.ImageSource;

#endregion

namespace TELVIBEX.Window;

public partial class MainWindow : System.Windows.Window
    , IRotaryCc3dOutput
    , ITpmMarkingOutput
    , IReliefDynamicFocusOutput
{
    private sealed partial class TiledExecutionSession : IAsyncDisposable
    {
        internal sealed partial class TileMove
        {
            /// <summary>
            /// Owning session, assigned by the creator before MoveToTileAsync runs; the
            /// null-forgiving initializer means nothing checks it here.
            /// </summary>
            internal TiledExecutionSession session = null!;
            /// <summary>
            /// Checkpoint whose Position gets every verified arrival and every expected move, so a
            /// run can be checked on resume.
            /// </summary>
            internal TiledMarkingRunCheckpoint checkpoint = null!;
            /// <summary>
            /// Chooses the first-call path: true validates the checkpoint's stored position against
            /// the stage, false verifies the session position, first returning for start when
            /// needed.
            /// </summary>
            internal bool resumeFromReconnect;
            /// <summary>
            /// Set after the first successful check, so the identity and position check runs once
            /// per instance rather than once per tile.
            /// </summary>
            internal bool positionChecked;

            /// <summary>
            /// Callers must set session and checkpoint first; cancellation goes to every stage call
            /// through ct.
            /// </summary>
            internal async Task MoveToTileAsync(TiledMarkingTile tile, CancellationToken ct)
            {
                // Checked again after the move, so a connection change during motion is seen
                // before the arrival is recorded.
                session.RequireOriginalConnection(ct);
                if (!positionChecked)
                {
                    // The identity check only runs when a datum device id was captured; a null id
                    // skips it.
                    if (session._settings.CapturedDatumDeviceId != null
                        && !string.Equals(session._settings.CapturedDatumDeviceId, TiledDatumDeviceIdentity(session._board), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("CC3D connection changed after the tiled start was prepared.");
                    // Positioning maps readings into the logical frame and maps the final position
                    // back to device axes for the guard.
                    var positioning = session._settings.Positioning;
                    var current = await session._stage.ReadPositionAsync(
                            session._owner.TilingStageRequest(session._board, session._settings, session._preview, 0, 0, false, false, false),
                            session._lease,
                            ct)
                        .ConfigureAwait(false);
                    // The reading is mapped before any validation or verification, so those steps
                    // compare logical coordinates.
                    current = positioning.MapFromDevice(current);
                    // On a reconnect resume the stage is not moved; the stored checkpoint position
                    // is validated against the reading.
                    if (resumeFromReconnect)
                        checkpoint.Position.Validate(session._settings, current);
                    else
                    {
                        // The callback lets ReturnForStartAsync move the logical stage through the
                        // owner; its returned position replaces current before verification.
                        if (!session._position.HasVerifiedPosition)
                            current = await TiledMarkingDatum.ReturnForStartAsync(session._settings, current, (tableX, tableY, token) => session._owner.MoveLogicalStageAsync(
                                session._stage,
                                session._board,
                                session._settings,
                                session._preview,
                                tableX,
                                tableY,
                                session._lease,
                                token,
                                true,
                                false),
                                ct);
                        session._position.Verify(session._settings, current);
                    }
                    // Both the session and the checkpoint record the checked position, keeping
                    // them in step before any tile move.
                    session._position.Arrived(current);
                    checkpoint.Position.Verified(current);
                    positionChecked = true;
                }
                // The expected target is recorded before motion starts, so an interrupted move
                // leaves its intended tile in the checkpoint.
                checkpoint.Position.ExpectMove(session._settings, tile.TableX, tile.TableY);
                var final = await session._owner.MoveLogicalStageAsync(
                        session._stage,
                        session._board,
                        session._settings,
                        session._preview,
                        tile.TableX,
                        tile.TableY,
                        session._lease,
                        ct,
                        false,
                        session._preview)
                    .ConfigureAwait(false);
                // A reconnect during the move is caught here, before the arrival is recorded.
                session.RequireOriginalConnection(ct);
                // With encoder feedback required, encoder counts are taken from the datum rather
                // than the move result, because the captured datum must be non-null here.
                if (session._settings.RequireEncoderFeedback)
                {
                    // The original datum is the job's TableOriginX/Y, so the encoder target
                    // of every tile is taken relative to the captured datum counts.
                    var datum = session._settings.CapturedDatumPosition!.Value;
                    // For example, TableX 150 with TableOriginX 100 passes an offset of 50 with
                    // the datum's X counts to EncoderTarget.
                    final = final with
                    {
                        XEncoderCounts = session._settings.XAxis.EncoderTarget(datum.XEncoderCounts!.Value, tile.TableX - session._settings.Split.TableOriginX),
                        YEncoderCounts = session._settings.YAxis.EncoderTarget(datum.YEncoderCounts!.Value, tile.TableY - session._settings.Split.TableOriginY)
                    };
                }
                // Recorded only after the encoder targets are set, so stored positions carry the
                // expected counts.
                session._position.Arrived(final);
                checkpoint.Position.Verified(final);
                // The guard holds a device-frame position, so under SwapAxes the Y tolerance goes
                // in the first slot and the X tolerance in the second, matching the device axes.
                session._guard = new CC3DTiledMotionGuard(session._settings.Positioning.MapToDevice(final), session._settings.RequireExternalInPosition,
                    session._settings.RequireEncoderFeedback,
                    session._settings.Positioning.SwapAxes ? session._settings.YAxis.EncoderToleranceCounts : session._settings.XAxis.EncoderToleranceCounts,
                    session._settings.Positioning.SwapAxes ? session._settings.XAxis.EncoderToleranceCounts : session._settings.YAxis.EncoderToleranceCounts);
            }
        }
    }
}
