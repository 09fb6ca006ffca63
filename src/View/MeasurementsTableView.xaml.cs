/*
 * Measurements table control with a bindable timestamp-column visibility, visible by default, and
 * a menu button that opens its context menu on a normal click.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PortableLumberGrader.View
{
    public partial class MeasurementsTableView : UserControl
    {
        public MeasurementsTableView()
        {
            this.InitializeComponent();
        }

        public Visibility TimestampColumnVisibility
        {
            get => (Visibility)GetValue(TimestampColumnVisibilityProperty);
            set => SetValue(TimestampColumnVisibilityProperty, value);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A context menu is not part of the visual tree, so it does not inherit the control's
            // DataContext. Copying the DataContext on Loaded lets the menu's bindings resolve.
            try
            {
                // https://stackoverflow.com/questions/4452333/wpf-how-to-bind-contextmenu-when-it-is-not-in-visual-tree
                menuButton.ContextMenu.DataContext = DataContext;
            }
            catch (Exception exc)
            {
                MainWindow.HandleException(exc);
            }
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opening the menu directly lets a left click show it; otherwise it would need a
                // right click.
                menuButton.ContextMenu.IsOpen = true;
            }
            catch (Exception exc)
            {
                MainWindow.HandleException(exc);
            }
        }

        public static readonly DependencyProperty TimestampColumnVisibilityProperty =
            DependencyProperty.Register("TimestampColumnVisibility", typeof(Visibility),
                typeof(MeasurementsTableView), new PropertyMetadata(Visibility.Visible));
    }
}
