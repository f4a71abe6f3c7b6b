/*
 * Drives a firmware upload to a device over UDP, exposing bound properties and commands for a WPF
 * window. The expected order is Connect, which opens the connection and asks for the software
 * revision, then Browse and CheckFileInfo, which split the chosen .bin file into 256-byte segments
 * and check its header. The Start button is enabled only once both the revision read and the file
 * check have succeeded. StartUpdate then runs a start handshake, streams every segment as a framed
 * packet with a CRC, sends a flash-write command, waits, and asks the device to confirm through a
 * messenger message. Device replies are read from flags on the shared UdpConnection after fixed
 * pauses, and progress and errors go to window properties and the shared log.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BatterySimulatorFirmwareUpgradeTool
{
    internal class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Filled by PrepareFileForSending with the file cut into 256-byte chunks, where only the
        /// last one can be shorter; SendAllSegments frames each chunk as one packet.
        /// </summary>
        private byte[][] fileSegments;
        /// <summary>
        /// Set only when the file passed the header check; SendAllSegments refuses to send while it
        /// is false.
        /// </summary>
        private bool readyToSend = false;
        private int currentSegmentIndex = 0;
        /// <summary>
        /// Combined with isSuccessfulReadingFile in CheckFileInfo to decide whether the Start
        /// button becomes enabled.
        /// </summary>
        private bool isSuccessfulReadingVersion = false;
        private bool isSuccessfulReadingFile = false;
        private bool isReadyUpdate = false;

        private string progressName;
        private bool isIndeterminateProgressBar;
        private string filePath;
        private bool isEnabledStartToUpdateButton;
        private UdpConnection udpConnection;

        public string IpAddress
        {
            get => ipAddress;
            set
            {
                ipAddress = value;
                OnPropertyChanged("IpAddress");
            }
        }
        public string FilePath
        {
            get => filePath;
            set
            {
                filePath = value;
                OnPropertyChanged("FilePath");
            }
        }
        public bool IsEnabledStartToUpdateButton
        {
            get => isEnabledStartToUpdateButton;
            set
            {
                isEnabledStartToUpdateButton = value;
                OnPropertyChanged("IsEnabledStartToUpdateButton");
            }
        }
        /// <summary>
        /// Nullable so the write-flash stage can clear the value while the bar is indeterminate;
        /// otherwise it holds a 0–100 percent value.
        /// </summary>
        public int? ProgressBarValue
        {
            get => progressBarValue;
            set
            {
                progressBarValue = value; OnPropertyChanged(nameof(ProgressBarValue));
            }
        }
        public string ProgressName
        {
            get => progressName;
            set
            {
                progressName = value;
                OnPropertyChanged("ProgressName");
            }
        }
        public bool IsIndeterminateProgressBar
        {
            get => isIndeterminateProgressBar;
            set
            {
                isIndeterminateProgressBar = value;
                OnPropertyChanged("IsIndeterminateProgressBar");
            }
        }
        public bool IsEnableWindow
        {
            get => isEnableWindow;
            set
            {
                isEnableWindow = value;
                OnPropertyChanged("IsEnableWindow");
            }
        }
        /// <summary>
        /// Each get builds a new command wrapping the method, with no CanExecute predicate.
        /// </summary>
        public IRelayCommand ConnectCommand
        {
            get
            {
                return new RelayCommand(Connect);
            }
        }
        public IRelayCommand BrowseCommand
        {
            get
            {
                return new RelayCommand(Browse);
            }
        }
        public IRelayCommand CheckFileInfoCommand
        {
            get
            {
                return new RelayCommand(CheckFileInfo);
            }
        }
        public IRelayCommand StartToUpdateCommand
        {
            get
            {
                // AsyncRelayCommand awaits StartUpdate, so the UI thread stays free while the long
                // upload runs.
                return new AsyncRelayCommand(StartUpdate);
            }
        }
        private int? progressBarValue = 0;
        private string ipAddress = "192.168.0.132";
        private bool isEnableWindow = true;
        /// <summary>
        /// Checked between packets in SendAllSegments and before the 20-second wait in
        /// SendWriteFlash; once cancelled, the segment loop returns false.
        /// </summary>
        public CancellationTokenSource cts = new CancellationTokenSource();
        public MainViewModel()
        {
            // Gives the shared log its collection; AppendLogMessage cannot add anything before
            // this runs.
            LogManager.Instance.LogMessages = new ObservableCollection<string>();
        }

        /// <summary>
        /// A fresh connection is created on every Connect, replacing and closing any earlier one;
        /// the listener thread is background so it will not keep the process alive.
        /// </summary>
        private void Connect()
        {
            udpConnection?.Close();
            udpConnection = new UdpConnection();
            if (udpConnection.InitializeUdpConnection(IpAddress))
            {
                Thread udpListener = new Thread(udpConnection.StartUdpListener);
                udpListener.IsBackground = true;
                udpListener.Start();
                // Runs right after the listener starts; the result depends on Software_Rev_Rec
                // having become true within the 200 ms pause inside the call.
                isSuccessfulReadingVersion = SendCustomMessage_Software_Ver();
            }
        }
        private bool SendCustomMessage_Software_Ver()
        {
            byte[] message = Encoding.ASCII.GetBytes("SOFTWARE_REVISION?");
            udpConnection.UdpClient.Send(message, message.Length, udpConnection.UdpEndpoint);
            // Fixed wait for the reply; the flag is read once with no retry, and cleared on
            // success so a later call cannot reuse a stale true.
            Thread.Sleep(200);
            if (udpConnection.Software_Rev_Rec)
            {
                udpConnection.Software_Rev_Rec = false;
                return true;
            }
            else
            {
                LogManager.Instance.AppendLogMessage("Software version read failed!");
                return false;
            }
        }
        private void Browse()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Import Packages File (*.bin)|*.bin";
            dialog.Title = "Select an import packages file";

            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                FilePath = dialog.FileName;
            }
        }
        private void CheckFileInfo()
        {
            try
            {
                // Checks the backing field; an empty path stops here with a log entry and leaves
                // the Start button state unchanged.
                if (string.IsNullOrEmpty(filePath))
                {
                    LogManager.Instance.AppendLogMessage("File path cannot be empty!");
                    return;
                }
                FileInfo fileInfo = new FileInfo(FilePath);
                long fileSize = fileInfo.Length;
                // Same split as PrepareFileForSending: a 600-byte file gives ceil(600 / 256.0) = 3
                // segments of 256, 256 and 88 bytes; an empty file gives 0.
                int totalSegments = (int)Math.Ceiling(fileSize / 256.0);
                LogManager.Instance.AppendLogMessage($"File Size: {fileSize} byte");
                LogManager.Instance.AppendLogMessage($"Number of 256-byte segments: {totalSegments}");
                isSuccessfulReadingFile = PrepareFileForSending();
                // Both checks must hold, so Connect has to have read the revision before this
                // runs; in this class the button is switched on only here.
                if (isSuccessfulReadingFile && isSuccessfulReadingVersion)
                {
                    IsEnabledStartToUpdateButton = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the file calls, such as a missing or locked file, ends up as
                // this single log line.
                LogManager.Instance.AppendLogMessage("File read failed!");
            }
        }
        private bool PrepareFileForSending()
        {
            // Reads the whole file into memory; the segments are separate copies, so later changes
            // to the file on disk do not affect what is sent.
            byte[] fileData = File.ReadAllBytes(filePath);
            int totalSegments = (int)Math.Ceiling(fileData.Length / 256.0);
            fileSegments = new byte[totalSegments][];

            for (int i = 0; i < totalSegments; i++)
            {
                // The last chunk takes only the remainder: for 600 bytes, i = 2 gives min(256, 600
                // − 512) = 88.
                int segmentSize = Math.Min(256, fileData.Length - i * 256);
                fileSegments[i] = new byte[segmentSize];
                Array.Copy(fileData, i * 256, fileSegments[i], 0, segmentSize);
            }

            // The file is accepted only if it is longer than 500 bytes and has fixed values at
            // offsets 32–35 and 36–39; any other file is still segmented but leaves readyToSend
            // false.
            if (fileData.Length > 500 && fileData[32] == 102 && fileData[33] == 85 && fileData[34] == 153 && fileData[35] == 170)
            {
                if (fileData[36] == 88 && fileData[37] == 78 && fileData[38] == 76 && fileData[39] == 88)
                {
                    readyToSend = true;
                    currentSegmentIndex = 0;
                    LogManager.Instance.AppendLogMessage("File ready to send");
                    return true;
                }
            }
            readyToSend = false;
            currentSegmentIndex = 0;
            return false;
        }

        private async Task StartUpdate()
        {
            string fileName = Path.GetFileName(FilePath);
            if (MessageBox.Show($"Are you sure you want to upload the {fileName} file? ", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
            {
                return;
            }
            // The window stays disabled for the whole run; every result branch below falls through
            // to the re-enable at the end.
            IsEnableWindow = false;
            // SendCustomMessage blocks the calling thread for 200 ms; the later stages are awaited
            // instead.
            if (SendCustomMessage())
            {
                // Reached only after the device confirmed the start; the bar switches from
                // indeterminate to percentage mode for the segment transfer.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgressName = "Receiving data ";
                    IsIndeterminateProgressBar = false;
                });
                if (await SendAllSegments())
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressName = "Writing to flash ";
                        IsIndeterminateProgressBar = true;
                        ProgressBarValue = null;
                    }
                    );

                    // Sends the write command and then waits 20 seconds, after which
                    // IsWrittenFileSegment is read once to decide whether to continue.
                    await SendWriteFlash();
                    if (udpConnection.IsWrittenFileSegment)
                    {
                        // True only if a FlashControlOkMessage arrives within 15 seconds of
                        // sending the control command.
                        if (await SendControlFlash())
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ProgressName = "Completed ";
                                IsIndeterminateProgressBar = false;
                                ProgressBarValue = 100;
                                // Shown inside the dispatcher call so the dialog opens on the UI
                                // thread.
                                MessageBox.Show("Update completed. Please turn off and on the device.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                            });

                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MessageBox.Show("Update failed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            });
                        }
                    }
                    else
                    {
                        LogManager.Instance.AppendLogMessage("Flash messages writing failed.");
                    }

                }
                else
                {
                    LogManager.Instance.AppendLogMessage("Error in segments received from the device.");
                }
            }
            else
            {
                LogManager.Instance.AppendLogMessage("Update could not be started");
            }
            IsEnableWindow = true;
        }
        private bool SendCustomMessage()
        {
            // Start-of-update handshake: success depends solely on IsUpdateStarted becoming true
            // within 200 ms, and the flag is cleared so a later run needs a fresh confirmation.
            byte[] message = Encoding.ASCII.GetBytes("DONTUPDATEME");
            udpConnection.UdpClient.Send(message, message.Length, udpConnection.UdpEndpoint);
            Thread.Sleep(200);
            if (udpConnection.IsUpdateStarted)
            {
                LogManager.Instance.AppendLogMessage("Update is starting ...");
                udpConnection.IsUpdateStarted = false;
                return true;
            }
            return false;
        }
        private async Task<bool> SendAllSegments()
        {
            if (!readyToSend)
            {
                Console.WriteLine("Dosya yüklenmedi veya geçerli değil!\n");
                return false;
            }
            Console.WriteLine("Tüm paketler gönderiliyor...");
            // The send loop runs on a pool thread; property updates are sent back to the UI
            // through the dispatcher.
            return await Task.Run(() =>
            {
                for (int i = 0; i < fileSegments.Length; i++)
                {
                    // Every packet is 264 bytes: marker 0xde at 0, segment index at 1–2, segment
                    // count at 3–4, payload length at 5–6 (BitConverter byte order), payload from
                    // 7 up to 262, and the CRC of bytes 0–262 at 263. The 88-byte last chunk of a
                    // 600-byte file fills bytes 7–94 and leaves 95–262 zero.
                    byte[] packet = new byte[264];
                    for (int j = 0; j < 264; j++)
                    {
                        packet[j] = 0;
                    }
                    packet[0] = 0xde;
                    // The ushort casts keep two bytes per field, so the header can express at most
                    // 65535 segments.
                    BitConverter.GetBytes((ushort)i).CopyTo(packet, 1);
                    BitConverter.GetBytes((ushort)fileSegments.Length).CopyTo(packet, 3);
                    BitConverter.GetBytes((ushort)fileSegments[i].Length).CopyTo(packet, 5);
                    Array.Copy(fileSegments[i], 0, packet, 7, fileSegments[i].Length);
                    packet[263] = CalculateCrc(packet, 263);

                    udpConnection.UdpClient.Send(packet, packet.Length, udpConnection.UdpEndpoint);
                    // Blocks the pool thread for about 1 ms between packets to pace the sends.
                    Task.Delay(1).Wait();
                    Console.WriteLine($"Paket gönderildi: {i}\n");
                    // Integer percent of packets sent before this one: with 3 segments the bar
                    // shows 0, 33 and 66, and 100 is set only after the last segment is confirmed.
                    int progressPercentage = (i * 100) / fileSegments.Length;
                    if (progressPercentage % 1 == 0)
                    {
                        if (cts.Token.IsCancellationRequested)
                        {
                            return false;
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ProgressBarValue = progressPercentage;
                        });
                    }
                }
                // Success is judged only by whether the connection's received record contains the
                // last segment index as text, e.g. "2" for three segments; no per-packet
                // acknowledgement is awaited.
                if (udpConnection.ReceivedFileSegment.Contains((fileSegments.Length - 1).ToString()))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressBarValue = 100;
                    });
                    return true;
                }
                return false;
            });
        }
        async Task SendWriteFlash()
        {
            await Task.Run(() =>
            {
                byte[] packet = Encoding.ASCII.GetBytes("WRITEFLASH");

                udpConnection.UdpClient.Send(packet, packet.Length, udpConnection.UdpEndpoint);
            });
            // If cancellation was already requested, the 20-second wait is skipped and StartUpdate
            // goes straight to reading IsWrittenFileSegment.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }
            // Fixed time for the device to write the flash; no reply is awaited here.
            await Task.Delay(20000);

        }
        private async Task<bool> SendControlFlash()
        {
            var tcs = new TaskCompletionSource<bool>();

            // Registered before CONTROLFLASH is sent, so a confirmation arriving immediately is
            // not missed; TrySetResult lets only the first of confirmation or timeout decide the
            // result.
            WeakReferenceMessenger.Default.Register<FlashControlOkMessage>(this, (recipient, message) =>
            {
                tcs.TrySetResult(true);
                WeakReferenceMessenger.Default.Unregister<FlashControlOkMessage>(this);
            });

            try
            {
                byte[] packet = Encoding.ASCII.GetBytes("CONTROLFLASH");
                udpConnection.UdpClient.Send(packet, packet.Length, udpConnection.UdpEndpoint);

                // After 15 s the token callback completes the task with false and unregisters;
                // disposing both on return stops a late timeout callback from running.
                using (var ctsTimeout = new CancellationTokenSource(15000))
                using (ctsTimeout.Token.Register(() => { tcs.TrySetResult(false); WeakReferenceMessenger.Default.Unregister<FlashControlOkMessage>(this); }))
                {
                    return await tcs.Task;
                }
            }
            finally
            {
                // timeout olmasa da unregister garanti
                WeakReferenceMessenger.Default.Unregister<FlashControlOkMessage>(this);
            }
        }
        /// <summary>
        /// Bitwise CRC-8 with polynomial 0x07 and start value 0 over the first length bytes, most
        /// significant bit first. Example: a single byte 0x01 becomes 0x80 after seven rounds, and
        /// the eighth gives (0x100 ^ 0x07) cut to a byte = 0x07.
        /// </summary>
        private byte CalculateCrc(byte[] data, int length)
        {
            byte crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
                }
            }
            return crc;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Every setter raises this without comparing old and new values, so bindings refresh
            // even when a value is set to the same thing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
