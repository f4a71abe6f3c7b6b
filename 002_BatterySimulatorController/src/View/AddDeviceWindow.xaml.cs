/*
 * Code-behind for a dialog with its own caption buttons. Each routed command binding passes
 * minimize, maximize, restore or close for this window to SystemCommands. A StateChanged handler
 * is attached and invoked once at construction.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace BatterySimulatorController.View
{
    /// <summary>
    /// Interaction logic for AddDeviceWindow.xaml
    /// </summary>
    public partial class AddDeviceWindow : Window
    {
        #region Constructors

        public AddDeviceWindow()
        {
            InitializeComponent();

            StateChanged += MainWindowStateChangeRaised;
            // Runs the handler once for the starting state; its body is empty, so neither this
            // call nor later state changes alter any button.
            MainWindowStateChangeRaised(null, null);
        }
        #endregion
        #region Events

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Every command bound to this handler is always allowed to execute.
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void MainWindowStateChangeRaised(object sender, EventArgs e)
        {
        }

        #endregion
    }
}
