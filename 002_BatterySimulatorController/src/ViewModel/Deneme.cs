/*
 * Declares an empty internal class with no fields, properties or methods.
 */
namespace BatterySimulatorController.ViewModel
{
    class Deneme
    {
    }
}
