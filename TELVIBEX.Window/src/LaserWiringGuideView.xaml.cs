/*
 * Lets the user pick a board series and a laser type, and shows the matching wiring diagram from
 * application resources in the current language. The board list is built once from known board
 * codes: an empty placeholder followed by the first CS and CC series found. Load sets both combo
 * boxes with _suppress raised, so the selection handlers skip their refreshes, then refreshes the
 * enabled state and the diagram once. A diagram URI is kept only after its image loads, and a
 * double-click on the image opens it in LaserWiringDialog, which also reuses BuildDiagramUri.
 */
using TELVIBEX.Presentation;

namespace TELVIBEX.Window
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using TELVIBEX.Core.Laser;
    using ResourcesLocalization = TELVIBEX.Resources.Localization;

    /// <summary>
    /// 激光接线指南页：按主板系列与激光类型显示对应的接线图。
    /// </summary>
    public partial class LaserWiringGuideView : UserControl
    {
        /// <summary>
        /// Root of the diagram images inside the resources assembly; BuildDiagramUri appends the
        /// language folder and file name.
        /// </summary>
        private const string WiringUriPrefix = "pack://application:,,,/TELVIBEX.Resources;Component/Visual/";

        private readonly List<ModelOption> _modelOptions;
        /// <summary>
        /// True while Load sets selections in code, so the change handlers return early.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// Laser suffix restored when the laser combo has no selection.
        /// </summary>
        private string _preferredLaserSuffix;
        /// <summary>
        /// Null unless the current diagram loaded; it gates the double-click.
        /// </summary>
        private string _currentDiagramUri;

        /// <summary>
        /// Board choice; an empty Series marks the placeholder entry.
        /// </summary>
        private sealed class ModelOption
        {
            /// <summary>
            /// The placeholder shows the localized prompt, and its empty series makes IsEmpty true.
            /// </summary>
            public static ModelOption CreateEmpty() { return new ModelOption(TELVIBEX.Resources.Localization.Tr.T("LaserWiringGuide_SelectBoardModel"), ""); }

            public ModelOption(string name, string series) { Name = name; Series = series; }
            public string Name { get; }
            public string Series { get; }
            public bool IsEmpty { get { return string.IsNullOrEmpty(Series); } }
        }

        private sealed class LaserOption
        {
            public LaserOption(string suffix, string label) { Suffix = suffix; Label = label; }
            public string Suffix { get; }
            public string Label { get; }
        }

        /// <summary>
        /// Suffix becomes part of the image file name and Label is what the user sees; "UV" is
        /// shown as YAG/UV.
        /// </summary>
        private readonly List<LaserOption> _laserOptions = new List<LaserOption>
        {
            new("Fiber", "Fiber"),
            new("UV", "YAG/UV"),
            new("CO2", "CO2"),
        };

        /// <summary>
        /// Starts from the device's current board code with the Fiber diagram.
        /// </summary>
        public LaserWiringGuideView()
            : this(LaserDeviceState.BoardModelCode, "Fiber") { }

        public LaserWiringGuideView(int preferredBoardCode = -1, string preferredLaserSuffix = null)
        {
            InitializeComponent();
            _modelOptions = BuildModelOptions();
            BoardModelCombo.ItemsSource = _modelOptions;
            LaserTypeCombo.ItemsSource = _laserOptions;
            Load(preferredBoardCode, preferredLaserSuffix);
        }

        /// <summary>重新按给定机型与激光系列加载。</summary>
        public void Load(int preferredBoardCode = -1, string preferredLaserSuffix = null)
        {
            // A null or empty suffix becomes Fiber, and SelectLaser maps an unknown one to the
            // first option, also Fiber.
            _preferredLaserSuffix = string.IsNullOrEmpty(preferredLaserSuffix) ? "Fiber" : preferredLaserSuffix;
            _suppress = true;
            try
            {
                SelectLaser(_preferredLaserSuffix);
                var preferredSeries = BoardModelInfo.Series(preferredBoardCode);
                // If no board matches the series, the placeholder at index 0 is chosen, which
                // leaves the laser combo disabled.
                var board = _modelOptions.FirstOrDefault(m => m.Series == preferredSeries) ?? _modelOptions[0];
                BoardModelCombo.SelectedItem = board;
            }
            finally
            {
                _suppress = false;
            }
            // Runs after _suppress is lowered so the refresh happens once, with both selections in
            // place.
            RefreshLaserTypeState();
            RefreshDiagram();
        }

        /// <summary>只保留 CS/CC 两个系列。</summary>
        private static List<ModelOption> BuildModelOptions()
        {
            var options = new List<ModelOption> { ModelOption.CreateEmpty() };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Scans every code 0 to 4095; the seen set keeps one entry per series, named series +
            // "2D", so the list holds at most three entries.
            for (var code = 0; code <= 4095; code++)
            {
                if (!BoardModelInfo.IsKnown(code)) continue;
                var series = BoardModelInfo.Series(code);
                if ((series == "CS" || series == "CC") && seen.Add(series))
                    options.Add(new ModelOption(series + "2D", series));
            }
            return options;
        }

        private void RefreshLaserTypeState()
        {
            // With no real board the laser combo is disabled, but its selection is kept.
            if (SelectedModel == null || SelectedModel.IsEmpty)
            {
                LaserTypeCombo.IsEnabled = false;
                return;
            }
            LaserTypeCombo.IsEnabled = true;
            if (SelectedLaser is null) SelectLaser(_preferredLaserSuffix);
        }

        private void RefreshDiagram()
        {
            // Cleared first so every early return leaves no image and no URI for the double-click.
            DiagramImage.Source = null;
            _currentDiagramUri = null;
            var model = SelectedModel;
            var laser = SelectedLaser;
            if (model == null || model.IsEmpty || laser == null)
            {
                EmptyHint.Text = TELVIBEX.Resources.Localization.Tr.T("LaserWiringGuide_SelectBoardModel");
                EmptyHint.Visibility = Visibility.Visible;
                return;
            }

            // Maps the series to its image folder name; any series other than CS or CC yields null
            // and the no-diagram hint.
            var series = model.Series == "CS" ? "CS2D" : model.Series == "CC" ? "CC2D" : null;
            if (series == null || string.IsNullOrEmpty(laser.Suffix))
            {
                EmptyHint.Text = TELVIBEX.Resources.Localization.Tr.T("LaserWiringGuide_NoDiagram");
                EmptyHint.Visibility = Visibility.Visible;
                return;
            }

            var uri = BuildDiagramUri(ResourcesLocalization.LangManager.CurrentPackId, series, laser.Suffix);
            try
            {
                DiagramImage.Source = new BitmapImage(new System.Uri(uri, System.UriKind.Absolute));
                // Recorded only after the bitmap was created, so double-click never opens a URI
                // that failed here.
                _currentDiagramUri = uri;
                EmptyHint.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // 资源缺失时显示提示，不让窗口报错。
                EmptyHint.Text = TELVIBEX.Resources.Localization.Tr.T("LaserWiringGuide_NoDiagram");
                EmptyHint.Visibility = Visibility.Visible;
            }
        }

        /// <summary>中文包（或未设置语言）走根目录，其余语言走 Enu/ 子目录；接线图随语言换图。</summary>
        internal static string BuildDiagramUri(string languagePackId, string series, string laserSuffix)
        {
            // Example: ("Enu", "CS2D", "CO2") gives the prefix plus "Enu/Wiring-CS2D-CO2.png";
            // "chs" in any case uses the root folder.
            var langDir = string.IsNullOrWhiteSpace(languagePackId) ||
                          string.Equals(languagePackId, "Chs", StringComparison.OrdinalIgnoreCase)
                ? ""
                : "Enu/";
            return WiringUriPrefix + langDir + $"Wiring-{series}-{laserSuffix}.png";
        }

        private void SelectLaser(string suffix)
        {
            // An unknown suffix falls back to the first option, Fiber.
            var laser = _laserOptions.FirstOrDefault(x => x.Suffix == suffix) ?? _laserOptions[0];
            LaserTypeCombo.SelectedItem = laser;
        }

        private ModelOption SelectedModel => BoardModelCombo.SelectedItem as ModelOption;
        private LaserOption SelectedLaser => LaserTypeCombo.SelectedItem as LaserOption;

        private void BoardModel_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during Load, which refreshes once itself.
            if (_suppress) return;
            RefreshLaserTypeState();
            RefreshDiagram();
        }

        private void LaserType_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            RefreshDiagram();
        }

        // 双击图片打开当前接线图的大图窗口。
        private void Diagram_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Single clicks and clicks with no loaded diagram do nothing.
            if (e.ClickCount < 2 || string.IsNullOrEmpty(_currentDiagramUri)) return;
            var dialog = LaserWiringDialog.ForImage(_currentDiagramUri);
            // Ties the modal dialog to the window hosting this view; ShowDialog blocks until it
            // closes.
            dialog.Owner = System.Windows.Window.GetWindow(this);
            dialog.ShowDialog();
        }
    }
}
