/*
 * Wraps a native domain-error object and offers two static entry points. Raise passes a message,
 * copied to a temporary ANSI buffer, to a native call. CreateDowncasted picks the most specific
 * managed wrapper for a native pointer. For each candidate it calls ajbs with the pointer and a
 * value from another Module1 call. On a match it either constructs that wrapper or passes the
 * pointer to that type's own factory. Each candidate wrapper receives the same native pointer,
 * cast to its own type.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public unsafe partial class Standard_DomainError
        : global::TELVIBEX.Occt.Standard_Failure
    {
        /// <summary>
        /// The pointer is cast up to the failure type so Standard_Failure stores it. No ownership
        /// flag is passed here, so the base decides.
        /// </summary>
        public unsafe Standard_DomainError(global::Standard_DomainError* nativeInstance) : base((global::Standard_Failure*)nativeInstance)
        {
        }

        /// <summary>
        /// Reads the stored base pointer and casts it back to the domain-error type on each access.
        /// </summary>
        public global::Standard_DomainError* NativeInstance
        {
            get
            {
                return (global::Standard_DomainError*)this._NativeInstance;
            }
        }

        /// <summary>
        /// The finally block frees the ANSI buffer whether abvq returns or a managed exception
        /// leaves the call.
        /// </summary>
        public static void Raise(string theMessage)
        {
            sbyte* local_theMessage;
            // StringToHGlobalAnsi makes a null-terminated ANSI copy in unmanaged memory, and a
            // null message gives a null pointer.
            local_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            // Same ANSI marshalling as Standard_Failure.Raise, but the native call is abvq.
            try
            {
                global::Module1.abvq(local_theMessage);
            }
            finally
            {
                // FreeHGlobal ignores a null pointer, so a null message needs no separate cleanup
                // path.
                Marshal.FreeHGlobal((IntPtr)local_theMessage);
            }
        }

        /// <summary>
        /// Declared new, so the factory that runs follows the static type named at the call.
        /// Standard_Failure.CreateDowncasted reaches this one through its first test.
        /// </summary>
        public static new unsafe global::TELVIBEX.Occt.Standard_DomainError CreateDowncasted(
            global::Standard_DomainError* instance)
        {
            // A null pointer maps to null rather than to a wrapper.
            if ((instance == null))
            {
                return null;
            }
            // The tests run top to bottom and the first match wins, so moving a test earlier can
            // change which wrapper an instance gets.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.mjy()))
            {
                // Built directly rather than through Standard_ConstructionError.CreateDowncasted,
                // which only wraps the pointer the same way.
                return new global::TELVIBEX.Occt.Standard_ConstructionError((global::Standard_ConstructionError*)instance);
            }
            // The pointer casts in each branch do no checking of their own, and only the ajbs test
            // above a branch selects it. Every returned wrapper must derive from
            // Standard_DomainError for the return to compile, which matters when adding a branch.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.jsa()))
            {
                // Range and dimension errors go through their own factories, which may refine the
                // instance further.
                return global::TELVIBEX.Occt.Standard_RangeError.CreateDowncasted((global::Standard_RangeError*)instance);
            }
            // Example: an instance that fails the mjy and jsa tests but passes nnf is handed to
            // Standard_DimensionError.CreateDowncasted.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.nnf()))
            {
                return global::TELVIBEX.Occt.Standard_DimensionError.CreateDowncasted((global::Standard_DimensionError*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.kem()))
            {
                // These standard errors are constructed directly. No further refinement is
                // attempted for them.
                return new global::TELVIBEX.Occt.Standard_NoSuchObject((global::Standard_NoSuchObject*)instance);
            }
            // The pointer cannot be null in any branch, because a null instance already returned
            // at the top.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.jvt()))
            {
                return new global::TELVIBEX.Occt.Standard_TypeMismatch((global::Standard_TypeMismatch*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abvj()))
            {
                return new global::TELVIBEX.Occt.Standard_ImmutableObject((global::Standard_ImmutableObject*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abvg()))
            {
                return new global::TELVIBEX.Occt.Standard_MultiplyDefined((global::Standard_MultiplyDefined*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abvd()))
            {
                return new global::TELVIBEX.Occt.Standard_NoMoreObject((global::Standard_NoMoreObject*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.txa()))
            {
                return new global::TELVIBEX.Occt.Standard_NullObject((global::Standard_NullObject*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.zkz()))
            {
                // From here the tests route to error wrappers from other kernel packages, each
                // refined again by its own factory.
                return global::TELVIBEX.Occt.Quantity_DateDefinitionError.CreateDowncasted((global::Quantity_DateDefinitionError*)instance);
            }
            // The Quantity tests come before the StdFail ones. An instance that would pass both
            // zkz and abgf therefore goes to the date-definition factory.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.zjw()))
            {
                return global::TELVIBEX.Occt.Quantity_PeriodDefinitionError.CreateDowncasted((global::Quantity_PeriodDefinitionError*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abgf()))
            {
                return global::TELVIBEX.Occt.StdFail_UndefinedDerivative.CreateDowncasted((global::StdFail_UndefinedDerivative*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abfs()))
            {
                return global::TELVIBEX.Occt.StdFail_UndefinedValue.CreateDowncasted((global::StdFail_UndefinedValue*)instance);
            }
            // An instance reaches this test only after failing every earlier test in the chain.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.uxy()))
            {
                return global::TELVIBEX.Occt.gp_VectorWithNullMagnitude.CreateDowncasted((global::gp_VectorWithNullMagnitude*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.tvi()))
            {
                return global::TELVIBEX.Occt.Geom2d_UndefinedDerivative.CreateDowncasted((global::Geom2d_UndefinedDerivative*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.tuv()))
            {
                return global::TELVIBEX.Occt.Geom2d_UndefinedValue.CreateDowncasted((global::Geom2d_UndefinedValue*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.uzt()))
            {
                return global::TELVIBEX.Occt.GProp_UndefinedAxis.CreateDowncasted((global::GProp_UndefinedAxis*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.toz()))
            {
                return global::TELVIBEX.Occt.Geom_UndefinedDerivative.CreateDowncasted((global::Geom_UndefinedDerivative*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.tom()))
            {
                return global::TELVIBEX.Occt.Geom_UndefinedValue.CreateDowncasted((global::Geom_UndefinedValue*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abva()))
            {
                // The three TopoDS shape errors are tested in the order frozen, locked,
                // incompatible.
                return global::TELVIBEX.Occt.TopoDS_FrozenShape.CreateDowncasted((global::TopoDS_FrozenShape*)instance);
            }
            // An instance that would pass both abva and abux still gets the frozen-shape factory,
            // because abva is tested first.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abux()))
            {
                return global::TELVIBEX.Occt.TopoDS_LockedShape.CreateDowncasted((global::TopoDS_LockedShape*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abuu()))
            {
                return global::TELVIBEX.Occt.TopoDS_UnCompatibleShapes.CreateDowncasted((global::TopoDS_UnCompatibleShapes*)instance);
            }
            // The BRepExtrema and V3d tests come after all the TopoDS ones, so they only see
            // instances that failed every shape test.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.rdo()))
            {
                return global::TELVIBEX.Occt.BRepExtrema_UnCompatibleShape.CreateDowncasted((global::BRepExtrema_UnCompatibleShape*)instance);
            }
            // This is the last test. An instance that fails it as well falls through to the plain
            // wrapper below.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abur()))
            {
                return global::TELVIBEX.Occt.V3d_UnMapped.CreateDowncasted((global::V3d_UnMapped*)instance);
            }
            // No test matched, so the instance keeps the plain domain-error wrapper.
            return new global::TELVIBEX.Occt.Standard_DomainError(instance);
        }
    }
}
