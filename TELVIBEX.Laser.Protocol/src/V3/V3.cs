using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.Frames;
using TELVIBEX.Laser.Protocol.Usb;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>D5 owner for the complete V3 cipher-session transaction.</summary>
internal interface IV3CipherSessionControl
{
    V3Crypto.VerificationResult VerifyAndStage(V3Crypto.ChallengeLease challenge, uint[] fpgaResponse);
    void CancelStagedSession();
}

internal interface IV3PointSink
{
    void Add(in ILaserProtocol.V3Point p);
    int Count { get; }
    void OnGroupEnd(int groupIndex);
    void OnIoOp(in V3IoOp op);
    void OnSafeRefillBoundary(ushort x, ushort y);
    /// <summary>Absolute session-synthesis time of plan frame 0. The streaming sink
    /// exposes its byte-exact FloorQ10 base; burst retains its live FPGA translation.</summary>
    double FrameFloorPhase { get; set; }
}

/// <summary>Typed D4 entry result preserving the D3 calibrated path and Standard 1064 fallback.</summary>
internal enum V3MopaReadbackDisposition
{
    Accepted,
    FallbackToStandardFiber,
    Mismatch,
}

/// <summary>Native V3 core exports, bound by ordinal.</summary>
internal static class V3Native
{
    /// <summary>
    /// Entry points are bound by ordinal (#9 to #12), so a rebuilt native library must keep those
    /// ordinals.
    /// </summary>
    private const string Dll = "telvibex_v3core";

    /// <summary>
    /// Ok is 0, and the following members take 1 and 2.
    /// </summary>
    internal enum TransformResult { Ok = 0, InvalidHandle, InvalidFrame }

    [DllImport(Dll, EntryPoint = "#9", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe TransformResult TransformFrame(ulong sessionHandle, ulong nonce, byte* frame12);

    [DllImport(Dll, EntryPoint = "#10", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void HandleClose(ulong challengeTicketOrSessionHandle);

    internal enum VerifyResult
    {
        Ok = 0,
        AuthGate,
        Mismatch,
        InvalidArgument,
        SessionUnavailable,
        InvalidTicket,
        ChallengeUnavailable,
    }

    [DllImport(Dll, EntryPoint = "#11", CallingConvention = CallingConvention.Cdecl)]
    internal static extern VerifyResult ChallengeBegin(out ulong challengeTicket, out ulong timestamp, out ulong randHigh, out ulong randLow);

    /// <summary>
    /// Takes the ticket from ChallengeBegin; the session handle is returned through sessionHandle.
    /// </summary>
    [DllImport(Dll, EntryPoint = "#12", CallingConvention = CallingConvention.Cdecl)]
    internal static extern VerifyResult ChallengeFinish(
        ulong challengeTicket,
        [In] uint[] fpgaResponse,
        uint openSession,
        out ulong sessionHandle);
}
