/*
 * Messenger payload carrying a string; StartUpdate's flash-confirmation wait ends when one
 * arrives.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BatterySimulatorFirmwareUpgradeTool
{
    public class FlashControlOkMessage : ValueChangedMessage<string>
    {
        public FlashControlOkMessage(string value) : base(value)
        {
        }
    }
}
