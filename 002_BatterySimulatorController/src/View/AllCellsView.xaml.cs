using System.Windows.Controls;

namespace BatterySimulatorController.View
{
    /// <summary>
    /// Interaction logic for AllCellsView.xaml
    /// </summary>
    public partial class AllCellsView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; behaviour comes from bindings.
        /// </summary>
        public AllCellsView()
        {
            InitializeComponent();
        }
    }
}
