// Stand-in for the CAN adapter's driver API, bus access layer and CAN sockets (see Vci.cs).
// The adapter's one line is carried over UDP on loopback: each frame the writer sends is one
// datagram to 127.0.0.1:54400 (4 bytes identifier, little-endian, then 8 data bytes), and each
// datagram that comes back on the same socket is handed to the reader as a data frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ixxat.Vci4.Bal.Can;

namespace Ixxat.Vci4.Bal
{
    public interface IBalObject
    {
        object OpenSocket(byte portNo, Type socketType);
    }

    internal sealed class BalObject : IBalObject
    {
        public object OpenSocket(byte portNo, Type socketType)
        {
            if (portNo != 0)
                throw new ArgumentOutOfRangeException(nameof(portNo), "The adapter has one CAN line, port 0.");
            if (socketType == typeof(ICanChannel))
                return new CanChannel();
            if (socketType == typeof(ICanControl))
                return new CanControl();
            if (socketType == typeof(ICanScheduler))
                return new CanScheduler();
            throw new NotSupportedException($"No socket of type {socketType} on this adapter.");
        }
    }
}

namespace Ixxat.Vci4.Bal.Can
{
    public enum CanMsgFrameType { Data, Info, Error }

    public enum CanMsgInfoValue : byte { Start = 1, Stop, Reset }

    public enum CanMsgError : byte { Stuff = 1, Form, Acknowledge, Bit, FastDataBit, Crc, DataLength, Other }

    [Flags]
    public enum CanOperatingModes { Standard = 1, Extended = 2, ErrFrame = 4 }

    public enum CanFilter { Std, Ext }

    public enum CanAccCode : uint { All = 0 }

    public enum CanAccMask : uint { All = 0 }

    public readonly struct CanBitrate
    {
        private readonly int kiloBitsPerSecond;

        private CanBitrate(int kiloBitsPerSecond) => this.kiloBitsPerSecond = kiloBitsPerSecond;

        public static CanBitrate Empty => default;
        public static CanBitrate Cia20KBit => new CanBitrate(20);
        public static CanBitrate Cia50KBit => new CanBitrate(50);
        public static CanBitrate Cia125KBit => new CanBitrate(125);
        public static CanBitrate Cia250KBit => new CanBitrate(250);
        public static CanBitrate Cia500KBit => new CanBitrate(500);
        public static CanBitrate Cia800KBit => new CanBitrate(800);
        public static CanBitrate Cia1000KBit => new CanBitrate(1000);

        public override string ToString() => kiloBitsPerSecond == 0 ? "no bitrate" : $"{kiloBitsPerSecond} kbit/s";
    }

    public interface ICanMessage
    {
        uint TimeStamp { get; set; }
        uint Identifier { get; set; }
        CanMsgFrameType FrameType { get; set; }
        byte DataLength { get; set; }
        bool SelfReceptionRequest { get; set; }
        bool RemoteTransmissionRequest { get; set; }
        byte this[int index] { get; set; }
    }

    public interface ICanChannel
    {
        void Initialize(ushort receiveFifoSize, ushort transmitFifoSize, bool exclusive);
        ICanMessageReader GetMessageReader();
        ICanMessageWriter GetMessageWriter();
        void Activate();
    }

    public interface ICanMessageReader
    {
        int Threshold { get; set; }
        void AssignEvent(AutoResetEvent receiveEvent);
        bool ReadMessage(ref ICanMessage message);
        int ReadMessages(out ICanMessage[] messages);
    }

    public interface ICanMessageWriter
    {
        int Threshold { get; set; }
        bool SendMessage(ICanMessage message);
    }

