/*
 * Wraps the given AnalogInputData for binding and adds no logic; its setter raises no change
 * notification.
 */
using BatterySimulatorController.Model;
using BatterySimulator.Communication;
using CommunityToolkit.Mvvm.Input;

namespace BatterySimulatorController.ViewModel
{
    public class AnalogInputsViewModel : ViewModelBase
    {
        public AnalogInputsViewModel(AnalogInputData analogInputData)
        {
            AnalogInputData = analogInputData;
        }
        public AnalogInputData AnalogInputData { get; set; }
    }
}
