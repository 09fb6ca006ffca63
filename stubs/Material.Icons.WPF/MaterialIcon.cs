// Stand-in for the Material.Icons.WPF package (not served here): own code that draws the icon path
// data of the Material.Icons package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Material.Icons.WPF
{
    /// <summary>The icon of Kind, scaled to fit, filled with Foreground.</summary>
    public class MaterialIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(MaterialIconKind), typeof(MaterialIcon),
            new PropertyMetadata(default(MaterialIconKind), (d, e) => ((MaterialIcon)d).UpdatePath()));

        private readonly Path path = new Path { Stretch = Stretch.Uniform };

        public MaterialIcon()
        {
            this.path.SetBinding(Shape.FillProperty, new Binding(nameof(this.Foreground)) { Source = this });
            this.AddVisualChild(this.path);
            this.UpdatePath();
        }

        public MaterialIconKind Kind
        {
            get => (MaterialIconKind)this.GetValue(KindProperty);
            set => this.SetValue(KindProperty, value);
        }

        private void UpdatePath()
        {
            var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(this.Kind));
            geometry.Freeze();
            this.path.Data = geometry;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => this.path;

        protected override Size MeasureOverride(Size constraint)
        {
            // Without a size of its own the icon is 24 units, the size its path data is drawn for.
            var size = new Size(System.Math.Min(24, constraint.Width), System.Math.Min(24, constraint.Height));
            this.path.Measure(size);
            return size;
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            this.path.Arrange(new Rect(arrangeSize));
            return arrangeSize;
        }
    }
}
