using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Dump options
    /// </summary>
    public sealed unsafe class V3d_ImageDumpOptions : NativeImageDumpBase
    {
        /// <summary>
        /// Borrows the options block: disposing this wrapper never frees it.
        /// </summary>
        public V3d_ImageDumpOptions(global::V3d_ImageDumpOptions* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public V3d_ImageDumpOptions(global::V3d_ImageDumpOptions* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::V3d_ImageDumpOptions* NativeInstance
        {
            get { return _NativeInstance; }
        }

        /// <summary>
        /// Image width
        /// </summary>
        public int Width
        {
            get
            {
                // Width is the first int of the native block, at offset 0. Height follows at
                // offset 4.
                return *(int*)NativeInstance;
            }

            set
            {
                *(int*)NativeInstance = value;
            }
        }

        /// <summary>
        /// Image height
        /// </summary>
        public int Height
        {
            get
            {
                return *(int*)((byte*)NativeInstance + 4);
            }

            set
            {
                *(int*)((byte*)NativeInstance + 4) = value;
            }
        }

        /// <summary>
        /// Buffer type to generate
        /// </summary>
        public Graphic3d_BufferType BufferType
        {
            get
            {
                // Stored as an int and cast to the enum without a range check, so unknown values
                // pass through unchanged.
                return (Graphic3d_BufferType)(*(int*)((byte*)NativeInstance + 8));
            }

            set
            {
                *(int*)((byte*)NativeInstance + 8) = (int)value;
            }
        }

        /// <summary>
        /// Type of stereoscopic dump
        /// </summary>
        public V3d_StereoDumpOptions StereoOptions
        {
            get
            {
                // Also an int cast to the enum with no range check; it sits at offset 12.
                return (V3d_StereoDumpOptions)(*(int*)((byte*)NativeInstance + 12));
            }

            set
            {
                *(int*)((byte*)NativeInstance + 12) = (int)value;
            }
        }

        /// <summary>
        /// Tile size to use when rendering in tile mode
        /// </summary>
        public int TileSize
        {
            get
            {
                // Tile size is an int at offset 16, written and read as is.
                return *(int*)((byte*)NativeInstance + 16);
            }

            set
            {
                *(int*)((byte*)NativeInstance + 16) = value;
            }
        }

        /// <summary>
        /// Compute camera projection to match output image aspect ratio
        /// </summary>
        public bool ToAdjustAspect
        {
            get
            {
                // Any nonzero byte at offset 20 reads as true. The setter stores 1 or 0.
                return *((byte*)NativeInstance + 20) != 0;
            }

            set
            {
                *((byte*)NativeInstance + 20) = (byte)(value ? 1 : 0);
            }
        }

        /// <summary>
        /// Z-layer to redefine as a background, and visualize the rest above it
        /// </summary>
        public int TargetZLayerId
        {
            get
            {
                // Layer id at offset 24 is copied as a raw int; it is not checked against existing
                // layers here.
                return *(int*)((byte*)NativeInstance + 24);
            }

            set
            {
                *(int*)((byte*)NativeInstance + 24) = value;
            }
        }

        /// <summary>
        /// Disable Z-layers and render everything within single layer
        /// </summary>
        public bool IsSingleLayer
        {
            get
            {
                // Byte at offset 28 is the last field read from the 36-byte block.
                return *((byte*)NativeInstance + 28) != 0;
            }

            set
            {
                *((byte*)NativeInstance + 28) = (byte)(value ? 1 : 0);
            }
        }
    }
}
