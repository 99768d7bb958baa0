/*
 * Wraps a native mutex-provider pointer, passed with false so releasing the wrapper leaves it
 * undeleted. Three operations are forwarded to Module1 routines, and the wrapper is kept alive
 * across each call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public sealed class TopTools_MutexForShapeProvider : NativeMutexBase
    {
        public unsafe TopTools_MutexForShapeProvider(global::TopTools_MutexForShapeProvider* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe new global::TopTools_MutexForShapeProvider* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// theShape must not be null, because its NativeInstance is read; theType is cast to the
        /// native enum with its value unchanged.
        /// </summary>
        public unsafe void CreateMutexesForSubShapes(TopoDS_Shape theShape, TopAbs_ShapeEnum theType)
        {
            Module1.arqt(_NativeInstance, theShape.NativeInstance, (global::TopAbs_ShapeEnum)theType);
            GC.KeepAlive(this);
        }

        public unsafe void CreateMutexForShape(TopoDS_Shape theShape)
        {
            Module1.arqs(_NativeInstance, theShape.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void RemoveAllMutexes()
        {
            Module1.arqr(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
