/*
 * Small shared contracts: a DB25 stop-line expectation, a mark-start preparer and a wake state;
 * each enum defaults to Unknown.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Laser.Protocol;

public enum Db25StopExpectation
{
    Unknown,
    Released,
    Asserted,
}

public interface ISynchronizedMarkSessionPreparer
{
    bool PrepareSynchronizedMarkStart(int timeoutMs = 3000);
}

public enum TELVIBEXWakeState
{
    Unknown,
    Asleep,
    Awake,
}
