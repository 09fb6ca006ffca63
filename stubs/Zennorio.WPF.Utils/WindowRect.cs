// Stand-in for the Zennorio.WPF.Utils library (not available here): own code written from its callers.
using System;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace Zennorio.WPF.Utils
{
    /// <summary>
    /// A window's normal (restored) bounds in device-independent units and whether it is maximized.
    /// NaN means "not set" (a window not yet placed); ApplyTo leaves such values alone.
    /// Equal by value (== and != included).
    /// </summary>
    public sealed class WindowRect : IEquatable<WindowRect>
    {
        private readonly double left;
        private readonly double top;
        private readonly double width;
        private readonly double height;
        private readonly bool isMaximized;

        private WindowRect(double left, double top, double width, double height, bool isMaximized)
        {
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;
            this.isMaximized = isMaximized;
        }

        public static WindowRect From(Window window)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));
            var isMaximized = window.WindowState == WindowState.Maximized;
            var restore = window.RestoreBounds;
            if (window.WindowState != WindowState.Normal && !restore.IsEmpty)
                return new WindowRect(restore.Left, restore.Top, restore.Width, restore.Height, isMaximized);
            return new WindowRect(window.Left, window.Top, window.Width, window.Height, isMaximized);
        }

        /// <summary>Shrinks and moves the bounds so they lie on the (virtual) screen.</summary>
        public WindowRect ClampToScreen()
        {
            var screenLeft = SystemParameters.VirtualScreenLeft;
            var screenTop = SystemParameters.VirtualScreenTop;
            var screenWidth = SystemParameters.VirtualScreenWidth;
            var screenHeight = SystemParameters.VirtualScreenHeight;

            var w = double.IsNaN(this.width) ? this.width : Math.Min(this.width, screenWidth);
            var h = double.IsNaN(this.height) ? this.height : Math.Min(this.height, screenHeight);
            var l = double.IsNaN(this.left) ? this.left : Clamp(this.left, screenLeft, screenLeft + screenWidth - (double.IsNaN(w) ? 0 : w));
            var t = double.IsNaN(this.top) ? this.top : Clamp(this.top, screenTop, screenTop + screenHeight - (double.IsNaN(h) ? 0 : h));
            return new WindowRect(l, t, w, h, this.isMaximized);
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(value, max));
        }

        public void ApplyTo(Window window)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));
            if (!double.IsNaN(this.left) && !double.IsNaN(this.top))
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = this.left;
                window.Top = this.top;
            }
            if (!double.IsNaN(this.width))
                window.Width = this.width;
            if (!double.IsNaN(this.height))
                window.Height = this.height;
            if (this.isMaximized)
                window.WindowState = WindowState.Maximized;
        }

        public JObject ToJSON()
        {
            return new JObject(
                new JProperty("left", this.left),
                new JProperty("top", this.top),
                new JProperty("width", this.width),
                new JProperty("height", this.height),
                new JProperty("isMaximized", this.isMaximized));
        }

        /// <summary>Reads what ToJSON wrote; a missing value is NaN (not maximized).</summary>
        public static WindowRect Parse(JObject obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));
            return new WindowRect(
                (double?)obj["left"] ?? double.NaN,
                (double?)obj["top"] ?? double.NaN,
                (double?)obj["width"] ?? double.NaN,
                (double?)obj["height"] ?? double.NaN,
                (bool?)obj["isMaximized"] ?? false);
        }

        public bool Equals(WindowRect other)
        {
            return !(other is null) &&
                this.left.Equals(other.left) &&
                this.top.Equals(other.top) &&
                this.width.Equals(other.width) &&
                this.height.Equals(other.height) &&
                this.isMaximized == other.isMaximized;
        }

        public override bool Equals(object obj) => this.Equals(obj as WindowRect);

        public override int GetHashCode()
        {
            return (this.left, this.top, this.width, this.height, this.isMaximized).GetHashCode();
        }

        public static bool operator ==(WindowRect a, WindowRect b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(WindowRect a, WindowRect b) => !(a == b);
    }
}
