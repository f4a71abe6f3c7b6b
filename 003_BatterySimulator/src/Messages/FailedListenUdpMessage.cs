/*
 * Wraps a bool in a ValueChangedMessage so it can be sent through the MVVM Toolkit messenger.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BatterySimulator.Messages;

public class FailedListenUdpMessage : ValueChangedMessage<bool>
{
    public FailedListenUdpMessage(bool state) : base(state)
    {
    }
}
