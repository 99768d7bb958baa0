/*
 * Shows a prebuilt preview frame and handles mouse input for it. Left-drag outside LayerXY changes
 * yaw and pitch but does not redraw; it raises RotationChanged so the owner can rebuild a frame
 * from Yaw and Pitch and call Present. Other drags pan and the wheel zooms; both only change the
 * render transform, which fits the frame's bounds to the element.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Exchange.Tpm;

namespace TELVIBEX.Interaction.Dialogs.Tpm;

public sealed class TpmPreviewViewport : FrameworkElement
{
    private double _zoom = 1, _yaw = -.8, _pitch = .48;
    private Point _last;
    private Vector _pan;
    public TpmPreviewFrame? Frame { get; private set; }
    public TpmViewMode Mode { get; set; }
    public double Yaw => _yaw;
    public double Pitch => _pitch;
    public event Action? RotationChanged;
    public TpmPreviewViewport()
    {
        ClipToBounds = true; Focusable = true;
        MouseDown += (_, e) => { _last = e.GetPosition(this); CaptureMouse(); Focus(); e.Handled = true; };
        MouseUp += (_, e) => { ReleaseMouseCapture(); e.Handled = true; };
        MouseMove += (_, e) =>
        {
            if (!IsMouseCaptured) return;
            var point = e.GetPosition(this); var delta = point - _last; _last = point;
            // Left drag rotates 0.008 rad per pixel, pitch held within ±1.5 rad; any other drag,
            // or any drag in LayerXY, pans by the pixel delta.
            if (e.LeftButton == MouseButtonState.Pressed && Mode != TpmViewMode.LayerXY)
            { _yaw += delta.X * .008; _pitch = Math.Clamp(_pitch + delta.Y * .008, -1.5, 1.5); RotationChanged?.Invoke(); }
            else { _pan += delta; InvalidateVisual(); }
            e.Handled = true;
        };
        MouseWheel += (_, e) =>
        {
            // One 120-delta wheel notch multiplies zoom by 1.15, clamped to 0.02 to 500.
            _zoom = Math.Clamp(_zoom * Math.Pow(1.15, e.Delta / 120.0), 0.02, 500);
            InvalidateVisual(); e.Handled = true;
        };
        SizeChanged += (_, _) => InvalidateVisual();
    }
    public void Present(TpmPreviewFrame frame) { Frame = frame; InvalidateVisual(); }
    public void Clear() { Frame = null; InvalidateVisual(); }
    public void Fit() { _pan = default; _zoom = 1; InvalidateVisual(); }
    public void ResetRotation() { _yaw = -.8; _pitch = .48; Fit(); }
    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        context.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x13, 0x1B, 0x26)), null, new Rect(RenderSize));
        if (Frame is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        var b = Frame.Bounds;
        // Fits bounds inside a 24-pixel margin per side: bounds 200×100 in an 848×448 element give
        // min(800/200, 400/100) = 4, then times zoom.
        double scale = Math.Max(1e-6, Math.Min(Math.Max(1, ActualWidth - 48) / b.Width,
            Math.Max(1, ActualHeight - 48) / b.Height) * _zoom);
        // Negative y scale flips projected up to screen up, and the offsets put the bounds' center
        // at the element's center plus pan.
        var matrix = new Matrix(scale, 0, 0, -scale,
            ActualWidth / 2 + _pan.X - (b.Left + b.Width / 2) * scale,
            ActualHeight / 2 + _pan.Y + (b.Top + b.Height / 2) * scale);
        context.PushTransform(new MatrixTransform(matrix));
        context.DrawDrawing(Frame.Drawing);
        context.Pop();
    }
}
