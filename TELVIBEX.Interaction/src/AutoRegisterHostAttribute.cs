/*
 * Marker attribute with no members, usable only on classes and not inherited.
 */
using System;
namespace TELVIBEX.Interaction;
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class AutoRegisterHostAttribute : Attribute
{
}
