// Part of the box stand-in: the box's firmware update service, as the firmware upgrade tool
// (001) talks to it over UDP. Requests come to one port; replies go to the sender's address at
// port 54313.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BatterySimulatorBox
{
    public sealed partial class SimulatorBox
    {
        private const int FirmwareReplyPort = 54313;
        private const int SegmentPacketLength = 264;
        private const int SegmentPayloadLength = 256;

        /// <summary>
        /// Bytes 32-39 of an image the box accepts, as the upgrade tool checks them too.
        /// </summary>
        private static readonly byte[] FirmwareHeader = { 102, 85, 153, 170, 88, 78, 76, 88 };

        private readonly Dictionary<int, byte[]> firmwareSegments = new Dictionary<int, byte[]>();
        private int firmwareSegmentTotal;
        private byte[] flashImage = Array.Empty<byte>();

        public int FirmwarePort { get; }

        private void ServeFirmwareUpdates()
        {
            try
            {
                IPEndPoint sender = null;
                while (true)
                {
                    byte[] request = firmwareClient.Receive(ref sender);
                    string reply = HandleFirmwareRequest(request);
                    if (reply != null)
                    {
                        byte[] replyBytes = Encoding.ASCII.GetBytes(reply);
                        firmwareClient.Send(replyBytes, replyBytes.Length, new IPEndPoint(sender.Address, FirmwareReplyPort));
                    }
                }
            }
            catch (Exception) when (isDisposed)
            {
            }
        }

        /// <summary>
        /// The reply text, or null when the request gets no answer: a segment whose CRC does not
        /// match, a flash write with segments missing, or a flash check of an image without the
        /// header.
        /// </summary>
        private string HandleFirmwareRequest(byte[] request)
        {
            if (request.Length == SegmentPacketLength && request[0] == 0xDE)
                return KeepSegment(request);

            switch (Encoding.ASCII.GetString(request))
            {
                case "SOFTWARE_REVISION?":
                    return "SOFTWARE REV: v1.0.0";
                case "DONTUPDATEME":
                    // Starting an update also erases the flash, so only an image written in this
                    // update can pass the check.
                    firmwareSegments.Clear();
                    firmwareSegmentTotal = 0;
                    flashImage = Array.Empty<byte>();
                    return "UPDATE_STARTED";
                case "WRITEFLASH":
                    if (firmwareSegmentTotal == 0 || Enumerable.Range(0, firmwareSegmentTotal).Any(index => !firmwareSegments.ContainsKey(index)))
                        return null;
                    flashImage = Enumerable.Range(0, firmwareSegmentTotal).SelectMany(index => firmwareSegments[index]).ToArray();
                    return "FLASH_WRITE_OK";
                case "CONTROLFLASH":
                    bool hasHeader = flashImage.Length >= 40 && flashImage.AsSpan(32, 8).SequenceEqual(FirmwareHeader);
                    return hasHeader ? "FLASH_CONTROL_OK" : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Packet: 0xDE, index, total and payload length (little-endian ushorts), the payload
        /// padded to 256 bytes, then the CRC of bytes 0-262.
        /// </summary>
        private string KeepSegment(byte[] packet)
        {
            int index = BitConverter.ToUInt16(packet, 1);
            int total = BitConverter.ToUInt16(packet, 3);
            int length = BitConverter.ToUInt16(packet, 5);
            if (Crc8(packet, SegmentPacketLength - 1) != packet[SegmentPacketLength - 1] || index >= total || length > SegmentPayloadLength)
                return null;

            firmwareSegmentTotal = total;
            firmwareSegments[index] = packet.AsSpan(7, length).ToArray();
            return $"RECVD {index}";
        }

        /// <summary>
        /// CRC-8, polynomial 0x07, initial value 0, most significant bit first.
        /// </summary>
        private static byte Crc8(byte[] data, int length)
        {
            byte crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
            }
            return crc;
        }
    }
}
