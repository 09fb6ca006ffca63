/*
 * Measurement box control whose BoxPadding dependency property lets the owning XAML set inner
 * padding. The padding defaults to zero on every side.
 */
using System.Windows;
using System.Windows.Controls;

namespace PortableLumberGrader.View
{
    public partial class MeasurementBoxView : UserControl
    {
        public MeasurementBoxView()
        {
            this.InitializeComponent();
        }

        public Thickness BoxPadding
        {
            get => (Thickness)GetValue(BoxPaddingProperty);
            set => SetValue(BoxPaddingProperty, value);
        }

        /// <summary>
        /// Registered as a dependency property so it can be bound and styled.
        /// </summary>
        public static readonly DependencyProperty BoxPaddingProperty =
            DependencyProperty.Register("BoxPadding", typeof(Thickness),
                typeof(MeasurementBoxView), new PropertyMetadata(new Thickness(0)));
    }
}
