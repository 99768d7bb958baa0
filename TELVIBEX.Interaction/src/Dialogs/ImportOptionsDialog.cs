/*
 * Holds the options applied to sketch geometry after import, and a WPF dialog that previews the
 * file before the user confirms. SketchImportOptions scales coordinates by 25.4 when the source is
 * in inches and, for point dictionaries, then shifts them so the bounding-box center lands on the
 * origin. The dialog parses the file once, when the preview is first shown. It caches either a
 * rasterized bitmap or a frozen vector geometry fitted to the preview area, and rebuilds the
 * canvas from that cache whenever ShowPreview changes. DoItCommand closes the dialog with a true
 * result, and closing releases the cached preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TELVIBEX.Exchange;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
	/// <summary>
	/// Options applied to geometry after importing an SVG / DXF / EPS / PLT file.
	/// </summary>
	public struct SketchImportOptions
	{
		/// <summary>Move the import bounding-box center to the origin.</summary>
		public bool PlaceToCenter;

		/// <summary>Multiply all dimensions by 25.4 (inches → mm).</summary>
		public bool UnitsAreInches;

		public bool IsSvgImporter;

		public static readonly SketchImportOptions Default = new SketchImportOptions
		{
			PlaceToCenter = false,
			UnitsAreInches = false,
			IsSvgImporter = false
		};

		/// <summary>
		/// Applies the options in-place to a dictionary of (id -> Pnt2d).
		/// </summary>
		public void Apply(IDictionary<int, Pnt2d> points)
		{
			// Returning early on an empty dictionary also keeps the bounding box from staying at
			// MaxValue/MinValue and producing a meaningless center.
			if (points == null || points.Count == 0)
				return;

			// Scaling runs before centering, so the center is computed in millimetres.
			if (UnitsAreInches)
			{
				// Keys are copied to an array because assigning through the indexer while
				// enumerating the live key collection would invalidate the enumerator.
				foreach (int id in points.Keys.ToArray())
				{
					Pnt2d p = points[id];
					points[id] = new Pnt2d(p.X * 25.4, p.Y * 25.4);
				}
			}

			if (PlaceToCenter)
			{
				// Compute bounding box of all points
				double minX = double.MaxValue, minY = double.MaxValue;
				double maxX = double.MinValue, maxY = double.MinValue;
				foreach (Pnt2d p in points.Values)
				{
					if (p.X < minX) minX = p.X;
					if (p.Y < minY) minY = p.Y;
					if (p.X > maxX) maxX = p.X;
					if (p.Y > maxY) maxY = p.Y;
				}

				// Center of the box; for X values spanning 10 to 30, cx is 20 and the points end
				// up spanning -10 to 10.
				double cx = (minX + maxX) * 0.5;
				double cy = (minY + maxY) * 0.5;

				foreach (int id in points.Keys.ToArray())
				{
					Pnt2d p = points[id];
					points[id] = new Pnt2d(p.X - cx, p.Y - cy);
				}
			}
		}

		/// <summary>
		/// Applies units scaling to a preview geometry instance in-place.
		/// </summary>
		public void ApplyToPreview(SketchPreviewGeometry preview)
		{
			if (preview == null || preview.IsEmpty)
				return;

			// Only unit scaling applies here; centering is not applied to the preview. Ellipse
			// rotation stays unchanged because uniform scaling preserves angles.
			if (UnitsAreInches)
			{
				for (int i = 0; i < preview.Lines.Count; i++)
				{
					var (start, end) = preview.Lines[i];
					preview.Lines[i] = (new Pnt2d(start.X * 25.4, start.Y * 25.4),
					                    new Pnt2d(end.X * 25.4, end.Y * 25.4));
				}
				for (int i = 0; i < preview.Circles.Count; i++)
				{
					var (center, r) = preview.Circles[i];
					preview.Circles[i] = (new Pnt2d(center.X * 25.4, center.Y * 25.4), r * 25.4);
				}
				for (int i = 0; i < preview.Ellipses.Count; i++)
				{
					var (c, rx, ry, rot) = preview.Ellipses[i];
					preview.Ellipses[i] = (new Pnt2d(c.X * 25.4, c.Y * 25.4), rx * 25.4, ry * 25.4, rot);
				}
			}
		}
	}

	/// <summary>
	/// Dialog that displays a preview and offers Preview / Place To Center / Do It.
	/// </summary>
	public partial class ImportOptionsDialog : Dialog
	{
		private bool _ShowPreview;
		private bool _PlaceToCenter;
		private readonly string _FilePath;
		private readonly string _Extension;
		private Freezable? _CachedPreview;
		private bool _PreviewLoadAttempted;

		public ImportOptionsDialog(string filePath)
			: base(null)
		{
			_FilePath = filePath;
			// A null path becomes an empty extension; "drawing.SVG" yields "svg".
			_Extension = System.IO.Path.GetExtension(filePath ?? "").TrimStart('.').ToLowerInvariant();

			DoItCommand = new RelayCommand(() =>
			{
				DialogResult = true;
			});

			InitializeComponent();
			// Set after InitializeComponent because the setter touches PreviewCanvas. Since the
			// field starts false, this assignment passes the equality check and triggers the first
			// preview load.
			ShowPreview = true;
		}

		// --- Commands ---
		public RelayCommand DoItCommand { get; }

		// --- Properties ---
		public bool ShowPreview
		{
			get => _ShowPreview;
			set
			{
				if (_ShowPreview == value)
					return;
				_ShowPreview = value;
				RaisePropertyChanged(nameof(ShowPreview));
				_UpdatePreview();
			}
		}

		public bool PlaceToCenter
		{
			get => _PlaceToCenter;
			set
			{
				if (_PlaceToCenter == value)
					return;
				_PlaceToCenter = value;
				RaisePropertyChanged(nameof(PlaceToCenter));
			}
		}

		// --- Implementation ---
		private void _UpdatePreview()
		{
			PreviewCanvas.Children.Clear();
			PreviewMessage.Text = "";

			if (!_ShowPreview)
				return;

			if (!_PreviewLoadAttempted)
			{
				// The flag is set before loading, so a failed parse, cached as null, is not
				// retried on later toggles.
				_PreviewLoadAttempted = true;
				SketchPreviewGeometry? geom = SketchPreviewProvider.TryLoad(_FilePath);
				_CachedPreview = geom == null
					? null
					: LinearImportPreviewRasterizer.ShouldRasterize(geom)
						? LinearImportPreviewRasterizer.Render(geom)
						: _CreatePreviewGeometry(geom);
			}

			if (_CachedPreview == null)
			{
				// Known sketch formats that yield no preview are reported as unparseable; any
				// other extension is reported as unsupported.
				PreviewMessage.Text = _Extension is "svg" or "dxf" or "eps" or "plt" or "hpg" or "hgl" or "ai" or "hpgl"
					? Tr.T("ImportOpt_CannotParseFile")
					: Tr.T("ImportOpt_PreviewUnsupported");
				return;
			}

			if (_CachedPreview is BitmapSource bitmap)
			{
				// 218 by 178 equals the 206 by 166 drawing area plus 6-unit margins on each side,
				// matching the vector layout.
				var image = new Image
				{
					Source = bitmap,
					Width = 218,
					Height = 178,
					SnapsToDevicePixels = true
				};
				RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
				PreviewCanvas.Children.Add(image);
				return;
			}

			Path path = new Path
			{
				Data = (Geometry)_CachedPreview,
				Stroke = Brushes.Black,
				StrokeThickness = 1.0,
				StrokeLineJoin = PenLineJoin.Bevel,
				SnapsToDevicePixels = true
			};
			PreviewCanvas.Children.Add(path);
		}

		private static StreamGeometry _CreatePreviewGeometry(SketchPreviewGeometry geom)
		{
			geom.GetBounds(out double minX, out double minY, out double maxX, out double maxY);
			double width = maxX - minX;
			double height = maxY - minY;

			// Degenerate extents, such as a single horizontal line with zero height, become 1 to
			// avoid dividing by zero.
			if (width <= 0.0)
				width = 1.0;
			if (height <= 0.0)
				height = 1.0;

			const double previewWidth = 206.0;
			const double previewHeight = 166.0;
			// Uniform fit: a 100 by 50 drawing gives min(2.06, 3.32) = 2.06. Width fills 206, and
			// height 103 is centered with 31.5 extra on top and bottom.
			double scale = Math.Min(previewWidth / width, previewHeight / height);
			double offsetX = 6.0 + (previewWidth - width * scale) * 0.5 - minX * scale;
			// Y is flipped in Map, so maxY is the coordinate that lands at the top edge; that is
			// why it is added here.
			double offsetY = 6.0 + (previewHeight - height * scale) * 0.5 + maxY * scale;

			Point Map(Pnt2d p)
			{
				return new Point(p.X * scale + offsetX, -p.Y * scale + offsetY);
			}

			StreamGeometry geometry = new StreamGeometry();
			using (StreamGeometryContext context = geometry.Open())
			{
				void AddEllipse(Pnt2d center, double rx, double ry, double rotation)
				{
					// Endpoints of the rotated major axis; two clockwise half-arcs between them
					// close the ellipse. Rotation is negated in degrees because screen Y runs
					// downward.
					double axisX = rx * Math.Cos(rotation);
					double axisY = rx * Math.Sin(rotation);
					Point p0 = Map(new Pnt2d(center.X + axisX, center.Y + axisY));
					Point p1 = Map(new Pnt2d(center.X - axisX, center.Y - axisY));
					Size size = new Size(rx * scale, ry * scale);
					double rotationDegrees = -rotation * 180.0 / Math.PI;

					context.BeginFigure(p0, false, true);
					context.ArcTo(p1, size, rotationDegrees, false, SweepDirection.Clockwise, true, false);
					context.ArcTo(p0, size, rotationDegrees, false, SweepDirection.Clockwise, true, false);
				}

				foreach (var (start, end) in geom.Lines)
				{
					context.BeginFigure(Map(start), false, false);
					context.LineTo(Map(end), true, false);
				}

				foreach (var (center, radius) in geom.Circles)
				{
					AddEllipse(center, radius, radius, 0.0);
				}

				foreach (var (center, rx, ry, rotation) in geom.Ellipses)
				{
					AddEllipse(center, rx, ry, rotation);
				}
			}
			// Freezing makes the geometry immutable, so it can be held as the cached Freezable.
			geometry.Freeze();
			return geometry;
		}

		protected override void OnClosed(EventArgs e)
		{
			PreviewCanvas.Children.Clear();
			_CachedPreview = null;
			base.OnClosed(e);
		}
	}
}
