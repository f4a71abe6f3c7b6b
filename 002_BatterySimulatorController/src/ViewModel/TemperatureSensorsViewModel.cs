/*
 * Exposes one TemperatureSensorData to a view, which binds to the sensor values through it.
 * Replacing the whole object raises PropertyChanged for TemperatureSensorData, so those bindings
 * rebind to the new object.
 */
using BatterySimulatorController.Model;

namespace BatterySimulatorController.ViewModel
{
    /// <summary>
    /// Wraps temperature sensor data for display.
    /// </summary>
    public class TemperatureSensorsViewModel : ViewModelBase
    {
        private TemperatureSensorData temperatureSensorData;

        public TemperatureSensorsViewModel(TemperatureSensorData temperatureSensorData)
        {
            TemperatureSensorData = temperatureSensorData;
        }

        public TemperatureSensorData TemperatureSensorData
        {
            get => temperatureSensorData;
            set
            {
                // Unlike SetProperty, this setter raises the event even when the same instance is
                // set again.
                temperatureSensorData = value;
                OnPropertyChanged(nameof(TemperatureSensorData));
            }
        }
    }
}
