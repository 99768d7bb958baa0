/*
 * Base wrapper for local-modification topology builders. Its parameterless constructor never
 * yields an object: it disposes the base and then throws NotImplementedException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt;

/// <summary>Root of operations which build topology by local modifications.</summary>
public class BRepFilletAPI_LocalOperation : BRepBuilderAPI_MakeShape
{
    public BRepFilletAPI_LocalOperation() : base(CommandNativeBase.InitMode.Uninitialized)
    {
        bool __deleteOnError = false;
        try
        {
            // The native type is abstract, so there is nothing to allocate here.
            throw new NotImplementedException("Native class is abstract");
        }
        finally
        {
            if (!__deleteOnError)
            {
                // __deleteOnError stays false, so this base disposal always runs before the
                // exception leaves the constructor.
                base.Dispose(true);
            }
        }
    }

    public unsafe global::BRepFilletAPI_LocalOperation* NativeInstance => (global::BRepFilletAPI_LocalOperation*)_NativeInstance;
}
