using System.Windows;
using System.Windows.Controls;
using BatterySimulatorController.ViewModel;

namespace BatterySimulatorController.View
{
    /// <summary>
    /// Interaction logic for DacOutputView.xaml
    /// </summary>
    public partial class DacOutputView : UserControl
    {
        /// <summary>
        /// Loads the XAML; behaviour comes from bindings and the LostFocus handler below.
        /// </summary>
        public DacOutputView()
        {
            InitializeComponent();
        }

        private void OutputVoltageBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as DacOutputViewModel)?.DacOutputVoltageLostFocusCommand.Execute(null);
        }
    }
}
