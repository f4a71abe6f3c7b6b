/*
 * Holds one shared, lazily created log collection for the app. Callers append through a method
 * that runs each add on the WPF dispatcher thread, and the collection must be assigned before the
 * first append.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;

namespace BatterySimulatorFirmwareUpgradeTool
{
    public class LogManager : ObservableObject
    {
        private static LogManager instance;
        private ObservableCollection<string> _logMessages;
        public static LogManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LogManager();
                }
                return instance;
            }
        }
        public ObservableCollection<string> LogMessages
        {
            get { return _logMessages; }
            set { SetProperty(ref _logMessages, value); }
        }

        // Private constructor to prevent instantiation from other classes
        private LogManager()
        {
        }

        public void AppendLogMessage(string message)
        {
            // Invoke blocks the caller until the add has run on the UI thread, so messages keep
            // their call order; if LogMessages is still null the add throws.
            Application.Current.Dispatcher.Invoke(() => LogMessages.Add(message));
        }

    }
}
