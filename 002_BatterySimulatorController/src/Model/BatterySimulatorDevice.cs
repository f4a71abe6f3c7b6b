namespace BatterySimulatorController.Model
{
    /// <summary>
    /// An entry of the device list: an Ethernet box (IpAddress, TcpPort, UdpPort), its
    /// configuration-only connection, or a box on a CAN adapter (CanPort, DeviceId).
    /// </summary>
    public class BatterySimulatorDevice
    {
        public string Description { get; set; }
        public string IpAddress { get; set; }
        public int TcpPort { get; set; }
        public int UdpPort { get; set; }
        public bool IsConfigOnly { get; set; }
        public string CanPort { get; set; }
        public int DeviceId { get; set; }
    }
}
