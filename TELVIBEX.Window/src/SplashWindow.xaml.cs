using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Startup splash screen.
    ///
    /// The splash animates independently of init work — close is requested
    /// via <see cref="RequestClose"/>, and the splash only fades out once
    /// that request has arrived AND the intro animation or custom media has
    /// completed. A 20-second fallback fires only if both signals fail, so a
    /// hung init flow can no longer block the user indefinitely.
    /// </summary>
    public partial class SplashWindow : System.Windows.Window
    {
        internal event Action PlaybackFailed;
        public SplashWindow()
            : this(Branding.Current, false)
        {
        }

        internal SplashWindow(BrandingSettings settings, bool preview)
        {
            // Later changes to Branding.Current do not affect a splash that is already showing.
            _settings = settings.Copy();
            _preview = preview;
            InitializeComponent();
            // AllowsTransparency can only be set before the window is first shown, so the MP4
            // check has to run here in the constructor. MP4 playback uses an opaque white window
            // with no margin.
            if (string.Equals(Path.GetExtension(_settings.StartupFile), ".mp4", StringComparison.OrdinalIgnoreCase))
            {
                AllowsTransparency = false;
                Background = Brushes.White;
                RootBorder.Margin = new Thickness(0);
            }

            var customLogo = BrandingMedia.TryLoadImage(_settings.LogoFile);
            if (customLogo !=
                null)
            {
                // Both glitch layers use the custom logo too, so the glitch effect always matches
                // the logo on screen.
                LogoImage.Source = GlitchTop.Source = GlitchBottom.Source =
                    customLogo;
                BrandSubtitle.Visibility =
                    Visibility.Collapsed;
            }

            Closed += _OnClosed;
            // Only in preview, Enter skips straight to the fade-out.
            if (_preview) KeyDown += (_, e) => { if (e.Key == Key.Enter) _CloseNow(); };
        }

        /// <summary>
        /// Shows the splash and starts a 20-second failsafe timer. The main
        /// window is expected to call <see cref="RequestClose"/> when it is
        /// ready; once the intro has also completed, the splash fades out
        /// via _CloseNow().
        /// </summary>
        public new void Show()
        {
            StartupProfiler.Mark("Splash.Window.Show.Enter");
            // Paint the first (most opaque) frame immediately so the
            // window is visible while the dispatcher renders the intro.
            Opacity = 1.0;
            // StartAnimation runs after base.Show so the intro starts on a window that is already
            // visible.
            base.Show();

            StartAnimation();

            _fallbackTimer =
                new
                    DispatcherTimer
                (
                )
                {
                    Interval =
                        FallbackTimeout
                };
            _fallbackTimer
                .Tick +=
                _OnFallbackTimeout;
            _fallbackTimer.Start();
            // Handles a RequestClose that arrived before Show, when the intro is already marked
            // done.
            _TryClose();
        }

        internal void StartAnimation()
        {
            if (!TryStartCustomMedia())
                StartBuiltInAnimation();
        }

        private bool TryStartCustomMedia()
        {
            // With no startup file configured, the built-in intro plays.
            if (string
                    .IsNullOrEmpty(_settings.StartupFile))
                return false;
            try
            {
                // Any validation or load failure below ends up in the catch and falls back to the
                // built-in intro.
                BrandingMedia.Validate(_settings.StartupFile, true);
                BuiltInArtwork.Visibility = Visibility.Collapsed;
                var extension = System.IO.Path.GetExtension(_settings.StartupFile).ToLowerInvariant();
                if (extension == ".mp4")
                {
                    CustomVideo.Visibility = Visibility.Visible;
                    CustomVideo.Source = new System.Uri(_settings.StartupFile, UriKind.Absolute);
                    CustomVideo.Play();
                }
                else
                {
                    CustomImage.Visibility = Visibility.Visible;
                    if (extension == ".gif")
                    {
                        // A GIF decoding failure reports through the callback and switches to the
                        // built-in intro.
                        _gif = new BrandingGifPlayer(_settings.StartupFile, frame => CustomImage.Source = frame, FallBackToBuiltIn);
                        _gif.Start();
                    }
                    else
                    {
                        CustomImage.Source = BrandingMedia.LoadImage(_settings.StartupFile);
                    }
                }

                // MP4 timing starts once the video has opened. Image/GIF use the configured duration from 1 to 10 seconds.
                if (extension != ".mp4")
                    StartCustomTimer();
                return true;
            }
            catch
            {
                FallBackToBuiltIn();
                // Returns true because FallBackToBuiltIn has already started the built-in intro.
                // Returning false would start it a second time and attach a second Completed
                // handler.
                return true;
            }
        }

        private void CustomVideo_OnMediaFailed(object sender, ExceptionRoutedEventArgs e) => FallBackToBuiltIn();

        private void CustomVideo_OnMediaOpened(object sender, RoutedEventArgs e)
        {
            if (_closing)
                return;
            // A zero size, or anything larger than 1920x1080, counts as unusable video and falls
            // back.
            if (CustomVideo.NaturalVideoWidth <= 0 || CustomVideo.NaturalVideoHeight <= 0 || CustomVideo.NaturalVideoWidth > 1920 || CustomVideo.NaturalVideoHeight > 1080)
            {
                FallBackToBuiltIn();
                return;
            }
            StartCustomTimer();
        }

        private void StartCustomTimer()
        {
            _customTimer?.Stop();
            // The configured seconds are clamped to 1..10. For example, 0 gives 1 s and 15 gives
            // 10 s.
            _customTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Clamp(_settings.StartupSeconds, 1, 10)) };
            _customTimer.Tick += (_, _) =>
            {
                // One-shot: the end of custom media must signal completion only once.
                _customTimer.Stop();
                _gif?.Dispose();
                _gif = null;
                // Pausing keeps the last video frame on screen during the fade.
                if (CustomVideo.Visibility == Visibility.Visible)
                    CustomVideo.Pause();
                // The end of custom media counts as intro completion for the close handshake.
                _OnIntroCompleted(this, EventArgs.Empty);
            };
            _customTimer.Start();
        }

        private void FallBackToBuiltIn()
        {
            // Once the fade-out has begun, a late media failure must not restart the intro.
            if (_closing)
            {
                return;
            }
            _customTimer?.Stop();
            _gif?.Dispose();
            _gif = null;
            CustomVideo.Close();
            CustomVideo.Visibility = CustomImage.Visibility = Visibility.Collapsed;
            BuiltInArtwork.Visibility = Visibility.Visible;
            StartBuiltInAnimation();
            // Raised only after the built-in intro is already running.
            PlaybackFailed?.Invoke();
        }

        private void StartBuiltInAnimation()
        {
            try
            {
                _introStoryboard = (Storyboard)FindResource("IntroStoryboard");
                _introStoryboard.Completed += _OnIntroCompleted;
                _introStoryboard.Begin(this, isControllable: true);
            }
            catch
            {
                _animationDone = true;   // safety net; no animation could be played
            }
            _TryClose();
        }

        public void RequestClose()
        {
            _closeRequested = true;
            _TryClose();
        }

        private void _OnIntroCompleted(object sender, EventArgs e)
        {
            StartupProfiler.Mark("Splash.AnimationCompleted");
            _animationDone = true;
            _TryClose();
        }

        /// <summary>
        /// Ignores both close signals and forces the fade-out.
        /// </summary>
        private void _OnFallbackTimeout(object sender, EventArgs e)
        {
            StartupProfiler.Mark("Splash.FallbackTimeout");
            _fallbackTimer?.Stop();
            _CloseNow();
        }

        private void _TryClose()
        {
            // Hold until both signals arrive — animation finished AND main
            // window signalled ready. The user sees the full intro every
            // time; the timer exists only as a hard ceiling for pathological
            // cases.
            if (_animationDone && _closeRequested)
                _CloseNow();
        }

        private void _CloseNow()
        {
            if (_closing)
                return;
            // Every close path goes through here, so this flag guarantees a single fade and stops
            // the fallback paths.
            _closing = true;
            _fallbackTimer?.Stop();
            _customTimer?.Stop();
            // Starting from the current opacity avoids a visible jump if the opacity is already
            // below 1.
            var fade = new DoubleAnimation
            {
                From = Opacity,
                To = 0.0,
                Duration = FadeOutDuration,
                // Hold (not Stop) after completion: if anything triggers
                // Close() in the meantime, the splash stays at opacity 0
                // rather than snapping back to 1.0 for a frame.
                FillBehavior = FillBehavior.HoldEnd,
            };
            // Cleanup happens in _OnClosed, which also covers a Close that does not go through the
            // fade.
            fade.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, fade);
        }

        private static readonly TimeSpan FallbackTimeout =
            TimeSpan.FromSeconds(20);

        private static readonly Duration FadeOutDuration =
            new Duration(
                TimeSpan.FromMilliseconds(180)
            );
        private DispatcherTimer _fallbackTimer;
        private Storyboard _introStoryboard;
        private bool _animationDone;
        private bool _closeRequested;
        private bool _closing;
        private readonly BrandingSettings _settings;
        private readonly bool _preview;
        private DispatcherTimer _customTimer;
        private BrandingGifPlayer _gif;
        private void _OnClosed(object sender, EventArgs e)
        {
            // Set here as well because the window can be closed without _CloseNow.
            _closing = true;
            _fallbackTimer?.Stop();
            _customTimer?.Stop();
            _gif?.Dispose();
            CustomVideo.Close();
            // The storyboard was begun as controllable on this window, so it is removed
            // explicitly.
            _introStoryboard?.Remove(this);
            // A preview splash must not be reported as the startup splash closing.
            if (!_preview)
                StartupProfiler.SignalSplashClosed();
        }
    }
}
