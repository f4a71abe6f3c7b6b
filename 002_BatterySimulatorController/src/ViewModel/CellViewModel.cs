/*
 * Holds the setpoints typed in for one simulated cell and sends them through the shared
 * communication handler. Voltage is kept as text and checked only when its command runs. Sink and
 * source currents are unsigned values checked against 800 when their commands run. Changing the
 * enable flag sends a frame at once. CellNumber is not set by the constructor and stays 0 until
 * assigned, and every frame is addressed with it.
 */
using BatterySimulator.Communication;
using BatterySimulatorController.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows;

namespace BatterySimulatorController.ViewModel
{
    public class CellViewModel : ViewModelBase
    {
        CommunicationHandler _communicationHandler;
        private uint setSinkCurrent;
        private uint setSourceCurrent;
        /// <summary>
        /// Starts as "0", so committing the field before any edit parses to 0 and sends it.
        /// </summary>
        private string setVoltage = "0";
        private bool isEnabledCell;
        /// <summary>
        /// The ref argument is copied into the field, so reassigning the caller's variable later
        /// does not change the handler this instance uses.
        /// </summary>
        public CellViewModel(ref CommunicationHandler communicationHandler, CellData cellData)
        {
            VoltageLostFocusCommand = new RelayCommand(SetCellVoltage);
            CurrentSinkLostFocusCommand = new RelayCommand(SetCellSinkCurrent);
            CurrentSourceLostFocusCommand = new RelayCommand(SetCellSourceCurrent);
            CellData = cellData;
            _communicationHandler = communicationHandler;
        }
     
        public int CellNumber { get; set; }
        public string CellHeader { get; set; }
        public CellData CellData { get; set; }

        public string SetVoltage
        {
            get => setVoltage;
            set
            {
                if (setVoltage != value)
                {
                    setVoltage = value;
                    OnPropertyChanged(nameof(SetVoltage));
                }
            }
        }      
        public uint SetSinkCurrent
        {
            get => setSinkCurrent;
            set
            {
                if (setSinkCurrent != value)
                {
                    setSinkCurrent = value;
                    OnPropertyChanged(nameof(SetSinkCurrent));
                }
            }
        }   
        public uint SetSourceCurrent
        {
            get => setSourceCurrent;
            set
            {
                if (setSourceCurrent != value)
                {
                    setSourceCurrent = value;
                    OnPropertyChanged(nameof(SetSourceCurrent));
                }
            }
        }    
        public bool IsEnabledCell
        {
            get => isEnabledCell;
            set
            {
                if (isEnabledCell != value)
                {
                    isEnabledCell = value;
                    OnPropertyChanged(nameof(IsEnabledCell));

                    // The enable frame goes out only on a real change, after the notification;
                    // setting the current value again sends nothing.
                    ChangeCellStatus(value);
                }
            }
        }
        public System.Windows.Input.ICommand VoltageLostFocusCommand { get; }
        public System.Windows.Input.ICommand CurrentSinkLostFocusCommand { get; }
        public System.Windows.Input.ICommand CurrentSourceLostFocusCommand { get; }

        /// <summary>
        /// Runs from the voltage command; float.Parse follows the current culture. Text that fails
        /// to parse, or a value above 5, shows a warning and sends nothing. 5 itself passes, and
        /// "4.2" sends 4.2.
        /// </summary>
        private void SetCellVoltage()
        {
            float _val = 0;
            try
            {
                _val = float.Parse(SetVoltage);
            }
            catch (Exception)
            {
                MessageBox.Show("Couldn't convert voltage value", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_val > 5)
            {
                MessageBox.Show("Voltage value can't be grater than 5", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The same string is parsed a second time here, which gives the same value already
            // held in _val.
            _communicationHandler.Frames.SetpointVoltage(CellNumber, float.Parse(SetVoltage));
        }

        private void SetCellSinkCurrent()
        {
            // The limit is inclusive: 800 is sent, while 801 shows a warning and sends nothing.
            if(SetSinkCurrent > 800)
            {
                MessageBox.Show("SinkCurrent value can't be grater than 800", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _communicationHandler.Frames.SetpointSinkCurrent(CellNumber, SetSinkCurrent);
        }      
        /// <summary>
        /// Same rule as sink current: values up to and including 800 are sent for CellNumber.
        /// </summary>
        private void SetCellSourceCurrent()
        {
            if(SetSourceCurrent > 800)
            {
                MessageBox.Show("SourceCurrent value can't be grater than 800", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _communicationHandler.Frames.SetpointSourceCurrent(CellNumber, SetSourceCurrent);
        }

        /// <summary>
        /// Called only from the IsEnabledCell setter, after the value has changed.
        /// </summary>
        private void ChangeCellStatus(bool status)
        {
            _communicationHandler.Frames.SetCellEnable(CellNumber, status);
        }
    }
}
