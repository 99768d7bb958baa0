/*
 * Maps the fields of a native rendering-parameters object onto C# properties by fixed byte offsets
 * into the pointer held by RenderingParamsBase. Enum properties store the raw int and cast it
 * back, booleans are single bytes read as nonzero, and floats and ints are copied without checks.
 * Every offset and every enum numbering must therefore match the native layout; a wrong one
 * silently reads or writes a neighbouring field. None of the members checks that the pointer is
 * still set, and only ResolutionRatio calls GC.KeepAlive or computes a value. The nested enums
 * give the numbers stored in three of these fields.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    public sealed class Graphic3d_RenderingParams : RenderingParamsBase
    {
        /// <summary>
        /// The one-argument constructor borrows the pointer, so disposing this wrapper never
        /// releases the native parameters. Pass true to the two-argument form to hand over
        /// ownership.
        /// </summary>
        public unsafe Graphic3d_RenderingParams(global::Graphic3d_RenderingParams* nativeInstance) : base(nativeInstance, false)
        {}

        public unsafe Graphic3d_RenderingParams(global::Graphic3d_RenderingParams* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {}
        public unsafe global::Graphic3d_RenderingParams* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }

        /// <summary>
        /// Method is the int at byte 0. A cast to an enum is not validated, so an int with no
        /// matching Graphic3d_RenderingMode name comes back as an unnamed value instead of an
        /// error.
        /// </summary>
        public unsafe Graphic3d_RenderingMode Method
        {
            get
            {
                return (Graphic3d_RenderingMode)(*(int*)_NativeInstance);
            }

            set
            {
                *(int*)_NativeInstance = (int)value;
            }
        }

        /// <summary>
        /// ShadingModel at byte 4 and TransparencyMethod at byte 8 follow the same raw-int pattern
        /// as Method.
        /// </summary>
        public unsafe Graphic3d_TypeOfShadingModel ShadingModel
        {
            get
            {
                return (Graphic3d_TypeOfShadingModel)(*(int*)((nint)_NativeInstance + 4));
            }

            set
            {
                *(int*)((nint)_NativeInstance + 4) = (int)value;
            }
        }

        public unsafe Graphic3d_RenderTransparentMethod TransparencyMethod
        {
            get
            {
                return (Graphic3d_RenderTransparentMethod)(*(int*)((nint)_NativeInstance + 8));
            }

            set
            {
                *(int*)((nint)_NativeInstance + 8) = (int)value;
            }
        }

        /// <summary>
        /// The slot at byte 12 is an int exposed as uint. Reading a stored -1 yields 4294967295,
        /// and writing a value above int.MaxValue stores its bit pattern as a negative int, so the
        /// uint round-trips unchanged. ResolutionRatio reads the same slot.
        /// </summary>
        public unsafe uint Resolution
        {
            get
            {
                return (uint)(*(int*)((nint)_NativeInstance + 12));
            }

            set
            {
                *(int*)((nint)_NativeInstance + 12) = (int)value;
            }
        }

        /// <summary>
        /// LineFeather is a float at byte 20. Floats are copied bit for bit, so NaN or negative
        /// values pass through.
        /// </summary>
        public unsafe float LineFeather
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 20);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 20) = value;
            }
        }

        /// <summary>
        /// Bytes 24, 28, 32 and 36 hold the four PBR environment ints in declaration order, each
        /// stored as given with no range check.
        /// </summary>
        public unsafe int PbrEnvPow2Size
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 24);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 24) = value;
            }
        }

        public unsafe int PbrEnvSpecMapNbLevels
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 28);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 28) = value;
            }
        }

        public unsafe int PbrEnvBakingDiffNbSamples
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 32);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 32) = value;
            }
        }

        public unsafe int PbrEnvBakingSpecNbSamples
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 36);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 36) = value;
            }
        }

        /// <summary>
        /// PbrEnvBakingProbability is the float at byte 40, directly after the four PBR ints.
        /// </summary>
        public unsafe float PbrEnvBakingProbability
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 40);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 40) = value;
            }
        }

        /// <summary>
        /// OitDepthFactor (float, byte 44) and NbOitDepthPeelingLayers (int, byte 48) are adjacent,
        /// and both are stored unchecked.
        /// </summary>
        public unsafe float OitDepthFactor
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 44);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 44) = value;
            }
        }

        public unsafe int NbOitDepthPeelingLayers
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 48);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 48) = value;
            }
        }

        /// <summary>
        /// NbMsaaSamples is the int at byte 52, and zero or negative values are written as given.
        /// </summary>
        public unsafe int NbMsaaSamples
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 52);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 52) = value;
            }
        }

        /// <summary>
        /// RenderResolutionScale is the float at byte 56.
        /// </summary>
        public unsafe float RenderResolutionScale
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 56);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 56) = value;
            }
        }

        /// <summary>
        /// ShadowMapResolution (int, byte 60) and ShadowMapBias (float, byte 64) are the two
        /// shadow-map settings.
        /// </summary>
        public unsafe int ShadowMapResolution
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 60);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 60) = value;
            }
        }

        public unsafe float ShadowMapBias
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 64);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 64) = value;
            }
        }

        /// <summary>
        /// Bytes 68, 69 and 70 are three adjacent one-byte flags. A read treats any nonzero byte as
        /// true, and a write changes only that byte.
        /// </summary>
        public unsafe bool ToEnableDepthPrepass
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 68) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 68) = value;
            }
        }

        public unsafe bool ToEnableAlphaToCoverage
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 69) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 69) = value;
            }
        }

        public unsafe bool IsGlobalIlluminationEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 70) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 70) = value;
            }
        }

        /// <summary>
        /// SamplesPerPixel (byte 72) and RaytracingDepth (byte 76) are ints stored without checks.
        /// </summary>
        public unsafe int SamplesPerPixel
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 72);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 72) = value;
            }
        }

        public unsafe int RaytracingDepth
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 76);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 76) = value;
            }
        }

        /// <summary>
        /// Bytes 80 through 90 are eleven consecutive one-byte flags, from IsShadowEnabled to
        /// TwoSidedBsdfModels. Each is read as nonzero and written as a single byte.
        /// </summary>
        public unsafe bool IsShadowEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 80) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 80) = value;
            }
        }

        public unsafe bool IsReflectionEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 81) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 81) = value;
            }
        }

        public unsafe bool IsAntialiasingEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 82) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 82) = value;
            }
        }

        public unsafe bool IsTransparentShadowEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 83) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 83) = value;
            }
        }

        public unsafe bool UseEnvironmentMapBackground
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 84) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 84) = value;
            }
        }

        public unsafe bool ToIgnoreNormalMapInRayTracing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 85) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 85) = value;
            }
        }

        public unsafe bool CoherentPathTracingMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 86) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 86) = value;
            }
        }

        /// <summary>
        /// AdaptiveScreenSampling (byte 87) and AdaptiveScreenSamplingAtomic (byte 88) are separate
        /// bytes, so setting one leaves the other unchanged.
        /// </summary>
        public unsafe bool AdaptiveScreenSampling
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 87) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 87) = value;
            }
        }

        public unsafe bool AdaptiveScreenSamplingAtomic
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 88) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 88) = value;
            }
        }

        public unsafe bool ShowSamplingTiles
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 89) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 89) = value;
            }
        }

        public unsafe bool TwoSidedBsdfModels
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 90) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 90) = value;
            }
        }

        /// <summary>
        /// RadianceClampingValue is a float at byte 92, after the run of flags.
        /// </summary>
        public unsafe float RadianceClampingValue
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 92);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 92) = value;
            }
        }

        /// <summary>
        /// RebuildRayTracingShaders is a single flag at byte 96.
        /// </summary>
        public unsafe bool RebuildRayTracingShaders
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 96) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 96) = value;
            }
        }

        /// <summary>
        /// RayTracingTileSize (byte 100) and NbRayTracingTiles (byte 104) are plain ints with no
        /// check on write.
        /// </summary>
        public unsafe int RayTracingTileSize
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 100);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 100) = value;
            }
        }

        public unsafe int NbRayTracingTiles
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 104);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 104) = value;
            }
        }

        /// <summary>
        /// The two camera floats sit at bytes 108 and 112: aperture radius first, then focal plane
        /// distance.
        /// </summary>
        public unsafe float CameraApertureRadius
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 108);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 108) = value;
            }
        }

        public unsafe float CameraFocalPlaneDist
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 112);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 112) = value;
            }
        }

        /// <summary>
        /// FrustumCullingState stores the nested FrustumCulling enum as an int at byte 116, so Off,
        /// On and NoUpdate are written as 0, 1 and 2.
        /// </summary>
        public unsafe Graphic3d_RenderingParams.FrustumCulling FrustumCullingState
        {
            get
            {
                return (Graphic3d_RenderingParams.FrustumCulling)(*(int*)((nint)_NativeInstance + 116));
            }

            set
            {
                *(int*)((nint)_NativeInstance + 116) = (int)value;
            }
        }

        /// <summary>
        /// ToneMappingMethod is a raw int at byte 120. It is followed by the Exposure and
        /// WhitePoint floats at bytes 124 and 128.
        /// </summary>
        public unsafe Graphic3d_ToneMappingMethod ToneMappingMethod
        {
            get
            {
                return (Graphic3d_ToneMappingMethod)(*(int*)((nint)_NativeInstance + 120));
            }

            set
            {
                *(int*)((nint)_NativeInstance + 120) = (int)value;
            }
        }

        public unsafe float Exposure
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 124);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 124) = value;
            }
        }

        public unsafe float WhitePoint
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 128);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 128) = value;
            }
        }

        /// <summary>
        /// StereoMode (int, byte 132), HmdFov2d (float, byte 136) and AnaglyphFilter (int, byte
        /// 140) form the stereo group.
        /// </summary>
        public unsafe Graphic3d_StereoMode StereoMode
        {
            get
            {
                return (Graphic3d_StereoMode)(*(int*)((nint)_NativeInstance + 132));
            }

            set
            {
                *(int*)((nint)_NativeInstance + 132) = (int)value;
            }
        }

        public unsafe float HmdFov2d
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 136);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 136) = value;
            }
        }

        /// <summary>
        /// AnaglyphFilter uses the nested Anaglyph enum; for example, RedCyan_Optimized is stored
        /// as 1.
        /// </summary>
        public unsafe Graphic3d_RenderingParams.Anaglyph AnaglyphFilter
        {
            get
            {
                return (Graphic3d_RenderingParams.Anaglyph)(*(int*)((nint)_NativeInstance + 140));
            }

            set
            {
                *(int*)((nint)_NativeInstance + 140) = (int)value;
            }
        }

        /// <summary>
        /// The stereo flags continue at bytes 272, 273 and 274. No member of this class reaches
        /// offsets 144 to 271.
        /// </summary>
        public unsafe bool ToReverseStereo
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 272) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 272) = value;
            }
        }

        public unsafe bool ToSmoothInterlacing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 273) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 273) = value;
            }
        }

        public unsafe bool ToMirrorComposer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 274) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 274) = value;
            }
        }

        /// <summary>
        /// Bytes 296 to 308 hold the statistics settings: a float interval, two ints, then a float
        /// maximum chart time.
        /// </summary>
        public unsafe float StatsUpdateInterval
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 296);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 296) = value;
            }
        }

        public unsafe int StatsTextHeight
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 300);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 300) = value;
            }
        }

        public unsafe int StatsNbFrames
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 304);
            }

            set
            {
                *(int*)((nint)_NativeInstance + 304) = value;
            }
        }

        public unsafe float StatsMaxChartTime
        {
            get
            {
                return *(float*)((nint)_NativeInstance + 308);
            }

            set
            {
                *(float*)((nint)_NativeInstance + 308) = value;
            }
        }

        /// <summary>
        /// CollectedStats stores a PerfCounters bit mask as an int at byte 312. Flags are combined
        /// with a bitwise OR; for example, FrameRate | Triangles stores 0x41.
        /// </summary>
        public unsafe Graphic3d_RenderingParams.PerfCounters CollectedStats
        {
            get
            {
                return (Graphic3d_RenderingParams.PerfCounters)(*(int*)((nint)_NativeInstance + 312));
            }

            set
            {
                *(int*)((nint)_NativeInstance + 312) = (int)value;
            }
        }

        /// <summary>
        /// ToShowStats is the one-byte flag at byte 316, the last offset this class touches.
        /// </summary>
        public unsafe bool ToShowStats
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return *(byte*)((nint)_NativeInstance + 316) != 0;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)_NativeInstance + 316) = value;
            }
        }

        /// <summary>
        /// Reads the int at byte 12, the Resolution slot, as unsigned and divides it by 72. A
        /// stored 144 gives 2.0, 96 gives about 1.333, and 0 gives 0.
        /// </summary>
        public unsafe float ResolutionRatio()
        {
            var result = (float)((double)(uint)(*(int*)((nint)_NativeInstance + 12))) / 72;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// These values are stored unchanged in the int at byte 140, so renumbering them would
        /// change which filter the native side sees.
        /// </summary>
        public enum Anaglyph
        {
            RedCyan_Simple = 0,
            RedCyan_Optimized = 1,
            YellowBlue_Simple = 2,
            YellowBlue_Optimized = 3,
            GreenMagenta_Simple = 4,
            UserDefined = 5,
        }

        /// <summary>
        /// Stored as the raw int at byte 116, so these numbers must match the native values.
        /// </summary>
        public enum FrustumCulling
        {
            Off = 0,
            On = 1,
            NoUpdate = 2,
        }

        /// <summary>
        /// Bit flags stored in CollectedStats. Each single counter owns one bit, from 0x1 up to
        /// 0x1000.
        /// </summary>
        public enum PerfCounters
        {
            NONE = 0x0,
            FrameRate = 0x1,
            CPU = 0x2,
            Layers = 0x4,
            Structures = 0x8,
            Groups = 0x10,
            GroupArrays = 0x20,
            Triangles = 0x40,
            Points = 0x80,
            Lines = 0x100,
            EstimMem = 0x200,
            FrameTime = 0x400,
            FrameTimeMax = 0x800,
            SkipImmediate = 0x1000,
            /// <summary>
            /// Basic is 0xf, the first four bits: FrameRate, CPU, Layers and Structures.
            /// </summary>
            Basic = 0xf,
            /// <summary>
            /// Extended is 0x3ff, the ten bits from FrameRate through EstimMem.
            /// </summary>
            Extended = 0x3ff,
            /// <summary>
            /// All is 0xfff, every counter bit through FrameTimeMax. SkipImmediate at 0x1000 lies
            /// outside it and must be ORed in separately.
            /// </summary>
            All = 0xfff,
        }
    }
}
