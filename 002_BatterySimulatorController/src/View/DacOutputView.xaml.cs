using System.Windows.Controls;

namespace BatterySimulatorController.View
{
    /// <summary>
    /// Interaction logic for DacOutputView.xaml
    /// </summary>
    public partial class DacOutputView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; behaviour comes from bindings.
        /// </summary>
        public DacOutputView()
        {
            InitializeComponent();
        }
    }
}
