/*
 * Bound settings that apply one configuration to every cell at once. A change to IsEnabledAllCells
 * is sent to the device immediately. Voltage and the source and sink currents are only stored
 * until ApplyCommand sends them through the shared CommunicationHandler's Frames.
 */
using BatterySimulator.Communication;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;


namespace BatterySimulatorController.ViewModel
{
    public class AllCellsViewModel : ViewModelBase
    {
        private bool isEnabledAllCells;
        private float setAllCellsVoltage;
        private uint setAllCellsSinkCurrent;
        private uint setAllCellsSourceCurrent;
        private CommunicationHandler _communicationHandler;

        /// <summary>
        /// The handler arrives by ref but is copied into a field, so if the caller later reassigns
        /// its variable, this view model keeps using the original handler.
        /// </summary>
        public AllCellsViewModel(ref CommunicationHandler communicationHandler) {
            ApplyCommand = new RelayCommand(ApplyAllCellInputValues);
            _communicationHandler = communicationHandler;
        }

        public ICommand ApplyCommand { get;}

        public bool IsEnabledAllCells
        {
            get
            {
                return isEnabledAllCells;
            }
            set
            {
                // Assigning the same value does nothing, so no repeated enable frame is sent. A
                // new value raises PropertyChanged first, then sends the frame.
                if (isEnabledAllCells != value)
                {
                    isEnabledAllCells = value;
                    OnPropertyChanged(nameof(IsEnabledAllCells));
                    EnableAllCells(value);
                }
            }
        }
        public float SetAllCellsVoltage
        {
            get
            {
                return setAllCellsVoltage;
            }
            set
            {
                // Only stores the value; nothing reaches the device until ApplyCommand runs. The
                // float comparison is exact, so any differing value counts as a change.
                if (setAllCellsVoltage != value)
                {
                    setAllCellsVoltage = value;
                    OnPropertyChanged(nameof(SetAllCellsVoltage));
                }
            }
        }

        public uint SetAllCellsSinkCurrent
        {
            get
            {
                return setAllCellsSinkCurrent;
            }
            set
            {
                if (setAllCellsSinkCurrent != value)
                {
                    setAllCellsSinkCurrent = value;
                    OnPropertyChanged(nameof(SetAllCellsSinkCurrent));
                }
            }
        }

        public uint SetAllCellsSourceCurrent
        {
            get
            {
                return setAllCellsSourceCurrent;
            }
            set
            {
                if (setAllCellsSourceCurrent != value)
                {
                    setAllCellsSourceCurrent = value;
                    OnPropertyChanged(nameof(SetAllCellsSourceCurrent));
                }
            }
        }

        private void EnableAllCells(bool status)
        {
            _communicationHandler.Frames.SetAllCellEnable(status);
        }

        /// <summary>
        /// Sends the voltage first, then one call carrying both currents, with source before sink.
        /// The values are whatever the bound properties hold at that moment.
        /// </summary>
        private void ApplyAllCellInputValues()
        {
            _communicationHandler.Frames.SetAllCellVoltage(SetAllCellsVoltage);
            _communicationHandler.Frames.SetAllCellCurrent(SetAllCellsSourceCurrent,SetAllCellsSinkCurrent );
        }
    }
}
