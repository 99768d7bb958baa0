namespace TELVIBEX.Exchange;

/// <summary>
/// Starts the exchange part: every static parameterless method of this assembly marked
/// [AutoRegister] runs once and registers its exchangers or services. A registration that throws
/// is traced and the others still run.
/// </summary>
public static class ExchangeModule
{
    private static readonly object _Sync = new();
    private static bool _Initialized;

    public static void Initialize()
    {
        lock (_Sync)
        {
            if (_Initialized)
                return;
            _Initialized = true;
        }
        TELVIBEX.Common.AutoRegistration.Run(typeof(ExchangeModule).Assembly, typeof(AutoRegisterAttribute), "Exchange registration");
    }
}
