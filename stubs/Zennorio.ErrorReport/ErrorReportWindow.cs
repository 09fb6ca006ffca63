// Stand-in for the Zennorio.ErrorReport library (not available here): own code written from its callers.
using System.Windows;
using System.Windows.Controls;

namespace Zennorio.ErrorReport
{
    /// <summary>
    /// Asks the user whether to send an error report, showing the error and an e-mail field.
    /// ShowDialog() is true when the user chose to send.
    /// </summary>
    public class ErrorReportWindow : Window
    {
        readonly TextBox emailTextBox;
        readonly TextBox detailsTextBox;

        public ErrorReportWindow()
        {
            this.Title = "Error report";
            this.Width = 600;
            this.Height = 450;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ShowInTaskbar = false;

            var sendButton = new Button { Content = "Send", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
            sendButton.Click += (s, e) => this.DialogResult = true;
            var cancelButton = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(sendButton);
            buttons.Children.Add(cancelButton);

            this.emailTextBox = new TextBox { Margin = new Thickness(0, 2, 0, 8) };
            this.detailsTextBox = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 2, 0, 0),
            };

            var panel = new DockPanel { Margin = new Thickness(12) };
            AddTop(panel, new TextBlock { Text = "An error occurred. You can send an error report with the logs and the current project to help fix it.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            AddTop(panel, new TextBlock { Text = "E-mail (optional):" });
            AddTop(panel, this.emailTextBox);
            AddTop(panel, new TextBlock { Text = "Details:" });
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(this.detailsTextBox);
            this.Content = panel;
        }

        static void AddTop(DockPanel panel, UIElement element)
        {
            DockPanel.SetDock(element, Dock.Top);
            panel.Children.Add(element);
        }

        public string Email
        {
            get => this.emailTextBox.Text;
            set => this.emailTextBox.Text = value ?? "";
        }

        public string ExceptionDetails
        {
            get => this.detailsTextBox.Text;
            set => this.detailsTextBox.Text = value ?? "";
        }
    }
}
