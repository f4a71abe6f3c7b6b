using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BatterySimulatorController.ViewModel;

namespace BatterySimulatorController.View
{
    /// <summary>
    /// Interaction logic for CellView.xaml
    /// </summary>
    public partial class CellView : UserControl
    {
        /// <summary>
        /// Used nowhere in this class; input filtering is done by the handler below.
        /// </summary>
        private static readonly Regex regex = new Regex("^[0-9]+$");

        public CellView()
        {

            InitializeComponent();
        }

        /// <summary>
        /// Allows only digits and one '.'. PreviewTextInput does not see pasted text or the space
        /// key, so those can still reach the box. The dot check looks at the whole Text, so a dot
        /// is refused even when the selection that would be replaced holds the existing dot.
        /// </summary>
        private void UIElement_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Check if the entered character is a digit or a decimal point
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c) && c != '.')
                {
                    e.Handled = true; // Prevent the input
                    return;
                }
            }

            // Additional check to ensure only one decimal point
            if (sender is TextBox textBox && e.Text == "." && textBox.Text.Contains("."))
            {
                e.Handled = true; // Prevent the input
            }
        }

        private void VoltageBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as CellViewModel)?.VoltageLostFocusCommand.Execute(null);
        }

        private void SinkCurrentBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as CellViewModel)?.CurrentSinkLostFocusCommand.Execute(null);
        }

        private void SourceCurrentBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as CellViewModel)?.CurrentSourceLostFocusCommand.Execute(null);
        }
    }
}
