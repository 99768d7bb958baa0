/*
 * Draws a list of line segments as one non-selectable, topmost polyline cloud hint and avoids
 * rebuilding it when nothing has changed. SetSegments packs each segment into six coordinates plus
 * a polyline size of 2 in flat arrays, marks geometry or color dirty only when a value actually
 * differs, and then calls Update. Update creates, displays, recomputes or erases the native cloud
 * in the viewer's context as the flags and arrays require. It also drops the native object when
 * the context changes or a native call throws. Remove and Cleanup discard both the native cloud
 * and the stored segments.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Core;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;

namespace TELVIBEX.Interaction.Visual
{
    public sealed class SurfaceBoxOutline : Hint
    {
        AISX_BatchCloud? _cloud;
        AIS_InteractiveContext? _context;
        Common.Color _color;
        /// <summary>
        /// Set when the coordinate arrays differ from what the cloud last received. Cleared only
        /// after a successful upload.
        /// </summary>
        bool _geometryDirty;
        bool _colorDirty;
        /// <summary>
        /// Whether the cloud is currently shown in _context. Erase and ReleaseNative reset it.
        /// </summary>
        bool _displayed;
        double[] _coordinates = Array.Empty<double>();
        int[] _sizes = Array.Empty<int>();

        public SurfaceBoxOutline(WorkspaceController workspaceController) : base(workspaceController) { }
        public override AIS_InteractiveObject AisObject => _cloud!;
        /// <summary>
        /// The setter ignores its value, so the outline is never selectable.
        /// </summary>
        public override bool IsSelectable { get => false; set { } }

        public void SetSegments(IReadOnlyList<(Pnt Start, Pnt End)> segments, Common.Color color)
        {
            // A null list is treated as empty. The arrays are cleared and Update erases the cloud
            // but keeps the native object for reuse.
            int count = segments?.Count ?? 0;
            if (count == 0)
            {
                _coordinates = Array.Empty<double>();
                _sizes = Array.Empty<int>();
                _geometryDirty = true;
                Update();
                return;
            }
            // A single non-finite coordinate removes the whole outline instead of drawing only
            // part of it.
            for (int i = 0; i < count; i++)
                if (!IsFinite(segments![i].Start) || !IsFinite(segments[i].End))
                {
                    Remove();
                    return;
                }

            // Checked multiplication throws OverflowException instead of wrapping. For example, 4
            // segments give 24 coordinates.
            int length = checked(count * 6);
            // The arrays are reused when the segment count is unchanged. Every size is 2, so each
            // polyline is exactly one segment.
            if (_coordinates.Length != length)
            {
                _coordinates = new double[length];
                _sizes = new int[count];
                Array.Fill(_sizes, 2);
                _geometryDirty = true;
            }
            int at = 0;
            // Writes values in order and advances at. A segment list that matches the previous one
            // leaves the geometry clean.
            void SetCoordinate(double value)
            {
                if (_coordinates[at] != value)
                {
                    _coordinates[at] = value;
                    _geometryDirty = true;
                }
                at++;
            }
            for (int i = 0; i < count; i++)
            {
                SetCoordinate(segments![i].Start.X); SetCoordinate(segments[i].Start.Y); SetCoordinate(segments[i].Start.Z);
                SetCoordinate(segments[i].End.X); SetCoordinate(segments[i].End.Y); SetCoordinate(segments[i].End.Z);
            }
            if (_color != color)
            {
                _color = color;
                _colorDirty = true;
            }
            Update();
        }

        public override void Update()
        {
            var context = WorkspaceController?.AisContext;
            var view = WorkspaceController?.ActiveViewControlller?.V3dView;
            // Without a live context and a windowed view nothing changes, and the dirty flags stay
            // set for a later call.
            if (context is null || context.IsDisposed() || view is null || view.IsDisposed() || !view.IfWindow())
                return;

            // A cloud from another context, or one already disposed, is released. ReleaseNative
            // sets both dirty flags, so the code below uploads everything again.
            if (_cloud is not null && (!ReferenceEquals(_context, context) || _cloud.IsDisposed()))
                ReleaseNative();
            if (_sizes.Length == 0)
            {
                if (_cloud is not null && _displayed)
                {
                    try { context.Erase(_cloud, false); }
                    catch (System.Runtime.InteropServices.SEHException) { ReleaseNative(); }
                    catch (ObjectDisposedException) { ReleaseNative(); }
                    _displayed = false;
                    WorkspaceController!.Invalidate();
                }
                return;
            }
            if (_cloud is not null && _displayed && !_geometryDirty && !_colorDirty)
                return;

            try
            {
                if (_cloud is null)
                {
                    _cloud = new AISX_BatchCloud();
                    _context = context;
                    _cloud.SetZLayer((int)Graphic3d_ZLayerId.Graphic3d_ZLayerId_Topmost);
                    _cloud.SetLineWidth(1.5);
                    // A new cloud has received nothing yet, so both geometry and color must be
                    // uploaded.
                    _geometryDirty = _colorDirty = true;
                }
                if (_geometryDirty)
                {
                    _cloud.UpdateFromPolylines(_coordinates, _sizes, closed: false);
                    _cloud.ResetTransformation();
                }
                if (_colorDirty)
                    _cloud.SetLineColor(_color.ToQuantityColor());
                if (!_displayed)
                {
                    context.Display(_cloud, 0, -1, false);
                    // Deactivated right after display so the cloud takes no part in selection.
                    context.Deactivate(_cloud);
                    _displayed = true;
                }
                else
                    context.RecomputePrsOnly(_cloud, false);
                // Only reached after every native call succeeded. On an exception ReleaseNative
                // leaves both flags set instead.
                _geometryDirty = _colorDirty = false;
                WorkspaceController!.Invalidate();
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                ReleaseNative();
            }
            catch (ObjectDisposedException)
            {
                ReleaseNative();
            }
        }

        public override void SetSelectionModes(bool activate, SubshapeTypes subshapeTypes)
        {
            if (_cloud is null || _cloud.IsDisposed() || _context is null || _context.IsDisposed())
                return;
            try { _context.Deactivate(_cloud); }
            catch (System.Runtime.InteropServices.SEHException) { ReleaseNative(); }
            catch (ObjectDisposedException) { ReleaseNative(); }
        }

        public override void Remove()
        {
            // Captured first because ReleaseNative clears _displayed.
            bool displayed = _displayed;
            ReleaseNative();
            _coordinates = Array.Empty<double>();
            _sizes = Array.Empty<int>();
            _geometryDirty = _colorDirty = false;
            if (displayed) WorkspaceController?.Invalidate();
        }

        public void Cleanup() => Remove();

        void ReleaseNative()
        {
            var cloud = _cloud;
            var context = _context;
            _cloud = null;
            _context = null;
            _displayed = false;
            // With the native object gone, the next Update rebuilds it from the stored arrays.
            _geometryDirty = _colorDirty = true;
            if (cloud is null || cloud.IsDisposed()) return;
            try
            {
                if (context is not null && !context.IsDisposed())
                    context.Remove(cloud, false);
            }
            catch (System.Runtime.InteropServices.SEHException) { }
            catch (ObjectDisposedException) { }
            finally { cloud.Dispose(); }
        }

        static bool IsFinite(Pnt point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);
    }
}
