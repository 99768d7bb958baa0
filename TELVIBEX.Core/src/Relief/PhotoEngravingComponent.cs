/*
 * Holds the serialized settings of a photo-engraving component: image source, dot pitch and mark
 * time, gray-level mapping, dot ordering and a cached preview. Each setter clamps the incoming
 * value to its range and returns early when nothing changes. It records undo state before
 * overwriting the field and raises a property-changed notification afterwards. The two preview
 * properties skip the undo step, so refreshing the cached preview leaves the undo history alone.
 */
using System;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Components;

namespace TELVIBEX.Core.Relief
{
    [SerializeType]
    public sealed class PhotoEngravingComponent : Component
    {
        private string? _SourcePath;
        private double _DotPitchMm = 0.12d;
        private double _DotDurationMs = 0.5d;
        private bool _InvertGray;
        private double _BlackPoint = 0.05d;
        private double _WhitePoint = 0.95d;
        private double _Gamma = 1d;
        private double _MinInkThreshold = 0.02d;
        private double _DensityGain = 1d;
        private int _DotOrderMode = 1; // 0=深到浅, 1=浅到深, 2=随机
        private int _DotSeed = 12345;
        private string? _PreviewTexturePath;
        private long _PreviewPointCount;

        [SerializeMember]
        public string? SourcePath { get => _SourcePath; set
        {
            // The comparison is ordinal, so setting the same path, or null over null, records
            // nothing.
            if (_SourcePath == value) return;
            SaveUndo(nameof(SourcePath));
            _SourcePath = value;
            RaisePropertyChanged(nameof(SourcePath));
        } }

        [SerializeMember]
        public double DotPitchMm { get => _DotPitchMm; set
        {
            // Pitch is limited to 0.03–1.0 mm, so 0.01 becomes 0.03. The comparison happens after
            // clamping, so a value that clamps to the current one triggers neither undo nor
            // notification.
            var v = Math.Clamp(value, 0.03, 1.0);
            if (Math.Abs(_DotPitchMm - v) < 1e-12) return;
            // SaveUndo runs while the old value is still in the field.
            SaveUndo(nameof(DotPitchMm));
            _DotPitchMm = v;
            RaisePropertyChanged(nameof(DotPitchMm));
        } }
        /// <summary>Mark time per point (ms).</summary>
        [SerializeMember]
        public double DotDurationMs { get => _DotDurationMs; set
        {
            // The mark time per dot is kept between 0.001 and 100 ms.
            var v = Math.Clamp(value, 0.001, 100d);
            if (Math.Abs(_DotDurationMs - v) < 1e-12) return;
            SaveUndo(nameof(DotDurationMs));
            _DotDurationMs = v;
            RaisePropertyChanged(nameof(DotDurationMs));
        } }
        [SerializeMember]
        public bool InvertGray { get => _InvertGray; set
        {
            if (_InvertGray == value) return;
            SaveUndo(nameof(InvertGray));
            _InvertGray = value;
            RaisePropertyChanged(nameof(InvertGray));
        } }
        [SerializeMember]
        public double BlackPoint { get => _BlackPoint; set
        {
            // BlackPoint takes 0–0.99 and WhitePoint takes 0.01–1.0, and each is clamped on its
            // own.
            var v = Math.Clamp(value, 0d, 0.99d);
            if (Math.Abs(_BlackPoint - v) < 1e-12) return;
            SaveUndo(nameof(BlackPoint));
            _BlackPoint = v;
            RaisePropertyChanged(nameof(BlackPoint));
        } }
        [SerializeMember]
        public double WhitePoint { get => _WhitePoint; set
        {
            var v = Math.Clamp(value, 0.01d, 1.0d);
            if (Math.Abs(_WhitePoint - v) < 1e-12) return;
            SaveUndo(nameof(WhitePoint));
            _WhitePoint = v;
            RaisePropertyChanged(nameof(WhitePoint));
        } }
        [SerializeMember]
        public double Gamma { get => _Gamma; set
        {
            // Gamma is limited to 0.1–5.
            var v = Math.Clamp(value, 0.1d, 5d);
            if (Math.Abs(_Gamma - v) < 1e-12) return;
            SaveUndo(nameof(Gamma));
            _Gamma = v;
            RaisePropertyChanged(nameof(Gamma));
        } }
        [SerializeMember]
        public double MinInkThreshold { get => _MinInkThreshold; set
        {
            var v = Math.Clamp(value, 0d, 1d);
            if (Math.Abs(_MinInkThreshold - v) < 1e-12) return;
            SaveUndo(nameof(MinInkThreshold));
            _MinInkThreshold = v;
            RaisePropertyChanged(nameof(MinInkThreshold));
        } }
        [SerializeMember]
        public double DensityGain { get => _DensityGain; set
        {
            // A gain of 0 is allowed, with an upper bound of 4.
            var v = Math.Clamp(value, 0d, 4d);
            if (Math.Abs(_DensityGain - v) < 1e-12) return;
            SaveUndo(nameof(DensityGain));
            _DensityGain = v;
            RaisePropertyChanged(nameof(DensityGain));
        } }
        [SerializeMember]
        public int DotOrderMode { get => _DotOrderMode; set
        {
            // An out-of-range mode snaps to the nearest end, so 7 becomes 2 and -1 becomes 0.
            var v = Math.Clamp(value, 0, 2);
            if (_DotOrderMode == v) return;
            SaveUndo(nameof(DotOrderMode));
            _DotOrderMode = v;
            RaisePropertyChanged(nameof(DotOrderMode));
        } }
        [SerializeMember]
        public int DotSeed { get => _DotSeed; set
        {
            // Any int is accepted as a seed.
            if (_DotSeed == value) return;
            SaveUndo(nameof(DotSeed));
            _DotSeed = value;
            RaisePropertyChanged(nameof(DotSeed));
        } }
        /// <summary>Optional mm-aligned PNG used for canvas preview.</summary>
        [SerializeMember]
        public string? PreviewTexturePath { get => _PreviewTexturePath; set
        {
            // This setter has no SaveUndo call, so preview cache updates bypass undo.
            if (_PreviewTexturePath == value) return;
            _PreviewTexturePath = value;
            RaisePropertyChanged(nameof(PreviewTexturePath));
        } }
        /// <summary>Point count matching the current PreviewTexturePath cache.</summary>
        [SerializeMember]
        public long PreviewPointCount { get => _PreviewPointCount; set
        {
            // A negative count is stored as 0.
            var v = Math.Max(0L, value);
            if (_PreviewPointCount == v) return;
            _PreviewPointCount = v;
            RaisePropertyChanged(nameof(PreviewPointCount));
        } }
    }
}
