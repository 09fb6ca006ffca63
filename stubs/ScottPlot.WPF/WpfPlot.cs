// Stand-in for the ScottPlot.WPF package (not served here): own code that shows a ScottPlot Plot in WPF
// through ScottPlot's own image rendering. No mouse interaction and no context menu.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Interactivity;

namespace ScottPlot.WPF
{
    public class WpfPlot : ContentControl
    {
        private readonly System.Windows.Controls.Image image = new System.Windows.Controls.Image { Stretch = Stretch.Fill };

        public WpfPlot()
        {
            this.Focusable = false;
            this.Content = this.image;
            this.SizeChanged += (s, e) => this.Refresh();
        }

        public Plot Plot { get; } = new Plot();

        /// <summary>The stand-in feeds no input to it, so the plot never reacts to the mouse either way.
        /// It has no plot control, so disabling it (a lost focus) has no response state to reset.</summary>
        public UserInputProcessor UserInputProcessor { get; } = new UserInputProcessor(null) { LostFocusAction = _ => { } };

        /// <summary>Kept for the callers; the stand-in shows no context menu.</summary>
        public IPlotMenu Menu { get; set; }

        /// <summary>Renders Plot at the control's size in device pixels (Plot.ScaleFactor sizes its contents).</summary>
        public void Refresh()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var width = (int)Math.Round(this.ActualWidth * dpi.DpiScaleX);
            var height = (int)Math.Round(this.ActualHeight * dpi.DpiScaleY);
            if (width < 1 || height < 1)
            {
                this.image.Source = null;
                return;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(this.Plot.GetImageBytes(width, height, ImageFormat.Png));
            bitmap.EndInit();
            bitmap.Freeze();
            this.image.Source = bitmap;
        }
    }
}
