/*
 * Polls a battery management device on a timer, turns its replies into live display snapshots and,
 * while recording is on, into a growing list of timestamped rows that can be exported as CSV.
 * Setting IsConnected starts or stops polling. Each timer tick sends two read requests through the
 * client, and the caller passes each reply to ProcessResponse, which routes it by command code to
 * MonitorData or InfoData. While recording, at most one row is stored per interval. Cell and
 * temperature column counts only ever grow, and the permission level decides whether capacity
 * fields are shown and exported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using app_pc.Protocol;
using Microsoft.Win32;

namespace app_pc.ViewModels
{
    /// <summary>
    /// BMS监控视图模型
    /// </summary>
    public class MonitorViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Used here only to send read requests; the replies come back through ProcessResponse.
        /// </summary>
        private readonly BmsClient _client;
        /// <summary>
        /// Created disarmed in the constructor and armed by UpdateMonitorTimer; its callback runs
        /// on a thread-pool thread, not the UI thread.
        /// </summary>
        private Timer _monitorTimer;
        private bool _isConnected;
        private bool _isMonitoring;
        private int _monitorIntervalMs;
        private bool _isRecording;
        /// <summary>
        /// UTC time of the last stored row; DateTime.MinValue makes the next parsed monitor reply
        /// get recorded at once.
        /// </summary>
        private DateTime _lastRecordUtc;
        private string _lastRecordTime;
        /// <summary>
        /// Highest cell and temperature counts seen while recording; they never shrink, and
        /// ClearRecords leaves them as they are, so export headers keep the widest layout seen.
        /// </summary>
        private int _maxCellCount;
        private int _maxTempCount;
        /// <summary>
        /// Set once by Dispose; OnMonitorTick checks it so a tick already queued does nothing after
        /// disposal.
        /// </summary>
        private bool _isDisposed;
        private PermissionLevel _currentPermissionLevel;

        /// <summary>
        /// 数据列数变化时触发的事件
        /// </summary>
        public event Action<int, int> RecordColumnsChanged;

        /// <summary>
        /// 日志请求事件
        /// </summary>
        public event Action<string> LogRequest;

        /// <summary>
        /// 状态日志请求事件
        /// </summary>
        public event Action<string> StatusLogRequest;

        /// <summary>
        /// 权限级别变化事件
        /// </summary>
        public event Action PermissionLevelChanged;

        /// <summary>
        /// Grows without any limit while recording; only ClearRecords empties it.
        /// </summary>
        public ObservableCollection<MonitorRecord> Records { get; private set; }
        /// <summary>
        /// Updated in place through Apply on each reply, and replaced with a new instance only by
        /// ClearMonitorData.
        /// </summary>
        public MonitorSnapshot MonitorData { get; private set; }
        public InfoSnapshot InfoData { get; private set; }

        /// <summary>
        /// CanExecute for these commands depends on IsConnected, IsMonitoring, IsRecording and
        /// Records.Count, so every place that changes one of these calls RaiseCanExecuteChanged
        /// itself.
        /// </summary>
        public RelayCommand StartMonitoringCommand { get; private set; }
        public RelayCommand StopMonitoringCommand { get; private set; }
        public RelayCommand StartRecordCommand { get; private set; }
        public RelayCommand StopRecordCommand { get; private set; }
        public RelayCommand ExportRecordsCommand { get; private set; }
        public RelayCommand ClearRecordsCommand { get; private set; }

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                // Assigning the current value again neither restarts nor stops monitoring.
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged("IsConnected");
                    StartMonitoringCommand.RaiseCanExecuteChanged();
                    StopMonitoringCommand.RaiseCanExecuteChanged();
                    StartRecordCommand.RaiseCanExecuteChanged();
                    StopRecordCommand.RaiseCanExecuteChanged();
                    // Connecting starts polling automatically. Disconnecting stops polling but
                    // leaves IsRecording set, so rows resume once a later connection brings
                    // replies back.
                    if (value)
                    {
                        // 自动开启监控
                        StartMonitoring();
                    }
                    else
                    {
                        StopMonitoring();
                    }
                }
            }
        }

        /// <summary>
        /// 是否正在监控
        /// </summary>
        public bool IsMonitoring
        {
            get { return _isMonitoring; }
            // No equality check, so every assignment raises notifications and refreshes the
            // commands.
            private set
            {
                _isMonitoring = value;
                OnPropertyChanged("IsMonitoring");
                StartMonitoringCommand.RaiseCanExecuteChanged();
                StopMonitoringCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 监控间隔（毫秒）
        /// </summary>
        public int MonitorIntervalMs
        {
            get { return _monitorIntervalMs; }
            set
            {
                // 限制范围：200-10000ms
                int newValue = value < 200 ? 200 : (value > 10000 ? 10000 : value);
                // newValue is already clamped at this point: 50 becomes 200, 15000 becomes 10000,
                // and 500 stays 500.
                if (_monitorIntervalMs != newValue)
                {
                    _monitorIntervalMs = newValue;
                    OnPropertyChanged("MonitorIntervalMs");
                    // 如果正在监控，立即更新定时器间隔
                    if (IsMonitoring)
                    {
                        // Timer.Change resets both the due time and the period, so the next poll
                        // comes one full new interval from now.
                        UpdateMonitorTimer();
                        AddStatusLog("监控间隔已更新为 " + newValue + "ms");
                    }
                }
            }
        }

        /// <summary>
        /// 是否正在记录
        /// </summary>
        public bool IsRecording
        {
            get { return _isRecording; }
            private set
            {
                _isRecording = value;
                OnPropertyChanged("IsRecording");
                StartRecordCommand.RaiseCanExecuteChanged();
                StopRecordCommand.RaiseCanExecuteChanged();
                ExportRecordsCommand.RaiseCanExecuteChanged();
                if (ClearRecordsCommand != null)
                {
                    ClearRecordsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 最后记录时间
        /// </summary>
        public string LastRecordTime
        {
            get { return _lastRecordTime; }
            private set
            {
                _lastRecordTime = value;
                OnPropertyChanged("LastRecordTime");
            }
        }

        /// <summary>
        /// 最大单体电压数量
        /// </summary>
        public int MaxCellCount
        {
            // Read-only outside; only UpdateRecordColumnCounts changes it.
            get { return _maxCellCount; }
        }

        /// <summary>
        /// 最大温度数量
        /// </summary>
        public int MaxTempCount
        {
            get { return _maxTempCount; }
        }

        /// <summary>
        /// 当前权限级别
        /// </summary>
        public PermissionLevel CurrentPermissionLevel
        {
            get { return _currentPermissionLevel; }
            set
            {
                if (_currentPermissionLevel != value)
                {
                    _currentPermissionLevel = value;
                    OnPropertyChanged("CurrentPermissionLevel");
                    // IsCapacityInfoVisible is derived from the level, so it is announced as well.
                    OnPropertyChanged("IsCapacityInfoVisible");
                    if (PermissionLevelChanged != null)
                    {
                        PermissionLevelChanged();
                    }
                }
            }
        }

        /// <summary>
        /// 容量信息是否可见（仅生产/研发级）
        /// </summary>
        public Visibility IsCapacityInfoVisible
        {
            get
            {
                // Relies on enum order: Production and any higher level show the capacity fields.
                return CurrentPermissionLevel >= PermissionLevel.Production ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public MonitorViewModel(BmsClient client)
        {
            _client = client;
            Records = new ObservableCollection<MonitorRecord>();
            MonitorData = new MonitorSnapshot();
            InfoData = new InfoSnapshot();
            // Assigned to the field directly, so no change notification or timer update runs
            // during construction.
            _monitorIntervalMs = 1000;
            _lastRecordUtc = DateTime.MinValue;
            _lastRecordTime = "--";
            StartMonitoringCommand = new RelayCommand(() => StartMonitoring(), () => CanStartMonitoring());
            StopMonitoringCommand = new RelayCommand(() => StopMonitoring(), () => CanStopMonitoring());
            StartRecordCommand = new RelayCommand(() => StartRecording(), () => CanStartRecording());
            StopRecordCommand = new RelayCommand(() => StopRecording(), () => CanStopRecording());
            ExportRecordsCommand = new RelayCommand(() => ExportRecords(), () => CanExportRecords());
            ClearRecordsCommand = new RelayCommand(() => ClearRecords(), () => CanClearRecords());
            // Infinite due time and period keep the timer idle until monitoring starts.
            _monitorTimer = new Timer(OnMonitorTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// 处理监控数据响应
        /// </summary>
        public void ProcessResponse(BmsResponse response)
        {
            if (response == null)
            {
                return;
            }

            // 监控数据：处理错误响应
            if (response.IsError && response.Command == 0x0000)
            {
                // Errors for the monitor read (0x0000) and the info read (0x0100) are logged with
                // a readable description; errors for any other command are dropped silently just
                // below.
                string errorDesc = GetErrorDescription(response.ErrorCode);
                AddStatusLog("监控数据读取错误: " + errorDesc);
                return;
            }

            // 信息数据：处理错误响应
            if (response.IsError && response.Command == 0x0100)
            {
                string errorDesc = GetErrorDescription(response.ErrorCode);
                AddStatusLog("信息数据读取错误: " + errorDesc);
                return;
            }

            if (response.IsError)
            {
                return;
            }

            if (response.Command == 0x0000)
            {
                // A reply that parses without pack voltage or pack current is rejected as a whole,
                // so neither the display nor the records receive partial data.
                var snapshot = MonitorSnapshot.Parse(response.Data);
                // 检查解析是否成功（关键数据是否存在）
                if (string.IsNullOrEmpty(snapshot.PackVoltage) || string.IsNullOrEmpty(snapshot.PackCurrent))
                {
                    AddStatusLog("监控数据解析失败，跳过记录");
                    return;
                }
                
                // The display updates on every valid reply; only the recording below is throttled.
                MonitorData.Apply(snapshot);
                if (IsRecording)
                {
                    DateTime nowUtc = DateTime.UtcNow;
                    // Example with a 1000 ms interval: replies at 0, 600 and 1100 ms store rows at
                    // 0 and 1100, and the 600 ms reply is skipped. Right after StartRecording the
                    // gap from MinValue is huge, so the first reply is stored.
                    if ((nowUtc - _lastRecordUtc).TotalMilliseconds >= MonitorIntervalMs)
                    {
                        _lastRecordUtc = nowUtc;
                        int cellCount = snapshot.CellVoltageItems != null ? snapshot.CellVoltageItems.Count : 0;
                        int tempCount = snapshot.CellTempItems != null ? snapshot.CellTempItems.Count : 0;
                        // Column counts are raised before the row is built, so the new row and all
                        // older rows share the same width.
                        UpdateRecordColumnCounts(cellCount, tempCount);
                        // The row and its label use local time, while the throttle above uses UTC.
                        AddRecord(new MonitorRecord(DateTime.Now, snapshot, _maxCellCount, _maxTempCount));
                        LastRecordTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        ExportRecordsCommand.RaiseCanExecuteChanged();
                        ClearRecordsCommand.RaiseCanExecuteChanged();
                    }
                }
                return;
            }

            // Info replies are neither validated nor recorded; they only refresh InfoData.
            if (response.Command == 0x0100)
            {
                var info = InfoSnapshot.Parse(response.Data);
                InfoData.Apply(info);
            }
        }

        /// <summary>
        /// Maps a device error byte to a label. Unknown codes are formatted as two hex digits, so
        /// 0x2A gives "未知错误(0x2A)".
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
        /// Safe to call more than once. Flags are cleared through the properties so the commands
        /// re-evaluate, and the timer is disarmed before it is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            IsMonitoring = false;
            IsRecording = false;
            if (_monitorTimer != null)
            {
                _monitorTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _monitorTimer.Dispose();
            }
        }

        /// <summary>
        /// Starting monitoring or recording requires a connection; stopping requires only that the
        /// activity is running.
        /// </summary>
        private bool CanStartMonitoring()
        {
            return IsConnected && !IsMonitoring;
        }

        private bool CanStopMonitoring()
        {
            return IsMonitoring;
        }

        private bool CanStartRecording()
        {
            return IsConnected && !IsRecording;
        }

        private bool CanStopRecording()
        {
            return IsRecording;
        }

        /// <summary>
        /// Export and clear depend only on having rows, not on connection or recording state.
        /// </summary>
        private bool CanExportRecords()
        {
            return Records.Count > 0;
        }

        private bool CanClearRecords()
        {
            return Records.Count > 0;
        }

        /// <summary>
        /// 开始监控
        /// </summary>
        public void StartMonitoring()
        {
            // Does nothing, and logs nothing, while disconnected.
            if (!IsConnected)
            {
                return;
            }
            // IsMonitoring must be true first, because UpdateMonitorTimer returns early otherwise.
            IsMonitoring = true;
            UpdateMonitorTimer();
            AddLog(MainWindow.GetString("Log_StartMonitor"));
        }

        /// <summary>
        /// 停止监控
        /// </summary>
        public void StopMonitoring()
        {
            // Returns early when not monitoring, so a disconnect after a manual stop does not log
            // a second stop.
            if (!IsMonitoring)
            {
                return;
            }
            IsMonitoring = false;
            if (_monitorTimer != null)
            {
                // The timer is disarmed rather than disposed, so StartMonitoring can reuse it.
                _monitorTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            AddLog(MainWindow.GetString("Log_StopMonitor"));
        }

        private void UpdateMonitorTimer()
        {
            if (!IsMonitoring || _monitorTimer == null)
            {
                return;
            }
            // The first poll comes one interval after the start, not immediately.
            _monitorTimer.Change(MonitorIntervalMs, MonitorIntervalMs);
        }

        private void StartRecording()
        {
            IsRecording = true;
            // Reset so that the first valid reply after starting is stored at once.
            _lastRecordUtc = DateTime.MinValue;
            AddLog(MainWindow.GetString("Log_StartRecord"));
        }

        private void StopRecording()
        {
            // Rows already stored are kept for export.
            IsRecording = false;
            AddLog(MainWindow.GetString("Log_StopRecord"));
        }

        private void ClearRecords()
        {
            // Column maxima are not reset, so later exports keep the earlier width.
            Records.Clear();
            LastRecordTime = "--";
            ExportRecordsCommand.RaiseCanExecuteChanged();
            ClearRecordsCommand.RaiseCanExecuteChanged();
        }

        private void ExportRecords()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "CSV (*.csv)|*.csv";
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            dialog.FileName = "bms_records_" + timestamp + ".csv";

            // ShowDialog returns bool?; null or false counts as cancelled and nothing is written.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // 生产/研发模式下导出剩余容量和满电容量
            bool showCapacity = CurrentPermissionLevel >= PermissionLevel.Production;
            // The capacity setting at export time applies to every row, whatever the level was
            // when the row was recorded. These headers must stay in the same order as the fields
            // MonitorRecord.ToCsv writes.
            StringBuilder builder = new StringBuilder();
            List<string> headers = new List<string>
            {
                MainWindow.GetString("Header_Time"), MainWindow.GetString("Header_PackVoltage"), MainWindow.GetString("Header_PackCurrent"), MainWindow.GetString("Header_SOC"), MainWindow.GetString("Header_SOH")
            };
            // 生产/研发模式下添加容量相关字段
            if (showCapacity)
            {
                headers.Add(MainWindow.GetString("Header_RemainCapacity"));
                headers.Add(MainWindow.GetString("Header_FullCapacity"));
            }
            headers.Add(MainWindow.GetString("Header_DesignCapacity"));
            headers.Add(MainWindow.GetString("Header_CycleCount"));
            headers.Add(MainWindow.GetString("Header_SocCurrent"));
            headers.Add(MainWindow.GetString("Header_MosTemp"));
            headers.Add(MainWindow.GetString("Header_EnvTemp"));
            headers.Add(MainWindow.GetString("Header_MaxCellVoltage"));
            headers.Add(MainWindow.GetString("Header_MinCellVoltage"));
            // Per-cell headers are numbered from 1 up to the recorded maximum; with a maximum of
            // 16 cells the format string receives 1 through 16. EnsureCapacity has padded every
            // row to this width.
            for (int i = 0; i < _maxCellCount; i++)
            {
                headers.Add(string.Format(MainWindow.GetString("Header_CellVoltage"), (i + 1)));
            }
            for (int i = 0; i < _maxTempCount; i++)
            {
                headers.Add(string.Format(MainWindow.GetString("Header_CellTemp"), (i + 1)));
            }
            headers.Add(MainWindow.GetString("Header_Warning"));
            headers.Add(MainWindow.GetString("Header_Protection"));
            headers.Add(MainWindow.GetString("Header_Fault"));
            headers.Add(MainWindow.GetString("Header_Status"));
            headers.Add(MainWindow.GetString("Header_Function"));

            // Headers are joined with plain commas and no quoting.
            builder.AppendLine(string.Join(",", headers));

            for (int i = 0; i < Records.Count; i++)
            {
                MonitorRecord record = Records[i];
                builder.AppendLine(record.ToCsv(showCapacity));
            }

            // Encoding.UTF8 makes File.WriteAllText write a byte-order mark before the text.
            File.WriteAllText(dialog.FileName, builder.ToString(), Encoding.UTF8);
            AddStatusLog(MainWindow.GetString("Msg_ExportSuccess") + ": " + dialog.FileName);
            MessageBox.Show(MainWindow.GetString("Msg_ExportSuccess"), MainWindow.GetString("Btn_Export"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Counts only grow. Example: with maxima 16 and 4, a snapshot with 8 cells and 6
        /// temperatures leaves cells at 16 and raises temperatures to 6, pads every row, and raises
        /// RecordColumnsChanged(16, 6).
        /// </summary>
        private void UpdateRecordColumnCounts(int cellCount, int tempCount)
        {
            bool changed = false;
            if (cellCount > _maxCellCount)
            {
                _maxCellCount = cellCount;
                changed = true;
            }
            if (tempCount > _maxTempCount)
            {
                _maxTempCount = tempCount;
                changed = true;
            }
            if (changed)
            {
                foreach (MonitorRecord record in Records)
                {
                    record.EnsureCapacity(_maxCellCount, _maxTempCount);
                }
                if (RecordColumnsChanged != null)
                {
                    RecordColumnsChanged(_maxCellCount, _maxTempCount);
                }
            }
        }

        /// <summary>
        /// Each tick sends two reads, and ProcessResponse handles the replies by their command
        /// code.
        /// </summary>
        private void OnMonitorTick(object state)
        {
            if (_isDisposed)
            {
                return;
            }
            // Checked on every tick, because a callback may still run after monitoring stops or
            // the link drops.
            if (!IsMonitoring || !IsConnected)
            {
                return;
            }
            // 监控数据：地址 0x0000，数量 0xFF（255 字节）
            _client.SendRead(0x0000, 0x00FF);
            // 信息数据：地址 0x0100，数量 6f，对应版本/硬件/出厂信息
            _client.SendRead(0x0100, 0x006F);
        }

        /// <summary>
        /// Events are raised on the caller's thread, which may be the timer thread; with no handler
        /// attached, the text is dropped.
        /// </summary>
        private void AddLog(string text)
        {
            if (LogRequest != null)
            {
                LogRequest(text);
            }
        }

        private void AddStatusLog(string text)
        {
            if (StatusLogRequest != null)
            {
                StatusLogRequest(text);
            }
        }

        private void AddRecord(MonitorRecord record)
        {
            // 完整记录所有数据，不设置上限
            Records.Add(record);
        }

        /// <summary>
        /// 清除监控显示数据（保留记录文件）
        /// </summary>
        public void ClearMonitorData()
        {
            // Returns quietly when there is no WPF application or its dispatcher is shutting down.
            Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            // BeginInvoke queues the reset on the UI thread and returns before it runs. New
            // instances replace the old ones and each change is announced so bindings pick them
            // up; Records is left untouched.
            dispatcher.BeginInvoke(new Action(() =>
            {
                // 重置监控快照
                MonitorData = new MonitorSnapshot();
                OnPropertyChanged("MonitorData");

                // 重置系统信息
                InfoData = new InfoSnapshot();
                OnPropertyChanged("InfoData");
            }));
        }
    }
}
