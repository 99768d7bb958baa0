/*
 * Marker attribute with no members, usable only on methods and not inherited.
 */
using System;
namespace TELVIBEX.Interaction;
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
internal sealed class AutoRegisterAttribute : Attribute
{
}
