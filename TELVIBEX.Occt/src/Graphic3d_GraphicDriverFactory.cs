/*
 * Wraps a native graphic driver factory pointer; its one operation, UnregisterFactory, is static,
 * so it needs no instance and passes only the native string behind theName to Module1.aojj.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    // From file: "Graphic3d_GraphicDriverFactory.hxx"
    public class Graphic3d_GraphicDriverFactory : Standard_Transient
    {
        public unsafe Graphic3d_GraphicDriverFactory (global::Graphic3d_GraphicDriverFactory* nativeInstance):base((global::Standard_Transient*) nativeInstance)
        {
        }
        
        public unsafe global::Graphic3d_GraphicDriverFactory* NativeInstance
        {
            get => (global::Graphic3d_GraphicDriverFactory*) _NativeInstance;
        }

        // From file: "Graphic3d_GraphicDriverFactory.hxx"
        // From method:  void UnregisterFactory(const TCollection_AsciiString & theName)
        public static unsafe void UnregisterFactory(TCollection_AsciiString theName)
        {
            // Being static, the call has no wrapper of its own to keep alive afterwards.
            Module1.aojj((global::TCollection_AsciiString*) theName.NativeInstance);
        }

        /// <summary>
        /// Builds a plain wrapper of exactly this type around the given pointer, with no check of
        /// the native object's real type.
        /// </summary>
        public static unsafe new Graphic3d_GraphicDriverFactory CreateDowncasted(global::Graphic3d_GraphicDriverFactory* instance) => new Graphic3d_GraphicDriverFactory(instance);
    }
}
