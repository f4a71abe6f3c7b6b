/*
 * Drives the main window of a controller for battery simulator boxes reached over Ethernet or CAN.
 * The add-device dialog puts a BatterySimulatorDevice into BatterySimulatorDevices and selects it,
 * and the selection setter then either queries the box's configuration or calls Connect on a
 * worker thread. After a successful connection, StartQuery loops over the frame getters of the
 * shared CommunicationHandler and hands each result to a Send...ToUi method. Those methods update
 * the twelve cell view models and the fan, temperature, DIO and analog input view models, and
 * write the readings through the DataLogger. One CancellationTokenSource, the handler and the
 * logger are shared by the connect, remove and UDP-failure paths, and each of those paths cancels
 * the token before closing the socket.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BatterySimulator.Communication;
using BatterySimulator.Messages;
using BatterySimulator;
using BatterySimulatorController.Log;
using BatterySimulatorController.Model;
using BatterySimulatorController.View;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace BatterySimulatorController.ViewModel
{
    /// <summary>
    /// Receives FailedListenUdpMessage through IRecipient; the constructor registers it on the
    /// default WeakReferenceMessenger, which holds only a weak reference to this instance.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase, IRecipient<FailedListenUdpMessage>
    {
        /// <summary>
        /// Source of the token that stops StartQuery; Connect cancels it and then replaces it after
        /// each successful connection, and RemoveDevice and Receive cancel it.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Token of the current cts; StartQuery copies it into a local once, when it starts.
        /// </summary>
        private CancellationToken token;
        /// <summary>
        /// Dialog opened by AddDevice; AddEthernetDevice and AddCanDevice close it, so they expect
        /// AddDevice to have run first.
        /// </summary>
        private View.AddDeviceWindow addDeviceWindow;
        /// <summary>
        /// Handler for the connected device; InitializeViewModels recreates it and passes it by
        /// reference to the child view models and to every CellViewModel.
        /// </summary>
        private CommunicationHandler _communicationHandler;

        /// <summary>
        /// Commands and BatterySimulatorDevices are created before InitializeViewModels, so the
        /// collection exists before any add command can run.
        /// </summary>
        public MainWindowViewModel()
        {
            WeakReferenceMessenger.Default.Register<FailedListenUdpMessage>(this);

            AddDeviceCommand = new RelayCommand(AddDevice);
            RemoveDeviceCommand = new RelayCommand(RemoveDevice);
            AddEthernetDeviceCommand = new RelayCommand(AddEthernetDevice);
            AddCanDeviceCommand = new RelayCommand(AddCanDevice);
            ApplyAndRestartCommand = new RelayCommand(ApplyAndRestart);
            CloseWindowCommand = new RelayCommand(CloseWindow);
            BatterySimulatorDevices = new ObservableCollection<BatterySimulatorDevice>();

            // InitializeViewModels contains no await, so it runs to completion here; an exception
            // it rethrows is stored in the returned Task, which is not awaited.
            InitializeViewModels();
        }

        /// <summary>
        /// Builds a fresh handler, status line, child view models and cell views; ApplyAndRestart
        /// calls it again so all bindings point at the new objects.
        /// </summary>
        private async Task InitializeViewModels()
        {
            try
            {
                StatusLine = new StatusLine();

                //==========================================================
                _communicationHandler?.CloseSocket();
                // The earlier handler's socket is closed just above before the field is replaced,
                // so a connection does not stay open when ApplyAndRestart runs this again.
                _communicationHandler = new CommunicationHandler();
                // GetCanDevices uses the new handler, so it must run after the handler is created.
                GetCanDevices();
                //==========================================================
                AllCellsViewModel = new AllCellsViewModel(ref _communicationHandler);
                DioViewModel = new DioViewModel(ref _communicationHandler);
                DacOutputViewModel = new DacOutputViewModel(ref _communicationHandler);
                FanStatusViewModel = new FanStatusViewModel(new FanStatusData());
                TemperatureSensorsViewModel = new TemperatureSensorsViewModel(new TemperatureSensorData());
                AnalogInputsViewModel = new AnalogInputsViewModel(new AnalogInputData());
                //==========================================================
                CellViewList = new ObservableCollection<CellView>();
                MatchCellViewAndViewModel();
                //==========================================================
                if (CanDeviceObservableCollection != null)
                    SelectedCanDeviceToConnect = CanDeviceObservableCollection[0];
                // The child view models above raise no change of their own, so every binding is
                // told to read them again.
                OnPropertyChanged(string.Empty);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Starts true; Connect sets it false while connecting and true again once the attempt
        /// returns.
        /// </summary>
        private bool isEnabledMainWindow = true;

        public bool IsEnabledMainWindow
        {
            get { return isEnabledMainWindow; }
            set
            {
                isEnabledMainWindow = value;
                OnPropertyChanged(nameof(IsEnabledMainWindow));
            }
        }

        public ICommand AddDeviceCommand { get; }

        public ICommand RemoveDeviceCommand { get; }

        /// <summary>
        /// Opens the dialog modally with this view model as its DataContext, so the dialog binds to
        /// the ...ToConnect properties and the add commands. Returns at once when there is no WPF
        /// application.
        /// </summary>
        private void AddDevice()
        {
            try
            {
                if (Application.Current is null)
                    return;

                // Dispatcher.Invoke is synchronous and ShowDialog blocks until the dialog closes,
                // so AddDevice returns only after that.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        // Kept in a field so AddEthernetDevice and AddCanDevice can close it.
                        addDeviceWindow = new View.AddDeviceWindow
                        {
                            DataContext = this,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen
                        };
                        addDeviceWindow.ShowDialog();
                    }));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Removes the selected entry, stops polling, closes the connection, marks it as gone and
        /// disposes the logger. A non-null SelectedBatterySimulatorDevice is required.
        /// </summary>
        private void RemoveDevice()
        {
            try
            {
                // Matches by Description and removes the first match. The break is needed because
                // removing from an ObservableCollection during foreach makes the enumerator throw
                // on its next step.
                foreach (var batterySimulatorDevice in BatterySimulatorDevices)
                {
                    if (batterySimulatorDevice.Description == SelectedBatterySimulatorDevice.Description)
                    {
                        BatterySimulatorDevices.Remove(batterySimulatorDevice);
                        break;
                    }
                }

                // Cancelling first ends StartQuery's loop at its next check before the socket
                // beneath it is closed.
                cts?.Cancel();
                _communicationHandler.CloseSocket();
                IsSuccessfulConnection = false;
                dataLogger.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        //==========================================================
        public ICommand AddEthernetDeviceCommand { get; }

        private string ipAddressToConnect = "192.168.0.132";

        /// <summary>
        /// Connect and QueryConfigurationSettings read this property, not the selected device's
        /// IpAddress.
        /// </summary>
        public string IpAddressToConnect
        {
            get { return ipAddressToConnect; }
            set
            {
                if (ipAddressToConnect == value)
                    return;
                ipAddressToConnect = value;
                OnPropertyChanged(nameof(IpAddressToConnect));
            }
        }

        /// <summary>
        /// TCP port for the Ethernet connection; a new connection entry is refused when a
        /// non-config entry already has the same value.
        /// </summary>
        private int tcpPortToConnect = 12345;

        public int TcpPortToConnect
        {
            get { return tcpPortToConnect; }
            set
            {
                if (tcpPortToConnect == value)
                    return;
                tcpPortToConnect = value;
                OnPropertyChanged(nameof(TcpPortToConnect));
            }
        }

        /// <summary>
        /// UDP port for the Ethernet connection; it takes part in the same duplicate check as the
        /// TCP port.
        /// </summary>
        private int udpPortToConnect = 54321;

        public int UdpPortToConnect
        {
            get { return udpPortToConnect; }
            set
            {
                if (udpPortToConnect == value)
                    return;
                udpPortToConnect = value;
                OnPropertyChanged(nameof(UdpPortToConnect));
            }
        }

        /// <summary>
        /// When true, AddEthernetDevice adds a configuration-only entry instead of a connection.
        /// </summary>
        private bool isCheckedConfigOnly;

        public bool IsCheckedConfigOnly
        {
            get { return isCheckedConfigOnly; }
            set
            {
                isCheckedConfigOnly = value;
                OnPropertyChanged(nameof(IsCheckedConfigOnly));
            }
        }

        /// <summary>
        /// Builds the entry from the ...ToConnect values and closes the dialog. It then adds and
        /// selects the entry unless it clashes with an existing one, and selecting it starts the
        /// query or the connection.
        /// </summary>
        private void AddEthernetDevice()
        {
            try
            {
                var batterySimulatorDevice = new BatterySimulatorDevice
                {
                    IpAddress = IpAddressToConnect,
                    TcpPort = TcpPortToConnect,
                    UdpPort = UdpPortToConnect
                };

                // A config-only entry gets the suffix " - CONFIG", which the selection setter
                // looks for to choose the configuration path.
                if (IsCheckedConfigOnly)
                {
                    IsConfigurationPanelVisibility = true;
                    // The dialog is closed before the duplicate check, so a refused entry still
                    // closes it.
                    addDeviceWindow.Close();
                    // The backing field is cleared directly, so no change notification is raised
                    // for IsCheckedConfigOnly.
                    isCheckedConfigOnly = false;
                    batterySimulatorDevice.Description = batterySimulatorDevice.IpAddress + " - CONFIG";
                    batterySimulatorDevice.IsConfigOnly = true;
                }
                else
                {
                    IsConfigurationPanelVisibility = false;
                    // A plain connection is described by its IP address alone, which contains
                    // neither "CONFIG" nor "CAN", so the setter takes the Ethernet branch.
                    batterySimulatorDevice.Description = batterySimulatorDevice.IpAddress;
                    addDeviceWindow.Close();
                    batterySimulatorDevice.IsConfigOnly = false;
                }

                if (BatterySimulatorDevices.Count != 0)
                {
                    if (batterySimulatorDevice.IsConfigOnly)
                    {
                        // Config entries clash only with other config entries of the same IP, so a
                        // config entry and a connection to the same box can both be listed.
                        var found = false;
                        foreach (var device in BatterySimulatorDevices)
                        {
                            if (device.IsConfigOnly && device.IpAddress == batterySimulatorDevice.IpAddress)
                            {
                                found = true;
                                MessageBox.Show("This configuration is already connected", "Warning",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }
                        }

                        if (!found)
                        {
                            Console.WriteLine("Adding new object");
                            BatterySimulatorDevices.Add(batterySimulatorDevice);
                            SelectedBatterySimulatorDevice = batterySimulatorDevice;
                        }
                    }
                    else
                    {
                        var found = false;
                        foreach (var device in BatterySimulatorDevices)
                        {
                            // A new connection clashes with any non-config entry sharing its IP,
                            // its TCP port or its UDP port. With the default ports 12345 and
                            // 54321, a second box at another address on the same ports is refused.
                            if (!device.IsConfigOnly)
                            {
                                if (device.IpAddress == batterySimulatorDevice.IpAddress ||
                                    device.TcpPort == batterySimulatorDevice.TcpPort ||
                                    device.UdpPort == batterySimulatorDevice.UdpPort)
                                {
                                    found = true;
                                    MessageBox.Show("This configuration is already connected", "Warning",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                                    break;
                                }
                            }
                        }

                        if (!found)
                        {
                            Console.WriteLine("Adding new object");
                            BatterySimulatorDevices.Add(batterySimulatorDevice);
                            SelectedBatterySimulatorDevice = batterySimulatorDevice;
                        }
                    }
                }
                else
                {
                    // Setting the selection starts the connection on a worker thread, so the
                    // device is listed first, as AddCanDevice does.
                    BatterySimulatorDevices.Add(batterySimulatorDevice);
                    SelectedBatterySimulatorDevice = batterySimulatorDevice;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        //==========================================================
        public ICommand AddCanDeviceCommand { get; }

        /// <summary>
        /// CAN device id used by Connect and by the CAN duplicate check.
        /// </summary>
        private int deviceIdToConnect;

        public int DeviceIdToConnect
        {
            get { return deviceIdToConnect; }
            set
            {
                if (deviceIdToConnect != value)
                {
                    deviceIdToConnect = value;
                    OnPropertyChanged(nameof(DeviceIdToConnect));
                }
            }
        }

        /// <summary>
        /// Starts empty; InitializeViewModels sets it to the first reported CAN device, and
        /// AddCanDevice treats empty as no device.
        /// </summary>
        private string selectedCanDeviceToConnect = string.Empty;

        public string SelectedCanDeviceToConnect
        {
            get { return selectedCanDeviceToConnect; }
            set
            {
                if (selectedCanDeviceToConnect != value)
                {
                    selectedCanDeviceToConnect = value;
                    OnPropertyChanged(nameof(SelectedCanDeviceToConnect));
                }
            }
        }

        private ObservableCollection<string> canDeviceObservableCollection;

        public ObservableCollection<string> CanDeviceObservableCollection
        {
            get { return canDeviceObservableCollection; }
            set
            {
                if (canDeviceObservableCollection != value)
                {
                    canDeviceObservableCollection = value;
                    OnPropertyChanged(nameof(CanDeviceObservableCollection));
                }
            }
        }

        /// <summary>
        /// Errors are printed and swallowed, which leaves CanDeviceObservableCollection at its
        /// previous value.
        /// </summary>
        private void GetCanDevices()
        {
            try
            {
                CanDeviceObservableCollection = _communicationHandler.GetDevices();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        private void AddCanDevice()
        {
            try
            {
                // Empty means no CAN device is selected; the dialog stays open and nothing is
                // added.
                if (SelectedCanDeviceToConnect == string.Empty)
                {
                    MessageBox.Show("There is no connected CAN device.", "Warning", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    var batterySimulatorDevice = new BatterySimulatorDevice
                    {
                        CanPort = SelectedCanDeviceToConnect,
                        DeviceId = DeviceIdToConnect
                    };

                    IsConfigurationPanelVisibility = false;
                    // The "CAN" in this description sends the selection setter into the CAN
                    // branch; for a port named P it reads "CAN - P".
                    batterySimulatorDevice.Description = $"CAN - {batterySimulatorDevice.CanPort}";
                    addDeviceWindow.Close();

                    if (BatterySimulatorDevices.Count != 0)
                    {
                        var found = false;
                        foreach (var device in BatterySimulatorDevices)
                        {
                            // A CAN entry clashes only when both port and device id match, so two
                            // ids on one port can both be listed.
                            if (device.CanPort == batterySimulatorDevice.CanPort &&
                                device.DeviceId == batterySimulatorDevice.DeviceId)
                            {
                                found = true;
                                MessageBox.Show("This configuration is already connected", "Warning",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }
                        }

                        if (!found)
                        {
                            Console.WriteLine("Adding new object");
                            BatterySimulatorDevices.Add(batterySimulatorDevice);
                            SelectedBatterySimulatorDevice = batterySimulatorDevice;
                        }
                    }
                    else
                    {
                        BatterySimulatorDevices.Add(batterySimulatorDevice);
                        SelectedBatterySimulatorDevice = batterySimulatorDevice;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        //==========================================================
        public ICommand ApplyAndRestartCommand { get; }

        /// <summary>
        /// Set only by QueryConfigurationSettings, so ApplyAndRestart needs a config entry to have
        /// been selected first.
        /// </summary>
        private ConfigurationHandler configurationHandler;

        /// <summary>
        /// True only while a config entry is selected or being added; the selection setter and the
        /// add methods set it.
        /// </summary>
        private bool isConfigurationPanelVisibility;

        public bool IsConfigurationPanelVisibility
        {
            get { return isConfigurationPanelVisibility; }
            set
            {
                isConfigurationPanelVisibility = value;
                OnPropertyChanged(nameof(IsConfigurationPanelVisibility));
            }
        }

        /// <summary>
        /// Ethernet mode sent by ApplyAndRestart; QueryConfigurationSettings overwrites it with the
        /// box's current mode.
        /// </summary>
        private bool isSelectedEthernetModeToSet = true;

        public bool IsSelectedEthernetModeToSet
        {
            get { return isSelectedEthernetModeToSet; }
            set
            {
                if (value == isSelectedEthernetModeToSet)
                    return;
                isSelectedEthernetModeToSet = value;
                OnPropertyChanged(nameof(IsSelectedEthernetModeToSet));
            }
        }

        /// <summary>
        /// Text form of the CAN baud rate; ApplyAndRestart converts it with FindBaudRateValue.
        /// </summary>
        private string baudRateToSet = "500 KBit";

        public string BaudRateToSet
        {
            get { return baudRateToSet; }
            set
            {
                baudRateToSet = value;
                OnPropertyChanged(nameof(BaudRateToSet));
            }
        }

        private int deviceIdToSet;

        public int DeviceIdToSet
        {
            get { return deviceIdToSet; }
            set
            {
                if (deviceIdToSet != value)
                {
                    deviceIdToSet = value;
                    OnPropertyChanged(nameof(DeviceIdToSet));
                }
            }
        }

        private string ipAddressToSet = "192.168.0.132";

        public string IpAddressToSet
        {
            get { return ipAddressToSet; }
            set
            {
                if (value == ipAddressToSet)
                    return;
                ipAddressToSet = value;
                OnPropertyChanged(nameof(IpAddressToSet));
            }
        }

        /// <summary>
        /// Same default as TcpPortToConnect; sent as CommandPort.
        /// </summary>
        private ushort commandPortToSet = 12345;

        public ushort CommandPortToSet
        {
            get { return commandPortToSet; }
            set
            {
                if (value == commandPortToSet)
                    return;
                commandPortToSet = value;
                OnPropertyChanged(nameof(CommandPortToSet));
            }
        }

        private int commandIntervalToSet = 10;

        public int CommandIntervalToSet
        {
            get { return commandIntervalToSet; }
            set
            {
                if (value == commandIntervalToSet)
                    return;
                commandIntervalToSet = value;
                OnPropertyChanged(nameof(CommandIntervalToSet));
            }
        }

        /// <summary>
        /// Same default as UdpPortToConnect; sent as ReportingPort.
        /// </summary>
        private ushort reportingPortToSet = 54321;

        public ushort ReportingPortToSet
        {
            get { return reportingPortToSet; }
            set
            {
                if (value == reportingPortToSet)
                    return;
                reportingPortToSet = value;
                OnPropertyChanged(nameof(ReportingPortToSet));
            }
        }

        private int reportingIntervalToSet = 5;

        public int ReportingIntervalToSet
        {
            get { return reportingIntervalToSet; }
            set
            {
                if (value == reportingIntervalToSet)
                    return;
                reportingIntervalToSet = value;
                OnPropertyChanged(nameof(ReportingIntervalToSet));
            }
        }

        /// <summary>
        /// Copies the ...ToSet properties into one ConfigurationSettings, sends them through
        /// configurationHandler, then rebuilds everything with InitializeViewModels. Being async
        /// void, an exception rethrown here goes to the dispatcher rather than to a caller.
        /// </summary>
        private async void ApplyAndRestart()
        {
            try
            {
                var configurationSettings = new ConfigurationSettings
                {
                    IsEthernetCommunication = IsSelectedEthernetModeToSet,
                    BoxId = DeviceIdToSet,
                    CommandInterval = CommandIntervalToSet,
                    ReportingInterval = ReportingIntervalToSet,
                    BaudRate = Convert.ToUInt16(BaudRateToSet.FindBaudRateValue()),
                    IpAddress = IpAddressToSet,
                    CommandPort = CommandPortToSet,
                    ReportingPort = ReportingPortToSet
                };

                // Awaited so the view models are rebuilt only after the settings have been sent.
                await configurationHandler.SetConfigurationSettings(configurationSettings);

                // Runs synchronously to the end because it contains no await.
                InitializeViewModels();
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                throw;
            }
        }

        /// <summary>
        /// Runs from the selection setter through Task.Run when a config entry is chosen. It closes
        /// any earlier configuration handler and opens a new Ethernet one with the ...ToConnect
        /// values. It records the result in IsSuccessfulConnection and copies only the Ethernet
        /// mode from the box's settings; the other ...ToSet fields keep their values.
        /// </summary>
        private async void QueryConfigurationSettings()
        {
            configurationHandler?.CloseSocket();
            configurationHandler = new ConfigurationHandler();

            IsSuccessfulConnection = await
                configurationHandler.InitializeEthernetCommunicator(IpAddressToConnect, TcpPortToConnect,
                    UdpPortToConnect);

            var configurationSettings = configurationHandler.GetConfigurationSettings();

            IsSelectedEthernetModeToSet = configurationSettings.IsEthernetCommunication;
        }

        /// <summary>
        /// The child view model properties are replaced on each InitializeViewModels run; the
        /// empty-name PropertyChanged there refreshes the bindings to them.
        /// </summary>
        public AllCellsViewModel AllCellsViewModel { get; set; }

        public DioViewModel DioViewModel { get; set; }

        public DacOutputViewModel DacOutputViewModel { get; set; }

        public FanStatusViewModel FanStatusViewModel { get; set; }

        public TemperatureSensorsViewModel TemperatureSensorsViewModel { get; set; }

        public AnalogInputsViewModel AnalogInputsViewModel { get; set; }

        /// <summary>
        /// Holds twelve CellView objects whose DataContext is a CellViewModel numbered 1 to 12; the
        /// Send...ToUi methods look cells up by that number.
        /// </summary>
        private ObservableCollection<CellView> cellViewList;

        public ObservableCollection<CellView> CellViewList
        {
            get { return cellViewList; }
            set
            {
                if (cellViewList != value)
                {
                    cellViewList = value;
                    OnPropertyChanged(nameof(CellViewList));
                }
            }
        }

        /// <summary>
        /// One logger for the view model's lifetime; RemoveDevice and CloseWindow dispose it.
        /// </summary>
        private DataLogger dataLogger = new DataLogger();

        /// <summary>
        /// Writes one labelled row stamped with the current local time, but only while
        /// IsSuccessfulConnection is true. Any logging exception is printed and swallowed, so
        /// polling continues.
        /// </summary>
        private async Task SaveData(string description, List<string> data)
        {
            try
            {
                if (IsSuccessfulConnection)
                    await dataLogger.Log(description, data, DateTime.Now);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public ICommand CloseWindowCommand { get; }

        /// <summary>
        /// Cancels polling only when the selected entry is a config entry, then closes the
        /// communication socket.
        /// </summary>
        private void Close()
        {
            if (selectedBatterySimulatorDevice.Description.Contains("CONFIG"))
            {
                cts.Cancel();
            }

            _communicationHandler.CloseSocket();
        }

        /// <summary>
        /// Bound to CloseWindowCommand; it disposes the logger and leaves the connection and
        /// polling as they are.
        /// </summary>
        private async void CloseWindow()
        {
            dataLogger.Dispose();
        }

        /// <summary>
        /// Entries are told apart by Description in RemoveDevice and in the selection setter.
        /// </summary>
        private ObservableCollection<BatterySimulatorDevice> batterySimulatorDevices;

        public ObservableCollection<BatterySimulatorDevice> BatterySimulatorDevices
        {
            get { return batterySimulatorDevices; }
            set
            {
                batterySimulatorDevices = value;
                OnPropertyChanged(nameof(BatterySimulatorDevices));
            }
        }

        private BatterySimulatorDevice selectedBatterySimulatorDevice;

        /// <summary>
        /// Selecting a different entry starts work on a worker thread, so the setter returns at
        /// once. A config entry starts the configuration query, and any other entry starts Connect
        /// in the mode taken from its description. Selecting the same entry again does nothing. The
        /// checks run in order: "CONFIG" first, then "CAN", otherwise Ethernet.
        /// </summary>
        public BatterySimulatorDevice SelectedBatterySimulatorDevice
        {
            get { return selectedBatterySimulatorDevice; }
            set
            {
                if (selectedBatterySimulatorDevice == value)
                    return;

                selectedBatterySimulatorDevice = value;

                if (selectedBatterySimulatorDevice.Description.Contains("CONFIG"))
                {
                    IsConfigurationPanelVisibility = true;
                    Task.Run(() => { QueryConfigurationSettings(); });
                }
                else if (selectedBatterySimulatorDevice.Description.Contains("CAN"))
                {
                    IsConfigurationPanelVisibility = false;
                    // This flag tells Connect which InitializeSelectedCommunicator arguments to
                    // pass, so it is set before Task.Run starts Connect.
                    isCheckedEthernetCommunication = false;
                    Task.Run(() => Connect());
                }
                else
                {
                    IsConfigurationPanelVisibility = false;
                    isCheckedEthernetCommunication = true;
                    Task.Run(() => Connect());
                }

                // Raised after the work has been started.
                OnPropertyChanged(nameof(SelectedBatterySimulatorDevice));
            }
        }

        /// <summary>
        /// Creates cell views numbered 1 to 12 with headers such as "Cell 1" for i = 0. Each
        /// CellViewModel gets the handler by reference and its own CellData.
        /// </summary>
        private void MatchCellViewAndViewModel()
        {
            for (int i = 0; i < 12; i++)
            {
                var cellData = new CellData();
                var context = new CellViewModel(ref _communicationHandler, cellData)
                    { CellHeader = $"Cell {i + 1}", CellNumber = i + 1 };
                var cellView = new CellView { DataContext = context };
                CellViewList.Add(cellView);
            }
        }

        /// <summary>
        /// Needs at least eight fan flags and three temperature readings. The fan flags are read in
        /// reverse from index 7: index 7 drives Fan1, 6 drives Fan2, 5 drives Fan3 and 4 drives
        /// Fan4, and indices 0 to 3 are not read. Only the temperatures are logged, and exceptions
        /// are printed but not rethrown, so polling goes on.
        /// </summary>
        private async Task SendFanAndTemperatureSensorStatusToUi(bool[] fanStatusArray,
            uint[] temperatureSensorStatusArray)
        {
            try
            {
                // Marshalled to the UI thread because the polling loop started from Connect runs
                // off it.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    FanStatusViewModel.FanStatusData.Fan1Status = fanStatusArray[7];
                    FanStatusViewModel.FanStatusData.Fan2Status = fanStatusArray[6];
                    FanStatusViewModel.FanStatusData.Fan3Status = fanStatusArray[5];
                    FanStatusViewModel.FanStatusData.Fan4Status = fanStatusArray[4];

                    TemperatureSensorsViewModel.TemperatureSensorData.TemperatureSensor1Value =
                        temperatureSensorStatusArray[0];
                    TemperatureSensorsViewModel.TemperatureSensorData.TemperatureSensor2Value =
                        temperatureSensorStatusArray[1];
                    TemperatureSensorsViewModel.TemperatureSensorData.TemperatureSensor3Value =
                        temperatureSensorStatusArray[2];
                });

                await Task.Run(() => SaveData("Temperature Sensors", new List<string>
                {
                    temperatureSensorStatusArray[0].ToString(),
                    temperatureSensorStatusArray[1].ToString(),
                    temperatureSensorStatusArray[2].ToString()
                }));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Writes voltageArray[0..3] to cells 1 to 4 on the UI thread and logs them. An exception
        /// here is rethrown and ends StartQuery.
        /// </summary>
        private async Task SendCellVoltages_1_4_ToUi(float[] voltageArray)
        {
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    // Invoke is synchronous, so the lambda reads i before the loop advances; with
                    // i = 2 it finds cell 3 and writes voltageArray[2].
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        CellViewList.Select(x => x.DataContext as CellViewModel).FirstOrDefault(x =>
                            x.CellNumber == i + 1).CellData.Voltage = voltageArray[i];
                    });
                }

                await Task.Run(() => SaveData("1-4 Cell Voltages", new List<string>
                {
                    voltageArray[0].ToString(),
                    voltageArray[1].ToString(),
                    voltageArray[2].ToString(),
                    voltageArray[3].ToString()
                }));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Works like the cells 1 to 4 method with an offset of 5: index 0 goes to cell 5 and index
        /// 3 to cell 8. There is no catch here, so any exception reaches StartQuery.
        /// </summary>
        private async Task SendCellVoltages_5_8_ToUi(float[] voltageArray)
        {
            for (int i = 0; i < 4; i++)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CellViewList.Select(x => x.DataContext as CellViewModel).FirstOrDefault(x =>
                        x.CellNumber == i + 5).CellData.Voltage = voltageArray[i];
                });
            }

            await Task.Run(() => SaveData("5-8 Cell Voltages", new List<string>
            {
                voltageArray[0].ToString(),
                voltageArray[1].ToString(),
                voltageArray[2].ToString(),
                voltageArray[3].ToString()
            }));
        }

        /// <summary>
        /// Offset of 9: index 0 goes to cell 9 and index 3 to cell 12; exceptions reach StartQuery.
        /// </summary>
        private async Task SendCellVoltages_9_12_ToUi(float[] voltageArray)
        {
            for (int i = 0; i < 4; i++)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CellViewList.Select(x => x.DataContext as CellViewModel).FirstOrDefault(x =>
                        x.CellNumber == i + 9).CellData.Voltage = voltageArray[i];
                });
            }

            await Task.Run(() => SaveData("9-12 Cell Voltages", new List<string>
            {
                voltageArray[0].ToString(),
                voltageArray[1].ToString(),
                voltageArray[2].ToString(),
                voltageArray[3].ToString()
            }));
        }

        /// <summary>
        /// Sets Current instead of Voltage on cells 1 to 4, with the same synchronous Invoke per
        /// cell.
        /// </summary>
        private async Task SendCellCurrents_1_4_ToUi(float[] currentArray)
        {
            for (int i = 0; i < 4; i++)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CellViewList.Select(x => x.DataContext as CellViewModel).FirstOrDefault(x =>
                        x.CellNumber == i + 1).CellData.Current = currentArray[i];
                });
            }

            await Task.Run(() => SaveData("1-4 Cell Currents", new List<string>
            {
                currentArray[0].ToString(),
                currentArray[1].ToString(),
                currentArray[2].ToString(),
                currentArray[3].ToString()
            }));
        }

        /// <summary>
        /// Currents for cells 5 to 8; index 0 goes to cell 5.
        /// </summary>
        private async Task SendCellCurrents_5_8_ToUi(float[] currentArray)
        {
            for (int i = 0; i < 4; i++)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CellViewList.Select(x => x.DataContext as CellViewModel).FirstOrDefault(x =>
                        x.CellNumber == i + 5).CellData.Current = currentArray[i];
                });
            }

            await Task.Run(() => SaveData("5-8 Cell Currents", new List<string>
            {
                currentArray[0].ToString(),
                currentArray[1].ToString(),
                currentArray[2].ToString(),
                currentArray[3].ToString()
            }));
        }

        /// <summary>
        /// Currents for cells 9 to 12; index 3 goes to cell 12.
        /// </summary>
        private async Task SendCellCurrents_9_12_ToUi(float[] currentArray)
        {
            for (int i = 0; i < 4; i++)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CellViewList.Select(x => x.DataContext as CellViewModel).FirstOrDefault(x =>
                        x.CellNumber == i + 9).CellData.Current = currentArray[i];
                });
            }

            await Task.Run(() => SaveData("9-12 Cell Currents", new List<string>
            {
                currentArray[0].ToString(),
                currentArray[1].ToString(),
                currentArray[2].ToString(),
                currentArray[3].ToString()
            }));
        }

        /// <summary>
        /// Maps index 0 to DioValue1 through index 7 to DioValue8 on the calling thread without the
        /// dispatcher, and logs nothing. The array needs at least eight entries.
        /// </summary>
        private async Task SendDioValuesToUi(bool[] dioValueArray)
        {
            DioViewModel.DioValue1 = dioValueArray[0];
            DioViewModel.DioValue2 = dioValueArray[1];
            DioViewModel.DioValue3 = dioValueArray[2];
            DioViewModel.DioValue4 = dioValueArray[3];
            DioViewModel.DioValue5 = dioValueArray[4];
            DioViewModel.DioValue6 = dioValueArray[5];
            DioViewModel.DioValue7 = dioValueArray[6];
            DioViewModel.DioValue8 = dioValueArray[7];
        }

        /// <summary>
        /// Sets analog inputs 1 to 4 on the calling thread and logs the four values.
        /// </summary>
        private async Task SendAiVoltages_1_4_ToUi(float[] voltages)
        {
            AnalogInputsViewModel.AnalogInputData.AnalogInput1Voltage = voltages[0];
            AnalogInputsViewModel.AnalogInputData.AnalogInput2Voltage = voltages[1];
            AnalogInputsViewModel.AnalogInputData.AnalogInput3Voltage = voltages[2];
            AnalogInputsViewModel.AnalogInputData.AnalogInput4Voltage = voltages[3];

            await Task.Run(() => SaveData("1-4 Analog Input Voltages", new List<string>
            {
                voltages[0].ToString(),
                voltages[1].ToString(),
                voltages[2].ToString(),
                voltages[3].ToString()
            }));
        }

        /// <summary>
        /// Index 0 goes to input 5 through index 3 to input 8, then the values are logged.
        /// </summary>
        private async Task SendAiVoltages_5_8_ToUi(float[] voltages)
        {
            AnalogInputsViewModel.AnalogInputData.AnalogInput5Voltage = voltages[0];
            AnalogInputsViewModel.AnalogInputData.AnalogInput6Voltage = voltages[1];
            AnalogInputsViewModel.AnalogInputData.AnalogInput7Voltage = voltages[2];
            AnalogInputsViewModel.AnalogInputData.AnalogInput8Voltage = voltages[3];

            await Task.Run(() => SaveData("5-8 Analog Input Voltages", new List<string>
            {
                voltages[0].ToString(),
                voltages[1].ToString(),
                voltages[2].ToString(),
                voltages[3].ToString()
            }));
        }

        private void SetAllCellEnable(bool state)
        {
            // Select is deferred, so the cells are enumerated inside the UI-thread call below.
            var allCellsViewModel = CellViewList.Select(x => x.DataContext as CellViewModel);
            Application.Current?.Dispatcher.Invoke(() =>
            {
                foreach (CellViewModel viewModel in allCellsViewModel)
                {
                    viewModel.IsEnabledCell = state;
                }
            });
        }

        /// <summary>
        /// Recreated by InitializeViewModels and written only through the dispatcher.
        /// </summary>
        public StatusLine StatusLine { get; set; }

        /// <summary>
        /// Set by Connect and QueryConfigurationSettings and cleared by RemoveDevice; SaveData logs
        /// only while it is true.
        /// </summary>
        private bool isSuccessfulConnection;

        public bool IsSuccessfulConnection
        {
            get { return isSuccessfulConnection; }
            set
            {
                if (isSuccessfulConnection != value)
                {
                    isSuccessfulConnection = value;
                    OnPropertyChanged(nameof(IsSuccessfulConnection));
                }
            }
        }

        /// <summary>
        /// True passes the Ethernet arguments in Connect and false the CAN arguments; the selection
        /// setter sets it.
        /// </summary>
        private bool isCheckedEthernetCommunication = true;

        /// <summary>
        /// Stops earlier polling and disables the window while the handler connects. It then
        /// reports the result in the status line and, on success, starts StartQuery with a new
        /// token. Ethernet passes the ...ToConnect address and ports with zeros for the CAN values;
        /// CAN passes 500 and DeviceIdToConnect with an empty address and zero ports.
        /// </summary>
        private async Task Connect()
        {
            try
            {
                // Stops the polling loop of an earlier connection.
                cts?.Cancel();
                IsEnabledMainWindow = false;

                Application.Current?.Dispatcher.Invoke(() => { StatusLine.Write("Connecting...", BackgroundColor.Gray, MessageIcon.Debug); });

                if (isCheckedEthernetCommunication)
                {
                    IsSuccessfulConnection =
                        await _communicationHandler.InitializeSelectedCommunicator(isCheckedEthernetCommunication, 0, 0, IpAddressToConnect,
                            TcpPortToConnect, UdpPortToConnect);
                }
                else
                {
                    IsSuccessfulConnection =
                        await _communicationHandler.InitializeSelectedCommunicator(isCheckedEthernetCommunication, 500, DeviceIdToConnect, "", 0,
                            0);
                }

                // Re-enabled whether or not the attempt succeeded.
                IsEnabledMainWindow = true;

                if (IsSuccessfulConnection)
                {
                    Application.Current?.Dispatcher.Invoke(() => { StatusLine.Write("Connection Successful", BackgroundColor.Green, MessageIcon.Success); });
                    // A new source is made each time, since a cancelled one cannot be reset.
                    cts = new CancellationTokenSource();
                    token = cts.Token;
                    // This is not awaited. It keeps running until this token is cancelled, and an
                    // exception it rethrows ends in its Task.
                    StartQuery();
                }
                else
                {
                    Application.Current?.Dispatcher.Invoke(() => { StatusLine.Write("Connection Failed", BackgroundColor.Red, MessageIcon.Error); });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Each pass reads every frame group in a fixed order and pushes each one to the UI and the
        /// log, until the token is cancelled.
        /// </summary>
        private async Task StartQuery()
        {
            // Copied into a local so a later Connect that replaces the field does not change the
            // token this loop checks; cancelling this loop's source still stops it.
            CancellationToken token = this.token;
            try
            {
                // Cancellation is checked only here, between passes; the getters also receive the
                // token.
                while (!token.IsCancellationRequested)
                {
                    await SendFanAndTemperatureSensorStatusToUi(_communicationHandler.Frames?.GetFanStatus(token),
                        _communicationHandler.Frames.GetTemperatureSensorStatus(token));
                    await SendCellVoltages_1_4_ToUi(_communicationHandler.Frames?.GetVoltageCell_1_4(token));
                    await SendCellVoltages_5_8_ToUi(_communicationHandler.Frames?.GetVoltageCell_5_8(token));
                    await SendCellVoltages_9_12_ToUi(_communicationHandler.Frames?.GetVoltageCell_9_12(token));
                    await SendCellCurrents_1_4_ToUi(_communicationHandler.Frames?.GetCurrentCell_1_4(token));
                    await SendCellCurrents_5_8_ToUi(_communicationHandler.Frames?.GetCurrentCell_5_8(token));
                    await SendCellCurrents_9_12_ToUi(_communicationHandler.Frames?.GetCurrentCell_9_12(token));
                    await SendDioValuesToUi(_communicationHandler.Frames?.GetDioStates(token));
                    await SendAiVoltages_1_4_ToUi(_communicationHandler.Frames?.GetAI_1_4(token));
                    await SendAiVoltages_5_8_ToUi(_communicationHandler.Frames?.GetAI_5_8(token));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Acts only when the message value is true. It cancels polling, closes the socket and
        /// reports the loss. It then removes the selected entry on the UI thread, since
        /// RemoveDevice changes a bound collection, and RemoveDevice cancels and closes again.
        /// </summary>
        public void Receive(FailedListenUdpMessage message)
        {
            if (message.Value)
            {
                cts.Cancel();
                _communicationHandler.CloseSocket();
                Application.Current?.Dispatcher.Invoke(() => { StatusLine.Write("UDP connection lost. Please re-add the device..", BackgroundColor.Red, MessageIcon.Error); });
                Application.Current?.Dispatcher.Invoke(RemoveDevice);
            }
        }
    }
}
