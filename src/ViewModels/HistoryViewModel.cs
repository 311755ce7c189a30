/*
 * Backs the history page. The read command sends a single 0x0200 read, and the reply bytes passed
 * to ProcessResponse are split into records appended to Records. Before each record is added,
 * RecordColumnsChanged reports its cell and temperature counts. The record is then built with the
 * counts UpdateRecordColumnCounts last stored, so a handler that calls it synchronously makes the
 * new record use its own counts. Reading is allowed only while connected with verified permission.
 */
using System;
using System.Collections.ObjectModel;
using app_pc.Protocol;

namespace app_pc.ViewModels
{
    /// <summary>
    /// 历史记录页面的ViewModel
    /// </summary>
    public class HistoryViewModel : ViewModelBase
    {
        private readonly BmsClient _client;
        private bool _isConnected;
        private bool _isPermissionVerified;
        private int _cellCount;
        private int _tempCount;

        /// <summary>
        /// 每条记录解析后、加入列表前触发，参数为该记录的电芯数与温度数
        /// </summary>
        public event Action<int, int> RecordColumnsChanged;

        public ObservableCollection<HistoryRecord> Records { get; private set; }
        public RelayCommand ReadHistoryCommand { get; private set; }

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                OnPropertyChanged();
                // Re-evaluates whether the read command is enabled.
                ReadHistoryCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsPermissionVerified
        {
            get { return _isPermissionVerified; }
            set
            {
                _isPermissionVerified = value;
                OnPropertyChanged();
                ReadHistoryCommand.RaiseCanExecuteChanged();
            }
        }

        public HistoryViewModel(BmsClient client)
        {
            _client = client;
            Records = new ObservableCollection<HistoryRecord>();
            ReadHistoryCommand = new RelayCommand(ReadHistory, () => IsConnected && IsPermissionVerified);
        }

        private void ReadHistory()
        {
            // Asks for length 0x00FF from command 0x0200; the reply arrives through BmsClient
            // events, not as a return value.
            _client.SendRead(0x0200, 0x00FF);
        }

        /// <summary>
        /// 0x0200 应答：记录首尾相接，每条为编号(2) + BCD 时间(6: yy MM dd HH mm ss) + 一个 0x0000 布局的监控数据包。
        /// 剩余不足 8 字节或数据包解析失败时停止。
        /// </summary>
        public void ProcessResponse(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            int index = 0;
            // The loop needs at least the number and time bytes; MonitorSnapshot.Parse consumes
            // the rest of each record.
            while (data.Length - index >= 8)
            {
                int number = ByteUtils.ReadUInt16(data, ref index);
                DateTime time = ReadBcdTime(data, ref index);
                MonitorSnapshot snapshot = MonitorSnapshot.Parse(data, ref index);
                // An empty PackVoltage counts as a failed parse and ends the loop; records added
                // earlier stay in Records.
                if (string.IsNullOrEmpty(snapshot.PackVoltage))
                {
                    break;
                }

                // Raised before the record is built, so a synchronous handler can update
                // _cellCount and _tempCount first.
                RecordColumnsChanged?.Invoke(snapshot.CellVoltageItems.Count, snapshot.CellTempItems.Count);
                Records.Add(new HistoryRecord(number, time, snapshot, _cellCount, _tempCount));
            }
        }

        /// <summary>
        /// 保存列数并把已有记录补齐到该列数
        /// </summary>
        public void UpdateRecordColumnCounts(int cellCount, int tempCount)
        {
            _cellCount = cellCount;
            _tempCount = tempCount;
            // Older records are widened to the new counts, and records added later use the stored
            // counts.
            foreach (HistoryRecord record in Records)
            {
                record.EnsureCapacity(cellCount, tempCount);
            }
        }

        /// <summary>
        /// 与 0x0600 日期项相同的 BCD 时间，年份为 20yy；不可能的日期返回 DateTime.MinValue
        /// </summary>
        private static DateTime ReadBcdTime(byte[] data, ref int index)
        {
            int[] parts = new int[6];
            for (int i = 0; i < parts.Length; i++)
            {
                // Each byte is decoded on its own, so 0x59 in the minutes slot gives 59.
                parts[i] = ByteUtils.BcdToInt(ByteUtils.ReadByte(data, ref index));
            }
            try
            {
                return new DateTime(2000 + parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]);
            }
            catch (ArgumentOutOfRangeException)
            {
                // A month of 0 or 13, or a day past the end of the month, throws and ends up here.
                return DateTime.MinValue;
            }
        }
    }
}
