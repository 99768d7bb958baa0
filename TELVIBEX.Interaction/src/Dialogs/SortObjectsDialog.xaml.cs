/*
 * Shows the shared path sort settings as three mode buttons and keeps the highlighted button in
 * step with PathSortMode. Clicks go through SelectionSortService.ToggleMode instead of setting the
 * mode directly. The PropertyChanged raised on the settings then calls _RefreshButtons, so the
 * highlight follows the settings even when the mode changes elsewhere. The handler is detached
 * when the window closes, so the shared settings object stops referencing the dialog.
 */
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Dialogs
{
  public partial class SortObjectsDialog : TELVIBEX.Presentation.Dialog
  {
    private readonly PathSortSettings _Settings;

    private static readonly Brush _ActiveBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));
    private static readonly Brush _ActiveText = System.Windows.Media.Brushes.White;
    private static readonly Brush _InactiveText = System.Windows.Media.Brushes.Black;

    public SortObjectsDialog() : base((System.Windows.Window)null)
    {
      this.InitializeComponent();

      // Freezing makes the shared static brush immutable; it happens once, and later dialogs skip
      // it because the brush is already frozen.
      if (_ActiveBrush.CanFreeze && !_ActiveBrush.IsFrozen)
        _ActiveBrush.Freeze();

      _Settings = SelectionSortService.Settings;
      this.DataContext = _Settings;

      _Settings.PropertyChanged += _Settings_PropertyChanged;
      this.Closed += (_, _) => _Settings.PropertyChanged -= _Settings_PropertyChanged;

      _RefreshButtons();
    }

    private void _Settings_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(PathSortSettings.PathSortMode))
        _RefreshButtons();
    }

    private void _RefreshButtons()
    {
      var mode = _Settings.PathSortMode;
      // At most one button is highlighted; a mode other than these three leaves all of them plain.
      _Apply(SelectionOrderButton, mode == PathSortMode.SelectionOrder);
      _Apply(HorizontalFirstButton, mode == PathSortMode.HorizontalFirst);
      _Apply(VerticalFirstButton, mode == PathSortMode.VerticalFirst);
    }

    private static void _Apply(Button button, bool active)
    {
      if (active)
      {
        button.Background = _ActiveBrush;
        button.Foreground = _ActiveText;
        button.FontWeight = System.Windows.FontWeights.SemiBold;
      }
      else
      {
        // Clearing the value restores the background from the style or template instead of forcing
        // a fixed colour.
        button.ClearValue(Control.BackgroundProperty);
        button.Foreground = _InactiveText;
        button.FontWeight = System.Windows.FontWeights.Normal;
      }
    }

    private void SelectionOrderButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      SelectionSortService.ToggleMode(PathSortMode.SelectionOrder);
    }

    private void HorizontalFirstButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      SelectionSortService.ToggleMode(PathSortMode.HorizontalFirst);
    }

    private void VerticalFirstButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      SelectionSortService.ToggleMode(PathSortMode.VerticalFirst);
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      // Nothing is written here; mode changes already went through the service on each click.
      DialogResult = true;
      Close();
    }
  }
}
