// Stand-in for the battery simulator box itself (a device, not rebuilt): it holds a plain state of
// the box and answers from it, over Ethernet (TCP command port, UDP replies to the reporting port)
// and over the CAN stand-in adapter's loopback bus, and serves firmware updates
// (FirmwareUpdateService.cs), as shared/GUIDE.md describes.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BatterySimulatorBox
{
    public sealed partial class SimulatorBox : IDisposable
    {
        private const int CellCount = 12;

        private readonly object stateLock = new object();
        private readonly Dictionary<uint, byte[]> lastFrames = new Dictionary<uint, byte[]>();
        private readonly ushort[] cellVoltages = new ushort[CellCount];
        private readonly ushort[] sourceCurrents = new ushort[CellCount];
        private readonly ushort[] sinkCurrents = new ushort[CellCount];
        private readonly bool[] cellEnables = new bool[CellCount];
        private readonly byte[] configuration1 = new byte[8];
        private readonly byte[] configuration2 = new byte[8];
        private byte dioLevels;

        private readonly TcpListener commandListener;
        private readonly UdpClient reportingClient = new UdpClient();
        private readonly UdpClient canBus;
        private readonly UdpClient firmwareClient;
        private readonly List<TcpClient> commandClients = new List<TcpClient>();
        private volatile bool isDisposed;

        public SimulatorBox(int boxId = 0, int commandPort = 12345, int reportingPort = 54321, int canPort = 54400, int firmwarePort = 54312)
        {
            BoxId = (uint)boxId;
            CommandPort = commandPort;
            ReportingPort = reportingPort;
            CanPort = canPort;
            FirmwarePort = firmwarePort;

            configuration1[0] = 1;
            configuration1[1] = (byte)boxId;
            BitConverter.GetBytes((ushort)1000).CopyTo(configuration1, 4);
            IPAddress.Loopback.GetAddressBytes().CopyTo(configuration2, 0);
            BitConverter.GetBytes((ushort)commandPort).CopyTo(configuration2, 4);
            BitConverter.GetBytes((ushort)reportingPort).CopyTo(configuration2, 6);

            commandListener = new TcpListener(IPAddress.Any, commandPort);
            commandListener.Start();
            canBus = new UdpClient(new IPEndPoint(IPAddress.Loopback, canPort));
            firmwareClient = new UdpClient(firmwarePort);
            StartThread(AcceptCommandConnections);
            StartThread(ServeCanBus);
            StartThread(ServeFirmwareUpdates);
        }

        public uint BoxId { get; }
        public int CommandPort { get; }
        public int ReportingPort { get; }
        public int CanPort { get; }

        /// <summary>
        /// Fan n is bit n-1.
        /// </summary>
        public byte FanBits { get; set; }

        /// <summary>
        /// Temperature sensors 1-3, in whole degrees.
        /// </summary>
        public byte[] Temperatures { get; } = new byte[3];

        /// <summary>
        /// Analog inputs 1-8 in 0.1 mV; 1 and 2 are wired to AO1 and AO2.
        /// </summary>
        public ushort[] AnalogInputs { get; } = new ushort[8];

        /// <summary>
        /// The 8 data bytes last received under this base id, or null.
        /// </summary>
        public byte[] LastFrame(uint baseId)
        {
            lock (stateLock)
            {
                return lastFrames.TryGetValue(baseId, out byte[] data) ? (byte[])data.Clone() : null;
            }
        }

        private static void StartThread(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private void AcceptCommandConnections()
        {
            try
            {
                while (true)
                {
                    TcpClient client = commandListener.AcceptTcpClient();
                    lock (commandClients)
                        commandClients.Add(client);
                    StartThread(() => ServeCommandConnection(client));
                }
            }
            catch (Exception) when (isDisposed)
            {
            }
        }

        private void ServeCommandConnection(TcpClient client)
        {
            var reportingEndPoint = new IPEndPoint(((IPEndPoint)client.Client.RemoteEndPoint).Address, ReportingPort);
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] frame = new byte[12];
                    while (!isDisposed)
                    {
                        stream.ReadExactly(frame);
                        byte[] reply = Handle(BitConverter.ToUInt32(frame, 0), frame.AsSpan(4, 8).ToArray());
                        if (reply != null)
                            reportingClient.Send(reply, reply.Length, reportingEndPoint);
                    }
                }
                catch (Exception)
                {
                    // The program closed the connection, or the box stopped.
                }
            }
        }

        /// <summary>
        /// Ids on the CAN bus carry the box id on top of the base id.
        /// </summary>
        private void ServeCanBus()
        {
            try
            {
                IPEndPoint sender = null;
                while (true)
                {
                    byte[] datagram = canBus.Receive(ref sender);
                    if (datagram.Length < 12)
                        continue;
                    byte[] reply = Handle(BitConverter.ToUInt32(datagram, 0) - BoxId, datagram.AsSpan(4, 8).ToArray());
                    if (reply != null)
                        canBus.Send(reply, reply.Length, sender);
                }
            }
            catch (Exception) when (isDisposed)
            {
            }
        }

        /// <summary>
        /// Applies a command to the state, or answers a query with a 12-byte reply under the bare
        /// base id.
        /// </summary>
        private byte[] Handle(uint baseId, byte[] data)
        {
            lock (stateLock)
            {
                lastFrames[baseId] = data;
                byte[] answer = Answer(baseId);
                if (answer != null)
                {
                    byte[] reply = new byte[12];
                    BitConverter.GetBytes(baseId).CopyTo(reply, 0);
                    answer.CopyTo(reply, 4);
                    return reply;
                }

                ushort first = BitConverter.ToUInt16(data, 0);
                ushort afterChannel = BitConverter.ToUInt16(data, 1);
                bool isCell = data[0] < CellCount;
                switch (baseId)
                {
                    case 0x510 when isCell: cellVoltages[data[0]] = afterChannel; break;
                    case 0x500: Array.Fill(cellVoltages, first); break;
                    case 0x4B0 when isCell: sourceCurrents[data[0]] = afterChannel; break;
                    case 0x4A0 when isCell: sinkCurrents[data[0]] = afterChannel; break;
                    case 0x480:
                        Array.Fill(sourceCurrents, first);
                        Array.Fill(sinkCurrents, BitConverter.ToUInt16(data, 2));
                        break;
                    case 0x550 when isCell: cellEnables[data[0]] = data[1] != 0; break;
                    case 0x540: Array.Fill(cellEnables, data[0] != 0); break;
                    case 0x200: dioLevels = data[0]; break;
                    case 0x220:
                        AnalogInputs[0] = first;
                        AnalogInputs[1] = BitConverter.ToUInt16(data, 2);
                        break;
                    case 0x560: data.CopyTo(configuration1, 0); break;
                    case 0x570: data.CopyTo(configuration2, 0); break;
                }
                return null;
            }
        }

        /// <summary>
        /// The data bytes that answer a query, or null when the id is not a query.
        /// </summary>
        private byte[] Answer(uint baseId)
        {
            switch (baseId)
            {
                case 0x100: return new byte[] { FanBits, Temperatures[0], Temperatures[1], Temperatures[2], 0, 0, 0, 0 };
                case 0x120: case 0x130: case 0x140: return CellValues((int)(baseId - 0x120) / 0x10 * 4, CellVoltage);
                case 0x180: case 0x190: case 0x1A0: return CellValues((int)(baseId - 0x180) / 0x10 * 4, CellCurrent);
                case 0x280: return new byte[] { dioLevels, 0, 0, 0, 0, 0, 0, 0 };
                case 0x2A0: return Pack(AnalogInputs, 0);
                case 0x2B0: return Pack(AnalogInputs, 4);
                case 0x2C0:
                    byte[] settings1 = (byte[])configuration1.Clone();
                    settings1[0] &= 1;
                    return settings1;
                case 0x2D0:
                    byte[] settings2 = (byte[])configuration2.Clone();
                    Array.Reverse(settings2, 0, 4);
                    return settings2;
                default: return null;
            }
        }

        private ushort CellVoltage(int cell) => cellEnables[cell] ? cellVoltages[cell] : (ushort)0;

        private ushort CellCurrent(int cell) =>
            (ushort)(cellEnables[cell] ? 32768 + sourceCurrents[cell] - sinkCurrents[cell] : 32768);

        private static byte[] CellValues(int firstCell, Func<int, ushort> value)
        {
            var values = new ushort[4];
            for (int i = 0; i < 4; i++)
                values[i] = value(firstCell + i);
            return Pack(values, 0);
        }

        private static byte[] Pack(ushort[] values, int start)
        {
            byte[] data = new byte[8];
            for (int i = 0; i < 4; i++)
                BitConverter.GetBytes(values[start + i]).CopyTo(data, i * 2);
            return data;
        }

        public void Dispose()
        {
            isDisposed = true;
            commandListener.Stop();
            lock (commandClients)
                commandClients.ForEach(client => client.Close());
            canBus.Dispose();
            firmwareClient.Dispose();
            reportingClient.Dispose();
        }
    }
}
