/*
 * Edits logo and startup-animation branding on a Draft loaded from a BrandingStore, and detects
 * real changes by comparing with a JSON snapshot taken at load or save. Handlers update Draft and
 * set a dirty flag, then Refresh writes Draft back into the controls with a loading flag set, so
 * the change events it causes are ignored. A host either saves through PreparePending or
 * CommitPending, or calls DiscardPending, which marks the view closed so later commits and file
 * picks do nothing. The splash preview is closed before file changes, saves, discard and unload.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters
{
    public partial class BrandingParametersView : UserControl
    {
        private readonly BrandingStore _store;
        /// <summary>
        /// _loading silences change handlers during Refresh; _dirty records an edit; _closed, set
        /// by DiscardPending, turns edits and commits into no-ops.
        /// </summary>
        private bool _loading, _dirty, _closed;
        /// <summary>
        /// JSON of Draft as last loaded or saved; PreparePending compares with it, so edits that
        /// return to the same values prepare nothing.
        /// </summary>
        private string _original;
        /// <summary>
        /// Preview window currently open, if any; ClosePreview closes and clears it.
        /// </summary>
        private SplashWindow _preview;
        internal BrandingSettings Draft { get; private set; }

        public BrandingParametersView() : this(BrandingStore.ForCurrentUser()) { }

        internal BrandingParametersView(BrandingStore store)
        {
            _store = store;
            Draft = store.Load();
            _original = JsonSerializer.Serialize(Draft);
            InitializeComponent();
            // Duration choices are the ints 1 through 10, matching the int that Setting_OnChanged
            // reads into StartupSeconds.
            Duration.ItemsSource = Enumerable.Range(1, 10).ToArray();
            Refresh();
            Unloaded += (_, _) => ClosePreview();
        }

        private void Refresh()
        {
            _loading = true;
            // Label falls back in order: default text when no file is set, the file name from the
            // path when no name is stored, else the stored name.
            LogoFileName.Text = string.IsNullOrEmpty(Draft.LogoFile)
                ? Tr.T("Branding_Default")
                : string.IsNullOrEmpty(Draft.LogoName)
                    ? Path.GetFileName(Draft.LogoFile)
                    : Draft.LogoName;
            LogoFileName.ToolTip = LogoFileName.Text;
            StartupFileName.Text = string.IsNullOrEmpty(Draft.StartupFile)
                ? Tr.T("Branding_DefaultAnimation")
                : string.IsNullOrEmpty(Draft.StartupName)
                    ? Path.GetFileName(Draft.StartupFile)
                    : Draft.StartupName;
            StartupFileName.ToolTip = StartupFileName.Text;
            // Uses a built-in image when TryLoadImage returns null.
            LogoPreview.Source = BrandingMedia.TryLoadImage(Draft.LogoFile)
                ?? new BitmapImage(new Uri(
                    "pack://application:,,,/TELVIBEX.Resources;component/Icons/App/App-MivaNoLogo.png"));
            ShowStartup.IsChecked = Draft.ShowStartup;
            StartupOptions.IsEnabled = Draft.ShowStartup;
            Duration.SelectedItem = Draft.StartupSeconds;
            // Duration can only be chosen once a custom startup file is set.
            Duration.IsEnabled = !string.IsNullOrEmpty(Draft.StartupFile);
            _loading = false;
        }

        private void Setting_OnChanged(object sender, RoutedEventArgs args)
        {
            // The null check skips events raised before StartupOptions is assigned.
            if (_loading || _closed || StartupOptions == null) return;
            Draft.ShowStartup = ShowStartup.IsChecked == true;
            // Only an int selection is taken; a null selection keeps the earlier seconds.
            if (Duration.SelectedItem is int seconds) Draft.StartupSeconds = seconds;
            StartupOptions.IsEnabled = Draft.ShowStartup;
            _dirty = true;
        }

        private void ChooseLogo_OnClick(object sender, RoutedEventArgs args) => ChooseFile(false);
        private void ChooseStartup_OnClick(object sender, RoutedEventArgs args) => ChooseFile(true);

        private void ChooseFile(bool startup)
        {
            var dialog = new OpenFileDialog
            {
                Title = Tr.T(startup ? "Branding_ChooseStartup" : "Branding_ChooseLogo"),
                Filter = startup
                    ? Tr.T("Branding_StartupFilter") + "|*.gif;*.mp4;*.png;*.jpg;*.jpeg;*.bmp;*.ico"
                    : Tr.T("Branding_LogoFilter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.ico",
                CheckFileExists = true,
                Multiselect = false,
            };
            if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
            // Errors from validation or path handling are shown in the error line instead of
            // escaping the click handler.
            try { SelectFile(dialog.FileName, startup); }
            catch (Exception error) { ShowError(error.Message); }
        }

        internal void SelectFile(string path, bool startup)
        {
            if (_closed) return;
            // Validation runs first, so a rejected file throws before the preview or Draft is
            // changed.
            BrandingMedia.Validate(path, startup);
            ClosePreview();
            if (startup)
            {
                // The full path is stored so the file can be found again later; the bare name
                // becomes the label.
                Draft.StartupFile = Path.GetFullPath(path);
                Draft.StartupName = Path.GetFileName(path);
            }
            else
            {
                Draft.LogoFile = Path.GetFullPath(path);
                Draft.LogoName = Path.GetFileName(path);
            }
            _dirty = true;
            ErrorText.Visibility = Visibility.Collapsed;
            Refresh();
        }

        private void ResetLogo_OnClick(object sender, RoutedEventArgs args)
        {
            ClosePreview();
            // Empty strings make Refresh show the default label and image.
            Draft.LogoFile = Draft.LogoName = "";
            _dirty = true;
            ErrorText.Visibility = Visibility.Collapsed;
            Refresh();
        }

        private void ResetStartup_OnClick(object sender, RoutedEventArgs args)
        {
            ClosePreview();
            Draft.StartupFile = Draft.StartupName = "";
            // Resetting the animation also restores the duration to 3 seconds.
            Draft.StartupSeconds = 3;
            _dirty = true;
            ErrorText.Visibility = Visibility.Collapsed;
            Refresh();
        }

        private void Preview_OnClick(object sender, RoutedEventArgs args)
        {
            ClosePreview();
            ErrorText.Visibility = Visibility.Collapsed;
            _preview = new SplashWindow(Draft, preview: true)
            {
                Owner = System.Windows.Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Topmost = false,
                ShowActivated = true,
            };
            _preview.PlaybackFailed += () => ShowError(Tr.T("Branding_PlaybackError"));
            _preview.Show();
            _preview.RequestClose();
        }

        internal void ClosePreview()
        {
            _preview?.Close();
            _preview = null;
        }

        /// <summary>
        /// Returns null when nothing needs saving: closed, never edited, or edited back to
        /// identical JSON; otherwise the store prepares a save of Draft without Draft being
        /// reloaded.
        /// </summary>
        internal BrandingStore.PreparedBrandingSave PreparePending()
        {
            if (_closed || !_dirty || _original == JsonSerializer.Serialize(Draft))
                return null;
            ClosePreview();
            return _store.PrepareSave(Draft);
        }

        internal void DiscardPending()
        {
            _closed = true;
            ClosePreview();
        }

        /// <summary>
        /// Returns true when there is nothing to save or the save succeeded; on failure it shows
        /// the error and returns false with _dirty still set, so a later commit can retry. After
        /// saving, Draft is reloaded from the store and the snapshot is reset to it.
        /// </summary>
        internal bool CommitPending()
        {
            if (_closed || !_dirty) return true;
            ClosePreview();
            try
            {
                _store.Save(Draft);
                Draft = _store.Load();
                _original = JsonSerializer.Serialize(Draft);
                _dirty = false;
                return true;
            }
            catch (Exception error)
            {
                ShowError(Tr.T("Branding_SaveError") + " " + error.Message);
                return false;
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
