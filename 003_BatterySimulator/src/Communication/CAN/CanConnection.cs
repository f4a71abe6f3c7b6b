/*
 * Wraps an Ixxat VCI4 CAN interface. GetDevice picks the first VCI device and keeps it in mDevice,
 * and InitializeCanSocket must come after it to open the channel, scheduler and control sockets on
 * that device and start the line. Every send reuses one transmittedCanMessage under lockObject,
 * which ReadMsgsViaReadMessage also holds while it polls, so a send waits for a pending read.
 * Received frames reach callers by direct polling, or through CanMessageQueue, which
 * ReadMultipleMsgsViaReadMessages fills and DequeueCanMessage drains via PrintMessage. Both read
 * paths return four identifier bytes followed by the data bytes, and DisposeCanObjects releases
 * the VCI objects at the end.
 */
using Ixxat.Vci4;
using Ixxat.Vci4.Bal;
using Ixxat.Vci4.Bal.Can;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace BatterySimulator.Communication.CAN
{
    internal class CanConnection
    {
        private IVciDevice mDevice;        
        private ICanControl mCanCtl;       
        private ICanChannel mCanChn;       
        private ICanScheduler mCanSched;
        private ICanMessageWriter mWriter;      
        private ICanMessageReader mReader;        

        /// <summary>
        /// Filled in batches by ReadMultipleMsgsViaReadMessages and drained one message at a time
        /// by DequeueCanMessage; ConcurrentQueue lets the two run on different threads.
        /// </summary>
        public ConcurrentQueue<ICanMessage> CanMessageQueue = new ConcurrentQueue<ICanMessage>();
        private Thread rxThread;               
        /// <summary>
        /// The receive loop in ReadMultipleMsgsViaReadMessages keeps running while this is zero;
        /// any nonzero value ends it after the current wait.
        /// </summary>
        private long mMustQuit = 0;              
        /// <summary>
        /// Assigned to the reader in InitializeCanSocket; the reader signals it when its receive
        /// FIFO reaches the threshold.
        /// </summary>
        private AutoResetEvent mRxEvent;             
        /// <summary>
        /// Serializes every use of transmittedCanMessage and the polling read, so two callers never
        /// fill the shared outgoing message at the same time.
        /// </summary>
        private object lockObject = new object();
        private IBalObject bal;
        private uint boxId;
        /// <summary>
        /// One outgoing message object, created once in the constructor and overwritten on every
        /// send.
        /// </summary>
        private ICanMessage transmittedCanMessage;
        private IMessageFactory factory;
        /// <summary>
        /// Filled by the reader through ref in ReadMsgsViaReadMessage and read back right after
        /// each successful call.
        /// </summary>
        private ICanMessage canMessage;
 

        /// <summary>
        /// Exceptions are swallowed here, so if the VCI server cannot be reached,
        /// transmittedCanMessage stays null and a later send throws inside its try block, which
        /// logs and rethrows.
        /// </summary>
        public CanConnection()
        {
            try
            {
                factory = VciServer.Instance().MsgFactory;
                transmittedCanMessage = (ICanMessage)factory.CreateMsg(typeof(ICanMessage));
            }
            catch (Exception)
            {
            }           
        }

        /// <summary>
        /// Returns a one-item list holding the description of the first device found, or null if
        /// any step throws; callers must check for null.
        /// </summary>
        public ObservableCollection<string> GetDevice()
        {
            IVciDeviceManager deviceManager = null;
            IVciDeviceList deviceList = null;
            System.Collections.IEnumerator enumerator = null;
            ObservableCollection<string> deviceDescriptions = new ObservableCollection<string>();
            try
            {
                deviceManager = VciServer.Instance().DeviceManager;
                deviceList = deviceManager.GetDeviceList();
              
                enumerator = deviceList.GetEnumerator();
                // Only the first entry is taken, and it is stored in mDevice, which
                // InitializeCanSocket needs to be non-null.
                enumerator.MoveNext();
                this.mDevice = enumerator.Current as IVciDevice;                
                IVciDeviceInfo deviceInfo = mDevice.Equipment[0];
               
                VciGuid systemIdentifier = mDevice.UniqueHardwareId;

               
                deviceDescriptions.Add(mDevice.Description); 
               
                return deviceDescriptions;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return null;
            }
            finally
            {
                // The manager, list and enumerator are released whether or not lookup succeeded;
                // mDevice is kept and released later in DisposeCanObjects.
                DisposeVciObject(deviceManager);
                DisposeVciObject(deviceList);
                DisposeVciObject(enumerator);
            }
        }
        /// <summary>
        /// Opens the channel, scheduler and control sockets on mDevice for the given bus number,
        /// then starts the line; returns false without touching the bus when GetDevice has not set
        /// mDevice.
        /// </summary>
        public bool InitializeCanSocket(byte canNo, int canBitrate)
        {
            canBitrate = 1000;
            bal = null;
            bool isOpened = false;

            try
            {
                if (mDevice != null)
                {
                    bal = mDevice.OpenBusAccessLayer();
                    mCanChn = bal.OpenSocket(canNo, typeof(ICanChannel)) as ICanChannel;    
                    mCanSched = bal.OpenSocket(canNo, typeof(ICanScheduler)) as ICanScheduler;

                    // Sets a receive FIFO of 1024 and a transmit FIFO of 128 messages, with
                    // non-exclusive access so other applications can share the channel.
                    mCanChn.Initialize(1024, 128, false);

                    mReader = mCanChn.GetMessageReader();
                    // A threshold of 1 makes the reader signal mRxEvent as soon as a single
                    // message arrives.
                    mReader.Threshold = 1;

                    mRxEvent = new AutoResetEvent(false);
                    mReader.AssignEvent(mRxEvent);

                    mWriter = mCanChn.GetMessageWriter();
                    mWriter.Threshold = 1;

                    // The channel is activated before the control socket starts the line, so
                    // frames are buffered from the first one on the bus.
                    mCanChn.Activate();                   
                    
                    mCanCtl = bal.OpenSocket(canNo, typeof(ICanControl)) as ICanControl;
                    
                    // Accepts both 11-bit and 29-bit identifiers and asks the controller to
                    // deliver error frames, which PrintMessage reports.
                    mCanCtl.InitLine(CanOperatingModes.Standard | CanOperatingModes.Extended | CanOperatingModes.ErrFrame, DetermineCanBitrate(canBitrate));
                    Console.WriteLine(" LineStatus: {0}", mCanCtl.LineStatus);                   
                    // An all-pass code and mask on both filters let every identifier through to
                    // the channel.
                    mCanCtl.SetAccFilter(CanFilter.Std, (uint)CanAccCode.All, (uint)CanAccMask.All);
                    mCanCtl.SetAccFilter(CanFilter.Ext, (uint)CanAccCode.All, (uint)CanAccMask.All);
                    mCanCtl.StartLine();

                    isOpened = true;
                                                    
                }
                else
                {
                    Console.WriteLine("Failed to open CAN socket");
                }
            }
            catch (NullReferenceException)
            {
                // Only a null reference is caught here, then rethrown after logging; every other
                // exception leaves the method without logging.
                Console.WriteLine("Failed to open CAN socket");
                isOpened = false;
                throw;
            }
            finally
            {
                // Only the bus access layer handle is released; the sockets opened from it stay in
                // their fields for later use.
                DisposeVciObject(bal);
            }

            return isOpened;
        }

        /// <summary>
        /// Maps a rate in kbit/s to the matching CiA bitrate; for example 500 gives Cia500KBit,
        /// while any value not listed, such as 100, falls through and yields CanBitrate.Empty.
        /// </summary>
        private CanBitrate DetermineCanBitrate(int bitRate)
        {
            //Bitrates which are available with a CAN controller of the Ixxat Family.  KBit rates(20 50 125 250 500 800 1000)
            CanBitrate canBitrate = CanBitrate.Empty;


            try
            {
                switch (bitRate)
                {
                    case 20:
                        canBitrate = CanBitrate.Cia20KBit;
                        break;
                    case 50:
                        canBitrate = CanBitrate.Cia50KBit;
                        break;
                    case 125:
                        canBitrate = CanBitrate.Cia125KBit;
                        break;
                    case 250:
                        canBitrate = CanBitrate.Cia250KBit;
                        break;
                    case 500:
                        canBitrate = CanBitrate.Cia500KBit;
                        break;
                    case 800:
                        canBitrate = CanBitrate.Cia800KBit;
                        break;
                    case 1000:
                        canBitrate = CanBitrate.Cia1000KBit;
                        break;
                }

                return canBitrate;

            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to determine CanBitRate");
                return canBitrate;
            }
        }

        /// <summary>
        /// Transmit data to a specified socket by a specified Arbitration Id
        /// </summary>
        /// <param name="arbitrationId"></param>
        /// <param name="canFramePayload"></param>
        /// <returns></returns>
        public async Task TransmitData(uint arbitrationId, byte[] canFramePayload)
        {
            try
            {
                // Held while the shared message is filled and sent, so a concurrent SendQuery or
                // polling read cannot interleave with it.
                lock (lockObject)
                {
                    transmittedCanMessage.TimeStamp = 0;
                    transmittedCanMessage.Identifier = arbitrationId;
                    transmittedCanMessage.FrameType = CanMsgFrameType.Data;
                    // The length is always 8; a payload under 8 bytes is padded with zeros.
                    transmittedCanMessage.DataLength = 8;
                    transmittedCanMessage.SelfReceptionRequest = false;


                    // Pads short payloads and truncates long ones; a payload of 01 02 03 is sent
                    // as 01 02 03 00 00 00 00 00, and any bytes past the eighth are dropped.
                    for (byte i = 0; i < 8; i++)
                    {
                        transmittedCanMessage[i] = i < canFramePayload.Length ? canFramePayload[i] : (byte)0;
                    }

                    // When InitializeCanSocket has not run, mWriter is null and the message is
                    // skipped without an error.
                    mWriter?.SendMessage(transmittedCanMessage);
                }
                // Blocks the caller for 100 ms after each frame, outside the lock, which spaces
                // out consecutive commands on the bus.
                Thread.Sleep(100);

            }
            catch (Exception)
            {
                Console.WriteLine("Failed to transmit CAN message");
                throw;
            }
            
        }

        /// <summary>
        /// Sends like TransmitData but copies the payload as given, without padding, and returns at
        /// once with no pause after the send.
        /// </summary>
        public async Task SendQuery(uint arbitrationId, byte[] canFramePayload)
        {
            try
            {
                
                lock (lockObject)
                {
                    transmittedCanMessage.TimeStamp = 0;
                    transmittedCanMessage.Identifier = arbitrationId; 
                    transmittedCanMessage.FrameType = CanMsgFrameType.Data;
                    transmittedCanMessage.DataLength = 8;
                    transmittedCanMessage.SelfReceptionRequest = false;


                    for (byte i = 0; i < canFramePayload.Length; i++)
                    {
                        transmittedCanMessage[i] = canFramePayload[i];                      
                    }

                    mWriter?.SendMessage(transmittedCanMessage);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to transmit CAN message");
                throw;
            }

        }

        /// <summary>
        /// Attempts to read CAN message(s) via reading all available messages and 
        /// until it finds a data frame which it returns as a byte array
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<byte[]> ReadMsgsViaReadMessage(CancellationToken cancellationToken)
        {

            // Holds lockObject while polling until a data frame is read or the token is cancelled,
            // so SendQuery waits for the whole read.
            lock (lockObject)
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // ReadMessage returns false when the FIFO is empty; the 1 ms sleep keeps the
                    // poll from spinning while still rechecking the token often.
                    if (!mReader.ReadMessage(ref canMessage))
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    // Info and error frames are read and discarded, and the loop goes on until a
                    // data frame arrives.
                    if (canMessage.FrameType == CanMsgFrameType.Data)
                    {
                        // The result is four identifier bytes followed by the data; an 8-byte
                        // frame with identifier 0x18FF50E5 gives 12 bytes, starting E5 50 FF 18 on
                        // a little-endian machine, because BitConverter uses host byte order.
                        byte[] receivedDataBytes = new byte[canMessage.DataLength + 4];
                        byte[] arbId = BitConverter.GetBytes(canMessage.Identifier);


                        for (int i = 0; i < arbId.Length; i++)
                        {
                            receivedDataBytes[i] = arbId[i];
                        }

                        for (int j = 0; j < canMessage.DataLength; j++)
                        {

                            receivedDataBytes[j + 4] = canMessage[j];
                            Console.Write(" {0,2:X}", canMessage[j]);

                        }

                        return receivedDataBytes;
                    }
                }
                
            }

            // Reached only when the token is cancelled before a data frame is read.
            return null;
        }

        /// <summary>
        /// Runs until mMustQuit becomes nonzero, moving every pending message into CanMessageQueue
        /// each time the reader signals.
        /// </summary>
        public async Task ReadMultipleMsgsViaReadMessages()
        {
            try
            {
                do
                {
                    // The 100 ms timeout lets the loop recheck mMustQuit even when the bus is
                    // idle.
                    if (mRxEvent.WaitOne(100, false))
                    {
                        // ReadMessages drains every message waiting in the FIFO at once, and only
                        // a non-empty batch is queued.
                        if (mReader.ReadMessages(out ICanMessage[] messages) > 0)
                        {
                            CanMessageQueue.AddRange(messages);
                        }
                    }
                }
                while (mMustQuit == 0);
            }
            catch (Exception)
            {
                // Any exception ends the receive loop for good; messages that arrive later stay in
                // the reader FIFO until something else reads them.
                Console.WriteLine("Failed to read CAN message");

            }



        }

        /// <summary>
        /// The loop body returns on its first pass, so at most one message is taken per call; null
        /// is returned only when the token is already cancelled.
        /// </summary>
        public async Task<byte[]> DequeueCanMessage(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    ICanMessage receivedCanMessage = CanMessageQueue.TryDequeueCpuFriendly();
                    return await PrintMessage(receivedCanMessage);
                }

                return null;
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to dequeue CAN message");
                // A failure returns a 10-byte zero array rather than null, so callers cannot tell
                // it apart from a received frame by length alone.
                return new byte[10];
            }
           
        }

        /// <summary>
        /// Print to console the received CAN message
        /// </summary>
        /// <param name="receivedCanMessage"></param>
        /// <returns></returns>
        public async Task<byte[]> PrintMessage(ICanMessage receivedCanMessage)
        {
            try
            {
                // Sized from the data length up front, so frames that are not data frames, or are
                // remote frames, come back as all zeros of that length.
                byte[] returnedBytes = new byte[receivedCanMessage.DataLength + 4];


                switch (receivedCanMessage.FrameType)
                {

                    case CanMsgFrameType.Data:
                        // A remote frame carries a length but no data bytes, so only its header is
                        // printed and the bytes are left zero.
                        if (!receivedCanMessage.RemoteTransmissionRequest)
                        {

                            Console.Write(("\nTime: {0,10}  ID: {1,3:X}  DLC: {2,1}  Data:"), receivedCanMessage.TimeStamp, receivedCanMessage.Identifier, receivedCanMessage.DataLength);
                            // Same layout as ReadMsgsViaReadMessage: the identifier in host byte
                            // order in the first four bytes, then the data bytes.
                            byte[] arbId = BitConverter.GetBytes(receivedCanMessage.Identifier);


                            for (int i = 0; i < arbId.Length; i++)
                            {
                                returnedBytes[i] = arbId[i];

                            }

                            for (int j = 0; j < receivedCanMessage.DataLength; j++)
                            {

                                returnedBytes[j + 4] = receivedCanMessage[j];
                                Console.Write(" {0,2:X}", receivedCanMessage[j]);

                            }


                        }
                        else
                        {
                            Console.Write(("\nTime: {0,10}  ID: {1,3:X}  DLC: {2,1}  Remote Frame"), receivedCanMessage.TimeStamp, receivedCanMessage.Identifier, receivedCanMessage.DataLength);

                        }
                        break;

                    case CanMsgFrameType.Info:

                        // For info frames the first data byte holds the event code, which is cast
                        // to CanMsgInfoValue; codes not listed print nothing.
                        switch ((CanMsgInfoValue)receivedCanMessage[0])
                        {
                            case CanMsgInfoValue.Start:
                                Console.Write(("\nCAN started..."));
                                break;

                            case CanMsgInfoValue.Stop:
                                Console.Write(("\nCAN stopped..."));
                                break;

                            case CanMsgInfoValue.Reset:
                                Console.Write(("\nCAN reseted..."));
                                break;

                        }
                        break;

                    case CanMsgFrameType.Error:

                        // Error frames carry their error kind in the first data byte; these appear
                        // because InitLine enabled ErrFrame.
                        switch ((CanMsgError)receivedCanMessage[0])
                        {
                            case CanMsgError.Stuff: Console.Write(("\nstuff error...")); break;
                            case CanMsgError.Form: Console.Write(("\nform error...")); break;
                            case CanMsgError.Acknowledge: Console.Write(("\nacknowledgment error...")); break;
                            case CanMsgError.Bit: Console.Write(("\nbit error...")); break;
                            case CanMsgError.FastDataBit: Console.Write(("\nfast data bit error...")); break;
                            case CanMsgError.Crc: Console.Write(("\nCRC error...")); break;
                            case CanMsgError.DataLength: Console.Write(("\nData length error...")); break;
                            case CanMsgError.Other: Console.Write(("\nother error...")); break;
                            default: break;
                        }
                        break;

                    default: break;
                }



                return returnedBytes;
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to print CAN message");
                // Any failure, such as a null message, gives a 10-byte zero array, the same
                // fallback that DequeueCanMessage uses.
                return new byte[10];
            }
        }
        /// <summary>
        /// Each object goes through DisposeVciObject, which catches its own errors, so a failure on
        /// one does not stop the rest from being released.
        /// </summary>
        public void DisposeCanObjects()
        {
            try
            {
                DisposeVciObject(mReader);
                DisposeVciObject(bal);
                DisposeVciObject(mWriter);
                DisposeVciObject(mCanChn);
                DisposeVciObject(mCanCtl);
                DisposeVciObject(mCanSched);
                DisposeVciObject(mRxEvent);
                DisposeVciObject(mDevice);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to dispose CAN objects");
            }
          
        }
        /// <summary>
        /// Disposes the object only if it is non-null and implements IDisposable; anything else is
        /// ignored, and errors are logged but never thrown.
        /// </summary>
        public void DisposeVciObject(object obj)
        {
            try
            {
                if (obj != null)
                {
                    IDisposable dispose = obj as IDisposable;

                    if (dispose != null)
                    {
                        dispose.Dispose();
                        obj = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to dispose CAN VciObject");
            }
         
        }
    }
}
