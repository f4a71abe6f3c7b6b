/*
 * Holds three sensor values as unsigned integers. Each setter goes through SetProperty, which
 * stores the value and notifies bindings only when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BatterySimulatorController.Model
{
    /// <summary>
    /// The box's three temperature sensors, in whole degrees.
    /// </summary>
    public class TemperatureSensorData : ObservableObject
    {
        /// <summary>
        /// As uint, these values cannot hold a reading below zero. Each one starts at 0 until it is
        /// first set.
        /// </summary>
        private uint temperatureSensor1Value;
        private uint temperatureSensor2Value;
        private uint temperatureSensor3Value;

        public uint TemperatureSensor1Value
        {
            get => temperatureSensor1Value;
            set => SetProperty(ref temperatureSensor1Value, value);
        }

        public uint TemperatureSensor2Value
        {
            get => temperatureSensor2Value;
            set => SetProperty(ref temperatureSensor2Value, value);
        }

        public uint TemperatureSensor3Value
        {
            get => temperatureSensor3Value;
            set => SetProperty(ref temperatureSensor3Value, value);
        }
    }
}
