/*
 * Code-behind that only loads its XAML in the constructor and adds no handlers of its own.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BatterySimulatorController.View
{
    /// <summary>
    /// Interaction logic for DioView.xaml
    /// </summary>
    public partial class DioView : UserControl
    {
        public DioView()
        {
            InitializeComponent();
        }
    }
}
