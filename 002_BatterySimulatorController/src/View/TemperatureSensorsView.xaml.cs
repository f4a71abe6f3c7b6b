/*
 * Code-behind that only loads its XAML in the constructor and adds no handlers of its own.
 */
using System.Windows.Controls;

namespace BatterySimulatorController.View
{
    /// <summary>
    /// Interaction logic for TemperatureSensorsView.xaml
    /// </summary>
    public partial class TemperatureSensorsView : UserControl
    {
        public TemperatureSensorsView()
        {
            InitializeComponent();
        }
    }
}
