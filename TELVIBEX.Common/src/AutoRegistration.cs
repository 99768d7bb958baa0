using System.Reflection;

namespace TELVIBEX.Common;

/// <summary>
/// Runs the registrations of an assembly: every static parameterless method marked with the
/// assembly's registration attribute. A registration that throws is traced and the others still run.
/// </summary>
public static class AutoRegistration
{
    public static void Run(Assembly assembly, Type attributeType, string label)
    {
        Type?[] types;
        try
        {
            types = assembly.GetTypes();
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
            MethodInfo[] methods;
            try
            {
                methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.GetParameters().Length == 0 && m.IsDefined(attributeType, false))
                    .ToArray();
            }
            catch (Exception)
            {
                continue;
            }
            foreach (var method in methods)
            {
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException exception)
                {
                    System.Diagnostics.Trace.TraceError($"{label} {type.Name}.{method.Name}: {exception.GetBaseException().Message}");
                }
            }
        }
    }
}
