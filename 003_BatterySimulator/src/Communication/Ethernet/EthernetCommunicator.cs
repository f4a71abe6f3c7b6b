using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BatterySimulator.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace BatterySimulator.Communication.Ethernet
{
    /// <summary>
    /// ICommunicator over Ethernet: commands and queries go to the box's command port over one TCP
    /// connection, as 12-byte frames (the id as 4 bytes little-endian, then the data padded to 8),
    /// and the box answers with UDP datagrams of the same layout on the reporting port.
    /// </summary>
    public class EthernetCommunicator : ICommunicator
    {
        private TcpClient commandClient;
        private UdpClient reportingClient;
        private CancellationTokenSource cts;
        private ConcurrentQueue<byte[]> receivedMessages = new ConcurrentQueue<byte[]>();
        private readonly object sendLock = new object();

        public uint BoxId { get; set; }

        /// <summary>
        /// bitRate is not used. Returns false when nothing accepts a connection on the command port.
        /// </summary>
        public async Task<bool> Initialize(int bitRate, int deviceId, string ipAddress, int commandPort, int reportingPort)
        {
            CloseSocket();
            BoxId = (uint)deviceId;
            cts = new CancellationTokenSource();
            ExtensionMethod.token = cts.Token;
            receivedMessages = new ConcurrentQueue<byte[]>();

            if (!ConnectionControl.IsTcpClientReadyToSend(ipAddress, commandPort))
            {
                Console.WriteLine($"The box at {ipAddress}:{commandPort} can't be reached");
                return false;
            }

            commandClient = new TcpClient { NoDelay = true };
            await commandClient.ConnectAsync(IPAddress.Parse(ipAddress), commandPort);
            reportingClient = new UdpClient(reportingPort);

            UdpClient listener = reportingClient;
            ConcurrentQueue<byte[]> queue = receivedMessages;
            CancellationToken token = cts.Token;
            new Thread(() => ListenUdp(listener, queue, token)) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Queues every datagram until the socket closes. A receive that fails while the
        /// connection is still open is reported through the messenger.
        /// </summary>
        private static void ListenUdp(UdpClient listener, ConcurrentQueue<byte[]> queue, CancellationToken token)
        {
            try
            {
                IPEndPoint remoteEndPoint = null;
                while (true)
                {
                    queue.Enqueue(listener.Receive(ref remoteEndPoint));
                }
            }
            catch (Exception ex)
            {
                if (token.IsCancellationRequested)
                    return;
                Console.WriteLine(ex);
                WeakReferenceMessenger.Default.Send(new FailedListenUdpMessage(true));
            }
        }

        /// <summary>
        /// The frame is written before this returns, one frame at a time. A failed write ends in
        /// the returned Task and is not thrown to the caller.
        /// </summary>
        public async Task SendCommand(uint arbitrationId, byte[] data)
        {
            byte[] frame = new byte[12];
            BitConverter.GetBytes(arbitrationId).CopyTo(frame, 0);
            data.CopyTo(frame, 4);
            lock (sendLock)
            {
                commandClient.GetStream().Write(frame, 0, frame.Length);
            }
        }

        public Task SendQuery(uint arbitrationId)
        {
            return SendCommand(arbitrationId, new byte[8]);
        }

        /// <summary>
        /// Waits for the next datagram; an empty array once the connection is closed.
        /// </summary>
        public Task<byte[]> ReceiveData()
        {
            ConcurrentQueue<byte[]> queue = receivedMessages;
            return Task.Run(() =>
            {
                try
                {
                    return queue.TryDequeueCpuFriendly();
                }
                catch (OperationCanceledException)
                {
                    return Array.Empty<byte>();
                }
            });
        }

        public void CloseSocket()
        {
            cts?.Cancel();
            commandClient?.Close();
            reportingClient?.Close();
        }
    }
}
