/*
 * Wraps native challenge-response verification. BeginChallenge allocates a ticket together with a
 * timestamp and two random words. FinishChallenge checks a four-word response against it and can
 * also open a native session handle. ChallengeLease hands its ticket out at most once through an
 * atomic swap, so Finish or Dispose releases it but never both. Native results are mapped onto
 * VerificationResult, and any unlisted code is reported as ChallengeUnavailable.
 */
using System;
using System.Threading;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// Native V3 challenge crypto.
/// </summary>
internal static class V3Crypto
{
    internal enum VerificationResult
    {
        Ok = 0,
        /// <summary>Same value as Ok, under the names some callers use.</summary>
        Success = Ok,
        Accepted = Ok,
        AuthGate = 1,
        Mismatch = 2,
        InvalidArgument = 3,
        SessionUnavailable = 4,
        InvalidTicket = 5,
        ChallengeUnavailable = 6,
    }

    internal static ChallengeLease BeginChallenge()
    {
        var native = V3Native.ChallengeBegin(
            out ulong ticket,
            out ulong timestamp,
            out ulong randHigh,
            out ulong randLow);
        // A failed call that still returned a ticket closes it before throwing, so no ticket
        // outlives the failure.
        if (native != V3Native.VerifyResult.Ok || ticket == 0)
        {
            if (ticket != 0)
                V3Native.HandleClose(ticket);
            throw new InvalidOperationException($"V3 native challenge allocation failed: {native}.");
        }

        return new ChallengeLease(ticket, timestamp, randHigh, randLow);
    }

    internal static VerificationResult FinishChallenge(
        ChallengeLease? challenge,
        uint[]? fpgaResponse,
        bool openSession,
        out ulong sessionHandle)
    {
        sessionHandle = 0;
        if (challenge is null)
            return VerificationResult.InvalidArgument;

        return challenge.Finish(fpgaResponse, openSession, out sessionHandle);
    }

    /// <summary>
    /// Handle 0 means none and is ignored, so callers can pass a cleared field.
    /// </summary>
    internal static void CloseSession(ulong sessionHandle)
    {
        if (sessionHandle != 0)
            V3Native.HandleClose(sessionHandle);
    }

    private static VerificationResult Map(V3Native.VerifyResult native) => native switch
    {
        V3Native.VerifyResult.Ok => VerificationResult.Ok,
        V3Native.VerifyResult.AuthGate => VerificationResult.AuthGate,
        V3Native.VerifyResult.Mismatch => VerificationResult.Mismatch,
        V3Native.VerifyResult.InvalidArgument => VerificationResult.InvalidArgument,
        V3Native.VerifyResult.SessionUnavailable => VerificationResult.SessionUnavailable,
        V3Native.VerifyResult.InvalidTicket => VerificationResult.InvalidTicket,
        _ => VerificationResult.ChallengeUnavailable,
    };

    internal sealed class ChallengeLease : IDisposable
    {
        /// <summary>
        /// 0 means the ticket was already consumed by Finish or Dispose.
        /// </summary>
        private long _ticketBits;

        internal ChallengeLease(ulong ticket, ulong timestamp, ulong randHigh, ulong randLow)
        {
            _ticketBits = unchecked((long)ticket);
            Timestamp = timestamp;
            RandHigh = randHigh;
            RandLow = randLow;
        }

        internal ulong Timestamp { get; }
        internal ulong RandHigh { get; }
        internal ulong RandLow { get; }

        private ulong ConsumeTicket() =>
            unchecked((ulong)Interlocked.Exchange(ref _ticketBits, 0));

        internal VerificationResult Finish(uint[]? fpgaResponse, bool openSession, out ulong sessionHandle)
        {
            sessionHandle = 0;
            var ticket = ConsumeTicket();
            if (ticket == 0)
                return VerificationResult.InvalidTicket;

            if (fpgaResponse is null || fpgaResponse.Length != 4)
            {
                // This lease owns its claimed ticket; do not invoke a public free
                // path that would require exposing the ticket beyond this transport.
                V3Native.HandleClose(ticket);
                return VerificationResult.InvalidArgument;
            }

            V3Native.VerifyResult native;
            try
            {
                native = V3Native.ChallengeFinish(
                    ticket,
                    fpgaResponse,
                    openSession ? 1u : 0u,
                    out sessionHandle);
            }
            finally
            {
                // The ticket handle is released whether or not verification succeeded.
                V3Native.HandleClose(ticket);
            }

            // A failed verification never returns a session handle; one produced anyway is closed
            // and zeroed.
            if (native != V3Native.VerifyResult.Ok && sessionHandle != 0)
            {
                V3Native.HandleClose(sessionHandle);
                sessionHandle = 0;
            }

            return Map(native);
        }

        public void Dispose()
        {
            var ticket = ConsumeTicket();
            if (ticket != 0)
                V3Native.HandleClose(ticket);
        }
    }
}
