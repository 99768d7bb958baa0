/*
 * Moves the scanner to an encoded position with the main laser disabled and the guide light off,
 * and confirms the move by reading the commanded position back. Before moving, the scanner must be
 * idle, correction must be active, and the interlock callback must allow motion. The device is
 * then polled for up to 30 reads until the readback matches the origin. A final step returns the
 * device to the optical dark state unless the caller asked to stay at a confirmed position.
 * Cleanup failures are attached to the main failure rather than replacing it.
 */
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor:IDisposable
{
	public static async Task OpticalDarkPositionAsync(
		Mm3dCorGrid grid,
		CC3DEncodedPosition origin,
		bool xyOnly,
		ICC3DUsbTransport transport,
		CancellationToken cancellationToken,
		CC3DMarkingAudit? audit = null,
		Func<bool>? canMove = null,
		string eventName="Optical alignment dark positioning",
		bool keepScanAtPosition=false)
	{
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// The five-second limit and the caller's token together cover every awaited step up to and
		// including the polling loop.
		timeout.CancelAfter(TimeSpan.FromSeconds(5));
		CancellationToken token = timeout.Token;
		(short predictedX, short predictedY,short predictedZ) = grid.Apply3D(
			origin.X,
			origin.Y,
			origin.Z,
			out int gridApplyStatus);
		// The sum is done in long so it cannot overflow itself. For example, Z=32000 plus 1000
		// gives 33000, which is above 32767, so the call throws.
		if(!xyOnly&&((long)origin.Z+gridApplyStatus<short.MinValue||(long)origin.Z+gridApplyStatus>short.MaxValue))
			throw new InvalidOperationException(
				"The calibrated origin focus would saturate; reposition was not sent.");

		await WriteAsync(transport,Frame(CC3DOpcode.LaserDisable,W().U16(0)), token)
			.ConfigureAwait(false);
		await WriteAsync(transport,Frame(CC3DOpcode.GuideLight,W().I16(0)), token)
			.ConfigureAwait(false);
		await RequireIdleBeforeConfigurationAsync(transport, token).ConfigureAwait(false);
		await RequireCorrectionActiveAfterCommitAsync(transport, audit, token).ConfigureAwait(false);
		// A null callback yields null, which is not true, so omitting canMove blocks motion.
		if(canMove?.Invoke()!=true)
			throw new InvalidOperationException("The origin-return interlock changed.");
		Exception? protectReadFailure=null;
		bool commandWasAccepted=false;
		try
		{
			await WriteAsync(transport,Frame(CC3DOpcode.GalvoScanEnable,W().U16(1)), token)
				.ConfigureAwait(false);
			CC3DPayloadWriter command=W().I16(origin.X).I16(origin.Y);
			if(!xyOnly) command.I16(origin.Z);
			await WriteAsync(transport,Frame(xyOnly?CC3DOpcode.GotoXY:CC3DOpcode.GotoXYZ,command), token)
				.ConfigureAwait(false);
			// Up to 30 reads with 10 ms pauses between them.
			for(int attempt=0;attempt<30;attempt++)
			{
				if(canMove?.Invoke()!=true)
					throw new InvalidOperationException("The origin-return interlock changed.");
				byte[] response=await ExchangeAsync(transport,CC3DFrameCodec.EncodeRequest((byte)CC3DOpcode.ReadPositionHighSpeed,ReadOnlySpan<byte>.Empty), token).ConfigureAwait(false);
				ReadOnlyMemory<byte> data=CC3DFrameCodec.DecodeStandardResponse(
					CC3DOpcode.ReadPositionHighSpeed,response,response.Length);
				// Six bytes are three big-endian Int16 values: X, Y and Z.
				if(data.Length!=6) throw new CC3DProtocolException("Invalid A1 response during dark positioning.");
				short x=CC3DBigEndian.ReadInt16(data.Span), y=CC3DBigEndian.ReadInt16(data.Span[2..]), z=CC3DBigEndian.ReadInt16(data.Span[4..]);
				// Matching must be exact, and Z is ignored for an XY-only move.
				if(x==origin.X&&y==origin.Y&&(xyOnly||z==origin.Z))
				{
					await RequireCorrectionActiveAfterCommitAsync(transport, audit, token).ConfigureAwait(false);
					audit?.Write(eventName,new
					{
						command=origin,
						x,
						y,
						z,
						mainLaser=false,
						mechanicalAxesMoved=false,
						calculatedAfterCor=new{X=predictedX,Y=predictedY,Z=xyOnly?null:(short?)predictedZ},
						physicalOutputVerified=false,
						readbackDomain="command position"
					},null);
					commandWasAccepted=true;
					break;
				}
				await Task.Delay(10, token).ConfigureAwait(false);
			}
			if(!commandWasAccepted)
				throw new CC3DProtocolException($"Position command was sent, but A1 did not confirm its {(xyOnly?"XY":"XYZ")} coordinates.");
		}
		catch(Exception exception) { protectReadFailure=exception; throw; }
		finally
		{
			try
			{
				// Only a confirmed move with keepScanAtPosition set skips the dark reset.
				if(!commandWasAccepted||!keepScanAtPosition)
					await WriteOpticalDarkStrictAsync(transport,resumePeriodic:false).ConfigureAwait(false);
			}
			catch(Exception cleanup)
			{
				cleanup.Data["CC3D.OpticalPosition.CleanupFailure"]=true;
				// The original failure keeps propagating and carries the cleanup error. With no
				// earlier failure, the cleanup error itself is thrown.
				if(protectReadFailure is not null) protectReadFailure.Data["CC3D.OpticalPosition.CleanupFailure"]=cleanup;
				else throw;
			}
		}
	}
}
