/*
 * Encodes setpoints for a simulator box into fixed-layout byte payloads and sends them through the
 * ICommunicator given at construction. It also reads status back by sending a query and waiting
 * for a reply whose id matches. Every message id is a MessageParser enum value plus the
 * communicator's BoxId, so one instance addresses one box. Setters scale a physical value by a
 * fixed resolution, round it to a UInt16 with Convert.ToUInt16 and lay out its two bytes with
 * BitConverter. Getters run SendQuery, then a ReceiveData loop, then a MessageParser decode. Every
 * method except the constructor writes any exception to the console and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using System.Threading;
using Ixxat.Vci4;

namespace BatterySimulator.Communication
{

    public class Frames
    {
        /// <summary>
        /// The only state. The constructor sets it once and every call reads it, so all traffic
        /// goes through this one communicator and its BoxId.
        /// </summary>
        private ICommunicator selectedCommunicator;

        /// <summary>
        /// No null check is made here. With a null communicator, SetAllCellEnable and SetCellEnable
        /// send nothing, while every other method throws when it reads BoxId, logs the exception
        /// and rethrows it.
        /// </summary>
        public Frames(ICommunicator selectedCommunicator)
        {
            this.selectedCommunicator = selectedCommunicator;
        }

        public void SetDeviceStatus(bool isHilMode)
        {
            try
            {
                // The enum value gives the base id and BoxId offsets it, so with BoxId 3 the frame
                // goes out on the DeviceStatus value plus 3. Every id in this class is built the
                // same way.
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.DeviceStatus) + selectedCommunicator.BoxId;
                // Convert.ToByte maps true to 1 and false to 0, so the payload is the single byte
                // 01 or 00.
                selectedCommunicator.SendCommand(arbitrationId, [Convert.ToByte(isHilMode)]);
            }
            catch (Exception ex)
            {
                // The bare throw rethrows with the original stack, so callers still see the
                // failure after it has been printed. Every method below repeats this pattern.
                Console.WriteLine(ex);
                throw;
            }
        }

        public void SetVoltageCell_1_4(float voltage, int cellNumber)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellVoltageSetpoints_1_4) + selectedCommunicator.BoxId;
                float resolution = 0.0001f; // 0.1mV
                // Dividing by 0.0001 turns volts into 0.1 mV counts: 3.3 V gives about 33000 as a
                // float, which rounds to 33000 = 0x80E8.
                float dacValue = voltage / resolution;
                byte[] byteArray = new byte[8];
                // Convert.ToUInt16 rounds to the nearest integer, with ties going to even. It
                // throws OverflowException for any voltage above 6.5535 V or below 0 V.
                // BitConverter gives host byte order, which is little-endian on the usual .NET
                // targets.
                byte[] voltageByte = BitConverter.GetBytes(Convert.ToUInt16(dacValue));
                // cellNumber is used directly as a byte index, with the low byte at cellNumber - 1
                // and the high byte at cellNumber. For cellNumber 1 and 3.3 V the frame starts E8
                // 80. Values outside 1 to 7 throw IndexOutOfRangeException, which is logged and
                // rethrown.
                byteArray[cellNumber - 1] = voltageByte[0];
                byteArray[cellNumber] = voltageByte[1];
                // The payload is always the full 8 bytes, and every byte other than the two
                // written for this cell is sent as zero.
                selectedCommunicator.SendCommand(arbitrationId, byteArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Uses the same scaling and byte placement as SetVoltageCell_1_4; only the arbitration id
        /// differs.
        /// </summary>
        public void SetVoltageCell_5_8(float voltage, int cellNumber)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellVoltageSetpoints_5_8) + selectedCommunicator.BoxId;
                float resolution = 0.0001f; // 0.1mV
                float dacValue = voltage / resolution;
                byte[] byteArray = new byte[8];
                byte[] voltageByte = BitConverter.GetBytes(Convert.ToUInt16(dacValue));
                // No offset is applied for the 5 to 8 group: cellNumber indexes this frame exactly
                // as in the 1 to 4 setter, so only values 1 to 7 stay inside the 8 bytes.
                byteArray[cellNumber - 1] = voltageByte[0];
                byteArray[cellNumber] = voltageByte[1];
                selectedCommunicator.SendCommand(arbitrationId, byteArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Uses the same scaling and byte placement as SetVoltageCell_1_4, sent on the 9 to 12
        /// setpoint id.
        /// </summary>
        public void SetVoltageCell_9_12(float voltage, int cellNumber)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellVoltageSetpoints_9_12) + selectedCommunicator.BoxId;
                float resolution = 0.0001f; // 0.1mV
                float dacValue = voltage / resolution;
                byte[] byteArray = new byte[8];
                byte[] voltageByte = BitConverter.GetBytes(Convert.ToUInt16(dacValue));
                // As in the other grouped setters, cellNumber must be 1 to 7 for this indexing;
                // any other value throws IndexOutOfRangeException.
                byteArray[cellNumber - 1] = voltageByte[0];
                byteArray[cellNumber] = voltageByte[1];
                selectedCommunicator.SendCommand(arbitrationId, byteArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Packs the digital line values and their directions into one frame, one byte for each
        /// list.
        /// </summary>
        public void SetDIO_1_8(bool[] dioValueList, bool[] dioDirectionList)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.DIOSetpoints_1_8) + selectedCommunicator.BoxId;
                // Each list is reversed before BoolArrayToByte packs it, so the packer sees the
                // caller's elements in reverse order. The first byte carries the values and the
                // second the directions, giving a 2-byte payload.
                byte[] byteArray = [dioValueList.Reverse().ToArray().BoolArrayToByte(), dioDirectionList.Reverse().ToArray().BoolArrayToByte()];
                selectedCommunicator.SendCommand(arbitrationId, byteArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Both analog outputs share one frame at the same 0.1 mV resolution as the cell setters,
        /// so each accepts 0 to 6.5535 V.
        /// </summary>
        public void SetAO_1_2(float ao1Voltage, float ao2Voltage)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.AOSetpoints_1_2) + selectedCommunicator.BoxId;
                float resolution = 0.0001f; // 0.1mV
                float dacValue1 = ao1Voltage / resolution;
                float dacValue2 = ao2Voltage / resolution;
                // 1.2345 V gives 12345 = 0x3039, laid out as 39 30. A negative or above-range
                // value throws OverflowException before anything is sent.
                byte[] voltage1Byte = BitConverter.GetBytes(Convert.ToUInt16(dacValue1));
                byte[] voltage2Byte = BitConverter.GetBytes(Convert.ToUInt16(dacValue2));
                // Four zero bytes follow the two 2-byte values; Combine receives the pieces in the
                // order AO1, AO2, padding, for 8 bytes in all.
                byte[] emptyByteArray = new byte[4];
                byte[] byteArray = ExtensionMethod.Combine(voltage1Byte, voltage2Byte, emptyByteArray);
                selectedCommunicator.SendCommand(arbitrationId, byteArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends three flag bytes: the HIL set enables, the HIL broadcast enables and the
        /// calibration mode.
        /// </summary>
        public void SetConfiguration(bool isDioHilSetEnable, bool isAoHilSetEnable, bool isDioHilBcastEnable, bool isAi_1_4_HilBcastEnable, bool isAi_5_8_HilBcastEnable, bool isCalibrationMode)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.BoxMode) + selectedCommunicator.BoxId;
                // Each array has exactly 8 entries so that its BitArray fills one whole byte;
                // unused flags are padded with false.
                bool[] hilSetConfig = [isDioHilSetEnable, isAoHilSetEnable, false, false, false, false, false, false];
                bool[] hilBcastConfig = [isDioHilBcastEnable, isAi_1_4_HilBcastEnable, isAi_5_8_HilBcastEnable, false, false, false, false, false];
                bool[] calibrationMode = [isCalibrationMode, false, false, false, false, false, false, false];
                // A BitArray built from a bool[] keeps element 0 as bit 0, and CopyTo into a
                // byte[] puts bit 0 in the least significant position of each byte.
                BitArray arrayBitHilSetConfig = new BitArray(hilSetConfig);
                BitArray arrayBitHilBcastConfig = new BitArray(hilBcastConfig);
                BitArray arrayBitCalibrationMode = new BitArray(calibrationMode);

                // Byte 0 holds the set enables, byte 1 the broadcast enables and byte 2 the
                // calibration flag. With DIO and AO set enabled, DIO and AI 5 to 8 broadcast
                // enabled and calibration off, the payload is 03 05 00.
                byte[] byteArray = new byte[3];
                arrayBitHilSetConfig.CopyTo(byteArray, 0);
                arrayBitHilBcastConfig.CopyTo(byteArray, 1);
                arrayBitCalibrationMode.CopyTo(byteArray, 2);

                selectedCommunicator.SendCommand(arbitrationId, byteArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Sets one source current and one sink current for all cells. The resolution is 0.1 per
        /// count, so each value must lie between 0 and 6553.5 to fit a UInt16.
        /// </summary>
        public void SetAllCellCurrent(float sourceCurrent, float sinkCurrent)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellCurrentSetAll) + selectedCommunicator.BoxId;
                float resolution = 0.1f;
                float sourceDacValue = sourceCurrent / resolution;
                float sinkDacValue = sinkCurrent / resolution;
                // 2.5 gives 25 = 0x0019, laid out as 19 00. A float quotient that falls just
                // short, such as 24.9999, still rounds to 25.
                byte[] sourceCurrentByte = BitConverter.GetBytes(Convert.ToUInt16(sourceDacValue));
                byte[] sinkCurrentByte = BitConverter.GetBytes(Convert.ToUInt16(sinkDacValue));
                // Combine receives the source bytes first and the sink bytes second, two bytes
                // each.
                byte[] byteArray = ExtensionMethod.Combine(sourceCurrentByte, sinkCurrentByte);
                selectedCommunicator.SendCommand(arbitrationId, byteArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Addresses one channel. The first payload byte is the zero-based channel, followed by the
        /// two bytes of the sink current at 0.1 per count.
        /// </summary>
        public void SetpointSinkCurrent(int channel, float sinkCurrent)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellCurrentSinkSetpoint) + selectedCommunicator.BoxId;
                // Callers use 1-based channels, so channel 1 is sent as 0. Channel 0 or any value
                // above 256 makes Convert.ToByte throw OverflowException, which is logged and
                // rethrown.
                byte cellChannel = Convert.ToByte(channel - 1);
                float resolution = 0.1f;
                // The division is written inline but scales exactly like SetAllCellCurrent, so 1.2
                // gives 12 = 0x000C.
                byte[] sinkCurrentByte = BitConverter.GetBytes(Convert.ToUInt16(sinkCurrent / resolution));
                byte[] byteArray = ExtensionMethod.Combine([cellChannel], sinkCurrentByte);
                selectedCommunicator.SendCommand(arbitrationId, byteArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Mirrors SetpointSinkCurrent on the source setpoint id, with the same channel and current
        /// encoding.
        /// </summary>
        public void SetpointSourceCurrent(int channel, float sourceCurrent)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellCurrentSourceSetpoint) + selectedCommunicator.BoxId;
                // Applies the same 1-based to 0-based conversion and the same 1 to 256 channel
                // range as the sink setter.
                byte cellChannel = Convert.ToByte(channel - 1);
                float resolution = 0.1f;
                byte[] sourceCurrentByte = BitConverter.GetBytes(Convert.ToUInt16(sourceCurrent / resolution));
                byte[] byteArray = ExtensionMethod.Combine([cellChannel], sourceCurrentByte);
                selectedCommunicator.SendCommand(arbitrationId, byteArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Sets every cell to one voltage. The payload is only the two voltage bytes, with no
        /// channel or padding: 3.7 V gives 37000 = 0x9088, sent as 88 90.
        /// </summary>
        public void SetAllCellVoltage(float voltage)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellVoltageSetAll) + selectedCommunicator.BoxId;
                float resolution = 0.0001f; // 0.1mV
                // As in the grouped setters, voltages above 6.5535 V or below 0 throw
                // OverflowException here.
                byte[] byteArray = BitConverter.GetBytes(Convert.ToUInt16(voltage / resolution));
                selectedCommunicator.SendCommand(arbitrationId, byteArray);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends a 3-byte frame: the zero-based channel, then the UInt16 voltage at 0.1 mV per
        /// count. Like the grouped setters, this path accepts up to 6.5535 V.
        /// </summary>
        public void SetpointVoltage(int channel, float voltage)
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellVoltageSetpoint) + selectedCommunicator.BoxId;
                float resolution = 0.0001f; // 0.1mV
                float dacValue = voltage / resolution;
                // With channel 2 and 1.5 V the frame is 01 98 3A, since 15000 = 0x3A98. Channel 0
                // or any value over 256 throws OverflowException.
                byte cellChannel = Convert.ToByte(channel - 1);
                byte[] voltageByte = BitConverter.GetBytes(Convert.ToUInt16(dacValue));
                byte[] byteArray = ExtensionMethod.Combine([cellChannel], [voltageByte[0], voltageByte[1]]);
                selectedCommunicator.SendCommand(arbitrationId, byteArray);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends one enable byte that applies to all cells.
        /// </summary>
        public void SetAllCellEnable(bool isAllCellEnable)
        {
            try
            {
                // Without a communicator this call does nothing instead of throwing, unlike the
                // setters above.
                if (selectedCommunicator is not null)
                {
                    uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellEnableAll) + selectedCommunicator.BoxId;
                    // true is sent as 01 and false as 00.
                    selectedCommunicator.SendCommand(arbitrationId, [Convert.ToByte(isAllCellEnable)]);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends the zero-based channel followed by one enable byte.
        /// </summary>
        public void SetCellEnable(int channel, bool isEnableCell)
        {
            try
            {
                if (selectedCommunicator is not null)
                {
                    uint arbitrationId = Convert.ToUInt32(MessageParser.TransmittedMessageArbitrationId.CellEnable) + selectedCommunicator.BoxId;
                    // The channel must be 1 to 256 to fit a byte after the -1, as in the other
                    // per-channel setters.
                    byte cellChannel = Convert.ToByte(channel - 1);
                    // BitConverter.GetBytes(bool) yields one byte, 1 or 0, so enabling channel 3
                    // sends 02 01.
                    byte[] byteArray = ExtensionMethod.Combine([cellChannel], BitConverter.GetBytes(isEnableCell));
                    selectedCommunicator.SendCommand(arbitrationId, byteArray);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Queries DeviceStatus once and passes the same reply to both the fan parser and the
        /// temperature parser. Unlike the public getters, it takes the first reply without checking
        /// its id and has no cancellation token.
        /// </summary>
        private void GetStatus()
        {
            try
            {
                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.DeviceStatus) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);
                Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                // Waits at most 5000 ms and returns without parsing on timeout. A faulted receive
                // surfaces as an AggregateException, which is logged and rethrown.
                if (receiveTask.Wait(5000))
                {
                    byte[] receivedMessage = receiveTask.Result;
                    MessageParser.ParseFanStatusMessage(receivedMessage);
                    MessageParser.ParseTemperatureSensorStatusMessage(receivedMessage);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Queries device status and returns the fan flags from the first reply whose id matches.
        /// Until such a reply replaces it, the result is four false entries. A timeout, an empty
        /// reply and cancellation therefore all return four false values, the same as a real
        /// all-off reading.
        /// </summary>
        public bool[] GetFanStatus(CancellationToken token)
        {
            try
            {
                bool[] fanStatus = new bool[4];

                // Checked before sending, so a token that is already cancelled produces no query
                // at all.
                if (token.IsCancellationRequested)
                {
                    return fanStatus;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.DeviceStatus) + selectedCommunicator.BoxId;
                // The query is sent once and the loop below only receives, so a retry needs a new
                // call.
                selectedCommunicator.SendQuery(arbitrationId);

                // Cancellation is polled only between receives. Wait(5000) does not take the
                // token, so a cancel can take up to 5 s to be noticed.
                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    // Each receive gets its own 5 s limit. While unrelated frames keep arriving,
                    // the loop can run well past 5 s in total; it stops after the first 5 s with
                    // no reply.
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    // A zero-length reply ends the search and keeps the default array.
                    if (receivedMessage.Length == 0)
                        break;

                    // Replies with any other id are dropped and the loop receives again.
                    // ParseArbitrationId is given offset 0 of the received bytes.
                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.DeviceStatus))
                    {
                        fanStatus = MessageParser.ParseFanStatusMessage(receivedMessage);
                        break;
                    }
                }
                return fanStatus;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Uses the same query, timeout and filtering as GetFanStatus on the same DeviceStatus id,
        /// but decodes the temperature sensor part. Calling both getters sends two separate
        /// queries.
        /// </summary>
        public uint[] GetTemperatureSensorStatus(CancellationToken token)
        {
            try
            {
                // Four zeros are returned on cancellation, timeout or an empty reply.
                uint[] temperatureSensorStatus = new uint[4];

                if (token.IsCancellationRequested)
                {
                    return temperatureSensorStatus;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.DeviceStatus) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);
                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.DeviceStatus))
                    {
                        temperatureSensorStatus = MessageParser.ParseTemperatureSensorStatusMessage(receivedMessage);
                        break;
                    }
                }
                return temperatureSensorStatus;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads cells 1 to 4 with the query and receive loop of GetFanStatus and decodes the reply
        /// with ParseVoltagesReadback.
        /// </summary>
        public float[] GetVoltageCell_1_4(CancellationToken token)
        {
            try
            {
                // Stays four zeros unless a matching reply arrives. The decoded array replaces it
                // rather than being copied into it, so its length is whatever the parser returns.
                float[] voltageCellList = new float[4];
                if (token.IsCancellationRequested)
                {
                    return voltageCellList;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellVoltagesReadback_1_4) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);

                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellVoltagesReadback_1_4))
                    {
                        voltageCellList = MessageParser.ParseVoltagesReadback(receivedMessage);
                        break;
                    }
                }
                return voltageCellList;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Same as GetVoltageCell_1_4 on the 5 to 8 readback id.
        /// </summary>
        public float[] GetVoltageCell_5_8(CancellationToken token)
        {
            try
            {
                float[] voltageCellList = new float[4];
                if (token.IsCancellationRequested)
                {
                    return voltageCellList;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellVoltagesReadback_5_8) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);

                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellVoltagesReadback_5_8))
                    {
                        voltageCellList = MessageParser.ParseVoltagesReadback(receivedMessage);
                        break;
                    }
                }
                return voltageCellList;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Same as GetVoltageCell_1_4 on the 9 to 12 readback id.
        /// </summary>
        public float[] GetVoltageCell_9_12(CancellationToken token)
        {
            try
            {
                float[] voltageCellList = new float[4];
                if (token.IsCancellationRequested)
                {
                    return voltageCellList;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellVoltagesReadback_9_12) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);

                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellVoltagesReadback_9_12))
                    {
                        voltageCellList = MessageParser.ParseVoltagesReadback(receivedMessage);
                        break;
                    }
                }
                return voltageCellList;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads cell currents 1 to 4 through the shared query and receive pattern and decodes the
        /// reply with ParseCurrentsReadback.
        /// </summary>
        public float[] GetCurrentCell_1_4(CancellationToken token)
        {
            try
            {
                float[] currentReadbackList = new float[4];
                if (token.IsCancellationRequested)
                {
                    return currentReadbackList;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellCurrentsReadback_1_4) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);

                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellCurrentsReadback_1_4))
                    {
                        currentReadbackList = MessageParser.ParseCurrentsReadback(receivedMessage);
                        break;
                    }
                }
                return currentReadbackList;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Same as GetCurrentCell_1_4 on the 5 to 8 readback id.
        /// </summary>
        public float[] GetCurrentCell_5_8(CancellationToken token)
        {
            try
            {
                float[] currentReadbackList = new float[4];
                if (token.IsCancellationRequested)
                {
                    return currentReadbackList;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellCurrentsReadback_5_8) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);

                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellCurrentsReadback_5_8))
                    {
                        currentReadbackList = MessageParser.ParseCurrentsReadback(receivedMessage);
                        break;
                    }
                }
                return currentReadbackList;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Same as GetCurrentCell_1_4 on the 9 to 12 readback id.
        /// </summary>
        public float[] GetCurrentCell_9_12(CancellationToken token)
        {
            try
            {
                float[] currentReadbackList = new float[4];
                if (token.IsCancellationRequested)
                {
                    return currentReadbackList;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellCurrentsReadback_9_12) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);

                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.CellCurrentsReadback_9_12))
                    {
                        currentReadbackList = MessageParser.ParseCurrentsReadback(receivedMessage);
                        break;
                    }
                }
                return currentReadbackList;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns eight false entries unless a DIOStates reply arrives in time; the query and
        /// filtering match GetFanStatus.
        /// </summary>
        public bool[] GetDioStates(CancellationToken token)
        {
            try
            {
                bool[] dioStates = new bool[8];
                if (token.IsCancellationRequested)
                {
                    return dioStates;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.DIOStates_1_8) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);

                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.DIOStates_1_8))
                    {
                        dioStates = MessageParser.ParseDIOStates(receivedMessage);
                        break;
                    }
                }
                return dioStates;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Analog inputs 1 to 4 are decoded by ParseVoltagesReadback, the same parser used for the
        /// cell voltage readback.
        /// </summary>
        public float[] GetAI_1_4(CancellationToken token)
        {
            try
            {
                float[] analogInputs = new float[4];
                if (token.IsCancellationRequested)
                {
                    return analogInputs;
                }

                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.AIValues_1_4) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);

                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.AIValues_1_4))
                    {
                        analogInputs = MessageParser.ParseVoltagesReadback(receivedMessage);
                        break;
                    }
                }
                return analogInputs;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Same as GetAI_1_4 on the AI 5 to 8 id.
        /// </summary>
        public float[] GetAI_5_8(CancellationToken token)
        {
            try
            {
                float[] analogInputs = new float[4];
                if (token.IsCancellationRequested)
                {
                    return analogInputs;
                }
                uint arbitrationId = Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.AIValues_5_8) + selectedCommunicator.BoxId;
                selectedCommunicator.SendQuery(arbitrationId);
                while (!token.IsCancellationRequested)
                {
                    Task<byte[]> receiveTask = selectedCommunicator.ReceiveData();
                    // As in every getter, each receive waits up to 5 s, and a timeout returns the
                    // zero-filled default.
                    if (!receiveTask.Wait(5000))
                        break;

                    byte[] receivedMessage = receiveTask.Result;
                    if (receivedMessage.Length == 0)
                        break;

                    if (MessageParser.ParseArbitrationId(receivedMessage, 0) == Convert.ToUInt32(MessageParser.ReceivedMessageArbitrationId.AIValues_5_8))
                    {
                        analogInputs = MessageParser.ParseVoltagesReadback(receivedMessage);
                        break;
                    }
                }
                return analogInputs;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

    }
}
