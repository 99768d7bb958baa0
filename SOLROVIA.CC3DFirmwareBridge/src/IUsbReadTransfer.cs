/*
 * Describes one read transfer that the session drives through Begin, then Wait unless
 * HasCompleted, then Finish, or CancelAndFinish on timeout; the delegate matches ReadPacket's
 * signature.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using CyUSB;
namespace SOLROVIA.CC3DFirmwareBridge
{
    internal interface IUsbReadTransfer : IDisposable
    {
        /// <summary>
        /// While true, the session skips Begin, so an in-flight transfer keeps its place.
        /// </summary>
        bool NeedsFinish { get; }
        bool HasCompleted { get; }
        UsbReadStatus Status { get; }
        bool Begin(int wireCapacity, int timeoutMs);
        bool Wait(int timeoutMs);
        UsbReadCompletion Finish();
        string CancelAndFinish();
    }
    internal delegate bool ReadPreparePacket(int capacity, int timeoutMs, out byte[] response);
}
