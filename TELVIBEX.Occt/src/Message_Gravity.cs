/*
 * Five levels, numbered from Trace at 0 up to Fail at 4.
 */
namespace TELVIBEX.Occt;

public enum Message_Gravity : int
{
    Trace = 0,
    Info = 1,
    Warning = 2,
    Alarm = 3,
    Fail = 4,
}
