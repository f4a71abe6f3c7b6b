// Stand-in for the CAN adapter's driver API (namespaces Ixxat.Vci4, Ixxat.Vci4.Bal and
// Ixxat.Vci4.Bal.Can), not the vendor's library: only the types and members that
// 003_BatterySimulator/src/Communication/CAN/CanConnection.cs uses, worked out from those calls.
// Its device list holds one adapter, whose CAN bus is carried over UDP on loopback (see Can.cs).
using System;
using System.Collections;
using Ixxat.Vci4.Bal;
using Ixxat.Vci4.Bal.Can;

namespace Ixxat.Vci4
{
    public sealed class VciServer
    {
        private static readonly VciServer instance = new VciServer();

        public static VciServer Instance() => instance;

        public IMessageFactory MsgFactory { get; } = new MessageFactory();

        public IVciDeviceManager DeviceManager => new VciDeviceManager();
    }

    public interface IMessageFactory
    {
        object CreateMsg(Type messageType);
    }

    public interface IVciDeviceManager
    {
        IVciDeviceList GetDeviceList();
    }

    public interface IVciDeviceList : IEnumerable
    {
    }

    public interface IVciDevice
    {
        string Description { get; }
        VciGuid UniqueHardwareId { get; }
        IVciDeviceInfo[] Equipment { get; }
        IBalObject OpenBusAccessLayer();
    }

    public interface IVciDeviceInfo
    {
    }

    public readonly record struct VciGuid(Guid Value);

    internal sealed class MessageFactory : IMessageFactory
    {
        public object CreateMsg(Type messageType)
        {
            if (messageType != typeof(ICanMessage))
                throw new NotSupportedException($"No message of type {messageType} on this adapter.");
            return new CanMessage();
        }
    }

    internal sealed class VciDeviceManager : IVciDeviceManager
    {
        public IVciDeviceList GetDeviceList() => new VciDeviceList();
    }

    internal sealed class VciDeviceList : IVciDeviceList
    {
        private readonly IVciDevice[] devices = { new LoopbackDevice() };

        public IEnumerator GetEnumerator() => devices.GetEnumerator();
    }

    internal sealed class LoopbackDevice : IVciDevice, IVciDeviceInfo
    {
        public string Description => $"CAN stand-in adapter (UDP {CanChannel.BusEndPoint})";

        public VciGuid UniqueHardwareId { get; } = new VciGuid(Guid.NewGuid());

        public IVciDeviceInfo[] Equipment => new IVciDeviceInfo[] { this };

        public IBalObject OpenBusAccessLayer() => new BalObject();
    }
}
