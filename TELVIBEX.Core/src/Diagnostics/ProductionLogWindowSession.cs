/*
 * Logs one DialogOpened and at most one matching DialogClosed per session, using an atomic state
 * of 0 unopened, 1 open and 2 closed, so repeated or racing calls log nothing extra and a closed
 * session cannot reopen.
 */
namespace TELVIBEX.Core.Diagnostics;

public sealed class ProductionLogWindowSession
{
    private readonly CoreContext _context;
    private int _state;

    public ProductionLogWindowSession(CoreContext context)
    {
        _context = context;
    }

    public void Open()
    {
        if (Interlocked.CompareExchange(ref _state, 1, 0) == 0)
        {
            _context?.TryRecordProductionLog(new(
                ProductionLogEvent.DialogOpened, DateTimeOffset.Now));
        }
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref _state, 2) == 1)
        {
            _context?.TryRecordProductionLog(new(
                ProductionLogEvent.DialogClosed, DateTimeOffset.Now));
        }
    }
}
