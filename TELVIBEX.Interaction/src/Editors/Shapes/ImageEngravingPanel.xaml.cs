/*
 * Serves as a property panel for one ImageGeneratedShape, and it is its own data context.
 * Initialize subscribes to the shape, to the current InteractiveContext and to that context's
 * workspace, and Cleanup undoes each of these subscriptions. The shape's physical width and height
 * are stored in millimetres and shown in the workspace ruler unit. A change of workspace or ruler
 * unit re-raises the length-related properties, and shape property changes are forwarded to the
 * matching panel properties. Nine boolean anchor properties act as a radio group over Anchor and
 * FixPosition. Button handlers load an image file or open modal dialogs on the shape.
 */
using System;
using System.ComponentModel;
using System.Windows;

using Microsoft.Win32;

using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Interaction.Editors.Toolkits;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class ImageEngravingPanel : PropertyPanel {

	/// <summary>
	/// This workspace's RulerUnit drives the unit conversion. It is replaced only through
	/// _UpdateWorkspaceSubscription and cleared in Cleanup.
	/// </summary>
	private Workspace? _TargetWorkspace;

	public ImageGeneratedShape? ImageGeneratedShape { get; private set; }

	/// <summary>
	/// Falls back to the millimetre label when there is no workspace.
	/// </summary>
	public string LengthUnitLabel => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? Strings.General_Unit_Inch : Strings.General_Unit_MM;

	/// <summary>Display width in the workspace ruler unit (mm or inch).</summary>
	public double PhysicalWidthDisplay {
		get => _ToDisplayUnits(ImageGeneratedShape?.PhysicalWidth ?? 0);
		set {
			if (ImageGeneratedShape is null) {
				return;
			}
			// The value is converted to mm and clamped to at least 0.001 mm, and it is written
			// only when it differs by more than 1e-6 mm. For example, 2 typed in inch mode stores
			// 50.8, and 0 stores 0.001.
			double mm = _FromDisplayUnits(value);
			if (mm < 0.001) {
				mm = 0.001;
			}
			if (Math.Abs(ImageGeneratedShape.PhysicalWidth - mm) > 1e-6) {
				ImageGeneratedShape.PhysicalWidth = mm;
			}
		}
	}

	/// <summary>Display height in the workspace ruler unit (mm or inch).</summary>
	public double PhysicalHeightDisplay {
		get => _ToDisplayUnits(ImageGeneratedShape?.PhysicalHeight ?? 0);
		set {
			if (ImageGeneratedShape is null) {
				return;
			}
			double mm = _FromDisplayUnits(value);
			if (mm < 0.001) {
				mm = 0.001;
			}
			if (Math.Abs(ImageGeneratedShape.PhysicalHeight - mm) > 1e-6) {
				ImageGeneratedShape.PhysicalHeight = mm;
			}
		}
	}

	/// <summary>mm → current ruler display unit (inch or mm).</summary>
	private double _ToDisplayUnits(double mm) {
		// For example, 50.8 mm displays as 2 in inch mode, and any non-inch unit, or no workspace,
		// passes the value through unchanged.
		return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? mm / 25.4 : mm;
	}

	/// <summary>Current ruler display unit → mm.</summary>
	private double _FromDisplayUnits(double v) {
		return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? v * 25.4 : v;
	}

	public override void Initialize(BaseObject instance) {
		// Any other instance type leaves the property null, which turns every setter and button
		// handler into a no-op.
		ImageGeneratedShape = instance as ImageGeneratedShape;
		if (ImageGeneratedShape is not null) {
			ImageGeneratedShape.PropertyChanged += _Shape_PropertyChanged;
		}

		// The context subscription lets the panel follow a workspace switch and move its
		// ruler-unit subscription to the new workspace.
		InteractiveContext? context = InteractiveContext.Current;
		if (context is not null) {
			context.PropertyChanged += _Context_PropertyChanged;
		}
		_UpdateWorkspaceSubscription();

		// Bindings in the loaded XAML resolve against this panel's own properties.
		DataContext = this;
		InitializeComponent();
	}

	public override void Cleanup() {
		if (ImageGeneratedShape is not null) {
			ImageGeneratedShape.PropertyChanged -= _Shape_PropertyChanged;
		}
		InteractiveContext? context = InteractiveContext.Current;
		if (context is not null) {
			context.PropertyChanged -= _Context_PropertyChanged;
		}
		if (_TargetWorkspace is not null) {
			_TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
			_TargetWorkspace = null;
		}
	}

	private void _Context_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
		if (e.PropertyName == nameof(InteractiveContext.Workspace)) {
			_UpdateWorkspaceSubscription();
			// The new workspace may use a different ruler unit, so the label and both displayed
			// sizes are re-read.
			_RaiseLengthRelatedPropertiesChanged();
		}
	}

	private void _Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
		if (e.PropertyName == nameof(Workspace.RulerUnit)) {
			_RaiseLengthRelatedPropertiesChanged();
		}
	}

	/// <summary>
	/// The old workspace is unhooked first so a handler is never attached twice. With no argument,
	/// as in every call shown, the current context's workspace is used.
	/// </summary>
	private void _UpdateWorkspaceSubscription(Workspace? newWorkspace = null) {
		if (_TargetWorkspace is not null) {
			_TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
		}
		_TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;
		if (_TargetWorkspace is not null) {
			_TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
		}
	}

	private void _RaiseLengthRelatedPropertiesChanged() {
		RaisePropertyChanged(nameof(LengthUnitLabel));
		RaisePropertyChanged(nameof(PhysicalWidthDisplay));
		RaisePropertyChanged(nameof(PhysicalHeightDisplay));
	}

	private void _Shape_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
		// Each anchor flag depends on both Anchor and FixPosition, so a change to either re-raises
		// all nine.
		if (e.PropertyName is nameof(ImageGeneratedShape.Anchor) or nameof(ImageGeneratedShape.FixPosition)) {
			_RaiseAllAnchorChanged();
			return;
		}
		// Width and height changes arrive in mm and are re-raised as their display-unit
		// counterparts.
		if (e.PropertyName == nameof(ImageGeneratedShape.PhysicalWidth)) {
			RaisePropertyChanged(nameof(PhysicalWidthDisplay));
			return;
		}
		if (e.PropertyName == nameof(ImageGeneratedShape.PhysicalHeight)) {
			RaisePropertyChanged(nameof(PhysicalHeightDisplay));
			return;
		}
		if (e.PropertyName == nameof(ImageGeneratedShape.FillMode)) {
			RaisePropertyChanged(nameof(IsFillModeEnabled));
		}
	}

	/// <summary>
	/// Any <see cref="ImageFillMode"/> other than <see cref="ImageFillMode.None"/> counts as enabled;
	/// enabling selects <see cref="ImageFillMode.HorizontalLines"/>.
	/// </summary>
	public bool IsFillModeEnabled {
		get => ImageGeneratedShape is not null && ImageGeneratedShape.FillMode is not ImageFillMode.None;
		set {
			if (ImageGeneratedShape is null) {
				return;
			}
			// Enabling picks stripes (horizontal lines) only from None, so an existing non-None mode is kept.
			if (value && ImageGeneratedShape.FillMode is ImageFillMode.None) {
				ImageGeneratedShape.FillMode = ImageFillMode.HorizontalLines;
				return;
			}
			// Disabling writes None only when a mode is actually set, which avoids a redundant
			// property change.
			if (!value && ImageGeneratedShape.FillMode is not ImageFillMode.None) {
				ImageGeneratedShape.FillMode = ImageFillMode.None;
			}
		}
	}

	/// <summary>
	/// When FixPosition is off, all nine anchor flags read false.
	/// </summary>
	private bool _AnchorIs(VectorShape.AnchorPosition pos) =>
		ImageGeneratedShape is not null && ImageGeneratedShape.FixPosition && ImageGeneratedShape.Anchor == pos;

	private void _SetAnchor(VectorShape.AnchorPosition pos, bool value) {
		if (ImageGeneratedShape is null) {
			return;
		}
		// Setting true selects the anchor and fixes the position. Setting false clears FixPosition
		// only if this anchor is the active one, so unchecking TopLeft while Center is active
		// changes nothing.
		if (value) {
			if (ImageGeneratedShape.Anchor != pos) {
				ImageGeneratedShape.Anchor = pos;
			}
			if (!ImageGeneratedShape.FixPosition) {
				ImageGeneratedShape.FixPosition = true;
			}
		} else if (ImageGeneratedShape.FixPosition && ImageGeneratedShape.Anchor == pos) {
			ImageGeneratedShape.FixPosition = false;
		}
		// Selecting one anchor clears the others, so all nine are re-raised.
		_RaiseAllAnchorChanged();
	}

	private void _RaiseAllAnchorChanged() {
		RaisePropertyChanged(nameof(AnchorIsTopLeft));
		RaisePropertyChanged(nameof(AnchorIsTopCenter));
		RaisePropertyChanged(nameof(AnchorIsTopRight));
		RaisePropertyChanged(nameof(AnchorIsMiddleLeft));
		RaisePropertyChanged(nameof(AnchorIsCenter));
		RaisePropertyChanged(nameof(AnchorIsMiddleRight));
		RaisePropertyChanged(nameof(AnchorIsBottomLeft));
		RaisePropertyChanged(nameof(AnchorIsBottomCenter));
		RaisePropertyChanged(nameof(AnchorIsBottomRight));
	}

	/// <summary>
	/// There is one property per anchor position, and each delegates to _AnchorIs and _SetAnchor.
	/// </summary>
	public bool AnchorIsTopLeft {
		get => _AnchorIs(VectorShape.AnchorPosition.TopLeft);
		set => _SetAnchor(VectorShape.AnchorPosition.TopLeft, value);
	}

	public bool AnchorIsTopCenter {
		get => _AnchorIs(VectorShape.AnchorPosition.TopCenter);
		set => _SetAnchor(VectorShape.AnchorPosition.TopCenter, value);
	}

	public bool AnchorIsTopRight {
		get => _AnchorIs(VectorShape.AnchorPosition.TopRight);
		set => _SetAnchor(VectorShape.AnchorPosition.TopRight, value);
	}

	public bool AnchorIsMiddleLeft {
		get => _AnchorIs(VectorShape.AnchorPosition.MiddleLeft);
		set => _SetAnchor(VectorShape.AnchorPosition.MiddleLeft, value);
	}

	public bool AnchorIsCenter {
		get => _AnchorIs(VectorShape.AnchorPosition.Center);
		set => _SetAnchor(VectorShape.AnchorPosition.Center, value);
	}

	public bool AnchorIsMiddleRight {
		get => _AnchorIs(VectorShape.AnchorPosition.MiddleRight);
		set => _SetAnchor(VectorShape.AnchorPosition.MiddleRight, value);
	}

	public bool AnchorIsBottomLeft {
		get => _AnchorIs(VectorShape.AnchorPosition.BottomLeft);
		set => _SetAnchor(VectorShape.AnchorPosition.BottomLeft, value);
	}

	public bool AnchorIsBottomCenter {
		get => _AnchorIs(VectorShape.AnchorPosition.BottomCenter);
		set => _SetAnchor(VectorShape.AnchorPosition.BottomCenter, value);
	}

	public bool AnchorIsBottomRight {
		get => _AnchorIs(VectorShape.AnchorPosition.BottomRight);
		set => _SetAnchor(VectorShape.AnchorPosition.BottomRight, value);
	}

	private void BrowseFile_Click(object sender, RoutedEventArgs e) {
		if (ImageGeneratedShape is null) {
			return;
		}
		// The filter is supplied by ImageImportSupport, the shared image import helper.
		OpenFileDialog openFileDialog = new() {
			Filter = ImageImportSupport.FileDialogFilter
		};

		bool? ok = openFileDialog.ShowDialog();
		if (ok == true) {
			// If the file cannot be normalised to a loadable path, an error dialog is shown and
			// ImagePath stays unchanged; a cancelled dialog also leaves it unchanged.
			string? loadable = ImageImportSupport.NormalizeToLoadablePath(openFileDialog.FileName);
			if (loadable is null) {
				TELVIBEX.Interaction.Dialogs.ErrorDialogs.CannotImportUnsupportedFormat(openFileDialog.FileName);
				return;
			}
			ImageGeneratedShape.ImagePath = loadable;
		}
	}

	private void ExpandImage_Click(object sender, RoutedEventArgs e) {
		if (ImageGeneratedShape is null) {
			return;
		}
		// Each dialog gets the shape and is owned by the window that hosts this panel, and
		// ShowDialog blocks until it closes.
		var dialog = new ImageBitmapDialog(ImageGeneratedShape) {
			Owner = Window.GetWindow(this)
		};
		dialog.ShowDialog();
	}

	private void ExpandScan_Click(object sender, RoutedEventArgs e) {
		if (ImageGeneratedShape is null) {
			return;
		}
		var dialog = new ImageScanDialog(ImageGeneratedShape) {
			Owner = Window.GetWindow(this)
		};
		dialog.ShowDialog();
	}

	private void PowerMap_Click(object sender, RoutedEventArgs e) {
		if (ImageGeneratedShape is null) {
			return;
		}
		var dialog = new ImagePowerMappingDialog(ImageGeneratedShape) {
			Owner = Window.GetWindow(this)
		};
		dialog.ShowDialog();
	}
}
