/*
 * Keeps four fan on/off flags. Each setter uses SetProperty, which raises PropertyChanged only
 * when a flag actually flips, so reading the same state again leaves bindings quiet.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BatterySimulatorController.Model
{
    /// <summary>
    /// Whether each of the box's four fans runs.
    /// </summary>
    public class FanStatusData : ObservableObject
    {
        /// <summary>
        /// The fields start false, so every fan reads as not running until a value is set.
        /// </summary>
        private bool fan1Status;
        private bool fan2Status;
        private bool fan3Status;
        private bool fan4Status;

        public bool Fan1Status
        {
            get => fan1Status;
            set => SetProperty(ref fan1Status, value);
        }

        public bool Fan2Status
        {
            get => fan2Status;
            set => SetProperty(ref fan2Status, value);
        }

        public bool Fan3Status
        {
            get => fan3Status;
            set => SetProperty(ref fan3Status, value);
        }

        public bool Fan4Status
        {
            get => fan4Status;
            set => SetProperty(ref fan4Status, value);
        }
    }
}
