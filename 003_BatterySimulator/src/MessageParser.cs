/*
 * Defines the arbitration id bases for received and transmitted frames and decodes raw frame bytes
 * into values. Frame parsers expect the id in bytes 0 to 1, low byte first, and read the payload
 * from byte 4 onward. When input is too short, each parser logs a line and returns a default
 * instead of throwing: zeros, false flags, an empty string, or true for device mode.
 */
using System;
using System.Linq;

namespace BatterySimulator
{
    internal class MessageParser
    {
        /// <summary>
        /// These are base ids. ConfigurationHandler adds the box id when it sends queries and
        /// commands.
        /// </summary>
        public enum ReceivedMessageArbitrationId
        {
            DeviceStatus = 0x100,
            CellVoltagesReadback_1_4 = 0x120,
            CellVoltagesReadback_5_8 = 0x130,
            CellVoltagesReadback_9_12 = 0x140,
            CellCurrentsReadback_1_4 = 0x180,
            CellCurrentsReadback_5_8 = 0x190,
            CellCurrentsReadback_9_12 = 0x1A0,
            DIOStates_1_8 = 0x280,
            AIValues_1_4 = 0x2A0,
            AIValues_5_8 = 0x2B0,
            ConfigurationSettingsReadback_1 = 0x2C0,
            ConfigurationSettingsReadback_2 = 0x2D0,
        }

        public enum TransmittedMessageArbitrationId
        {
            DeviceStatus = 0x080,
            CellVoltageSetpoints_1_4 = 0x0A0,
            CellVoltageSetpoints_5_8 = 0x0B0,
            CellVoltageSetpoints_9_12 = 0x0C0,
            DIOSetpoints_1_8 = 0x200,
            AOSetpoints_1_2 = 0x220,
            BoxMode = 0x400,
            CellCurrentSetAll = 0x480,
            CellCurrentSinkSetpoint = 0x4A0,
            CellCurrentSourceSetpoint = 0x4B0,
            CellVoltageSetAll = 0x500,
            CellVoltageSetpoint = 0x510,
            CellEnableAll = 0x540,
            CellEnable = 0x550,
            ConfigurationSettings_1 = 0x560,
            ConfigurationSettings_2 = 0x570,
        }

        internal static uint ParseArbitrationId(byte[] message, int boxId)
        {
            uint arbitrationIdNumber = 0;
            try
            {
                // Byte 1 is the high byte, so {0xC0, 0x02} gives 0x2C0.
                arbitrationIdNumber = Convert.ToUInt32((message[1] << 8) | message[0]);
                return arbitrationIdNumber;
            }
            catch (Exception)
            {
                Console.WriteLine("Arbitration Id Message couldn't be parsed");
                return arbitrationIdNumber;
            }
        }

        internal static bool[] ParseFanStatusMessage(byte[] message)
        {
            bool[] fanStatus = new bool[8];
            try
            {
                // Element 0 is the most significant bit of byte 4.
                fanStatus = ExtensionMethod.ConvertByteToBoolArray(message[4]);
                return fanStatus;
            }
            catch (Exception)
            {
                Console.WriteLine("Fan Status Message couldn't be parsed");
                return fanStatus;
            }
        }
        internal static uint[] ParseTemperatureSensorStatusMessage(byte[] message)
        {
            uint[] temperatures = new uint[3];
            try
            {
                // One byte per sensor, so each value lies between 0 and 255.
                temperatures[0] = Convert.ToUInt32(message[5]);
                temperatures[1] = Convert.ToUInt32(message[6]);
                temperatures[2] = Convert.ToUInt32(message[7]);
                return temperatures;
            }
            catch (Exception)
            {
                Console.WriteLine("Temperature Sensor Status Message couldn't be parsed");
                return temperatures;
            }
        }
        internal static float[] ParseVoltagesReadback(byte[] message)
        {           
            float[] voltage = new float[4];
            try
            {
                // Each cell is a little-endian 16-bit value. For example, bytes {0xA0, 0x8C} give
                // 36000, which scales to 3.6.
                uint cell0_Raw = Convert.ToUInt32((message[5] << 8) | message[4]);
                uint cell1_Raw = Convert.ToUInt32((message[7] << 8) | message[6]);
                uint cell2_Raw = Convert.ToUInt32((message[9] << 8) | message[8]);
                uint cell3_Raw = Convert.ToUInt32((message[11] << 8) | message[10]);
                float rawToRealValueMultiplier = 0.0001f;
                voltage[0] = cell0_Raw * rawToRealValueMultiplier;
                voltage[1] = cell1_Raw * rawToRealValueMultiplier;
                voltage[2] = cell2_Raw * rawToRealValueMultiplier;
                voltage[3] = cell3_Raw * rawToRealValueMultiplier;

                return voltage;
            }
            catch (Exception)
            {
                Console.WriteLine("VoltageReadback Message couldn't be parsed");
                return voltage;
            }
        }

