using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace BatterySimulator.Communication.CAN
{
    /// <summary>
    /// ICommunicator over one CAN adapter. GetDeviceName must run before Initialize, because it
    /// picks the adapter that Initialize opens.
    /// </summary>
    public class CanCommunicator : ICommunicator
    {
        private readonly CanConnection canConnection = new CanConnection();
        private CancellationTokenSource cts = new CancellationTokenSource();

        public uint BoxId { get; set; }

        public ObservableCollection<string> GetDeviceName()
        {
            return canConnection.GetDevice();
        }

        /// <summary>
        /// The address and ports are not used. On success the adapter's frames are read into the
        /// queue in the background until the program ends.
        /// </summary>
        public Task<bool> Initialize(int bitRate, int deviceId, string ipAddress, int commandPort, int reportingPort)
        {
            BoxId = (uint)deviceId;
            cts = new CancellationTokenSource();
            ExtensionMethod.token = cts.Token;

            bool isOpened = canConnection.InitializeCanSocket(0, bitRate);
            if (isOpened)
                Task.Run(canConnection.ReadMultipleMsgsViaReadMessages);
            return Task.FromResult(isOpened);
        }

        public Task SendCommand(uint arbitrationId, byte[] data)
        {
            return canConnection.TransmitData(arbitrationId, data);
        }

        public Task SendQuery(uint arbitrationId)
        {
            return canConnection.SendQuery(arbitrationId, new byte[8]);
        }

        public Task<byte[]> ReceiveData()
        {
            CancellationToken token = cts.Token;
            return Task.Run(() => canConnection.DequeueCanMessage(token));
        }

        public void CloseSocket()
        {
            cts.Cancel();
            canConnection.DisposeCanObjects();
        }
    }
}
