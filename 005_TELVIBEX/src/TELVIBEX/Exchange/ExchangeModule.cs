using System.Reflection;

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
        Type?[] types;
        try
        {
            types = typeof(ExchangeModule).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // The types that load still register.
            types = exception.Types;
        }
        foreach (var type in types)
        {
            if (type == null || type.ContainsGenericParameters)
                continue;
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.GetParameters().Length != 0 || method.GetCustomAttribute<AutoRegisterAttribute>() == null)
                    continue;
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException exception)
                {
                    System.Diagnostics.Trace.TraceError(
                        $"Exchange registration {type.Name}.{method.Name}: {exception.GetBaseException().Message}");
                }
            }
        }
    }
}
