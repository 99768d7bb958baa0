/*
 * Handler states are numbered 0 to 2, with HandlerVoid at 0 as the default.
 */
namespace TELVIBEX.Occt;

public enum Standard_HandlerStatus : int
{
    HandlerVoid = 0,
    HandlerJumped = 1,
    HandlerProcessed = 2,
}
