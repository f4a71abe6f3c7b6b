using System.Threading.Tasks;

namespace BatterySimulator.Communication
{
    /// <summary>
    /// Transport-neutral channel to the rig; the CAN parameters and the IP and port parameters sit
    /// together in Initialize, so a single call shape serves each transport.
    /// </summary>
    public interface ICommunicator
    {
        uint BoxId { get; set; }
        /// <summary>
        /// Whether the result reports success of opening the connection depends on the
        /// implementation; bitRate and deviceId serve CAN, the address and ports serve network
        /// links.
        /// </summary>
        Task<bool> Initialize(int bitRate, int deviceId, string ipAddress, int commandPort, int reportingPort); 

        /// <summary>
        /// Sends a command with the provided arbitration Id
        /// </summary>
        /// <param name="arbitrationId"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        Task SendCommand(uint arbitrationId, byte[] data);

        /// <summary>
        /// Transmits a query to the corresponding arbitration Id. Does not return a value
        /// </summary>
        /// <param name="arbitrationId"></param>
        /// <returns></returns>
        Task SendQuery(uint arbitrationId);

        /// <summary>
        /// Asynchronously receives data from a device
        /// </summary>
        /// <returns></returns>
        Task<byte[]> ReceiveData();

        /// <summary>
        /// Closes the connection
        /// </summary>
        void CloseSocket();
    }
}
