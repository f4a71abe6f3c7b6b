/*
 * Holds eight analog input readings as floats. Each setter goes through
 * ObservableObject.SetProperty, which stores the value and raises PropertyChanging and
 * PropertyChanged only when the new value differs from the stored one. Bound views therefore
 * refresh when a reading changes, and a repeated equal reading raises nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BatterySimulatorController.Model
{
    /// <summary>
    /// The box's eight analog input voltages as last read back.
    /// </summary>
    public class AnalogInputData : ObservableObject
    {
        /// <summary>
        /// These backing fields are read and written only through their matching properties, so
        /// every change passes through SetProperty and reaches bindings. Each field starts at 0
        /// until a first value is set.
        /// </summary>
        private float analogInput1Voltage;
        private float analogInput2Voltage;
        private float analogInput3Voltage;
        private float analogInput4Voltage;
        private float analogInput5Voltage;
        private float analogInput6Voltage;
        private float analogInput7Voltage;
        private float analogInput8Voltage;

        /// <summary>
        /// SetProperty takes the property name from its caller through CallerMemberName. Renaming a
        /// property therefore changes the name that bindings must use.
        /// </summary>
        public float AnalogInput1Voltage
        {
            get => analogInput1Voltage;
            set => SetProperty(ref analogInput1Voltage, value);
        }

        public float AnalogInput2Voltage
        {
            get => analogInput2Voltage;
            set => SetProperty(ref analogInput2Voltage, value);
        }

        public float AnalogInput3Voltage
        {
            get => analogInput3Voltage;
            set => SetProperty(ref analogInput3Voltage, value);
        }

        public float AnalogInput4Voltage
        {
            get => analogInput4Voltage;
            set => SetProperty(ref analogInput4Voltage, value);
        }

        public float AnalogInput5Voltage
        {
            get => analogInput5Voltage;
            set => SetProperty(ref analogInput5Voltage, value);
        }

        public float AnalogInput6Voltage
        {
            get => analogInput6Voltage;
            set => SetProperty(ref analogInput6Voltage, value);
        }

        public float AnalogInput7Voltage
        {
            get => analogInput7Voltage;
            set => SetProperty(ref analogInput7Voltage, value);
        }

        public float AnalogInput8Voltage
        {
            get => analogInput8Voltage;
            set => SetProperty(ref analogInput8Voltage, value);
        }
    }
}
