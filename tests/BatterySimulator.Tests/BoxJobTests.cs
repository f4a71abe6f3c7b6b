/*
 * Drives the controller's command and query paths end to end against a SimulatorBox on loopback,
 * over Ethernet in most tests and over the CAN adapter in one. Each test creates the box first,
 * then connects through CommunicationHandler or ConfigurationHandler, sends setpoints through
 * Frames, and checks either the values read back or the last frame the box recorded under an
 * identifier. xUnit builds a new instance for every test, so the ports and fields below belong to
 * one test only. Dispose then closes the controller side and the box.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BatterySimulator.Communication;
using BatterySimulatorBox;
using Xunit;

// The communicators share ExtensionMethod.token, so tests that connect must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatterySimulator.Tests
{
    /// <summary>
    /// The controller's jobs through CommunicationHandler and ConfigurationHandler, against the box
    /// stand-in on loopback.
    /// </summary>
    public class BoxJobTests : IDisposable
    {
        private const string BoxAddress = "127.0.0.1";
        /// <summary>
        /// This port is fixed rather than picked free, and only the CAN test passes it to the box.
        /// </summary>
        private const int CanBusPort = 54400;

        private readonly CommunicationHandler communicationHandler = new CommunicationHandler();
        /// <summary>
        /// These initializers run once per test instance, so every test gets its own TCP command
        /// port and UDP reporting port.
        /// </summary>
        private readonly int commandPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
        private readonly int reportingPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
        /// <summary>
        /// The tests never cancel a query.
        /// </summary>
        private readonly CancellationToken token = CancellationToken.None;
        /// <summary>
        /// Only tests that create a box set this field. It stays null in
        /// ConnectingWhereNoBoxListensFails, which is why Dispose uses ?.
        /// </summary>
        private SimulatorBox box;

        private static int FreePort(SocketType socketType, ProtocolType protocolType)
        {
            // Binding to port 0 makes the OS choose an unused loopback port. The port is read
            // back, and the using declaration releases the socket on return so the box can bind
            // that port.
            using var socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        private async Task<Frames> ConnectOverEthernet()
        {
            // The box's first argument, 0, is the same id as the third argument of the connect
            // call, just as 2 appears in both places in the CAN test.
            box = new SimulatorBox(0, commandPort, reportingPort, 0, 0);
            // true selects Ethernet. If the connection fails, the assertion stops the test before
            // Frames is used.
            Assert.True(await communicationHandler.InitializeSelectedCommunicator(true, 0, 0, BoxAddress, commandPort, reportingPort));
            return communicationHandler.Frames;
        }

        public void Dispose()
        {
            // This also runs after tests that already closed the socket, so it can be called a
            // second time.
            communicationHandler.CloseSocket();
            box?.Dispose();
        }

        [Fact]
        public async Task CellVoltageSetAndEnabledReadsBackAndDisabledCellReadsZero()
        {
            Frames frames = await ConnectOverEthernet();
            // Cell 1 gets a setpoint but is never enabled, so it reads 0. Only cell 2 reads back
            // its 3.3.
            frames.SetpointVoltage(1, 2.0f);
            frames.SetpointVoltage(2, 3.3f);
            frames.SetCellEnable(2, true);

            Assert.Equal(new[] { 0f, 3.3f, 0f, 0f }, frames.GetVoltageCell_1_4(token), (a, b) => Math.Abs(a - b) < 0.0005f);
        }

        [Fact]
        public async Task ReconnectingToTheSameBoxClosesTheFirstConnection()
        {
            Frames frames = await ConnectOverEthernet();
            // The second connection uses the same box and ports, and the test then works only
            // through the new Frames.
            Assert.True(await communicationHandler.InitializeSelectedCommunicator(true, 0, 0, BoxAddress, commandPort, reportingPort));
            frames = communicationHandler.Frames;
            frames.SetCellEnable(4, true);
            frames.SetpointVoltage(4, 1.5f);

            // The precision argument 3 compares the values rounded to three decimals.
            Assert.Equal(1.5f, frames.GetVoltageCell_1_4(token)[3], 3);
        }

        [Fact]
        public async Task CurrentsReadBackSignedAndNearZeroRawValuesReadZero()
        {
            Frames frames = await ConnectOverEthernet();
            frames.SetAllCellEnable(true);
            // Source current reads back positive (+100) and sink current reads back negative
            // (-50).
            frames.SetpointSourceCurrent(1, 100);
            frames.SetpointSinkCurrent(2, 50);
            // 32768 + 50 is 0x8032 and 32768 - 50 is 0x7FCE: high bytes 0x80 and 0x7F read 0.
            frames.SetpointSourceCurrent(3, 5);
            frames.SetpointSinkCurrent(4, 5);

            float[] currents = frames.GetCurrentCell_1_4(token);

            Assert.Equal(100f, currents[0], 3);
            Assert.Equal(-50f, currents[1], 3);
            Assert.Equal(0f, currents[2]);
            Assert.Equal(0f, currents[3]);
        }

        [Fact]
        public async Task AllCellsSetTogetherReadBackInEveryGroup()
        {
            Frames frames = await ConnectOverEthernet();
            frames.SetAllCellEnable(true);
            frames.SetAllCellVoltage(2.5f);
            // Each cell reads source minus sink, 100 - 40 = 60, in all three groups.
            frames.SetAllCellCurrent(100, 40);

            foreach (float[] voltages in new[] { frames.GetVoltageCell_1_4(token), frames.GetVoltageCell_5_8(token), frames.GetVoltageCell_9_12(token) })
                Assert.All(voltages, voltage => Assert.Equal(2.5f, voltage, 3));
            foreach (float[] currents in new[] { frames.GetCurrentCell_1_4(token), frames.GetCurrentCell_5_8(token), frames.GetCurrentCell_9_12(token) })
                Assert.All(currents, current => Assert.Equal(60f, current, 3));
        }

        [Fact]
        public async Task DioLevelsAndDirectionsSetAndLevelsReadBackInLineOrder()
        {
            Frames frames = await ConnectOverEthernet();
            bool[] levels = { true, false, true, false, false, false, false, true };
            frames.SetDIO_1_8(levels, new[] { true, true, false, false, false, false, false, false });

            Assert.Equal(levels, frames.GetDioStates(token));
            // Line n maps to bit n-1. The levels give bits 0, 2 and 7, which is 0x85, and the
            // directions give bits 0 and 1, which is 0x03.
            Assert.Equal(new byte[] { 0b1000_0101, 0b0000_0011 }, box.LastFrame(0x200)[..2]);
        }

        [Fact]
        public async Task AnalogOutputsReadBackOnAnalogInputsOneAndTwo()
        {
            Frames frames = await ConnectOverEthernet();
            // Box raw value 5000 reads 0.5 on input 3, and 12000 reads 1.2 on input 8, so the
            // readback is the raw value divided by 10000.
            box.AnalogInputs[2] = 5000;
            box.AnalogInputs[7] = 12000;
            frames.SetAO_1_2(1.25f, 4.5f);

            float[] inputs1To4 = frames.GetAI_1_4(token);
            Assert.Equal(new[] { 1.25f, 4.5f, 0.5f, 0f }, inputs1To4, (a, b) => Math.Abs(a - b) < 0.0005f);
            Assert.Equal(1.2f, frames.GetAI_5_8(token)[3], 3);
        }

        [Fact]
        public async Task FanAndTemperatureStatusReadFromTheBox()
        {
            Frames frames = await ConnectOverEthernet();
            // Fans 1 and 3 are set, which matches the true values at indices 7 and 5.
            box.FanBits = 0b0101;
            box.Temperatures[0] = 21;
            box.Temperatures[1] = 35;
            box.Temperatures[2] = 60;

            bool[] fans = frames.GetFanStatus(token);
            // The controller reads fan 1 from index 7 down to fan 4 at index 4.
            Assert.Equal(new[] { true, false, true, false }, new[] { fans[7], fans[6], fans[5], fans[4] });
            Assert.Equal(new uint[] { 21, 35, 60 }, frames.GetTemperatureSensorStatus(token));
        }

        [Fact]
        public async Task ConfigurationWrittenIsReadBackFieldByField()
        {
            // ConfigurationHandler opens its own Ethernet connection, without
            // communicationHandler.
            box = new SimulatorBox(0, commandPort, reportingPort, 0, 0);
            var configurationHandler = new ConfigurationHandler();
            Assert.True(await configurationHandler.InitializeEthernetCommunicator(BoxAddress, commandPort, reportingPort));
            // Every field differs from the connection in use (Ethernet, box 0, loopback ports), so
            // a field that is not written back would show up in the tuple comparison.
            var written = new ConfigurationSettings
            {
                IsEthernetCommunication = false,
                BoxId = 3,
                CommandInterval = 20,
                ReportingInterval = 7,
                BaudRate = 250,
                IpAddress = "10.1.2.3",
                CommandPort = 1234,
                ReportingPort = 4321
            };

            await configurationHandler.SetConfigurationSettings(written);
            ConfigurationSettings read = configurationHandler.GetConfigurationSettings();

            Assert.Equal(
                (written.IsEthernetCommunication, written.BoxId, written.CommandInterval, written.ReportingInterval, written.BaudRate, written.IpAddress, written.CommandPort, written.ReportingPort),
                (read.IsEthernetCommunication, read.BoxId, read.CommandInterval, read.ReportingInterval, read.BaudRate, read.IpAddress, read.CommandPort, read.ReportingPort));
        }

        [Fact]
        public async Task CanAdapterListedAndCellSetAndReadBackOnBoxTwo()
        {
            // The box gets Ethernet ports as well, but the controller reaches it only through the
            // CAN adapter, using baud 500 and box id 2.
            box = new SimulatorBox(2, commandPort, reportingPort, CanBusPort, 0);

            // The device list holds exactly one adapter.
            Assert.Single(communicationHandler.GetDevices());
            Assert.True(await communicationHandler.InitializeSelectedCommunicator(false, 500, 2, "", 0, 0));
            Frames frames = communicationHandler.Frames;
            frames.SetCellEnable(3, true);
            frames.SetpointVoltage(3, 2.5f);
            // A one-byte command after a longer one carries zeros, not the longer one's bytes.
            frames.SetDeviceStatus(true);

            Assert.Equal(new[] { 0f, 0f, 2.5f, 0f }, frames.GetVoltageCell_1_4(token), (a, b) => Math.Abs(a - b) < 0.0005f);
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }, box.LastFrame(0x080));
        }

        [Fact]
        public async Task ConnectingWhereNoBoxListensFails()
        {
            // No box was created, so nothing listens on commandPort. The connect call returns
            // false rather than throwing.
            Assert.False(await communicationHandler.InitializeSelectedCommunicator(true, 0, 0, BoxAddress, commandPort, reportingPort));
        }

        [Fact]
        public async Task CommandsWithoutReadbackReachTheBoxAsBuilt()
        {
            Frames frames = await ConnectOverEthernet();
            frames.SetDeviceStatus(true);
            frames.SetConfiguration(true, false, false, true, false, true);
            // The voltage is scaled by 10000 and written little-endian: 1.2345 becomes 12345 =
            // 0x3039, stored as 0x39, 0x30 starting at byte 1 for index 2.
            frames.SetVoltageCell_1_4(1.2345f, 2);
            // 4.2 becomes 42000 = 0xA410, stored as 0x10, 0xA4 starting at byte 0 for index 1.
            frames.SetVoltageCell_5_8(4.2f, 1);
            // A query answered means every command written before it has been handled.
            frames.GetDioStates(token);

            Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }, box.LastFrame(0x080));
            Assert.Equal(new byte[] { 0x01, 0x02, 0x01, 0, 0, 0, 0, 0 }, box.LastFrame(0x400));
            Assert.Equal(new byte[] { 0, 0x39, 0x30, 0, 0, 0, 0, 0 }, box.LastFrame(0x0A0));
            Assert.Equal(new byte[] { 0x10, 0xA4, 0, 0, 0, 0, 0, 0 }, box.LastFrame(0x0B0));
        }

        [Fact]
        public async Task CommandAndQueryAfterTheSocketClosedDoNotThrow()
        {
            Frames frames = await ConnectOverEthernet();
            // Frames stays in use after the socket closes.
            communicationHandler.CloseSocket();

            frames.SetDIO_1_8(new bool[8], new bool[8]);
            // A query on a closed socket returns four zeros instead of throwing.
            Assert.Equal(new float[4], frames.GetVoltageCell_1_4(token));
        }
    }
}
