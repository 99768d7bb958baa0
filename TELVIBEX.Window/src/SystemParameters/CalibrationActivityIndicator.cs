/*
 * Slim progress bar styled in code that stays hidden until SetBusy(true) shows it. Animation runs
 * only while the bar is visible and the system client-area animation setting is on; Unloaded turns
 * it off and Loaded derives it again, so a bar left busy resumes animating when loaded again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TELVIBEX.Window.SystemParameters
{
    // Indeterminate progress gauge for an asynchronous board calibration.
    public sealed class CalibrationActivityIndicator : ProgressBar
    {
        public CalibrationActivityIndicator()
        {
            Height = 4;
            Margin = new Thickness(0, 5, 0, 0);
            Foreground = new SolidColorBrush(Color.FromRgb(36, 91, 196));
            Background = new SolidColorBrush(Color.FromRgb(230, 237, 247));
            BorderThickness = new Thickness(0);
            Visibility = Visibility.Hidden;
            IsHitTestVisible = false;
            Focusable = false;
            Unloaded += (_, _) => IsIndeterminate = false;
            Loaded += (_, _) => IsIndeterminate =
                Visibility == Visibility.Visible && System.Windows.SystemParameters.ClientAreaAnimation;
        }

        /// <summary>
        /// Value 100 keeps the bar full when animation is off, so busy still shows; idle collapses
        /// the bar instead of hiding it, unlike the Hidden set in the constructor.
        /// </summary>
        public void SetBusy(bool busy)
        {
            IsIndeterminate = busy && System.Windows.SystemParameters.ClientAreaAnimation;
            Value = busy ? 100 : 0;
            Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
