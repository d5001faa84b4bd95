using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace GarraRex.Orchestrator.Views
{
    /// <summary>
    /// The player-facing full-screen canvas, one per monitor, driven by
    /// UnifiedCanvasController: boot status, idle / lock-down messages, the booking
    /// welcome and the grace countdown. The brand logo stays on top; each Show*
    /// swaps the one content area under it.
    /// </summary>
    public class UnifiedCanvasWindow : Window
    {
        public enum InputDismissalMode { Soft, Hard }

        /// <summary>Soft: any key, mouse or touch input raises DismissRequested. Hard: input is ignored.</summary>
        public InputDismissalMode DismissalMode { get; set; } = InputDismissalMode.Soft;
        public event EventHandler? DismissRequested;
        public event EventHandler? WelcomeStartClicked;

        private const string DefaultLogoUri = "pack://application:,,,/GarraRex.Orchestrator;component/GarraRex.Orchestrator/Views/default_logo.png";
        private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x5B, 0xC5, 0x00));
        private static readonly Brush Muted = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
        private static readonly Brush Gradient = new LinearGradientBrush(
            Color.FromRgb(0x00, 0x36, 0x6B), Color.FromRgb(0x0E, 0x5F, 0x2A),
            new Point(0.5, 0), new Point(0.5, 1));

        private readonly Image _logo = new()
        {
            Height = 140,
            Margin = new Thickness(0, 60, 0, 30),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        private readonly ContentControl _content = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(40, 0, 40, 120),
        };

        public UnifiedCanvasWindow()
        {
            Title = "Bay";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Background = Gradient;

            var root = new DockPanel();
            DockPanel.SetDock(_logo, Dock.Top);
            root.Children.Add(_logo);
            root.Children.Add(_content);
            Content = root;

            PreviewKeyDown += (_, _) => OnPlayerInput();
            PreviewMouseDown += (_, _) => OnPlayerInput();
            PreviewTouchDown += (_, _) => OnPlayerInput();
        }

        private void OnPlayerInput()
        {
            if (DismissalMode == InputDismissalMode.Soft) DismissRequested?.Invoke(this, EventArgs.Empty);
        }

        public void ApplyBrandLogo(string? path) => _logo.Source = LoadLogo(path);

        /// <summary>The image at path, else the embedded default logo (also for SVG, which WPF can't decode).</summary>
        internal static ImageSource LoadLogo(string? path) => LoadImage(path) ?? new BitmapImage(new Uri(DefaultLogoUri));

        /// <summary>The image at path, loaded without holding the file; null when there is none or WPF can't decode it.</summary>
        private static ImageSource? LoadImage(string? path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    // OnLoad + IgnoreImageCache: don't hold the file, the heartbeat replaces it.
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    image.UriSource = new Uri(path);
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
                catch { /* undecodable (e.g. SVG) — the caller falls back */ }
            }
            return null;
        }

        /// <summary>The owner's booking background that the heartbeat caches, filling the screen; null keeps the gradient.</summary>
        private static Brush? BookingBackground()
        {
            try
            {
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GolfSimPro", "booking-bg");
                var file = Directory.Exists(dir) ? Directory.GetFiles(dir, "booking-bg*").FirstOrDefault() : null;
                return LoadImage(file) is { } image ? new ImageBrush(image) { Stretch = Stretch.UniformToFill } : null;
            }
            catch { return null; }   // the heartbeat is replacing it — keep the gradient
        }

        public void ShowBoot(string status) => ShowLines(
            Line("GETTING YOUR BAY READY", 22, Green, FontWeights.SemiBold),
            Line(status, 34, Brushes.White, FontWeights.Bold));

        public void ShowIdleMessage(string message) => ShowLines(
            Line(message, 44, Brushes.White, FontWeights.Bold));

        public void ShowGrace(int minutes) => ShowLines(
            Line("YOUR BOOKING HAS ENDED", 30, Green, FontWeights.Bold),
            Line($"{minutes} minute{(minutes == 1 ? "" : "s")} left", 56, Brushes.White, FontWeights.ExtraBold));

        /// <summary>Three greeting lines, the time line and the start button, in the
        /// welcome preview's look (BookingWelcomePreview).</summary>
        public void ShowWelcome(string tier1, string tier2, string tier3, string timeLine)
        {
            var panel = new StackPanel();
            if (!string.IsNullOrWhiteSpace(tier1)) panel.Children.Add(Line(tier1.ToUpperInvariant(), 30, Green, FontWeights.Bold));
            if (!string.IsNullOrWhiteSpace(tier2)) panel.Children.Add(Line(tier2.ToUpperInvariant(), 56, Brushes.White, FontWeights.ExtraBold));
            if (!string.IsNullOrWhiteSpace(tier3)) panel.Children.Add(Line(tier3.ToUpperInvariant(), 28, Brushes.White, FontWeights.SemiBold));
            panel.Children.Add(new Rectangle
            {
                Height = 3, Width = 120, Fill = Green,
                Margin = new Thickness(0, 12, 0, 14),
            });
            panel.Children.Add(Line("READY TO TEE OFF?", 22, Green, FontWeights.SemiBold));
            panel.Children.Add(Line(timeLine, 16, Muted, FontWeights.Normal));

            var start = new Button
            {
                Content = "▶  LET'S PLAY",
                Width = 320, Height = 64,
                Margin = new Thickness(0, 24, 0, 0),
                Background = Green,
                Foreground = Brushes.White,
                FontWeight = FontWeights.ExtraBold,
                FontSize = 22,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            start.Click += (_, _) => WelcomeStartClicked?.Invoke(this, EventArgs.Empty);
            panel.Children.Add(start);

            Background = BookingBackground() ?? Gradient;

            _content.Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(60, 44, 60, 44),
                MaxWidth = 820,
                MinWidth = 480,
                Child = panel,
            };
        }

        private void ShowLines(params TextBlock[] lines)
        {
            var panel = new StackPanel();
            foreach (var l in lines) panel.Children.Add(l);
            _content.Content = panel;
            Background = Gradient;
        }

        private static TextBlock Line(string text, double size, Brush brush, FontWeight weight) => new()
        {
            Text = text ?? "",
            FontSize = size,
            FontWeight = weight,
            Foreground = brush,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
    }
}
