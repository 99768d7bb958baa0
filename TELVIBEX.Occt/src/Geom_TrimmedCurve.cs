using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using int8 = sbyte;
using int16 = short;
using int32 = int;
using int64 = long;
using size = nuint;
using uint8 = byte;
using uint16 = ushort;
using uint32 = uint;
using uint64 = ulong;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Geom_TrimmedCurve : Geom_BoundedCurve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom_TrimmedCurve(global::Geom_TrimmedCurve* nativeInstance) : base((global::Geom_BoundedCurve*)nativeInstance)
        {
        }

        internal global::Geom_TrimmedCurve* NativeInstance
        {
            get
            {
                return (global::Geom_TrimmedCurve*) _NativeInstance;
            }
        }

        /// <inheritdoc cref="SetTrim(double, double, bool, bool)"/>
        public void SetTrim(double U1, double U2)
        {
            // The shorter overloads fill in the omitted flags. SetTrim(a, b) is the same as
            // SetTrim(a, b, true, true).
            Module1.amuu((global::Geom_TrimmedCurve*) _NativeInstance, U1, U2, true, true);
            // Keeps this wrapper reachable until the native call returns, so collection cannot end
            // the native object's lifetime during the call.
            System.GC.KeepAlive(this);
        }

        /// <inheritdoc cref="SetTrim(double, double, bool, bool)"/>
        public void SetTrim(double U1, double U2, bool Sense)
        {
            Module1.amuu((global::Geom_TrimmedCurve*) _NativeInstance, U1, U2, Sense, true);
            System.GC.KeepAlive(this);
        }

        /// <inheritdoc cref="SetTrim(double, double, bool, bool)"/>
        public void SetTrim(double U1, double U2, bool Sense, bool theAdjustPeriodic)
        {
            Module1.amuu((global::Geom_TrimmedCurve*) _NativeInstance, U1, U2, Sense, theAdjustPeriodic);
            System.GC.KeepAlive(this);
        }

        /// <summary>Creates C# wrapper out of native object, or <see langword="null"/> if pointer is <see langword="null"/>.</summary>
        /// <param name="instance">Native object.</param>
        /// <returns>Newly created C# wrapper; <see langword="null"/> if <paramref name="instance"/> is <see langword="null"/>.</returns>
        internal static new Geom_TrimmedCurve? CreateDowncasted(global::Geom_TrimmedCurve* instance)
        {
            // A null pointer gives null, never a wrapper around nothing.
            if (instance == null)
            {
                return null;
            }

            return new Geom_TrimmedCurve(instance);
        }
    }
}
