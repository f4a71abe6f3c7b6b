/*
 * Reads and writes the device configuration through its own Ethernet communicator.
 * InitializeEthernetCommunicator must succeed before the other methods are called, and it passes 0
 * for both baud rate and box id. SetConfigurationSettings packs the settings into two command
 * frames. GetConfigurationSettings sends readback queries and waits up to five seconds for each
 * reply, filling a fresh ConfigurationSettings from the two responses. A field keeps its
 * initializer default when its reply never arrives.
 */
using BatterySimulator.Communication.Ethernet;
using System;
using System.Net;
using System.Threading.Tasks;

namespace BatterySimulator.Communication
{
    public class ConfigurationHandler
    {
        private EthernetCommunicator ethernetCommunicator;

        public ConfigurationHandler()
        {
            ethernetCommunicator = new EthernetCommunicator();
        }

        public async Task<bool> InitializeEthernetCommunicator(string ipAddress, int commandPort, int reportingPort)
        {
            try
            {
                return await ethernetCommunicator.Initialize(0, 0, ipAddress, commandPort, reportingPort);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

        public void CloseSocket()
        {
            ethernetCommunicator.CloseSocket();
        }

        public async Task SetConfigurationSettings(ConfigurationSettings configurationSettings)
        {
            try
            {
                // The id is the ConfigurationSettings_1 base plus the communicator's BoxId. For
                // example, base 0x560 with BoxId 2 gives 0x562.
                uint arbitrationId1 = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.ConfigurationSettings_1) + ethernetCommunicator.BoxId;
                // BaudRate is a ushort, so this yields 2 bytes in machine byte order. message1 is
                // therefore 6 bytes: mode flag, box id, command interval, reporting interval, then
                // baud rate. Convert.ToByte throws OverflowException for an int above 255, and the
                // catch logs it and rethrows.
                byte[] baudRate = BitConverter.GetBytes(configurationSettings.BaudRate);
                byte[] message1 = ExtensionMethod.Combine(new byte[] {
                    Convert.ToByte(configurationSettings.IsEthernetCommunication),
                    Convert.ToByte(configurationSettings.BoxId),
                    Convert.ToByte(configurationSettings.CommandInterval),
                    Convert.ToByte(configurationSettings.ReportingInterval) }, baudRate);
                await ethernetCommunicator.SendCommand(arbitrationId1, message1);

                uint arbitrationId2 = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.ConfigurationSettings_2) + ethernetCommunicator.BoxId;
                // An IPv4 address gives 4 bytes in dotted order, and Parse throws on a malformed
                // string. Together with the two 2-byte ports, message2 is 8 bytes long.
                byte[] ipAddress = IPAddress.Parse(configurationSettings.IpAddress).GetAddressBytes();
                byte[] commandPort = BitConverter.GetBytes(configurationSettings.CommandPort);
                byte[] reportingPort = BitConverter.GetBytes(configurationSettings.ReportingPort);
                byte[] message2 = ExtensionMethod.Combine(ipAddress, commandPort, reportingPort);
                await ethernetCommunicator.SendCommand(arbitrationId2, message2);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }          
        }

        public ConfigurationSettings GetConfigurationSettings()
        {
            try
            {
                ConfigurationSettings configurationSettings = new ConfigurationSettings();
                // Query ids use the readback base plus BoxId, for example 0x2C0 + BoxId.
                uint queryArbitrationId1 = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.ConfigurationSettingsReadback_1) + ethernetCommunicator.BoxId;
                ethernetCommunicator.SendQuery(queryArbitrationId1);
                
                //Query
                
                ethernetCommunicator.SendQuery(queryArbitrationId1);

                
                // Each pass blocks the calling thread for up to 5000 ms on ReceiveData, and a
                // timeout leaves the loop with the defaults intact. A message with a different id
                // is skipped and another is read. The first matching or empty message ends the
                // loop. A faulted receive task makes Wait throw, and the outer catch logs and
                // rethrows it.
                while (true)
                {
                    Task<byte[]> readMessageTask = ethernetCommunicator.ReceiveData();
                    
                    if (!readMessageTask.Wait(5000))
                        break;

                    byte[] receivedMessage = readMessageTask.Result;
                    if (receivedMessage.Length > 0)
                    {
                        // Replies are compared against the readback base id, with no box id added.
                        uint queryResponseArbitrationId = MessageParser.ParseArbitrationId(receivedMessage, 0);
                        
                        if (queryResponseArbitrationId != Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.ConfigurationSettingsReadback_1))
                            continue;
                                       
                        // Payload layout: byte 4 holds the mode flag in bit 0, bytes 5 to 7 hold
                        // box id and the two intervals, and bytes 8 to 9 hold the baud rate in
                        // machine byte order. A reply shorter than 10 bytes throws
                        // IndexOutOfRangeException, which is logged and rethrown.
                        configurationSettings.IsEthernetCommunication = MessageParser.ParseDeviceModeMessage(receivedMessage);
                        configurationSettings.BoxId = MessageParser.ParseBoxIdMessage(receivedMessage[5]);
                        configurationSettings.CommandInterval = MessageParser.ParseBoxIdMessage(receivedMessage[6]);
                        configurationSettings.ReportingInterval = MessageParser.ParseBoxIdMessage(receivedMessage[7]);
                        configurationSettings.BaudRate = MessageParser.ParsePortNumber(new byte[2] { receivedMessage[8], receivedMessage[9] });
                    }
                    break;                
                }


                uint queryArbitrationId2 = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.ConfigurationSettingsReadback_2) + ethernetCommunicator.BoxId;
                ethernetCommunicator.SendQuery(queryArbitrationId2);


                while (true)
                {
                    Task<byte[]> readMessageTask2 = ethernetCommunicator.ReceiveData();

                    if (!readMessageTask2.Wait(5000))
                        break;

                    byte[] receivedMessage = readMessageTask2.Result;
                    if (receivedMessage.Length > 0)
                    {
                        uint queryResponseArbitrationId = MessageParser.ParseArbitrationId(receivedMessage, 0);

                        if (queryResponseArbitrationId != Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.ConfigurationSettingsReadback_2))
                            continue;

                        // The IP address comes from bytes 4 to 7 read backwards. The command port
                        // is in bytes 8 to 9 and the reporting port in bytes 10 to 11.
                        configurationSettings.IpAddress = MessageParser.ParseIpAddress(receivedMessage);
                        configurationSettings.CommandPort = MessageParser.ParsePortNumber(new byte[2] { receivedMessage[8], receivedMessage[9] });
                        configurationSettings.ReportingPort = MessageParser.ParsePortNumber(new byte[2] { receivedMessage[10], receivedMessage[11] });
                    }                   
                    break;
                    
                }
         
                

                return configurationSettings;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }
    }
}
