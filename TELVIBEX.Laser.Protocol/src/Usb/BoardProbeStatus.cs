/*
 * Three probe outcomes; Connected is the zero value, so an unset status reads as Connected.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Frames;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Laser.Protocol.V3;

namespace TELVIBEX.Laser.Protocol.Usb;

public enum BoardProbeStatus
{
    Connected,
    NoBoard,
    DriverProblem,
}
