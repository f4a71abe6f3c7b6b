using System.Windows;

namespace BatterySimulatorFirmwareUpgradeTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
