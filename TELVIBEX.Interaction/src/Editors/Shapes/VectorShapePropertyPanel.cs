/*
 * Binds a vector shape's size, input point, anchor and source file to the panel's properties,
 * keeping lengths in millimetres on the shape and showing them in inches when the current
 * workspace ruler is set to inches. Initialize subscribes to change events on the shape, the
 * interactive context and the workspace, and Cleanup removes those subscriptions. The handlers
 * re-raise the matching panel notifications so bindings refresh. A new source file, picked through
 * the browse command or typed into the text box, is loaded as preview geometry and replaces the
 * shape's geometry before an undo commit; on failure the shown path reverts.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;


namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class VectorShapePropertyPanel : PropertyPanel
    {
        /// <summary>
        /// Shape being edited; null until Initialize receives a VectorShape, and null again after
        /// Cleanup.
        /// </summary>
        private VectorShape _VectorShape;
        /// <summary>
        /// Workspace whose ruler unit decides display units; replaced whenever the context's
        /// Workspace changes.
        /// </summary>
        private Workspace _TargetWorkspace;
        public VectorShape VectorShape
        {
            get => _VectorShape;
            private set
            {
                if (_VectorShape != value)
                {
                    _VectorShape = value;
                    RaisePropertyChanged(nameof(VectorShape));
                    // The path shown comes from a separate field, so its bindings are told to
                    // re-read whenever the shape is swapped.
                    RaisePropertyChanged(nameof(SourceFilePath));
                }
            }
        }

        private string _SourceFilePath = string.Empty;
        public string SourceFilePath
        {
            get => _SourceFilePath;
            set
            {
                // Setting this only changes the displayed text; loading happens in _LoadFromFile.
                if (_SourceFilePath == value)
                    return;

                _SourceFilePath = value;
                RaisePropertyChanged(nameof(SourceFilePath));
            }
        }
        /// <summary>
        /// Uses the same Inch test as the unit conversions, so any other unit, or no workspace,
        /// shows millimetres.
        /// </summary>
        public string LengthUnitLabel =>
            _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch
                ? Tr.T("Common_Inch")
                : Tr.T("Common_Millimeter");

        public double WidthDisplay
        {
            get => _ToDisplayUnits(VectorShape?.Width ?? 0);
            set
            {
                if (VectorShape == null)
                    return;

                // In inch mode, typing 2 gives 50.8 mm; zero or negative input is clamped to 0.001
                // mm.
                double mm = _FromDisplayUnits(value);
                if (mm < 0.001) mm = 0.001;
                // Differences under 1e-6 mm are skipped, so a value that only changed through unit
                // round-trip rounding does not resize the shape; height and anchor are passed on
                // unchanged.
                if (Math.Abs(VectorShape.Width - mm) > 1e-6)
                {
                    VectorShape.SetDimensionsWithAnchor(mm, VectorShape.Height, VectorShape.Anchor);
                }
            }
        }

        public double HeightDisplay
        {
            get => _ToDisplayUnits(VectorShape?.Height ?? 0);
            set
            {
                if (VectorShape == null)
                    return;

                double mm = _FromDisplayUnits(value);
                if (mm < 0.001) mm = 0.001;
                if (Math.Abs(VectorShape.Height - mm) > 1e-6)
                {
                    VectorShape.SetDimensionsWithAnchor(VectorShape.Width, mm, VectorShape.Anchor);
                }
            }
        }

        /// <summary>
        /// 25.4 mm per inch: 50.8 mm shows as 2 when the ruler is in inches, and as 50.8 otherwise.
        /// </summary>
        private double _ToDisplayUnits(double mm) =>
            _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? mm / 25.4 : mm;
        private double _FromDisplayUnits(double v) =>
            _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? v * 25.4 : v;

        public double InputPointXDisplay
        {
            get => _ToDisplayUnits(VectorShape?.InputPointX ?? 0);
            set
            {
                if (VectorShape == null) return;
                double mm = _FromDisplayUnits(value);
                // The body is moved so its top-left corner lands on the target before the input
                // point property itself is written; the other coordinate keeps its current value.
                _AlignTopLeftTo(mm, VectorShape.InputPointY);
                // Uses a 1e-9 tolerance, tighter than the 1e-6 used for width and height.
                if (Math.Abs(VectorShape.InputPointX - mm) > 1e-9)
                    VectorShape.InputPointX = mm;
            }
        }

        public double InputPointYDisplay
        {
            get => _ToDisplayUnits(VectorShape?.InputPointY ?? 0);
            set
            {
                if (VectorShape == null) return;
                double mm = _FromDisplayUnits(value);
                _AlignTopLeftTo(VectorShape.InputPointX, mm);
                if (Math.Abs(VectorShape.InputPointY - mm) > 1e-9)
                    VectorShape.InputPointY = mm;
            }
        }
        /// <summary>
        /// Takes the local point (0, Height, 0), maps it to world coordinates with the body's
        /// transformation and shifts Body.Position by the difference, keeping Z. Example: corner at
        /// world (10, 20), target (15, 20) gives dx 5, so position X grows by 5.
        /// </summary>
        private void _AlignTopLeftTo(double targetWorldX, double targetWorldY)
        {
            if (VectorShape == null || VectorShape.Body == null)
                return;

            var ts0 = VectorShape.Body.GetTransformation();
            var local0 = new TELVIBEX.Occt.Pnt(0, VectorShape.Height, 0);
            var world0 = local0.Transformed(ts0);

            double dx = targetWorldX - world0.X,
                dy = targetWorldY - world0.Y;

            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
                return;

            var p0 = VectorShape.Body.Position;

            VectorShape.Body.Position = new TELVIBEX.Occt.Pnt(p0.X + dx, p0.Y + dy, p0.Z);
        }

        /// <summary>
        /// With no shape every anchor flag reads false.
        /// </summary>
        private bool _AnchorIs(VectorShape.AnchorPosition pos) =>
            VectorShape != null && VectorShape.Anchor == pos;
        /// <summary>
        /// Only a true write selects an anchor; writing false to any option is ignored, so
        /// unchecking one option never clears the anchor.
        /// </summary>
        private void _SetAnchor(VectorShape.AnchorPosition pos, bool value)
        {
            if (VectorShape == null || !value) return;
            if (VectorShape.Anchor != pos)
                VectorShape.Anchor = pos;
        }

        /// <summary>
        /// Nine flags, one per anchor position; a change to the shape's Anchor re-raises all nine
        /// so exactly the matching one reads true.
        /// </summary>
        public bool AnchorIsTopLeft
        {
            get => _AnchorIs(VectorShape.AnchorPosition.TopLeft);
            set => _SetAnchor(VectorShape.AnchorPosition.TopLeft, value);
        }

        public bool AnchorIsTopCenter
        {
            get => _AnchorIs(VectorShape.AnchorPosition.TopCenter);
            set => _SetAnchor(VectorShape.AnchorPosition.TopCenter, value);
        }

        public bool AnchorIsTopRight
        {
            get => _AnchorIs(VectorShape.AnchorPosition.TopRight);
            set => _SetAnchor(VectorShape.AnchorPosition.TopRight, value);
        }

        public bool AnchorIsMiddleLeft
        {
            get => _AnchorIs(VectorShape.AnchorPosition.MiddleLeft);
            set => _SetAnchor(VectorShape.AnchorPosition.MiddleLeft, value);
        }

        public bool AnchorIsCenter
        {
            get => _AnchorIs(VectorShape.AnchorPosition.Center);
            set => _SetAnchor(VectorShape.AnchorPosition.Center, value);
        }

        public bool AnchorIsMiddleRight
        {
            get => _AnchorIs(VectorShape.AnchorPosition.MiddleRight);
            set => _SetAnchor(VectorShape.AnchorPosition.MiddleRight, value);
        }

        public bool AnchorIsBottomLeft
        {
            get => _AnchorIs(VectorShape.AnchorPosition.BottomLeft);
            set => _SetAnchor(VectorShape.AnchorPosition.BottomLeft, value);
        }

        public bool AnchorIsBottomCenter
        {
            get => _AnchorIs(VectorShape.AnchorPosition.BottomCenter);
            set => _SetAnchor(VectorShape.AnchorPosition.BottomCenter, value);
        }

        public bool AnchorIsBottomRight
        {
            get => _AnchorIs(VectorShape.AnchorPosition.BottomRight);
            set => _SetAnchor(VectorShape.AnchorPosition.BottomRight, value);
        }
        public RelayCommand BrowseSourceFileCommand { get; }

        /// <summary>
        /// Path last loaded successfully, or read from the shape in Initialize; used to restore the
        /// shown path after a failed load and to skip reloading unchanged text.
        /// </summary>
        private string _LastLoadedPath = string.Empty;

        public VectorShapePropertyPanel()
        {
            BrowseSourceFileCommand = new RelayCommand(_BrowseSourceFile);
        }

        /// <summary>
        /// Subscribes to the shape first, then to the context, then picks up the current workspace,
        /// builds the XAML, initializes the embedded body panel and finally removes any sibling
        /// BodyPropertyPanel.
        /// </summary>
        public override void Initialize(BaseObject instance)
        {
            VectorShape = instance as VectorShape;
            if (VectorShape != null)
            {
                VectorShape.PropertyChanged += _Shape_PropertyChanged;
                // Writes the field directly and raises one notification, bypassing the setter's
                // equality check.
                _SourceFilePath = VectorShape.SourceFileName ?? string.Empty;
                _LastLoadedPath = _SourceFilePath;
                RaisePropertyChanged(nameof(SourceFilePath));
            }

            InteractiveContext ctx = InteractiveContext.Current;
            if (ctx != null)
            {
                ctx.PropertyChanged += _Context_PropertyChanged;
            }
            _UpdateWorkspaceSubscription();
            // InitializeComponent runs only when a WPF Application exists.
            if (Application.Current != null)
            {
                InitializeComponent();
            }
            if (VectorShape?.Body != null)
            {
                EmbeddedBody?.Initialize(VectorShape.Body);
            }
            this.RemoveSiblingPanelOfType<Topology.BodyPropertyPanel>();
        }

        public override void Cleanup()
        {
            EmbeddedBody?.Cleanup();
            if (VectorShape != null)
            {
                VectorShape.PropertyChanged -= _Shape_PropertyChanged;
            }
            // Nulling through the setter raises VectorShape and SourceFilePath notifications.
            VectorShape = null;

            InteractiveContext ctx = InteractiveContext.Current;
            if (ctx != null)
            {
                ctx.PropertyChanged -= _Context_PropertyChanged;
            }
            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = null;
        }

        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A workspace switch may bring a different ruler unit, so the subscription moves and
            // all length values are refreshed.
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                _UpdateWorkspaceSubscription();
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit))
            {
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        /// <summary>
        /// With no argument it takes the context's current workspace; the old subscription is
        /// detached first so the handler is never attached twice.
        /// </summary>
        private void _UpdateWorkspaceSubscription(Workspace newWorkspace = null)
        {
            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;

            _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;

            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }

        private void _RaiseLengthRelatedPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(WidthDisplay));
            RaisePropertyChanged(nameof(HeightDisplay));
            RaisePropertyChanged(nameof(InputPointXDisplay));
            RaisePropertyChanged(nameof(InputPointYDisplay));
        }
        /// <summary>
        /// Maps shape property names to panel property names; width and height refresh on ScaleX
        /// and ScaleY notifications, and unlisted names are ignored.
        /// </summary>
        private void _Shape_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(VectorShape.SourceFileName))
            {
                // Safe to read VectorShape here because Cleanup detaches this handler before
                // nulling the shape.
                _SourceFilePath = VectorShape.SourceFileName ?? string.Empty;
                RaisePropertyChanged(nameof(SourceFilePath));
            }
            else if (e.PropertyName == nameof(VectorShape.ScaleX))
            {
                RaisePropertyChanged(nameof(WidthDisplay));
            }
            else if (e.PropertyName == nameof(VectorShape.ScaleY))
            {
                RaisePropertyChanged(nameof(HeightDisplay));
            }
            else if (e.PropertyName == nameof(VectorShape.InputPointX))
            {
                RaisePropertyChanged(nameof(InputPointXDisplay));
            }
            else if (e.PropertyName == nameof(VectorShape.InputPointY))
            {
                RaisePropertyChanged(nameof(InputPointYDisplay));
            }
            else if (e.PropertyName == nameof(VectorShape.Anchor))
            {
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
        }

        private void _BrowseSourceFile()
        {
            // CheckFileExists makes the dialog accept only files that exist.
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = Strings.WTitle_SelectVectorFile,
                Filter = Tr.T("VectorShape_FileFilter"),
                CheckFileExists = true
            };
            // Pre-fills the dialog with the current file's folder, when that folder exists, and
            // its file name.
            string currentPath = VectorShape?.SourceFileName;
            if (!string.IsNullOrEmpty(currentPath))
            {
                try
                {
                    string folder = System.IO.Path.GetDirectoryName(currentPath);
                    if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder))
                    {
                        dlg.InitialDirectory = folder;
                    }
                    dlg.FileName = System.IO.Path.GetFileName(currentPath);
                }
                catch
                {
                    // ignore invalid paths
                }
            }
            // Cancelling leaves both the shape and the shown path unchanged.
            if (dlg.ShowDialog(Application.Current.MainWindow) != true)
            {
                return;
            }
            _LoadFromFile(dlg.FileName);
        }

        /// <summary>
        /// Checks run in order: shape present, file exists, geometry loads and is non-empty; any
        /// failure shows the import error and restores the shown path to the last loaded one.
        /// </summary>
        private void _LoadFromFile(string filePath)
        {
            if (VectorShape == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                ErrorDialogs.CannotImport(filePath);
                SourceFilePath = _LastLoadedPath ?? string.Empty;
                return;
            }

            SketchPreviewGeometry geometry = SketchPreviewProvider.TryLoad(filePath);
            if (geometry == null || geometry.IsEmpty)
            {
                ErrorDialogs.CannotImport(filePath);
                SourceFilePath = _LastLoadedPath ?? string.Empty;
                return;
            }

            // Geometry is replaced before SourceFileName is set; setting the name raises the shape
            // notification that updates the shown path.
            VectorShape.ReplaceGeometry(geometry.Lines, geometry.Circles, geometry.Ellipses);

            VectorShape.SourceFileName = filePath;

            _LastLoadedPath = filePath;
            SourceFilePath = filePath;

            // Commits once, after both the geometry and the file name have changed.
            InteractiveContext.Current?.UndoHandler?.Commit();
        }

        /// <summary>
        /// Enter loads only when the text differs from the last loaded path; empty text still
        /// reaches _LoadFromFile and shows the error. The key is marked handled either way.
        /// </summary>
        private void SourceFileTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if (sender is System.Windows.Controls.TextBox textBox)
                {
                    if (textBox.Text != _LastLoadedPath)
                    {
                        _LoadFromFile(textBox.Text);
                    }
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Unlike Enter, losing focus skips empty text, so clearing the box and leaving it shows no
        /// error; the text stays empty until something else updates it.
        /// </summary>
        private void SourceFileTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.TextBox textBox))
                return;
            if (VectorShape == null)
                return;

            if (textBox.Text != _LastLoadedPath && !string.IsNullOrEmpty(textBox.Text))
            {
                _LoadFromFile(textBox.Text);
            }
        }
    }
}
