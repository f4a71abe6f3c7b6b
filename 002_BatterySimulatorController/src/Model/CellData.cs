using CommunityToolkit.Mvvm.ComponentModel;

namespace BatterySimulatorController.Model
{
    /// <summary>
    /// One cell's voltage and current as last read back from the box.
    /// </summary>
    public class CellData : ObservableObject
    {
        private float voltage;
        private float current;

        public float Voltage
        {
            get => voltage;
            set => SetProperty(ref voltage, value);
        }

        public float Current
        {
            get => current;
            set => SetProperty(ref current, value);
        }
    }
}
