/*
 * Code-behind for a window that draws its own caption buttons. Routed command bindings pass
 * minimize, maximize, restore and close to SystemCommands. A StateChanged handler swaps the
 * Maximize and Restore buttons so only the one that applies is shown. Closing the window runs the
 * view model's close command when the DataContext is a MainWindowViewModel.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BatterySimulatorController.ViewModel;

namespace BatterySimulatorController
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Constructors

        public MainWindow()
        {
            InitializeComponent();

            StateChanged += MainWindowStateChangeRaised;
            // Called once here because StateChanged only fires on later changes, so the buttons
            // match the starting state; the handler reads neither argument, so nulls are fine.
            MainWindowStateChangeRaised(null, null);
        }
        #endregion
        #region Events

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Every command routed through this handler is always enabled, so the caption buttons
            // are never greyed out.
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
            if (WindowState == WindowState.Maximized)
            {
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The ?. skips the call if DataContext is null or of another type; the close itself is
        /// never cancelled here.
        /// </summary>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            (DataContext as MainWindowViewModel)?.CloseWindowCommand.Execute(null);
        }

        #endregion
    }
}
