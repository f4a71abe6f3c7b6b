using System.Windows.Controls;

namespace BatterySimulatorController.View
{
    /// <summary>
    /// Interaction logic for MainControlTabView.xaml
    /// </summary>
    public partial class MainControlTabView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; behaviour comes from bindings.
        /// </summary>
        public MainControlTabView()
        {
            InitializeComponent();
        }
    }
}
