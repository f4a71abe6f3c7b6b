/*
 * Holds one device configuration as ConfigurationHandler sends and reads it back. A fresh instance
 * starts in Ethernet mode with 1000 baud and preset address and ports.
 */
namespace BatterySimulator;

public class ConfigurationSettings
{
    public ConfigurationSettings()
    {
        
    }

    public bool IsEthernetCommunication { get; set; } = true; 
    public int BoxId { get; set; } 
    public int CommandInterval { get; set; } 
    public int ReportingInterval { get; set; } 
    public ushort BaudRate { get; set; } = 1000; 
    public string IpAddress { get; set; } = "192.168.0.132"; 
    public ushort CommandPort { get; set; } = 12345; 
    public ushort ReportingPort { get; set; } = 54321; 

}
