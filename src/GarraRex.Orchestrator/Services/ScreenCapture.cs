using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>
    /// PNG screenshots for troubleshoot tickets: "full" (the whole virtual screen)
    /// and "monitor_N" per screen (MonitorManager's order, primary first). A GDI
    /// screen copy misses WPF windows with AllowsTransparency, so each visible
    /// overlay window is rendered and drawn in at its screen position.
    /// Call on the UI thread.
    /// </summary>
    public static class ScreenCapture
    {
        public static List<(string Kind, byte[] Png)> CaptureAllMonitors(IEnumerable<Window> overlays)
        {
            var result = new List<(string Kind, byte[] Png)>();
            try
            {
                var monitors = MonitorManager.GetAllMonitorBounds();
                if (monitors.Count == 0) return result;
                var layers = overlays.Where(w => w != null && w.IsVisible).Select(RenderOverlay)
                    .Where(l => l.Image != null).ToList();
                try
                {
                    var full = new MonitorManager.RECT
                    {
                        Left = monitors.Min(m => m.Left), Top = monitors.Min(m => m.Top),
                        Right = monitors.Max(m => m.Right), Bottom = monitors.Max(m => m.Bottom),
                    };
                    result.Add(("full", Capture(full, layers)));
                    for (int i = 0; i < monitors.Count; i++)
                        result.Add(($"monitor_{i}", Capture(monitors[i], layers)));
                }
                finally
                {
                    foreach (var l in layers) l.Image?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Screen capture failed");
            }
            return result;
        }

        private static byte[] Capture(MonitorManager.RECT r, List<(System.Drawing.Bitmap? Image, int X, int Y)> layers)
        {
            using var bmp = new System.Drawing.Bitmap(r.Right - r.Left, r.Bottom - r.Top);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(r.Left, r.Top, 0, 0, bmp.Size);
                foreach (var (image, x, y) in layers)
                    g.DrawImage(image!, x - r.Left, y - r.Top);
            }
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }

        /// <summary>Renders a WPF window at device pixels; returns it with its screen position.</summary>
        private static (System.Drawing.Bitmap? Image, int X, int Y) RenderOverlay(Window w)
        {
            try
            {
                var toDevice = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
                int width = (int)Math.Ceiling(w.ActualWidth * toDevice.M11);
                int height = (int)Math.Ceiling(w.ActualHeight * toDevice.M22);
                if (width <= 0 || height <= 0 || w.Content is not Visual content) return (null, 0, 0);

                var rtb = new RenderTargetBitmap(width, height, 96 * toDevice.M11, 96 * toDevice.M22, PixelFormats.Pbgra32);
                rtb.Render(content);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                var ms = new MemoryStream();
                encoder.Save(ms);
                ms.Position = 0;
                return (new System.Drawing.Bitmap(ms), (int)Math.Round(w.Left * toDevice.M11), (int)Math.Round(w.Top * toDevice.M22));
            }
            catch (Exception ex)
            {
                Log.Debug("Overlay render for screenshot failed: {Msg}", ex.Message);
                return (null, 0, 0);
            }
        }
    }
}
