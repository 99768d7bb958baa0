/*
 * Draws a marking range in the active 3D view: a translucent square plane of the field size
 * centred on the origin, X and Y rulers along its axes, an optional Z ruler, ball markers at the
 * origin and at calibrated height limits, and number labels at major ticks. SetRange is the entry
 * point; it snapshots camera and window state, then either returns, only re-places labels, or
 * calls Remove and rebuilds everything. A rebuild stores its cache keys only after IsComplete
 * confirms the graphics are displayed; otherwise the finally block removes the partial result.
 * Native SEH and disposed-object exceptions end in Remove, so a lost render window leaves nothing
 * half-drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;

namespace TELVIBEX.Interaction.Visual;

internal sealed partial class MarkingRangeVisual
{
    private readonly WorkspaceController _owner;
    private readonly SurfaceBoxOutline _xyRulers;
    private readonly SurfaceBoxOutline _zRuler;
    private readonly List<MarkingRangeLabel> _labels = [];
    /// <summary>
    /// Context the current graphics were displayed in, kept so Remove releases them against that
    /// context rather than whatever the owner holds later.
    /// </summary>
    private AIS_InteractiveContext _graphicsContext;
    private AISX_Plane _planeFill;
    private AIS_Point _zeroMarker;
    private AIS_Point _minimumZMarker;
    private AIS_Point _maximumZMarker;
    /// <summary>
    /// Together with _language, _dpiScale and _steps these are cache keys, set only when a rebuild
    /// completes and cleared by Remove so the next SetRange rebuilds.
    /// </summary>
    private NormalThreeDMarkingRange _range;
    private string _language;
    private double _dpiScale;
    /// <summary>
    /// Label count right after a build; IsComplete treats zero or a different current count as
    /// incomplete.
    /// </summary>
    private int _expectedLabels;
    /// <summary>
    /// View identity, camera state counters, window size and view-cube bounds; when equal and
    /// geometry is unchanged, SetRange does no work.
    /// </summary>
    private (ViewportController View, ulong ProjectionState, ulong WorldViewState,
        int WindowWidth, int WindowHeight, Rect CubeBounds) _placedView;
    /// <summary>
    /// Step choice depends on on-screen ruler length, so zooming can change these and force a full
    /// rebuild.
    /// </summary>
    private (MarkingRangeRulerLayout.Steps XMajor, MarkingRangeRulerLayout.Steps YMajor,
        MarkingRangeRulerLayout.Steps ZMajor) _steps;

    internal MarkingRangeVisual(WorkspaceController owner)
    {
        _owner = owner;
        _xyRulers = new SurfaceBoxOutline(owner);
        _zRuler = new SurfaceBoxOutline(owner);
    }

    internal void SetRange(NormalThreeDMarkingRange range)
    {
        var view = _owner.ActiveViewControlller;
        // Without a render window or context it returns and leaves any existing graphics as they
        // are.
        if (view?.HasRenderWindow != true || _owner.AisContext is null) return;
        // Both cultures form the key because numbers are formatted with CurrentCulture; a culture
        // change forces a rebuild.
        var language = CultureInfo.CurrentCulture.Name + "|" + CultureInfo.CurrentUICulture.Name;
        var placedView = _placedView;
        try
        {
            var camera = view.V3dView.Camera();
            using var window = view.V3dView.Window();
            int windowWidth = 0, windowHeight = 0;
            window.Size(ref windowWidth, ref windowHeight);
            placedView = (view, camera.ProjectionState(), camera.WorldViewState(),
                windowWidth, windowHeight, view.ViewCubeScreenBounds);
        }
        catch (SEHException)
        {
            Remove();
            return;
        }
        catch (ObjectDisposedException)
        {
            Remove();
            return;
        }
        // IsComplete is part of the check so graphics the context dropped are rebuilt even when
        // all inputs match.
        var geometryUnchanged = _range == range && _language == language
            && _dpiScale == view.DpiScale && IsComplete(range);
        if (geometryUnchanged && _placedView == placedView) return;
        // Example: a 100 mm field gives half = 50, so the X and Y rulers run from -50 to 50.
        var half = range.FieldMm / 2d;
        // ChooseSteps gets the ruler's on-screen length in device-independent pixels, so tick
        // density follows zoom.
        var xMajor = MarkingRangeRulerLayout.ChooseSteps(-half, half,
            ProjectedLength(view, new Pnt(-half, 0d, 0d), new Pnt(half, 0d, 0d)));
        var yMajor = MarkingRangeRulerLayout.ChooseSteps(-half, half,
            ProjectedLength(view, new Pnt(0d, -half, 0d), new Pnt(0d, half, 0d)));
        var (zMinimum, zMaximum) = GetRulerZSpan(range);
        var heightLimit = range.Status == NormalThreeDMarkingRangeStatus.CalibratedHeight;
        // A zero span means no Z ruler, so its steps stay default.
        var zMajor = (zMinimum == 0d && zMaximum == 0d)
            ? default(MarkingRangeRulerLayout.Steps)
            : MarkingRangeRulerLayout.ChooseSteps(zMinimum, zMaximum,
                ProjectedLength(view, new Pnt(0d, 0d, zMinimum), new Pnt(0d, 0d, zMaximum)));
        var steps = (xMajor, yMajor, zMajor);
        // Same geometry and steps with a moved camera only re-places labels; the snapshot is
        // stored only if that succeeds.
        if (geometryUnchanged && _steps == steps)
        {
            try
            {
                UpdateLabelPlacement(view, range);
                _placedView = placedView;
            }
            catch (SEHException) { Remove(); }
            catch (ObjectDisposedException) { Remove(); }
            return;
        }

        Remove();
        var completed = false;
        try
        {
            _graphicsContext = _owner.AisContext;
            DisplayPlane(range.FieldMm);
            // Example: a 100 mm field gives a 1.2 mm offset between axes and labels.
            var labelOffset = range.FieldMm * 0.012;
            // The origin label uses axis '\0', so the switch in UpdateLabelPlacement falls to its
            // default and always shows it.
            AddLabel("0", Pnt.Origin, new Pnt(labelOffset, labelOffset, 0d),
                '\0', Pnt.Origin);
            // Both axis lines and all X and Y tick segments are collected here and drawn as one
            // outline.
            var xyLines = new List<(Pnt, Pnt)>
            {
                (new Pnt(-half, 0d, 0d), new Pnt(half, 0d, 0d)),
                (new Pnt(0d, -half, 0d), new Pnt(0d, half, 0d))
            };
            AddRuler(xyLines, -half, half, xMajor, 'X', range.FieldMm,
                value => new Pnt(value, 0d, 0d),
                (value, length) => new Pnt(value, length, 0d),
                value => new Pnt(value, -labelOffset, 0d));
            AddRuler(xyLines, -half, half, yMajor, 'Y', range.FieldMm,
                value => new Pnt(0d, value, 0d),
                (value, length) => new Pnt(length, value, 0d),
                value => new Pnt(-labelOffset, value, 0d));
            _xyRulers.SetSegments(xyLines, FieldColor);
            // The Z ruler exists only for a nonzero span.
            if (zMinimum != 0d || zMaximum != 0d)
            {
                var zLines = new List<(Pnt, Pnt)>
                {
                    (new Pnt(0d, 0d, Math.Min(0d, zMinimum)),
                        new Pnt(0d, 0d, Math.Max(0d, zMaximum)))
                };
                // Z ticks extend toward -X, and endpoint labels appear only when the height is
                // calibrated.
                AddRuler(zLines, zMinimum, zMaximum, zMajor, 'Z', range.FieldMm,
                    value => new Pnt(0d, 0d, value),
                    (value, length) => new Pnt(-length, 0d, value),
                    value => new Pnt(labelOffset, 0d, value), labelZEndpoints: heightLimit);
                _zRuler.SetSegments(zLines, FocusColor);
            }
            DisplayMarker(ref _zeroMarker, Pnt.Origin);
            if (heightLimit)
            {
                // The minimum marker is skipped at zero, where the origin marker already sits, and
                // the maximum one when it would duplicate the minimum.
                if (zMinimum != 0d) DisplayMarker(ref _minimumZMarker, new Pnt(0d, 0d, zMinimum));
                if (zMaximum != 0d && zMaximum != zMinimum)
                    DisplayMarker(ref _maximumZMarker, new Pnt(0d, 0d, zMaximum));
            }
            _expectedLabels = _labels.Count;
            UpdateLabelPlacement(view, range);
            // An incomplete build returns with cleared keys; the finally block removes it and the
            // next call retries.
            if (!IsComplete(range)) return;
            _range = range;
            _language = language;
            _dpiScale = view.DpiScale;
            _steps = steps;
            _placedView = placedView;
            completed = true;
        }
        catch (SEHException) { }
        catch (ObjectDisposedException) { }
        finally { if (!completed) Remove(); }
    }

    private void DisplayPlane(double field)
    {
        // Polygon offsets push the fill back in depth so rulers lying on the plane are not hidden
        // by it; deactivating it keeps it out of selection.
        _planeFill = new AISX_Plane();
        _planeFill.SetPlane(Pln.XOY);
        _planeFill.SetSize(field, field);
        _planeFill.SetColor(PlaneColor.ToQuantityColor(), false);
        _planeFill.SetTransparency(0.72);
        using var drawer = _planeFill.Attributes();
        drawer.SetFaceBoundaryDraw(false);
        using var shading = drawer.ShadingAspect();
        using var aspect = shading.Aspect();
        aspect.SetFaceCulling(Graphic3d_TypeOfBackfacingModel.Graphic3d_TypeOfBackfacingModel_DoubleSided);
        aspect.SetPolygonOffsets((int)Aspect_PolygonOffsetMode.Aspect_POM_Fill, 1f, 1f);
        _graphicsContext.Display(_planeFill, 0, -1, false);
        _graphicsContext.Deactivate(_planeFill);
    }

    private void DisplayMarker(ref AIS_Point marker, Pnt position)
    {
        // The ref parameter writes the marker field directly, so Remove and IsComplete see it; the
        // topmost Z layer keeps it visible over the plane.
        using var geometry = new Geom_CartesianPoint(position);
        marker = new AIS_Point(geometry);
        using var drawer = marker.Attributes();
        using var aspect = new Prs3d_PointAspect(
            Aspect_TypeOfMarker.Aspect_TOM_BALL, FocusColor.ToQuantityColor(), 1.7);
        drawer.SetPointAspect(aspect);
        marker.SetZLayer((int)Graphic3d_ZLayerId.Graphic3d_ZLayerId_Topmost);
        _graphicsContext.Display(marker, 0, -1, false);
        _graphicsContext.Deactivate(marker);
    }

    private static (double Minimum, double Maximum) GetRulerZSpan(NormalThreeDMarkingRange range)
    {
        // A relief preview without calibrated height gets a symmetric span of a quarter field: 100
        // mm gives -25 to 25. Otherwise missing limits become 0, and both missing means no Z
        // ruler.
        if (range.ShowForRelief
            && range.Status != NormalThreeDMarkingRangeStatus.CalibratedHeight)
        {
            var annotation = range.FieldMm / 4d;
            return (-annotation, annotation);
        }
        return (range.MinimumZ ?? 0d, range.MaximumZ ?? 0d);
    }

    private bool IsComplete(NormalThreeDMarkingRange range)
    {
        if (!IsDisplayed(_planeFill) || !IsDisplayed(_xyRulers.AisObject)
            || !IsDisplayed(_zeroMarker) || _expectedLabels == 0
            || _labels.Count != _expectedLabels) return false;
        var (zMinimum, zMaximum) = GetRulerZSpan(range);
        if ((zMinimum != 0d || zMaximum != 0d)
            && !IsDisplayed(_zRuler.AisObject)) return false;
        // Height markers are optional, so only markers that were created must be displayed.
        if (_minimumZMarker is not null && !IsDisplayed(_minimumZMarker)) return false;
        if (_maximumZMarker is not null && !IsDisplayed(_maximumZMarker)) return false;
        return _labels.All(label => IsDisplayed(label.AisObject));
    }

    private bool IsDisplayed(AIS_InteractiveObject obj)
    {
        try
        {
            // Any native or disposal failure counts as not displayed, which makes IsComplete
            // false.
            return obj is not null && !obj.IsDisposed()
                && _owner.AisContext is { } context && !context.IsDisposed()
                && context.IsDisplayed(obj);
        }
        catch (SEHException) { return false; }
        catch (ObjectDisposedException) { return false; }
    }

    private static string Number(double number, string format)
        => number.ToString(format, CultureInfo.CurrentCulture);

    private static double ProjectedLength(ViewportController view, Pnt a, Pnt b)
    {
        // Returns 0 when either point cannot be projected. Dividing by the DPI scale (at least 1)
        // turns 300 device pixels at scale 1.5 into 200.
        if (!view.PointToScreen(a, out var ax, out var ay)
            || !view.PointToScreen(b, out var bx, out var by)) return 0d;
        var dx = (double)bx - ax;
        var dy = (double)by - ay;
        return Math.Sqrt(dx * dx + dy * dy) / Math.Max(1d, view.DpiScale);
    }

    private void AddRuler(List<(Pnt, Pnt)> lines,
        double min, double max, MarkingRangeRulerLayout.Steps steps,
        char axis, double field, Func<double, Pnt> anchor,
        Func<double, double, Pnt> inward, Func<double, Pnt> outward,
        bool labelZEndpoints = false)
    {
        var ticks = MarkingRangeRulerLayout.Create(min, max, steps);
        foreach (var tick in ticks)
        {
            // Zero is skipped because the origin label and marker already mark it.
            if (tick.Value == 0d) continue;
            // Example: a 100 mm field gives 1.8 mm major and 0.9 mm minor ticks.
            var length = field * (tick.IsMajor ? 0.018d : 0.009d);
            lines.Add((anchor(tick.Value), inward(tick.Value, length)));
        }
        // Zero is never labelled and Z endpoints only on request. Ordering puts the maximum first
        // and other endpoints next, so the capped set of nine keeps the axis-name label.
        var majorTicks = ticks.Where(t => t.IsMajor && t.Value != 0d
                && (axis != 'Z' || !t.IsEndpoint || labelZEndpoints))
            .OrderBy(t => t.Value == max ? 0 : t.IsEndpoint ? 1 : 2)
            .Take(9).ToArray();
        // One format is chosen from all labelled values so they share the same decimals.
        var format = MarkingRangeNumberFormat.SelectFormat(
            majorTicks.Select(t => t.Value));
        foreach (var tick in majorTicks)
        {
            var isHeightLimit = axis == 'Z' && tick.IsEndpoint;
            var text = Number(tick.Value, format);
            // The height-limit check comes first, so a labelled Z maximum reads "5 mm" rather than
            // carrying the axis name; other maxima read like "X+ 50 mm", or "X 50 mm" when min
            // equals max.
            if (isHeightLimit) text += " mm";
            else if (tick.Value == max)
                text = axis + (min == max ? " " : "+ ") + text + " mm";
            var position = anchor(tick.Value);
            // The tangent point lies one field length along the axis from the tick; Z uses the
            // larger of field and span.
            var tangent = axis switch
            {
                'X' => new Pnt(position.X + field, position.Y, position.Z),
                'Y' => new Pnt(position.X, position.Y + field, position.Z),
                _ => new Pnt(position.X, position.Y,
                    position.Z + Math.Max(field, max - min))
            };
            AddLabel(text, position, outward(tick.Value), axis, tangent, isHeightLimit);
        }
    }

    private void AddLabel(string text, Pnt position, Pnt outward,
        char axis, Pnt tangent, bool isHeightLimit = false)
    {
        var label = new MarkingRangeLabel(_owner.AisContext, text,
            position, outward, axis, tangent, isHeightLimit);
        // Height-limit labels go first so placement gives them screen space before the others.
        if (isHeightLimit) _labels.Insert(0, label);
        else _labels.Add(label);
        label.Display(_owner.ActiveViewControlller);
    }

    private void UpdateLabelPlacement(ViewportController view,
        NormalThreeDMarkingRange range)
    {
        using var window = view.V3dView.Window();
        int width = 0, height = 0;
        window.Size(ref width, ref height);
        var placed = new List<Rect>();
        // Placed rectangles are occupied screen areas, starting with the view cube, that later
        // labels should avoid.
        var cube = view.ViewCubeScreenBounds;
        if (!cube.IsEmpty) placed.Add(cube);
        var half = range.FieldMm / 2d;
        var xProjectedLength = ProjectedLength(view, new Pnt(-half, 0d, 0d), new Pnt(half, 0d, 0d));
        var yProjectedLength = ProjectedLength(view, new Pnt(0d, -half, 0d), new Pnt(0d, half, 0d));
        var (zMinimum, zMaximum) = GetRulerZSpan(range);
        var zProjectedLength = ProjectedLength(view, new Pnt(0d, 0d, zMinimum), new Pnt(0d, 0d, zMaximum));
        foreach (var label in _labels)
        {
            // On an axis shorter than 24 pixels on screen, only labels with showAllTicks still
            // true are shown in full; height limits and the origin label always are.
            var showAllTicks = label.Axis switch
            {
                'X' => xProjectedLength >= 24d,
                'Y' => yProjectedLength >= 24d,
                'Z' => label.IsHeightLimit || zProjectedLength >= 24d,
                _ => true
            };
            // A label that moved asks the owner for a redraw.
            if (label.UpdatePlacement(view, width, height, placed, showAllTicks))
                _owner.NeedsRedraw = true;
            if (!label.ScreenBounds.IsEmpty)
            {
                var bounds = label.ScreenBounds;
                // Inflating by 3 pixels times the DPI scale keeps a gap between neighbouring
                // labels.
                bounds.Inflate(3d * view.DpiScale, 3d * view.DpiScale);
                placed.Add(bounds);
            }
        }
    }

    internal void Remove()
    {
        // Keys and fields are cleared before any release, so the instance is already empty when
        // native cleanup runs.
        _range = null;
        _placedView = default;
        _language = null;
        _dpiScale = 0d;
        _expectedLabels = 0;
        _steps = default;
        var labels = _labels.ToArray();
        _labels.Clear();
        var context = _graphicsContext;
        var plane = _planeFill;
        var zero = _zeroMarker;
        var minimumZ = _minimumZMarker;
        var maximumZ = _maximumZMarker;
        _graphicsContext = null;
        _planeFill = null;
        _zeroMarker = null;
        _minimumZMarker = null;
        _maximumZMarker = null;
        ReleaseGraphic(plane, context);
        ReleaseGraphic(zero, context);
        ReleaseGraphic(minimumZ, context);
        ReleaseGraphic(maximumZ, context);
        ReleaseNative(_xyRulers.Remove);
        ReleaseNative(_zRuler.Remove);
        foreach (var label in labels) ReleaseNative(label.Dispose);
    }

    private static void ReleaseNative(Action release)
    {
        // Failures are swallowed so one failed release does not stop the remaining ones.
        try { release(); }
        catch (SEHException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Field color draws the X and Y rulers; focus color draws the Z ruler and the markers.
    /// </summary>
    internal static readonly Color FieldColor = new(0.04f, 0.32f, 0.68f);
    private static readonly Color PlaneColor = new(0.42f, 0.42f, 0.42f);
    internal static readonly Color FocusColor = new(0.10f, 0.50f, 0.42f);
}
