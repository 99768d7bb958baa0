/*
 * Dialog for a background image placed on a canvas. It holds bindable values for the enable state,
 * image path, size, offset and rotation. Values are loaded from a settings object and written back
 * through GetSettings. Browse picks an image and turns the canvas on. Clear removes the image and
 * ends with a true result, so a caller that then reads GetSettings receives a disabled setting
 * with no path.
 */
using Microsoft.Win32;
using System.Windows;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    public partial class BackgroundCanvasDialog : Dialog
    {
        private bool _isEnabled;
        public bool IsCanvasEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; RaisePropertyChanged(nameof(IsCanvasEnabled)); }
        }

        private string _imagePath;
        public string ImagePath
        {
            get { return _imagePath; }
            set { _imagePath = value; RaisePropertyChanged(nameof(ImagePath)); }
        }

        /// <summary>
        /// Defaults of 200 match those of BackgroundCanvasSettings, so a dialog opened without
        /// settings returns the same size as a new settings object.
        /// </summary>
        private double _canvasWidth = 200;
        public double CanvasWidth
        {
            get { return _canvasWidth; }
            set { _canvasWidth = value; RaisePropertyChanged(nameof(CanvasWidth)); }
        }

        private double _canvasHeight = 200;
        public double CanvasHeight
        {
            get { return _canvasHeight; }
            set { _canvasHeight = value; RaisePropertyChanged(nameof(CanvasHeight)); }
        }

        private double _offsetX;
        public double OffsetX
        {
            get { return _offsetX; }
            set { _offsetX = value; RaisePropertyChanged(nameof(OffsetX)); }
        }

        private double _offsetY;
        public double OffsetY
        {
            get { return _offsetY; }
            set { _offsetY = value; RaisePropertyChanged(nameof(OffsetY)); }
        }

        private double _rotation;
        public double Rotation
        {
            get { return _rotation; }
            set { _rotation = value; RaisePropertyChanged(nameof(Rotation)); }
        }

        public BackgroundCanvasDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so InitializeComponent runs before the values
        /// are assigned. Null settings keep all defaults and leave the canvas disabled.
        /// </summary>
        public BackgroundCanvasDialog(BackgroundCanvasSettings settings) : this()
        {
            if (settings != null)
            {
                ImagePath = settings.ImagePath;
                CanvasWidth = settings.Width;
                CanvasHeight = settings.Height;
                OffsetX = settings.OffsetX;
                OffsetY = settings.OffsetY;
                Rotation = settings.Rotation;

                IsCanvasEnabled = settings.IsEnabled;
            }
            else
            {
                IsCanvasEnabled = false;
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the path and the enable flag are reset; size, offset and rotation keep their
            // current values.
            ImagePath = null;
            IsCanvasEnabled = false;
            // A true result tells the caller to apply the cleared state rather than discard it.
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Returns a new object holding the current values as they stand, with no range checks on
        /// size, offset or rotation.
        /// </summary>
        public BackgroundCanvasSettings GetSettings()
        {
            return new BackgroundCanvasSettings
            {
                IsEnabled = IsCanvasEnabled,
                ImagePath = ImagePath,
                Width = CanvasWidth,
                Height = CanvasHeight,
                OffsetX = OffsetX,
                OffsetY = OffsetY,
                Rotation = Rotation
            };
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new()
            {
                Title = Strings.WTitle_SelectBgImage,
                Filter = $"{Tr.T("BgCanvas_ImageFilter")}|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.tif|{Tr.T("BgCanvas_AllFilesFilter")}|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                // Picking a file enables the canvas automatically. Cancelling leaves both the path
                // and the flag unchanged.
                ImagePath = dialog.FileName;
                IsCanvasEnabled = true;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }

    /// <summary>
    /// Plain settings holder. A new instance is disabled, has a null path and a 200 by 200 size,
    /// with zero offset and rotation.
    /// </summary>
    public class BackgroundCanvasSettings
    {
        public bool IsEnabled { get; set; }
        public string ImagePath { get; set; }
        public double Width { get; set; } = 200;
        public double Height { get; set; } = 200;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double Rotation { get; set; }
    }
}
