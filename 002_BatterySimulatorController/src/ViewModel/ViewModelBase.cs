using CommunityToolkit.Mvvm.ComponentModel;

namespace BatterySimulatorController.ViewModel
{
    /// <summary>
    /// Base of the status line and every view model; OnPropertyChanged(string) comes from
    /// ObservableObject.
    /// </summary>
    public class ViewModelBase : ObservableObject
    {
    }
}