        internal static float[] ParseCurrentsReadback(byte[] message)
        {
            float[] current = new float[4];
            try
            {
               

                int rawCurrent0 = (message[5] << 8) | message[4] ;
                // The raw value is offset by 32768 and scaled by 0.1, so 0x8100 gives 25.6 and
                // 0x7E00 gives -51.2. A raw value of 0, or a high byte of 0x7F or 0x80, yields 0.
                // That covers the band from 0x7F00 to 0x80FF around the midpoint.
                float cell0_Current = rawCurrent0 == 0 || message[5] == 0x7F || message[5] == 0x80 ? 0 : (rawCurrent0 - 32768) * 0.1f;
                int rawCurrent1 = (message[7] << 8) | message[6];
                float cell1_Current = rawCurrent1 == 0 || message[7] == 0x7F || message[7] == 0x80 ? 0 : (rawCurrent1 - 32768) * 0.1f;
                int rawCurrent2 = (message[9] << 8) | message[8];
                float cell2_Current = rawCurrent2 == 0 || message[9] == 0x7F || message[9] == 0x80 ? 0 : (rawCurrent2 - 32768) * 0.1f;
                int rawCurrent3 = (message[11] << 8) | message[10];
                float cell3_Current = rawCurrent3 == 0 || message[11] == 0x7F || message[11] == 0x80 ? 0 : (rawCurrent3 - 32768) * 0.1f;
                current[0] = cell0_Current;
                current[1] = cell1_Current;
                current[2] = cell2_Current;
                current[3] = cell3_Current;
                return current;
            }
            catch (Exception)
            {
                Console.WriteLine("CurrentReadback Message couldn't be parsed");
                return current; 
            }
        }

        internal static bool[] ParseDIOStates(byte[] message)
        {
            try
            {
                bool[] dioReceivedMessage = ExtensionMethod.ConvertByteToBoolArray(message[4]);
                // The converter returns the most significant bit first, and reversing it makes
                // index i equal bit i. For example, 0x01 sets only element 0.
                return dioReceivedMessage.Reverse().ToArray();
            }
            catch (Exception)
            {
                Console.WriteLine("CurrentReadback Message couldn't be parsed");
                return new bool[8];
            }
        }

        internal static bool ParseDeviceModeMessage(byte[] message)
        {
            try
            {
                bool[] deviceModeStatus = ExtensionMethod.ConvertByteToBoolArray(message[4]);
                // Element 7 of the MSB-first array is bit 0 of byte 4.
                return deviceModeStatus[7];
            }
            catch (Exception)
            {
                Console.WriteLine("Device Mode Message couldn't be parsed");
                return true;
            }
        }

        internal static int ParseBoxIdMessage(byte message)
        {
            try
            {
                return Convert.ToInt32(message);
            }
            catch (Exception)
            {
                Console.WriteLine("Box Id Message couldn't be parsed");
                return 0;
            }
        }

        internal static string ParseIpAddress(byte[] message)
        {
            try
            {
             // Byte 7 becomes the first octet, so bytes 4 to 7 of {1, 0, 168, 192} read as
             // 192.168.0.1.
             return message[7] + "." + message[6] + "." + message[5] + "." + message[4];
            }
            catch (Exception)
            {
                Console.WriteLine("Ip Address Message couldn't be parsed");
                return "";
            }
        }
        internal static ushort ParsePortNumber(byte[] message)
        {
            try
            {
                // Uses machine byte order, unlike ConvertByteArrayToUint16. Fewer than 2 bytes
                // returns 0.
                return BitConverter.ToUInt16(message, 0);
            }
            catch (Exception)
            {
                Console.WriteLine("Port Number Message couldn't be parsed");
                return 0;
            }
        }





    }
}
