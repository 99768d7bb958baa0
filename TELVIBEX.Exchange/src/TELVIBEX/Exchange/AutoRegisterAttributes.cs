/*
 * Declares two marker attributes with no members: one for classes and one for methods, each
 * allowed once per target and not inherited.
 */
using System.CodeDom.Compiler;

namespace TELVIBEX.Exchange;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class AutoRegisterHostAttribute : Attribute { public AutoRegisterHostAttribute() { } }

[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
internal sealed class AutoRegisterAttribute : Attribute { public AutoRegisterAttribute() { } }
