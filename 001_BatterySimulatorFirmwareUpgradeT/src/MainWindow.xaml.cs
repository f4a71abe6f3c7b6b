/*
 * Creates the view model and binds the window to it. On the first close request it signals the
 * model's cancellation source, waits half a second and closes again.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace BatterySimulatorFirmwareUpgradeTool
{
    public partial class MainWindow : Window
    {
        private MainViewModel viewModel;

        public MainWindow()
        {
            InitializeComponent();
            viewModel = new MainViewModel();
            DataContext = viewModel; // ViewModel'ı DataContext olarak set et
        }


        private async void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (!viewModel.cts.IsCancellationRequested)
            {
                // Holding the first close lets work watching the token stop. The later Close()
                // call finds cancellation already requested and goes through.
                e.Cancel = true;
                viewModel.cts.Cancel(); // İptal sinyali gönder
                await Task.Delay(500); // Bir miktar gecikme

                Close(); // Ardından pencereyi kapat
            }
        }

    }
}
