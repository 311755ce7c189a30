/*
 * Connects a desktop view to a BMS device over a serial port and coordinates the child view models
 * for monitor, protection, history, settings and firmware update. All of them share one BmsClient.
 * Its send, response and request-completed callbacks arrive here, are moved onto the WPF
 * dispatcher, filtered by device address and routed by command code to the matching child.
 * Connection and permission state are pushed down to the children and refresh the command enable
 * states. A password challenge runs as a three-step state machine over command 0x0300. A 500 ms
 * timer derives the receiving indicator from the time of the last good response.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using app_pc.Protocol;
using app_pc.Serial;

namespace app_pc.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Upper bound on the raw Logs collection; AddLog drops the oldest line once this many are
        /// held, so the list keeps the newest 1000.
        /// </summary>
        private const int MaxLogsCount = 1000;
        private readonly SerialPortService _serial;
        private readonly BmsClient _client;
        /// <summary>
        /// Polls the link every 500 ms to update IsReceiving and to clear monitor data once the
        /// device has gone quiet.
        /// </summary>
        private DispatcherTimer _checkTimer;

        private string _selectedPort;
        private string _addressText;
        private bool _isConnected;
        private int _baudRate;
        private string _permissionPassword;
        private string _permissionStatus;

        /// <summary>
        /// Last permission word read from register 0x0300, kept so UpdateLanguage can re-render
        /// PermissionStatus in the new language without another read.
        /// </summary>
        private ushort _rawPermissionStatus;
        private bool _isPermissionVerified;
        private bool _isHighPermissionVerified;
        private bool _isReceiving;
        /// <summary>
        /// Set from the serial callback for each non-error, CRC-valid response. It starts as
        /// DateTime.MinValue, so right after the first Connect the timer sees a huge gap and clears
        /// monitor data until a reply arrives.
        /// </summary>
        private DateTime _lastResponseTime;
        
        /// <summary>
        /// These fields form the password handshake state. _authInProgress marks a running
        /// handshake, and the two await flags pick which step the next 0x0300 response answers.
        /// With both flags false, the next response is the challenge read.
        /// </summary>
        private bool _authInProgress;
        private bool _authAwaitWriteAck;
        private bool _authAwaitStatusRead;
        private byte[] _authPasswordBytes;
        private bool _isDisposed;
        /// <summary>
        /// High-water marks of cell and temperature counts reported by MonitorVM or HistoryVM. They
        /// only ever grow, so record tables keep enough columns across devices.
        /// </summary>
        private int _maxCellCount;
        private int _maxTempCount;

        private ushort _currentAddress;
        private int _currentTabIndex;
        private bool _isLogEnabled;
        private string _statusMessage;
        private Brush _statusBrush;

        /// <summary>
        /// Raised with the new maxima (cells, temps) only when either maximum grows.
        /// </summary>
        public event Action<int, int> RecordColumnsChanged;

        public bool IsLogEnabled
        {
            get { return _isLogEnabled; }
            set
            {
                if (_isLogEnabled != value)
                {
                    _isLogEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public int CurrentTabIndex
        {
            get { return _currentTabIndex; }
            set
            {
                if (_currentTabIndex != value)
                {
                    _currentTabIndex = value;
                    OnPropertyChanged();
                }
            }
        }

        public ObservableCollection<PortInfo> Ports { get; private set; }
        public ObservableCollection<string> Logs { get; private set; }
        public ObservableCollection<string> StatusLogs { get; private set; }
        public ProtectionViewModel ProtectionVM { get; private set; }
        public HistoryViewModel HistoryVM { get; private set; }
        public SettingsViewModel SettingsVM { get; private set; }
        public OtaViewModel OtaVM { get; private set; }
        public MonitorViewModel MonitorVM { get; private set; }
        public ushort CurrentAddress { get { return _currentAddress; } }
        public RelayCommand RefreshPortsCommand { get; private set; }
        public RelayCommand ConnectCommand { get; private set; }
        public RelayCommand DisconnectCommand { get; private set; }
        public RelayCommand ClearLogsCommand { get; private set; }
        public RelayCommand ClearStatusLogsCommand { get; private set; }
        public RelayCommand ChargeOnCommand { get; private set; }
        public RelayCommand ChargeOffCommand { get; private set; }
        public RelayCommand DischargeOnCommand { get; private set; }
        public RelayCommand DischargeOffCommand { get; private set; }
        public RelayCommand SleepCommand { get; private set; }
        public RelayCommand ResetCommand { get; private set; }
        public RelayCommand VerifyPermissionCommand { get; private set; }
        public RelayCommand TestModeOnCommand { get; private set; }
        public RelayCommand TestModeOffCommand { get; private set; }

        /// <summary>
        /// Builds one serial service and one BmsClient, and hands that client to every child view
        /// model, so all traffic shares one queue and one device address. Commands must exist
        /// before RefreshPorts runs at the end, because setting SelectedPort calls
        /// ConnectCommand.RaiseCanExecuteChanged.
        /// </summary>
        public MainViewModel()
        {
            Ports = new ObservableCollection<PortInfo>();
            Logs = new ObservableCollection<string>();
            StatusLogs = new ObservableCollection<string>();
            _baudRate = 9600;
            _addressText = "0000";
            _permissionStatus = MainWindow.GetString("Status_NoPermission");
            _statusMessage = "就绪";
            _statusBrush = Brushes.Gray;
            _serial = new SerialPortService();
            _client = new BmsClient(_serial);
            // Client callbacks can arrive off the UI thread; each handler checks disposal and
            // marshals to the dispatcher itself.
            _client.ResponseReceived += OnResponseReceived;
            _client.DataSent += OnDataSent;
            _client.RequestCompleted += OnRequestCompleted;
            ProtectionVM = new ProtectionViewModel(_client);
            HistoryVM = new HistoryViewModel(_client);
            SettingsVM = new SettingsViewModel(_client);
            OtaVM = new OtaViewModel(_client, this);
            MonitorVM = new MonitorViewModel(_client);
            MonitorVM.RecordColumnsChanged += UpdateRecordColumnCounts;
            // The monitor logs through this view model, so its lines share the same capped Logs
            // and StatusLogs lists.
            MonitorVM.LogRequest += AddLog;
            MonitorVM.StatusLogRequest += AddStatusLog;
            HistoryVM.RecordColumnsChanged += UpdateRecordColumnCounts;
            RefreshPortsCommand = new RelayCommand(RefreshPorts);
            ConnectCommand = new RelayCommand(Connect, CanConnect);
            DisconnectCommand = new RelayCommand(Disconnect, CanDisconnect);
            ClearLogsCommand = new RelayCommand(ClearLogs, CanClearLogs);
            ClearStatusLogsCommand = new RelayCommand(ClearStatusLogs, CanClearStatusLogs);
            // Each control command is a one-byte write: the "On" variants send 0x77 and the "Off"
            // variants send 0x99, to the register given. All of them need a connection and a
            // verified permission.
            ChargeOnCommand = new RelayCommand(() => SendControlCommand(0x0800, 0x77), CanWriteControl);
            ChargeOffCommand = new RelayCommand(() => SendControlCommand(0x0800, 0x99), CanWriteControl);
            DischargeOnCommand = new RelayCommand(() => SendControlCommand(0x0801, 0x77), CanWriteControl);
            DischargeOffCommand = new RelayCommand(() => SendControlCommand(0x0801, 0x99), CanWriteControl);
            SleepCommand = new RelayCommand(() => SendControlCommand(0x080B, 0x77), CanWriteControl);
            ResetCommand = new RelayCommand(() => SendControlCommand(0x080C, 0x77), CanWriteControl);
            // Permission verification needs only a connection, since it is the step that grants
            // IsPermissionVerified.
            VerifyPermissionCommand = new RelayCommand(VerifyPermission, CanRead);
            TestModeOnCommand = new RelayCommand(() => SendControlCommand(0x0807, 0x77), CanWriteControl);
            TestModeOffCommand = new RelayCommand(() => SendControlCommand(0x0807, 0x99), CanWriteControl);

            _checkTimer = new DispatcherTimer();
            _checkTimer.Interval = TimeSpan.FromMilliseconds(500);
            // Worked case: if the last response was 3 s ago, IsReceiving turns false but data
            // stays; past 5 s the monitor data is cleared on every tick. While disconnected, it is
            // cleared on every tick.
            _checkTimer.Tick += (s, e) =>
            {
                if (IsConnected)
                {
                    bool isRecent = (DateTime.Now - _lastResponseTime).TotalSeconds < 2.0;
                    IsReceiving = isRecent;
                    
                    // Clear data if no response for 5 seconds
                    if (!isRecent && (DateTime.Now - _lastResponseTime).TotalSeconds > 5.0)
                    {
                        if (MonitorVM != null) MonitorVM.ClearMonitorData();
                    }
                }
                else
                {
                    IsReceiving = false;
                    if (MonitorVM != null) MonitorVM.ClearMonitorData();
                }
            };
            _checkTimer.Start();

            RefreshPorts();
        }

        public string SelectedPort
        {
            get { return _selectedPort; }
            set
            {
                _selectedPort = value;
                OnPropertyChanged();
                ConnectCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The text is always forwarded to ProtectionVM, even if it is not valid hex. The client is
        /// readdressed only while connected and only for parseable hex; when disconnected, Connect
        /// parses the text later.
        /// </summary>
        public string AddressText
        {
            get { return _addressText; }
            set
            {
                _addressText = value;
                OnPropertyChanged();
                if (ProtectionVM != null)
                {
                    ProtectionVM.AddressText = value;
                }
                ushort parsedAddress;
                if (IsConnected && ByteUtils.TryParseHex(value, out parsedAddress))
                {
                    _currentAddress = parsedAddress;
                    _client.SetAddress(parsedAddress);
                    AddStatusLog("设备地址已更新为 " + value);
                    
                    // Drop pending requests queued for the previous address
                    _client.ClearQueue();
                }
            }
        }

        public int BaudRate
        {
            get { return _baudRate; }
            set
            {
                _baudRate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// There is no equality check, so every assignment re-pushes the state to all children and
        /// re-evaluates every command's CanExecute, including the control commands that also depend
        /// on permission.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            private set
            {
                _isConnected = value;
                OnPropertyChanged();
                ConnectCommand.RaiseCanExecuteChanged();
                DisconnectCommand.RaiseCanExecuteChanged();
                if (ProtectionVM != null)
                {
                    ProtectionVM.IsConnected = value;
                }
                if (HistoryVM != null)
                {
                    HistoryVM.IsConnected = value;
                }
                if (SettingsVM != null)
                {
                    SettingsVM.IsConnected = value;
                }
                if (MonitorVM != null)
                {
                    MonitorVM.IsConnected = value;
                }
                if (OtaVM != null)
                {
                    OtaVM.NotifyDependenciesChanged();
                }
                ChargeOnCommand.RaiseCanExecuteChanged();
                ChargeOffCommand.RaiseCanExecuteChanged();
                DischargeOnCommand.RaiseCanExecuteChanged();
                DischargeOffCommand.RaiseCanExecuteChanged();
                SleepCommand.RaiseCanExecuteChanged();
                ResetCommand.RaiseCanExecuteChanged();
                VerifyPermissionCommand.RaiseCanExecuteChanged();
                TestModeOnCommand.RaiseCanExecuteChanged();
                TestModeOffCommand.RaiseCanExecuteChanged();
            }
        }

        public int MaxCellCount { get { return _maxCellCount; } }
        public int MaxTempCount { get { return _maxTempCount; } }

        public string PermissionPassword
        {
            get { return _permissionPassword; }
            set
            {
                _permissionPassword = value;
                OnPropertyChanged();
            }
        }

        public string PermissionStatus
        {
            get { return _permissionStatus; }
            private set
            {
                _permissionStatus = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Pushes the flag to the protection, settings and history children, and refreshes the
        /// control commands, since CanWriteControl depends on it.
        /// </summary>
        public bool IsPermissionVerified
        {
            get { return _isPermissionVerified; }
            private set
            {
                _isPermissionVerified = value;
                OnPropertyChanged();
                if (ProtectionVM != null)
                {
                    ProtectionVM.IsPermissionVerified = value;
                }
                if (SettingsVM != null)
                {
                    SettingsVM.IsPermissionVerified = value;
                }
                if (HistoryVM != null)
                {
                    HistoryVM.IsPermissionVerified = value;
                }
                if (OtaVM != null)
                {
                    OtaVM.NotifyDependenciesChanged();
                }
                ChargeOnCommand.RaiseCanExecuteChanged();
                ChargeOffCommand.RaiseCanExecuteChanged();
                DischargeOnCommand.RaiseCanExecuteChanged();
                DischargeOffCommand.RaiseCanExecuteChanged();
                SleepCommand.RaiseCanExecuteChanged();
                ResetCommand.RaiseCanExecuteChanged();
                TestModeOnCommand.RaiseCanExecuteChanged();
                TestModeOffCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The raw permission word is cast directly to PermissionLevel, so the enum's numeric
        /// values must match the device's status codes (0 none up to 3).
        /// </summary>
        private void UpdatePermissionLevel(PermissionLevel level)
        {
            if (MonitorVM != null)
            {
                MonitorVM.CurrentPermissionLevel = level;
            }
            if (SettingsVM != null)
            {
                SettingsVM.CurrentPermissionLevel = level;
            }
        }

        public bool IsHighPermissionVerified
        {
            get { return _isHighPermissionVerified; }
            private set
            {
                if (_isHighPermissionVerified != value)
                {
                    _isHighPermissionVerified = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsReceiving
        {
            get { return _isReceiving; }
            private set
            {
                if (_isReceiving != value)
                {
                    _isReceiving = value;
                    OnPropertyChanged();
                }
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        public Brush StatusBrush
        {
            get { return _statusBrush; }
            set
            {
                _statusBrush = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Safe to call twice: the flag makes later calls return at once. The same flag also makes
        /// late client callbacks exit. Handlers are detached before Close, so no event raised
        /// during shutdown reaches this object. Exceptions from Close are swallowed, so the client
        /// is still disposed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            if (MonitorVM != null) MonitorVM.Dispose();
            if (OtaVM != null) OtaVM.Dispose();
            if (_checkTimer != null)
            {
                _checkTimer.Stop();
            }

            _client.ResponseReceived -= OnResponseReceived;
            _client.DataSent -= OnDataSent;
            _client.RequestCompleted -= OnRequestCompleted;

            try
            {
                _client.Close();
            }
            catch (Exception)
            {

            }

            _client.Dispose();
        }

        public void UpdateLanguage()
        {
            PermissionStatus = FormatPermissionStatus(_rawPermissionStatus);
            if (ProtectionVM != null)
            {
                ProtectionVM.UpdateLanguage();
            }
            if (SettingsVM != null)
            {
                SettingsVM.UpdateLanguage();
            }
        }

        /// <summary>
        /// Lists serial ports with friendly names. Names from SerialPort.GetPortNames are matched
        /// against WMI Plug and Play entries whose Name contains "(COMn)". Each port is claimed at
        /// most once. Any port WMI did not describe, including all of them when the WMI query
        /// throws, is listed under its bare name.
        /// </summary>
        private void RefreshPorts()
        {
            Ports.Clear();
            var infoList = new List<PortInfo>();
            var portNames = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string caption = obj["Name"]?.ToString();
                        if (string.IsNullOrEmpty(caption)) continue;

                        // Try to find which COM port name exists in our portNames list
                        foreach (var portName in portNames.ToList())
                        {
                            // Matching on the parenthesised form keeps COM1 from matching a
                            // caption that mentions COM10, because "(COM1)" is not a substring of
                            // "(COM10)".
                            if (caption.Contains("(" + portName + ")"))
                            {
                                infoList.Add(new PortInfo { Name = portName, Description = caption });
                                portNames.Remove(portName); // Mark as handled
                                break;
                            }
                        }
                    }
                }
            }
            catch 
            {
                // Fallback if WMI fails
            }

            // Add any remaining ports that weren't found in WMI
            foreach (var portName in portNames)
            {
                infoList.Add(new PortInfo { Name = portName, Description = portName });
            }

            // Sort by COM number numerically
            infoList.Sort((a, b) => {
                if (a.Name.StartsWith("COM") && b.Name.StartsWith("COM")) {
                    if (int.TryParse(a.Name.Substring(3), out int na) && int.TryParse(b.Name.Substring(3), out int nb)) {
                        return na.CompareTo(nb);
                    }
                }
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            foreach (var port in infoList)
            {
                Ports.Add(port);
            }

            // Keeps the user's selection if that port still exists; otherwise selects the first
            // port. An empty list leaves SelectedPort unchanged.
            if (Ports.Count > 0)
            {
                if (string.IsNullOrEmpty(SelectedPort) || !Ports.Any(p => p.Name == SelectedPort))
                {
                    SelectedPort = Ports[0].Name;
                }
            }
        }

        private bool CanConnect()
        {
            return !IsConnected && !string.IsNullOrEmpty(SelectedPort);
        }

        private bool CanDisconnect()
        {
            return IsConnected;
        }

        private bool CanClearLogs()
        {
            return Logs.Count > 0;
        }

        private bool CanClearStatusLogs()
        {
            return StatusLogs.Count > 0;
        }

        private bool CanRead()
        {
            return IsConnected;
        }

        private bool CanWriteControl()
        {
            return IsConnected && IsPermissionVerified;
        }

        /// <summary>
        /// The address is parsed before the port is opened, so a bad address opens nothing. If Open
        /// throws, IsConnected stays false because the exception leaves before that assignment.
        /// </summary>
        private void Connect()
        {
            ushort address;
            if (!ByteUtils.TryParseHex(AddressText, out address))
            {
                AddStatusLog("地址格式错误，使用0000-000F十六进制");
                return;
            }
            _currentAddress = address;
            _client.SetAddress(address);
            _client.Open(SelectedPort, BaudRate);
            IsConnected = true;
            AddStatusLog("已连接 " + SelectedPort);
        }

        private void Disconnect()
        {
            // The monitor is told first, before Close, and is told again through the IsConnected
            // setter just after.
            if (MonitorVM != null) MonitorVM.IsConnected = false;
            _client.Close();
            IsConnected = false;
            // Another device may answer after the next Connect, so its permission must be verified again.
            IsPermissionVerified = false;
            IsHighPermissionVerified = false;
            // Both flags and the children's level are reset, and a new VerifyPermission is
            // required after reconnecting.
            UpdatePermissionLevel(PermissionLevel.None);
            AddStatusLog("已断开");
        }

        private void ClearLogs()
        {
            Logs.Clear();
            ClearLogsCommand.RaiseCanExecuteChanged();
        }

        private void ClearStatusLogs()
        {
            StatusLogs.Clear();
            ClearStatusLogsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Keeps running maxima. Example: with maxima 16 cells and 4 temps, a report of (12, 6)
        /// gives 16 and 6; only the temperature grew, but HistoryVM and listeners still receive
        /// both values. A report of (10, 3) changes nothing and notifies no one.
        /// </summary>
        private void UpdateRecordColumnCounts(int cellCount, int tempCount)
        {
            bool updated = false;
            if (cellCount > _maxCellCount)
            {
                _maxCellCount = cellCount;
                updated = true;
            }
            if (tempCount > _maxTempCount)
            {
                _maxTempCount = tempCount;
                updated = true;
            }

            if (updated)
            {
                if (HistoryVM != null)
                {
                    HistoryVM.UpdateRecordColumnCounts(_maxCellCount, _maxTempCount);
                }
                if (RecordColumnsChanged != null)
                {
                    RecordColumnsChanged(_maxCellCount, _maxTempCount);
                }
            }
        }

        /// <summary>
        /// The completion message comes later through OnRequestCompleted and GetSuccessMessage, not
        /// from this call.
        /// </summary>
        private void SendControlCommand(ushort command, byte value)
        {
            _client.SendWrite(command, new byte[] { value });
        }

        /// <summary>
        /// Starts the handshake: validates the 8-digit password, keeps its ASCII bytes, and reads
        /// 10 bytes from 0x0300. The reply carries the status word plus an 8-byte challenge that
        /// HandleResponse uses in the next step.
        /// </summary>
        private void VerifyPermission()
        {
            byte[] passwordBytes;
            if (!TryParseNumericPassword(PermissionPassword, out passwordBytes))
            {
                AddStatusLog("权限密码格式错误，请输入8位数字");
                return;
            }

            _authInProgress = true;
            _authAwaitWriteAck = false;
            _authAwaitStatusRead = false;
            _authPasswordBytes = passwordBytes;
            _client.SendRead(0x0300, 10);
        }

        /// <summary>
        /// The logging switch is checked inside the dispatched action, so it applies as of when the
        /// UI thread runs it, not when the bytes were sent.
        /// </summary>
        private void OnDataSent(byte[] data)
        {
            if (_isDisposed)
            {
                return;
            }

            Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLogEnabled) return;
                var hex = ByteUtils.ToHex(data);
                AddLog("TX Raw=" + hex);
            }));
        }
        

        /// <summary>
        /// CRC-failed frames are dropped here on the calling thread, so they never reach any child
        /// and never refresh _lastResponseTime. Device error frames are still dispatched and
        /// logged, but do not count as activity for the receiving indicator.
        /// </summary>
        private void OnResponseReceived(BmsResponse response)
        {
            if (response == null)
            {
                return;
            }

            if (_isDisposed)
            {
                return;
            }

            if (!response.CrcValid)
            {
                AddStatusLog("收到CRC校验失败的帧，已丢弃");
                return;
            }

            Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }
            
            if (!response.IsError)
            {
                _lastResponseTime = DateTime.Now;
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                if (response == null) return;
                
                // The response is handled before the logging check, so turning logging off never
                // stops data processing.
                HandleResponse(response);
                if (!IsLogEnabled) return;
                
                string raw = response.RawBytes != null ? ByteUtils.ToHex(response.RawBytes) : string.Empty;
                string prefix = response.IsError ? "ERR" : "RX";
                string extra = response.IsError ? (" " + GetErrorDescription(response.ErrorCode)) : "";
                AddLog(prefix + " Raw=" + raw + extra);
            }));
        }

        /// <summary>
        /// Unknown codes fall through to a generic text carrying the code as two hex digits, e.g.
        /// 0x20 gives "(0x20)".
        /// </summary>
        private string GetErrorDescription(byte errorCode)
        {
            switch (errorCode)
            {
                case 0x01: return "指令无效(0x01)";
                case 0x02: return "命令错误(0x02)";
                case 0x03: return "数据长度错误(0x03)";
                case 0x04: return "数据错误(0x04)";
                case 0x05: return "CRC错误(0x05)";
                case 0x06: return "权限错误(0x06)";
                case 0x07: return "其他错误(0x07)";
                case 0x08: return "版本错误(0x08)";
                case 0x10: return "升级文件错误(0x10)";
                case 0x11: return "升级校验错误(0x11)";
                case 0x12: return "升级传输错误(0x12)";
                case 0x13: return "升级其他错误(0x13)";
                default: return string.Format("未知错误(0x{0:X2})", errorCode);
            }
        }

        /// <summary>
        /// Runs on the UI thread. Frames from another address are ignored entirely. Every remaining
        /// frame goes to MonitorVM, then is routed by command: 0x0200 to history, the protection
        /// command to ProtectionVM, 0x0900-0x09FF and 0x0400/0x0500/0x0600/0x0700 to settings, and
        /// 0x0300 to the permission handshake. Each routed branch returns, so a frame reaches at
        /// most one child besides the monitor.
        /// </summary>
        private void HandleResponse(BmsResponse response)
        {
            if (response.Address != CurrentAddress)
            {
                return;
            }

            // Pass all valid responses to monitor VM to ensure it doesn't time out
            // due to responses being handled by other VMs (like HistoryVM or ProtectionVM)
            if (MonitorVM != null)
            {
                MonitorVM.ProcessResponse(response);
            }

            if (response.Command == 0x0200 && !response.IsError)
            {
                if (HistoryVM != null)
                {
                    HistoryVM.ProcessResponse(response.Data);
                }
                return;
            }
            if (response.Command == (ushort)BmsCommand.Protection && !response.IsError)
            {
                if (ProtectionVM != null)
                {
                    ProtectionVM.ProcessResponse(response.Data);
                }
                return;
            }
            if (response.Command >= 0x0900 && response.Command <= 0x09FF)
            {
                    // Error replies in the settings ranges are swallowed here; their status text
                    // comes from OnRequestCompleted.
                    if (!response.IsError) SettingsVM?.ProcessResponse(response);
                return;
            }
            if (response.Command == 0x0400 || response.Command == 0x0500 || response.Command == 0x0600 || response.Command == 0x0700)
            {
                if (!response.IsError) SettingsVM?.ProcessResponse(response);
                return;
            }
            if (response.Command == 0x0300)
            {
                if (response.IsError)
                {
                    // A device error at any handshake step abandons it, so the next 0x0300 reply
                    // is not taken as a later step.
                    ResetAuthState();
                    return;
                }

                // Every non-error 0x0300 reply with at least two data bytes refreshes the
                // displayed status and the children's level, including replies outside a
                // handshake. IsPermissionVerified changes only in the final step below.
                if (response.Data != null && response.Data.Length >= 2)
                {
                    ushort status = ByteUtils.ReadUInt16BE(response.Data, 0);
                    _rawPermissionStatus = status;
                    PermissionStatus = FormatPermissionStatus(status);
                UpdatePermissionLevel((PermissionLevel)status);
                }

                if (!_authInProgress)
                {
                    return;
                }

                // Step 1, the challenge reply: bytes 2-9 are the 8-byte challenge. It is combined
                // with the password and written back, and the write acknowledgement is awaited.
                if (!_authAwaitWriteAck && !_authAwaitStatusRead)
                {
                    if (response.Data == null || response.Data.Length < 10)
                    {
                        AddStatusLog("权限数据长度不足");
                        ResetAuthState();
                        return;
                    }

                    byte[] random = response.Data.Skip(2).Take(8).ToArray();
                    byte[] writePayload = BuildPermissionPayload(random, _authPasswordBytes);
                    _authAwaitWriteAck = true;
                    _client.SendWrite(0x0300, writePayload);
                    return;
                }

                // Step 2: the reply to the write is taken as its acknowledgement, and the status
                // is read again to learn the granted level.
                if (_authAwaitWriteAck)
                {
                    _authAwaitWriteAck = false;
                    _authAwaitStatusRead = true;
                    _client.SendRead(0x0300, 10);
                    return;
                }

                // Step 3: the handshake ends and the password bytes are released whatever the
                // result. Status 0 means not verified, 1 verified, and 2 or more also high
                // permission. If the reply has fewer than two bytes, the verification flags keep
                // their previous values.
                if (_authAwaitStatusRead)
                {
                    _authAwaitStatusRead = false;
                    _authInProgress = false;
                    _authPasswordBytes = null;

                    if (response.Data != null && response.Data.Length >= 2)
                    {
                        ushort verifyStatus = (ushort)((response.Data[0] << 8) | response.Data[1]);
                        _rawPermissionStatus = verifyStatus;
                        PermissionStatus = FormatPermissionStatus(verifyStatus);
                        IsPermissionVerified = verifyStatus > 0;
                        IsHighPermissionVerified = verifyStatus > 1;
                        UpdatePermissionLevel((PermissionLevel)verifyStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the client's per-request outcome. Timeouts, error responses and successes are
        /// each forwarded to ProtectionVM and logged; any other state is ignored. Null results and
        /// calls after disposal are dropped, as are calls once the dispatcher has shut down.
        /// </summary>
        private void OnRequestCompleted(BmsRequestResult result)
        {
            if (result == null)
            {
                return;
            }

            if (_isDisposed)
            {
                return;
            }

            Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (result.State == BmsRequestState.Timeout)
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ProtectionVM != null)
                    {
                        ProtectionVM.OnRequestCompleted(result);
                    }

                    if (result.Request.Command == (ushort)BmsCommand.Protection &&
                        result.Request.IsWrite &&
                        result.State == BmsRequestState.Timeout)
                    {
                        AddStatusLog("保护参数写入超时，未收到应答");
                    }
                    else
                    {
                        AddStatusLog("超时: 命令 " + result.Request.Command.ToString("X4") + " 无响应");
                    }
                }));
                return;
            }

            if (result.State == BmsRequestState.ErrorResponse)
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ProtectionVM != null)
                    {
                        ProtectionVM.OnRequestCompleted(result);
                    }
                    string errDesc = "";
                    if (result.Response != null && result.Response.IsError)
                    {
                        errDesc = " " + GetErrorDescription(result.Response.ErrorCode);
                    }
                    AddStatusLog("错误: 命令 " + result.Request.Command.ToString("X4") + " 返回错误" + errDesc);
                }));
                return;
            }

            if (result.State == BmsRequestState.Success)
            {
                // Skip logging for monitor data read as it's too frequent and handled by read status
                if (result.Request.Command == 0x0000 || result.Request.Command == 0x0100)
                {
                    return;
                }

                dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ProtectionVM != null)
                    {
                        ProtectionVM.OnRequestCompleted(result);
                    }
                    AddStatusLog(GetSuccessMessage(result.Request.Command, result.Request.IsWrite));
                }));
            }
        }

        /// <summary>
        /// Each success text contains one of the words AddStatusLog colours green (成功, 已发送 or 完成).
        /// The default case does too, so every success line shows green.
        /// </summary>
        private string GetSuccessMessage(ushort command, bool isWrite)
        {
            switch (command)
            {
                case (ushort)BmsCommand.Protection:
                    return isWrite ? "保护参数写入成功" : "保护参数读取成功";
                case 0x0200:
                    return "历史记录读取成功";
                case 0x0900:
                    return isWrite ? "设置写入成功 (0x0900)" : "设置读取成功 (0x0900)";
                case 0x0980:
                    return isWrite ? "设置写入成功 (0x0980)" : "设置读取成功 (0x0980)";
                case 0x0800:
                    return "充电控制命令已发送";
                case 0x0801:
                    return "放电控制命令已发送";
                case 0x080B:
                    return "休眠命令已发送";
                case 0x080C:
                    return "复位命令已发送";
                case 0x0300:
                    return "权限校验完成";
                default:
                    return string.Format("命令 {0:X4} 执行成功", command);
            }
        }

        /// <summary>
        /// Touches the ObservableCollection directly, so it must run on the UI thread; off-thread
        /// callers go through AddStatusLog or a dispatched action. At the cap, the oldest entry is
        /// removed before the new one is added.
        /// </summary>
        private void AddLog(string text)
        {
            string logLine = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + text;
            if (Logs.Count >= MaxLogsCount)
            {
                Logs.RemoveAt(0);
            }
            Logs.Add(logLine);
            if (ClearLogsCommand != null)
            {
                ClearLogsCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Callable from any thread, because the work is marshalled with RunOnUi. The text goes to
        /// the raw log, to the front of StatusLogs (newest first, trimmed to 100) and to the status
        /// bar.
        /// </summary>
        public void AddStatusLog(string text)
        {
            RunOnUi(() =>
            {
                AddLog(text);
                string logLine = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + text;
                StatusLogs.Insert(0, logLine);
                while (StatusLogs.Count > 100)
                {
                    StatusLogs.RemoveAt(StatusLogs.Count - 1);
                }
                StatusMessage = text;
                // Error checks come first, so a line containing both an error word and a success
                // word shows red.
                if (text.Contains("错误") || text.Contains("超时") || text.Contains("失败") || 
                    text.Contains("Error") || text.Contains("Timeout") || text.Contains("Fail"))
                {
                    StatusBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                }
                else if (text.Contains("成功") || text.Contains("Success") || 
                         text.Contains("已发送") || text.Contains("完成") || 
                         text.Contains("Connected"))
                {
                    StatusBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                }
                else
                {
                    StatusBrush = new SolidColorBrush(Color.FromRgb(96, 125, 139));
                }
                if (ClearStatusLogsCommand != null)
                {
                    ClearStatusLogsCommand.RaiseCanExecuteChanged();
                }
            });
        }

        /// <summary>
        /// Runs inline on the UI thread, or queues asynchronously from other threads, so queued
        /// actions may run after the caller returns. Once the application or its dispatcher is gone
        /// or shutting down, the action is silently dropped.
        /// </summary>
        private void RunOnUi(Action action)
        {
            Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Clears every handshake flag and the stored password bytes, so no later 0x0300 reply is
        /// taken as part of an old handshake.
        /// </summary>
        private void ResetAuthState()
        {
            _authInProgress = false;
            _authAwaitWriteAck = false;
            _authAwaitStatusRead = false;
            _authPasswordBytes = null;
        }

        /// <summary>
        /// The 10-byte reply is a big-endian 0x0001 word, then each challenge byte XOR the matching
        /// password byte. Example: challenge byte 0x12 with password digit '1' (0x31) gives 0x23.
        /// Missing bytes in either array count as zero, so the result is always 10 bytes long.
        /// </summary>
        private static byte[] BuildPermissionPayload(byte[] random, byte[] password)
        {
            byte[] payload = new byte[10];
            ByteUtils.WriteUInt16BE(payload, 0, 0x0001);
            for (int i = 0; i < 8; i++)
            {
                byte r = random != null && random.Length > i ? random[i] : (byte)0;
                byte p = password != null && password.Length > i ? password[i] : (byte)0;
                payload[2 + i] = (byte)(r ^ p);
            }
            return payload;
        }

        /// <summary>
        /// Maps status words 0-3 to localized resource strings; any other value shows the unknown
        /// label plus four hex digits, e.g. 5 gives "(0005)".
        /// </summary>
        private static string FormatPermissionStatus(ushort status)
        {
            if (status == 0)
            {
                return MainWindow.GetString("Status_NoPermission");
            }
            if (status == 0x0001)
            {
                return MainWindow.GetString("Status_UserPermission");
            }
            if (status == 0x0002)
            {
                return MainWindow.GetString("Status_FactoryPermission");
            }
            if (status == 0x0003)
            {
                return MainWindow.GetString("Status_BmsPermission");
            }
            return MainWindow.GetString("Status_Unknown") + "(" + status.ToString("X4") + ")";
        }

        /// <summary>
        /// Surrounding whitespace is trimmed first, then exactly 8 digit characters are required.
        /// The result is their ASCII codes, so "12345678" becomes 0x31 through 0x38. On any failure
        /// the out value stays null.
        /// </summary>
        private static bool TryParseNumericPassword(string text, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string trimmed = text.Trim();
            if (trimmed.Length != 8)
            {
                return false;
            }
            for (int i = 0; i < trimmed.Length; i++)
            {
                if (!char.IsDigit(trimmed[i]))
                {
                    return false;
                }
            }
            bytes = Encoding.ASCII.GetBytes(trimmed);
            return bytes.Length == 8;
        }
    }
}
