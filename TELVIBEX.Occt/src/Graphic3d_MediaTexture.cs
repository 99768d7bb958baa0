/*
 * Wraps a native media texture, a Graphic3d_Texture2D subtype, and adds GenerateNewId, which
 * forwards this object's pointer to Module1.aoix.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    // From file: "Graphic3d_MediaTexture.hxx"
    public sealed partial class Graphic3d_MediaTexture : Graphic3d_Texture2D
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_MediaTexture(global::Graphic3d_MediaTexture* nativeInstance) : base((global::Graphic3d_Texture2D*)nativeInstance)
        {
        }

        public unsafe global::Graphic3d_MediaTexture* NativeInstance
        {
            get => (global::Graphic3d_MediaTexture*) _NativeInstance;
        }

        // From file: "Graphic3d_MediaTexture.hxx"
        // From method:  void GenerateNewId()
        public unsafe void GenerateNewId()
        {
            // The pointer is cast to Graphic3d_TextureRoot, the type aoix takes, so the call goes
            // through the entry point typed for that base.
            Module1.aoix((global::Graphic3d_TextureRoot*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps the pointer as this sealed type with no check of the native object's real type.
        /// </summary>
        public static unsafe new Graphic3d_MediaTexture CreateDowncasted(global::Graphic3d_MediaTexture* instance) => new Graphic3d_MediaTexture(instance);
    }
}
