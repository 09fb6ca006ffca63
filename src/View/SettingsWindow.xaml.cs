/*
 * Code-behind for the settings window. It keeps the user on the current tab while the view model's
 * OK command cannot execute. It forwards text box focus events to the shared handlers on
 * LumberSampleView.
 */
using PortableLumberGrader.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PortableLumberGrader.View
{
    /// <summary>設定ウィンドウ</summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>設定ウィンドウを初期化</summary>
        public SettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// タブアイテムの左クリック時
        /// </summary>
        /// <param name="sender">イベントの発信元のインスタンス</param>
        /// <param name="e">イベント情報</param>
        private void TabItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only presses whose routed source is a TabItem are considered; any other press
                // passes through unchanged.
                if (!(e.Source is TabItem)) { return; }

                var vm = (SettingsViewModel)this.DataContext;
                // Marking the preview press as handled stops the tab from being selected while the
                // OK command reports it cannot run.
                if (!vm.OKCommand.CanExecute(null)) { e.Handled = true; }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast of DataContext to SettingsViewModel, goes
                // to the main window's shared handler.
                MainWindow.HandleException(ex);
            }
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            LumberSampleView.HandleTextBox_GotKeyboardFocus(sender, e);
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            LumberSampleView.HandleTextBox_LostKeyboardFocus(sender, e);
        }
    }
}
