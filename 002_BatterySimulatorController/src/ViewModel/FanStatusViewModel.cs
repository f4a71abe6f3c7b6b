/*
 * Exposes a fan status data object for binding; the constructor sets it and it can be replaced
 * later.
 */
using BatterySimulatorController.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BatterySimulatorController.ViewModel
{
    public class FanStatusViewModel : ViewModelBase
    {
        private FanStatusData fanStatusData;

        public FanStatusViewModel(FanStatusData fanStatusData)
        {
            FanStatusData = fanStatusData;
        }

        public FanStatusData FanStatusData
        {
            get => fanStatusData;
            set
            {
                // There is no equality check, so assigning the same instance still raises a
                // notification.
                fanStatusData = value;
                OnPropertyChanged(nameof(FanStatusData));
            }
        }
    }
}