    public interface ICanControl
    {
        string LineStatus { get; }
        void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate);
        void SetAccFilter(CanFilter filter, uint code, uint mask);
        void StartLine();
    }

    public interface ICanScheduler
    {
    }

    internal sealed class CanMessage : ICanMessage
    {
        private readonly byte[] data = new byte[8];

        public uint TimeStamp { get; set; }
        public uint Identifier { get; set; }
        public CanMsgFrameType FrameType { get; set; }
        public byte DataLength { get; set; }
        public bool SelfReceptionRequest { get; set; }
        public bool RemoteTransmissionRequest { get; set; }

        public byte this[int index]
        {
            get => data[index];
            set => data[index] = value;
        }
    }

    internal sealed class CanChannel : ICanChannel, IDisposable
    {
        internal static readonly IPEndPoint BusEndPoint = new IPEndPoint(IPAddress.Loopback, 54400);

        private UdpClient bus;
        private CanMessageReader reader;

        /// <summary>
        /// This stub ignores transmitFifoSize and exclusive. The VCI driver, by contrast, sizes the
        /// transmit FIFO from that argument and can open the channel for exclusive use.
        /// </summary>
        public void Initialize(ushort receiveFifoSize, ushort transmitFifoSize, bool exclusive)
        {
            bus = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            reader = new CanMessageReader(receiveFifoSize);
        }

        public ICanMessageReader GetMessageReader() => reader;

        public ICanMessageWriter GetMessageWriter() => new CanMessageWriter(bus);

        /// <summary>
        /// From here on, every datagram that comes back on the bus socket reaches the reader.
        /// </summary>
        public void Activate()
        {
            new Thread(Receive) { IsBackground = true, Name = "CAN stand-in bus" }.Start();
        }

        private void Receive()
        {
            IPEndPoint remote = null;
            try
            {
                while (true)
                {
                    byte[] datagram = bus.Receive(ref remote);
                    if (datagram.Length < 4)
                        continue;
                    var message = new CanMessage
                    {
                        TimeStamp = (uint)Environment.TickCount,
                        Identifier = BitConverter.ToUInt32(datagram, 0),
                        FrameType = CanMsgFrameType.Data,
                        DataLength = (byte)Math.Min(8, datagram.Length - 4)
                    };
                    for (int i = 0; i < message.DataLength; i++)
                        message[i] = datagram[i + 4];
                    reader.Put(message);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        public void Dispose() => bus?.Dispose();
    }

    internal sealed class CanMessageReader : ICanMessageReader
    {
        private readonly ConcurrentQueue<ICanMessage> fifo = new ConcurrentQueue<ICanMessage>();
        private readonly int fifoSize;
        private AutoResetEvent receiveEvent;

        public CanMessageReader(int fifoSize) => this.fifoSize = fifoSize;

        public int Threshold { get; set; } = 1;

        public void AssignEvent(AutoResetEvent receiveEvent) => this.receiveEvent = receiveEvent;

        /// <summary>
        /// A frame that finds the receive FIFO full is lost, as on an overrun.
        /// </summary>
        internal void Put(ICanMessage message)
        {
            if (fifo.Count >= fifoSize)
                return;
            fifo.Enqueue(message);
            if (fifo.Count >= Threshold)
                receiveEvent?.Set();
        }

        public bool ReadMessage(ref ICanMessage message)
        {
            if (!fifo.TryDequeue(out ICanMessage next))
                return false;
            message = next;
            return true;
        }

        public int ReadMessages(out ICanMessage[] messages)
        {
            var read = new List<ICanMessage>();
            while (fifo.TryDequeue(out ICanMessage next))
                read.Add(next);
            messages = read.ToArray();
            return messages.Length;
        }
    }

    internal sealed class CanMessageWriter : ICanMessageWriter
    {
        private readonly UdpClient bus;

        public CanMessageWriter(UdpClient bus) => this.bus = bus;

        public int Threshold { get; set; } = 1;

        /// <summary>
        /// In this stub, the frame goes out as a datagram at once and the call returns true every
        /// time. The VCI writer instead queues the frame in the transmit FIFO and returns false
        /// when that FIFO is full. The stub also ignores RemoteTransmissionRequest and
        /// SelfReceptionRequest, so a frame flagged as a remote request is sent as a data frame.
        /// </summary>
        public bool SendMessage(ICanMessage message)
        {
            byte[] datagram = new byte[12];
            BitConverter.GetBytes(message.Identifier).CopyTo(datagram, 0);
            for (int i = 0; i < Math.Min(8, (int)message.DataLength); i++)
                datagram[i + 4] = message[i];
            bus.Send(datagram, datagram.Length, CanChannel.BusEndPoint);
            return true;
        }
    }

    /// <summary>
    /// The loopback line carries only this program's frames, so the acceptance filters pass every
    /// identifier and the line settings are only reported back.
    /// </summary>
    internal sealed class CanControl : ICanControl
    {
        private CanOperatingModes operatingMode;
        private CanBitrate bitrate;
        private bool isStarted;

        public string LineStatus => $"{(isStarted ? "started" : "stopped")}, {operatingMode}, {bitrate}";

        public void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate)
        {
            this.operatingMode = operatingMode;
            this.bitrate = bitrate;
        }

        public void SetAccFilter(CanFilter filter, uint code, uint mask)
        {
        }

        public void StartLine() => isStarted = true;
    }

    internal sealed class CanScheduler : ICanScheduler
    {
    }
}
