/*
 * Exposes the settings of one image body to a bound panel, routing each value to the body's
 * photo-engraving component when it has one and to its image shape otherwise. Any change on either
 * object is re-raised as a change of every property. Each setter checks its range and does nothing
 * when the value is unchanged. Otherwise it goes through Edit, which requires the body to still be
 * the only selection in the current document, then writes, commits undo, marks the document
 * unsaved and redraws.
 */
using System;
using TELVIBEX.Common;
using System.ComponentModel;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;
using static System.Math;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>Live UI binding to one Body. It refuses work when the scene selection has changed.</summary>
public sealed class CrystalImageParameterEditor : INotifyPropertyChanged, IDisposable
{
    private readonly ImageGeneratedShape _image;
    private readonly PhotoEngravingComponent? _photo;
    private bool _disposed;

    public Body Body { get; }
    public bool IsDensityPhoto => _photo != null;
    public bool IsRasterImage => _photo == null;
    /// <summary>
    /// True only while not disposed and the body still carries the same shape instance and the same
    /// photo component, or still none, as when this editor was built.
    /// </summary>
    public bool Matches(Body? body) => !_disposed && ReferenceEquals(Body, body) &&
        ReferenceEquals(_image, body?.Shape) && ReferenceEquals(_photo, body?.FindComponent<PhotoEngravingComponent>());
    public string Name => Body.Name;
    public event PropertyChangedEventHandler? PropertyChanged;

    public CrystalImageParameterEditor(Body body)
    {
        Body = body ?? throw new ArgumentNullException(nameof(body));
        _image = body.Shape as ImageGeneratedShape ?? throw new ArgumentException("Select an image.", nameof(body));
        _photo = body.FindComponent<PhotoEngravingComponent>();
        _image.PropertyChanged += Changed;
        if (_photo != null)
            _photo.PropertyChanged += Changed;
    }

    /// <summary>
    /// A null property name tells a bound view to reread every property, since one change to the
    /// shape or component can alter several values shown here.
    /// </summary>
    private void Changed(object? sender, PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    private void Edit(Action action)
    {
        var context = InteractiveContext.Current;
        var selection = context?.WorkspaceController?.Selection?.SelectedEntities;
        // Every check runs before the action, so a rejected edit writes nothing; without a context
        // the selection is null and the count test throws.
        if (_disposed || !ReferenceEquals(Body.OwnerDocument, context?.Document) || !Matches(Body) || selection?.Count != 1 || !ReferenceEquals(selection[0], Body))
            throw new InvalidOperationException("The selected image changed. Select the image again.");
        action();
        context!.UndoHandler?.Commit();
        context.Document!.MarkAsUnsaved();
        context.WorkspaceController?.Invalidate();
    }

    /// <summary>
    /// Rejects NaN and infinities as well as values outside the closed range; integer settings pass
    /// through here as doubles.
    /// </summary>
    private static double Number(double value, double min, double max)
    {
        if (!double.IsFinite(value) || value < min || value > max)
            throw new ArgumentOutOfRangeException(nameof(value), $"{min} – {max}");
        return value;
    }

    public double PitchX
    {
        // Pitch in millimetres is 25.4 divided by dots per inch, so a raster at 254 dpi gives 0.1
        // mm; a photo has one pitch for both axes.
        get => _photo?.DotPitchMm ?? 25.4 / (_image.FixedDpi ? _image.FixedDpiX : _image.Dpi);
        // The 25.4/value check rejects values so small that the quotient overflows, such as
        // double.Epsilon. For a raster the current Y resolution is written back first, because
        // turning FixedDpi on makes PitchY read FixedDpiY, which may hold an older value.
        set { Number(value, _photo == null ? double.Epsilon : 0.03, _photo == null ? 25.4 : 1); if (!double.IsFinite(25.4 / value)) throw new ArgumentOutOfRangeException(nameof(value)); if (Abs(value - PitchX) >= 1e-12) Edit(() => { if (_photo != null) _photo.DotPitchMm = value; else { var y = 25.4 / PitchY; _image.FixedDpiY = y; _image.FixedDpiX = 25.4 / value; _image.FixedDpi = true; } }); }
    }

    public double PitchY
    {
        get => _photo?.DotPitchMm ?? 25.4 / (_image.FixedDpi ? _image.FixedDpiY : _image.Dpi);
        // A photo has a single pitch, so a Y edit goes to PitchX and takes its 0.03 – 1 mm range.
        set { if (_photo != null) PitchX = value; else { Number(value, double.Epsilon, 25.4); if (!double.IsFinite(25.4 / value)) throw new ArgumentOutOfRangeException(nameof(value)); if (Abs(value - PitchY) >= 1e-12) Edit(() => { var x = 25.4 / PitchX; _image.FixedDpiX = x; _image.FixedDpiY = 25.4 / value; _image.FixedDpi = true; }); } }
    }

    public double Duration
    {
        get => _photo?.DotDurationMs ?? _image.DotDuration;
        // Photo durations must lie in 0.001 – 100; raster durations accept any finite value from
        // 0.
        set { Number(value, _photo == null ? 0 : 0.001, _photo == null ? double.MaxValue : 100); if (Abs(value - Duration) >= 1e-12) Edit(() => { if (_photo != null) _photo.DotDurationMs = value; else _image.DotDuration = value; }); }
    }
    public bool Invert
    {
        get => _photo?.InvertGray ?? _image.Invert;
        set { if (value != Invert) Edit(() => { if (_photo != null) _photo.InvertGray = value; else _image.Invert = value; }); }
    }

    public bool Dither { get => _image.UseDithering; set { if (value != Dither) Edit(() => _image.UseDithering = value); } }
    public int Threshold { get => _image.Threshold; set { Number(value, 0, 255); if (value != Threshold) Edit(() => _image.Threshold = value); } }
    public int ThresholdMode { get => (int)_image.ThreshMethod; set { Number(value, 0, 2); if (value != ThresholdMode) Edit(() => _image.ThreshMethod = (ThresholdMethod)value); } }
    /// <summary>
    /// Keeps black at least 0.001 below white and no higher than 0.99: with WhitePoint 0.5,
    /// BlackPoint may go up to 0.499.
    /// </summary>
    public double BlackPoint { get => _photo?.BlackPoint ?? 0; set { Number(value, 0, Min(0.99, WhitePoint - 0.001)); if (value != BlackPoint) Edit(() => _photo!.BlackPoint = value); } }
    public double WhitePoint { get => _photo?.WhitePoint ?? 1; set { Number(value, Max(0.01, BlackPoint + 0.001), 1); if (value != WhitePoint) Edit(() => _photo!.WhitePoint = value); } }
    public double Gamma { get => _photo?.Gamma ?? 1; set { Number(value, 0.1, 5); if (value != Gamma) Edit(() => _photo!.Gamma = value); } }
    public double Density { get => _photo?.DensityGain ?? 1; set { Number(value, 0, 4); if (value != Density) Edit(() => _photo!.DensityGain = value); } }
    public double MinInk { get => _photo?.MinInkThreshold ?? 0; set { Number(value, 0, 1); if (value != MinInk) Edit(() => _photo!.MinInkThreshold = value); } }
    public int DotOrder { get => _photo?.DotOrderMode ?? 0; set { Number(value, 0, 2); if (value != DotOrder) Edit(() => _photo!.DotOrderMode = value); } }

    public void Dispose()
    {
        // Repeated calls do nothing; after the first, Matches is false and every Edit throws.
        if (_disposed) return;
        _disposed = true;
        _image.PropertyChanged -= Changed;
        if (_photo != null)
            _photo.PropertyChanged -= Changed;
    }
}
