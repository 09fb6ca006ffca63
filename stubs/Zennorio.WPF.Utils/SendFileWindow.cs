// Stand-in for the Zennorio.WPF.Utils library (not available here): own code written from its callers.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Zennorio.WPF.Utils
{
    /// <summary>
    /// A small modal window with a progress bar (0-100) and Cancel, built in code. Its texts can be
    /// translated like a view's: category "SendFileWindow", keys "sendFileWindow" (title),
    /// "progressLabel" and "cancelButton".
    /// </summary>
    public sealed class SendFileWindow : Window
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly Button cancelButton;
        private Task work;

        private SendFileWindow()
        {
            this.Title = "Sending";
            this.Width = 360;
            this.SizeToContent = SizeToContent.Height;
            this.ResizeMode = ResizeMode.NoResize;
            this.ShowInTaskbar = false;

            var label = new TextBlock { Text = "Sending files...", Margin = new Thickness(10, 10, 10, 0) };
            this.ProgressBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 18, Margin = new Thickness(10) };
            this.cancelButton = new Button
            {
                Content = "Cancel",
                IsCancel = true,
                MinWidth = 80,
                Margin = new Thickness(10, 0, 10, 10),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            this.cancelButton.Click += (s, e) => this.Cancel();

            var panel = new StackPanel();
            panel.Children.Add(label);
            panel.Children.Add(this.ProgressBar);
            panel.Children.Add(this.cancelButton);
            this.Content = panel;

            // Names in the window's name scope let the translations reach these texts.
            NameScope.SetNameScope(this, new NameScope());
            this.RegisterName("sendFileWindow", this);
            this.RegisterName("progressLabel", label);
            this.RegisterName("cancelButton", this.cancelButton);

            this.Closing += (s, e) =>
            {
                // The window stays until the work has ended; closing it asks the work to cancel.
                if (this.work == null || !this.work.IsCompleted)
                {
                    e.Cancel = true;
                    this.Cancel();
                }
            };
        }

        private ProgressBar ProgressBar { get; }

        private void Cancel()
        {
            this.cancelButton.IsEnabled = false;
            this.cancellation.Cancel();
        }

        /// <summary>
        /// Shows the window (owned by the main window) while work runs; the window closes when it
        /// ends. An exception from work is rethrown, except the cancellation the user asked for.
        /// </summary>
        public static async Task ShowAsync(Func<CancellationToken, IProgress<int>, Task> work)
        {
            if (work == null)
                throw new ArgumentNullException(nameof(work));

            var window = new SendFileWindow();
            var owner = Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            var progress = new Progress<int>(p => window.ProgressBar.Value = Math.Max(0, Math.Min(100, p)));
            window.Loaded += async (s, e) =>
            {
                window.work = RunAsync(work, window.cancellation.Token, progress);
                try
                {
                    await window.work;
                }
                catch
                {
                    // Rethrown below, after the dialog has closed.
                }
                window.Close();
            };

            try
            {
                window.ShowDialog();
                if (window.work != null)
                    await window.work;
            }
            catch (OperationCanceledException) when (window.cancellation.IsCancellationRequested)
            {
            }
            finally
            {
                window.cancellation.Dispose();
            }
        }

        private static async Task RunAsync(Func<CancellationToken, IProgress<int>, Task> work, CancellationToken token, IProgress<int> progress)
        {
            await work(token, progress);
        }
    }
}
