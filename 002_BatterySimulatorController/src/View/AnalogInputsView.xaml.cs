using System.Windows.Controls;

namespace BatterySimulatorController.View
{
    /// <summary>
    /// Interaction logic for AnalogInputsView.xaml
    /// </summary>
    public partial class AnalogInputsView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; behaviour comes from bindings.
        /// </summary>
        public AnalogInputsView()
        {
            InitializeComponent();
        }
    }
}
