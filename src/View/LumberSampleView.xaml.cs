/*
 * Code-behind for the lumber sample input control. Clicking the auto-increment label toggles its
 * checkbox, and the dimension boxes can be pushed to their sources on demand. Shared focus
 * handlers select a box's text when it is entered by Tab and clear the selection when focus
 * leaves.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace PortableLumberGrader.View
{
    public partial class LumberSampleView : UserControl
    {
        public LumberSampleView()
        {
            this.InitializeComponent();
        }

        private void AutoIncrementTextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // An indeterminate (null) state counts as unchecked, so it becomes checked.
                autoIncrementCheckBox.IsChecked = !(autoIncrementCheckBox.IsChecked ?? false);
            }
            catch (Exception exc)
            {
                MainWindow.HandleException(exc);
            }
        }

        /// <summary>
        /// Pushes the current text of the length, width and height boxes into their bound sources
        /// without waiting for focus loss. The null-conditional skips any box that has no binding.
        /// </summary>
        internal void SimulateLengthWidthHeightChange_CallFromUI()
        {
            lengthTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            widthTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            heightTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            HandleTextBox_GotKeyboardFocus(sender, e);
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            HandleTextBox_LostKeyboardFocus(sender, e);
        }

        internal static void HandleTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                TextBox box = (TextBox)sender;
                if (box == null) return;

                // Text is selected only when Tab moves focus into an editable box, so a mouse
                // click still places the caret normally.
                if (!box.IsReadOnly && e.KeyboardDevice.IsKeyDown(Key.Tab))
                {
                    box.SelectAll();
                }
            }
            catch (Exception exc)
            {
                MainWindow.HandleException(exc);
            }
        }

        internal static void HandleTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                TextBox box = (TextBox)sender;
                if (box == null) return;

                box.Select(0, 0);
            }
            catch (Exception exc)
            {
                MainWindow.HandleException(exc);
            }
        }
    }
}
