using System.Security.Cryptography;

namespace TELVIBEX.Window
{
    /// <summary>
    /// What an audit of a marking sequence hashes as it goes: the inputs the plan was built from,
    /// the exact frame bytes in emission order, the laser-off frame checked before each use, and
    /// whether the laser is on in the sequence. Passed by reference to the helpers that append to it.
    /// </summary>
    internal struct NormalF2DigestState
    {
        public IncrementalHash inputDigest;
        public IncrementalHash instructionDigest;
        public byte[] laserOff;
        public bool laserActiveInSequence;
    }
}
