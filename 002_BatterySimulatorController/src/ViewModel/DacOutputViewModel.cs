/*
 * Holds two DAC output voltages as text and sends both together through the shared communication
 * handler when the bound command runs. One command serves both fields, so committing either one
 * resends both values.
 */
using BatterySimulator.Communication;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows;
using System.Windows.Input;

namespace BatterySimulatorController.ViewModel
{
    public class DacOutputViewModel : ViewModelBase
    {
        private CommunicationHandler _communicationHandler;

        /// <summary>
        /// Both start as "0", so a field left untouched is sent as 0.
        /// </summary>
        private string dac1OutputVoltage = "0";
        private string dac2OutputVoltage = "0";

        /// <summary>
        /// The ref argument is copied into the field; reassigning the caller's variable later does
        /// not affect this instance.
        /// </summary>
        public DacOutputViewModel(ref CommunicationHandler communicationHandler)
        {
            DacOutputVoltageLostFocusCommand = new RelayCommand(SetAoVoltage);
            _communicationHandler = communicationHandler;
        }
        public ICommand DacOutputVoltageLostFocusCommand { get; }

        public string Dac1OutputVoltage
        {
            get => dac1OutputVoltage;
            set
            {
                if (dac1OutputVoltage != value)
                {
                    dac1OutputVoltage = value;
                    OnPropertyChanged(nameof(Dac1OutputVoltage));
                }
            }
        }

        public string Dac2OutputVoltage
        {
            get => dac2OutputVoltage;
            set
            {
                if (dac2OutputVoltage != value)
                {
                    dac2OutputVoltage = value;
                    OnPropertyChanged(nameof(Dac2OutputVoltage));
                }
            }
        }

        /// <summary>
        /// Both strings must parse and neither may exceed 5. If either check fails, a warning is
        /// shown and neither value is sent, so "3" with "6" sends nothing.
        /// </summary>
        private void SetAoVoltage()
        {
            float _val1 = 0;
            float _val2 = 0;
            try
            {
                _val1 = float.Parse(Dac1OutputVoltage);
                _val2 = float.Parse(Dac2OutputVoltage);
            }
            catch (Exception)
            {
                MessageBox.Show("Couldn't convert voltage value", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_val1 > 5 || _val2 > 5)
            {
                MessageBox.Show("Voltage value can't be grater than 5", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _communicationHandler.Frames.SetAO_1_2(_val1, _val2); 

        }
    }
}
