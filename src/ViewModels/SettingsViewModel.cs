/*
 * Presents battery-management settings as editable rows, reads them from a BmsClient and writes
 * them back. Each row's metadata (command, byte length, value type, unit, required permission)
 * drives the layout, the parsing of device responses and the building of write payloads.
 * Whole-block reads and writes cover the 0x0900 and 0x0980 blocks, while per-item commands read or
 * write a single command's bytes. ProcessResponse sends each incoming response to the block
 * parsers or to per-item decoding. Four filtered collection views hide rows whose required
 * permission is above the current level, and are refreshed whenever that level changes.
 */
using app_pc.Properties;
using app_pc.Protocol;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace app_pc.ViewModels
{
    /// <summary>
    /// 设置页面的ViewModel
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Transport used for every SendRead and SendWrite; replies arrive through ProcessResponse
        /// rather than as return values.
        /// </summary>
        private readonly BmsClient _client;
        private bool _isConnected;
        private bool _isPermissionVerified;
        private PermissionLevel _currentPermissionLevel;
        /// <summary>
        /// Metadata lists, one per group, built once in the constructor; their order sets the row
        /// order in the UI, and their byte layouts must match the Parse and Build payload methods.
        /// </summary>
        private readonly List<SettingMeta> _settings0900Meta;
        private readonly List<SettingMeta> _settings0980Meta;
        private readonly List<SettingMeta> _settingsSystemMeta;
        /// <summary>
        /// One entry per command code. Where two rows share a command (0x0700 for the BLE name and
        /// MAC), only the first in list order is kept, so the name row's metadata stands for the
        /// whole record.
        /// </summary>
        private readonly Dictionary<ushort, SettingMeta> _settingsMetaByCommand;
        /// <summary>
        /// Lookup by resource key across all groups; building it throws if two metadata entries
        /// share a key, so keys must stay unique.
        /// </summary>
        private readonly Dictionary<string, SettingMeta> _settingsMetaByKey;
        /// <summary>
        /// Passed to ToDeviceScaled and FromDeviceScaled for the three capacity fields of the
        /// 0x0980 block, both when writing and when parsing.
        /// </summary>
        private const int SettingsCapacityScaleFactor = 1;

        public ObservableCollection<FieldItem> Settings0900Fields { get; private set; }
        /// <summary>
        /// Holds the 0x0900 rows at block offsets 0 to 16; GeneralSettingsFields holds offsets 17
        /// and above.
        /// </summary>
        public ObservableCollection<FieldItem> CalibrationSettingsFields { get; private set; }
        public ObservableCollection<FieldItem> GeneralSettingsFields { get; private set; }
        public ObservableCollection<FieldItem> Settings0980Fields { get; private set; }
        public ObservableCollection<FieldItem> SystemSettingsFields { get; private set; }

        /// <summary>
        /// Default views over the row collections, each filtered by FieldPermissionFilter; they are
        /// null until CreateCollectionViews runs at the end of the constructor.
        /// </summary>
        public ICollectionView CalibrationSettingsView { get; private set; }
        public ICollectionView GeneralSettingsView { get; private set; }
        public ICollectionView Settings0980View { get; private set; }
        public ICollectionView SystemSettingsView { get; private set; }

        /// <summary>
        /// Setting a new level also updates IsPermissionVerified and re-filters the views, so the
        /// UI shows or hides permission-gated rows at once.
        /// </summary>
        public PermissionLevel CurrentPermissionLevel
        {
            get { return _currentPermissionLevel; }
            set
            {
                if (_currentPermissionLevel != value)
                {
                    _currentPermissionLevel = value;
                    OnPropertyChanged(nameof(CurrentPermissionLevel));
                    // Any level above None counts as verified; this setter can also refresh the
                    // views, so a change may refresh them twice, which is harmless.
                    IsPermissionVerified = value > PermissionLevel.None;
                    UpdateFieldsVisibility();
                }
            }
        }

        /// <summary>
        /// Per-row commands: the bound FieldItem is passed as the parameter and mapped back to its
        /// metadata by resource key.
        /// </summary>
        public RelayCommand<FieldItem> ReadSettingItemCommand { get; private set; }
        public RelayCommand<FieldItem> WriteSettingItemCommand { get; private set; }

        public RelayCommand ReadSettingsCommand { get; private set; }
        public RelayCommand WriteSettingsCommand { get; private set; }

        /// <summary>
        /// Connection state gates every read and write, so each change re-queries CanExecute on all
        /// four commands.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                    ReadSettingsCommand.RaiseCanExecuteChanged();
                    WriteSettingsCommand.RaiseCanExecuteChanged();
                    // The per-item commands are checked for null, unlike the whole-block commands,
                    // which the setter uses directly.
                    if (ReadSettingItemCommand != null)
                    {
                        ReadSettingItemCommand.RaiseCanExecuteChanged();
                    }
                    if (WriteSettingItemCommand != null)
                    {
                        WriteSettingItemCommand.RaiseCanExecuteChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Gates writing only; reading needs just a connection. A change re-queries the write
        /// commands and re-filters the views.
        /// </summary>
        public bool IsPermissionVerified
        {
            get => _isPermissionVerified;
            set
            {
                if (_isPermissionVerified != value)
                {
                    _isPermissionVerified = value;
                    OnPropertyChanged(nameof(IsPermissionVerified));
                    WriteSettingsCommand.RaiseCanExecuteChanged();
                    if (WriteSettingItemCommand != null)
                    {
                        WriteSettingItemCommand.RaiseCanExecuteChanged();
                    }
                    UpdateFieldsVisibility();
                }
            }
        }

        /// <summary>
        /// Refresh makes each view run its Filter again over its items; views that do not yet exist
        /// are skipped.
        /// </summary>
        private void UpdateFieldsVisibility()
        {
            // 刷新 CollectionView，触发过滤器重新评估
            CalibrationSettingsView?.Refresh();
            GeneralSettingsView?.Refresh();
            Settings0980View?.Refresh();
            SystemSettingsView?.Refresh();
        }

        /// <summary>
        /// Order matters: collections exist before metadata is built, commands exist before any
        /// property setter can run, and views are created after the rows are added.
        /// </summary>
        public SettingsViewModel(BmsClient client)
        {
            _client = client;
            
            // 初始化字段列表
            Settings0900Fields = new ObservableCollection<FieldItem>();
            CalibrationSettingsFields = new ObservableCollection<FieldItem>();
            GeneralSettingsFields = new ObservableCollection<FieldItem>();
            Settings0980Fields = new ObservableCollection<FieldItem>();
            SystemSettingsFields = new ObservableCollection<FieldItem>();

            _settings0900Meta = BuildSettings0900Meta();
            _settings0980Meta = BuildSettings0980Meta();
            _settingsSystemMeta = BuildSettingsSystemMeta();
            // Used by ApplySettingItemResponse to map a reply's command code to the row it fills.
            _settingsMetaByCommand = _settings0900Meta.Concat(_settings0980Meta).Concat(_settingsSystemMeta)
                .GroupBy(item => item.Command)
                .ToDictionary(g => g.Key, g => g.First());
            // Used by the per-item commands and ReplaceFields to find a row's metadata;
            // ReplaceFields uses the indexer, so a missing key throws there.
            _settingsMetaByKey = _settings0900Meta.Concat(_settings0980Meta).Concat(_settingsSystemMeta)
                .ToDictionary(item => item.ResourceKey, item => item);


            ReadSettingItemCommand = new RelayCommand<FieldItem>(ReadSettingItem, CanReadSettingItem);
            WriteSettingItemCommand = new RelayCommand<FieldItem>(WriteSettingItem, CanWriteSettingItem);

            ReadSettingsCommand = new RelayCommand(ReadSettings, CanRead);
            WriteSettingsCommand = new RelayCommand(WriteSettings, CanWriteSettings);

            // Adds one empty row per metadata entry, so the page shows every field before any
            // device reply. The views are still null at this point, so the visibility refresh
            // inside it does nothing.
            InitializeSettingsFields();
            CreateCollectionViews();
        }
        
        /// <summary>
        /// 创建CollectionView并应用权限过滤
        /// </summary>
        private void CreateCollectionViews()
        {
            // GetDefaultView returns the view WPF shares for this collection, so the filter also
            // applies to any binding made directly to the collection.
            CalibrationSettingsView = CollectionViewSource.GetDefaultView(CalibrationSettingsFields);
            CalibrationSettingsView.Filter = FieldPermissionFilter;

            GeneralSettingsView = CollectionViewSource.GetDefaultView(GeneralSettingsFields);
            GeneralSettingsView.Filter = FieldPermissionFilter;

            Settings0980View = CollectionViewSource.GetDefaultView(Settings0980Fields);
            Settings0980View.Filter = FieldPermissionFilter;

            SystemSettingsView = CollectionViewSource.GetDefaultView(SystemSettingsFields);
            SystemSettingsView.Filter = FieldPermissionFilter;
        }

        /// <summary>
        /// 字段权限过滤器：只显示权限低于或等于当前权限的字段
        /// </summary>
        private bool FieldPermissionFilter(object item)
        {
            // Items that are not FieldItem are never hidden.
            if (!(item is FieldItem field))
                return true;

            // 如果字段不需要特殊权限，始终显示
            if (field.RequiredPermission == PermissionLevel.None)
                return true;

            // 只显示权限小于等于当前权限的字段，隐藏权限高于当前权限的字段
            return CurrentPermissionLevel >= field.RequiredPermission;
        }

        /// <summary>
        /// 更新语言本地化
        /// </summary>
        public void UpdateLanguage()
        {
            // Asks each row to refresh its displayed text after a language change; the rows
            // themselves keep their values.
            foreach (var field in CalibrationSettingsFields)
            {
                field.Refresh();
            }
            foreach (var field in GeneralSettingsFields)
            {
                field.Refresh();
            }
            foreach (var field in Settings0980Fields)
            {
                field.Refresh();
            }
            foreach (var field in SystemSettingsFields)
            {
                field.Refresh();
            }
        }

        /// <summary>
        /// 处理接收到的响应数据
        /// </summary>
        public bool ProcessResponse(BmsResponse response)
        {
            // Returns false for anything it does not handle, including error responses, so the
            // caller can tell whether the reply was used.
            if (response == null || response.IsError)
                return false;

            // Whole 0x0900 block, recognized by its length. A shorter reply on 0x0900 falls
            // through to per-item handling, because the pack-voltage row has the same command code
            // (0x0900 + 0) with a length of 4.
            if (response.Command == 0x0900 &&
                response.Data != null &&
                response.Data.Length >= 33)
            {
                var parsedFields = ParseSettings0900Fields(response.Data);
                var calib = new List<FieldItem>();
                var general = new List<FieldItem>();
                foreach (var item in parsedFields)
                {
                    // Parsed rows are new objects with only key, value and unit; the metadata
                    // gives their command offset, which decides their group.
                    var meta = _settings0900Meta.FirstOrDefault(m => m.ResourceKey == item.ResourceKey);
                    if (meta == null) continue;
                    // Offsets 0 to 16 go to calibration; for example Sett_TempCount (offset 16) is
                    // calibration and Sett_CanProtocol (offset 17) is general.
                    if (meta.Command >= 0x0900 && meta.Command <= 0x0900 + 16)
                        calib.Add(item);
                    else
                        general.Add(item);
                }
                // The existing row objects are discarded and replaced by the parsed ones, so
                // bindings see Clear followed by Adds.
                ReplaceFields(CalibrationSettingsFields, calib, editable: true);
                ReplaceFields(GeneralSettingsFields, general, editable: true);
                return true;
            }
            else if (response.Command == 0x0980 &&
                     response.Data != null &&
                     response.Data.Length >= 14)
            {
                // Same pattern as 0x0900: a reply of 14 or more bytes is the whole block, and a
                // shorter one on 0x0980 is read as the remaining-capacity row (0x0980 + 0, length
                // 4).
                var fields = ParseSettings0980Fields(response.Data);
                ReplaceFields(Settings0980Fields, fields, editable: true);
                return true;
            }
            else if (ApplySettingItemResponse(response.Command, response.Data))
            {
                // Any other command, or a block command with too little data, is decoded as a
                // single setting if its command code is known.
                return true;
            }

            return false;
        }
        
        #region Write Methods
        
        private bool CanRead()
        {
            return IsConnected;
        }

        /// <summary>
        /// At least one writable block must have rows. The system rows are excluded because
        /// WriteSettings does not write them; they are written only one row at a time.
        /// </summary>
        private bool CanWriteSettings()
        {
            return IsConnected &&
                   IsPermissionVerified &&
                   (CalibrationSettingsFields.Count > 0 || GeneralSettingsFields.Count > 0 || Settings0980Fields.Count > 0);
        }

        private bool CanReadSettingItem(FieldItem item)
        {
            return IsConnected;
        }

        /// <summary>
        /// The row parameter is not inspected, so every row is writable once connected and
        /// verified, whatever its own required permission.
        /// </summary>
        private bool CanWriteSettingItem(FieldItem item)
        {
            return IsConnected && IsPermissionVerified;
        }

        private void ReadSettings()
        {
            // Whole blocks are requested: 33 bytes for 0x0900 and 14 for 0x0980. ProcessResponse
            // parses them as blocks only at these lengths or more.
            _client.SendRead(0x0900, 33);
            _client.SendRead(0x0980, 14);
            // One read for each distinct system command, so 0x0700 is requested once with its full
            // 37-byte length, which fills both the name and MAC rows.
            foreach (var meta in _settingsSystemMeta.GroupBy(m => m.Command).Select(g => g.First()))
            {
                _client.SendRead(meta.Command, meta.Length);
            }
        }

        /// <summary>
        /// 发送写设置指令
        /// </summary>
        private void WriteSettings()
        {
            // 写设置0900
            if (CalibrationSettingsFields.Count > 0 || GeneralSettingsFields.Count > 0)
            {
                // The 0x0900 payload always covers both groups together, since the device block
                // spans offsets 0 to 32.
                var payload = BuildSettings0900Payload();
                _client.SendWrite(0x0900, payload);
            }

            // 写设置0980
            if (Settings0980Fields.Count > 0)
            {
                // Capacity values go through the same scale factor used when the block was parsed,
                // so an unedited value is written back unchanged.
                var payload = BuildSettings0980Payload();
                _client.SendWrite(0x0980, payload);
            }
        }

        #endregion


        #region Dynamic Settings Commands

        /// <summary>
        /// Sends a read for just this row's command and length; the reply is later routed through
        /// ProcessResponse to ApplySettingItemResponse.
        /// </summary>
        private void ReadSettingItem(FieldItem item)
        {
            if (item == null)
            {
                return;
            }

            if (!_settingsMetaByKey.TryGetValue(item.ResourceKey, out var meta))
            {
                return;
            }

            _client.SendRead(meta.Command, meta.Length);
        }

        /// <summary>
        /// Encodes one row's current text into a payload sized by its metadata and writes it to the
        /// row's own command. Rows whose key has no metadata are ignored.
        /// </summary>
        private void WriteSettingItem(FieldItem item)
        {
            if (item == null)
            {
                return;
            }

            if (!_settingsMetaByKey.TryGetValue(item.ResourceKey, out var meta))
            {
                return;
            }

            // Zero-filled, so bytes the value does not cover are sent as zero.
            byte[] payload = new byte[meta.Length];
            if (meta.ValueType == SettingValueType.UInt8)
            {
                // The row is wrapped in a one-element array so the key-based lookup helpers can
                // parse just this row's text.
                ByteUtils.WriteUInt8(payload, 0, FieldItemExtensions.GetFieldUInt8(new[] { item }, item.ResourceKey));
            }
            else if (meta.ValueType == SettingValueType.UInt16)
            {
                // Big-endian, matching the ReadUInt16BE used when decoding the same item.
                ByteUtils.WriteUInt16BE(payload, 0, FieldItemExtensions.GetFieldUInt16(new[] { item }, item.ResourceKey));
            }
            else if (meta.ValueType == SettingValueType.String)
            {
                // ASCII encoding; characters outside ASCII are replaced by the encoder's fallback
                // character before sending.
                byte[] rawValue = Encoding.ASCII.GetBytes(item.Value);
                if (meta.Command == 0x0700)
                {
                    // Name and MAC share one 37-byte 0x0700 record, with the name in bytes 0-19
                    // and the MAC in bytes 20-36. The half being edited is filled from this item;
                    // the other half keeps the other row's current text, so it is not erased.
                    byte[] combined = new byte[37];
                    if (item.ResourceKey == "Sett_BleName")
                    {
                        int len = Math.Min(rawValue.Length, 20);
                        Array.Copy(rawValue, 0, combined, 0, len);
                        // If the other row is absent or has no value, its half of the record is
                        // left as zeros.
                        byte[] macValue = Encoding.ASCII.GetBytes(FindSettingItem("Sett_BleMac")?.Value ?? string.Empty);
                        Array.Copy(macValue, 0, combined, 20, Math.Min(macValue.Length, 17));
                    }
                    else if (item.ResourceKey == "Sett_BleMac")
                    {
                        int len = Math.Min(rawValue.Length, 17);
                        Array.Copy(rawValue, 0, combined, 20, len);
                        byte[] nameValue = Encoding.ASCII.GetBytes(FindSettingItem("Sett_BleName")?.Value ?? string.Empty);
                        Array.Copy(nameValue, 0, combined, 0, Math.Min(nameValue.Length, 20));
                    }
                    payload = combined;
                }
                else
                {
                    // Longer text is cut to the field length and shorter text is padded with
                    // zeros; for a 30-byte serial, 12 characters give 12 bytes followed by 18
                    // zeros.
                    int len = Math.Min(rawValue.Length, meta.Length);
                    Array.Copy(rawValue, payload, len);
                }
            }
            else if (meta.ValueType == SettingValueType.Date)
            {
                // The row's text is ignored: the PC's local clock is written, so this command sets
                // the device clock to the current time.
                DateTime now = DateTime.Now;
                // Each part is packed as two BCD digits, with the year reduced to two digits; for
                // example minute 45 is sent as byte 0x45.
                payload[0] = ByteUtils.IntToBcd(now.Year % 100);
                payload[1] = ByteUtils.IntToBcd(now.Month);
                payload[2] = ByteUtils.IntToBcd(now.Day);
                payload[3] = ByteUtils.IntToBcd(now.Hour);
                payload[4] = ByteUtils.IntToBcd(now.Minute);
                payload[5] = ByteUtils.IntToBcd(now.Second);
            }
            else
            {
                // Any other value type falls back to a big-endian 32-bit value, scaled by the
                // metadata factor before writing.
                uint value = FieldItemExtensions.GetFieldUInt32(new[] { item }, item.ResourceKey);
                ByteUtils.WriteUInt32BE(payload, 0, ByteUtils.ToDeviceScaled(value, meta.ScaleFactor));
            }

            _client.SendWrite(meta.Command, payload);
        }

        /// <summary>
        /// The Command values are the block base plus each field's byte offset, so the offsets and
        /// lengths here must stay in step with BuildSettings0900Payload and
        /// ParseSettings0900Fields; the last field ends at byte 33.
        /// </summary>
        private List<SettingMeta> BuildSettings0900Meta()
        {
            return new List<SettingMeta>
            {
                new SettingMeta("Sett_PackVoltageCalib", "mV", 0x0900 + 0, 4, SettingValueType.UInt32, 1, PermissionLevel.None),
                new SettingMeta("Sett_PackChargeCurrentCalib", "mA", 0x0900 + 4, 4, SettingValueType.UInt32, 1, PermissionLevel.None),
                new SettingMeta("Sett_PackDischargeCurrentCalib", "mA", 0x0900 + 8, 4, SettingValueType.UInt32, 1, PermissionLevel.None),
                new SettingMeta("Sett_CurrentZeroCalib", "", 0x0900 + 12, 1, SettingValueType.UInt8, 1, PermissionLevel.None),
                new SettingMeta("Sett_McuRefCalib", "", 0x0900 + 13, 2, SettingValueType.UInt16, 1, PermissionLevel.None),
                new SettingMeta("Sett_CellCount", "", 0x0900 + 15, 1, SettingValueType.UInt8, 1, PermissionLevel.None),
                new SettingMeta("Sett_TempCount", "", 0x0900 + 16, 1, SettingValueType.UInt8, 1, PermissionLevel.None),
                new SettingMeta("Sett_CanProtocol", "", 0x0900 + 17, 1, SettingValueType.UInt8, 1, PermissionLevel.None),
                new SettingMeta("Sett_485Protocol", "", 0x0900 + 18, 1, SettingValueType.UInt8, 1, PermissionLevel.None),
                new SettingMeta("Sett_CurrentLimitStart", "A", 0x0900 + 19, 2, SettingValueType.UInt16, 1, PermissionLevel.None),
                new SettingMeta("Sett_HeatStartTemp", "0.1K", 0x0900 + 21, 2, SettingValueType.UInt16, 1, PermissionLevel.None),
                new SettingMeta("Sett_HeatStopTemp", "0.1K", 0x0900 + 23, 2, SettingValueType.UInt16, 1, PermissionLevel.None),
                new SettingMeta("Sett_SleepVoltage", "mV", 0x0900 + 25, 2, SettingValueType.UInt16, 1, PermissionLevel.None),
                new SettingMeta("Sett_SleepDelay", "min", 0x0900 + 27, 2, SettingValueType.UInt16, 1, PermissionLevel.None),
                new SettingMeta("Sett_StandbyDelay", "min", 0x0900 + 29, 2, SettingValueType.UInt16, 1, PermissionLevel.None),
                new SettingMeta("Sett_AntiTheftAngle", "", 0x0900 + 31, 2, SettingValueType.UInt16, 1, PermissionLevel.None)
            };
        }

        /// <summary>
        /// Offsets 0, 4, 8 and 12, 14 bytes in all; the remaining and full capacity rows are marked
        /// with the Bms permission level.
        /// </summary>
        private List<SettingMeta> BuildSettings0980Meta()
        {
            return new List<SettingMeta>
            {
                new SettingMeta("Sett_RemainingCapacity", "mAh", 0x0980 + 0, 4, SettingValueType.UInt32, 1, PermissionLevel.Bms),
                new SettingMeta("Sett_FullCapacity", "mAh", 0x0980 + 4, 4, SettingValueType.UInt32, 1, PermissionLevel.Bms),
                new SettingMeta("Sett_DesignCapacity", "mAh", 0x0980 + 8, 4, SettingValueType.UInt32, 1, PermissionLevel.None),
                new SettingMeta("Sett_CycleCount", "", 0x0980 + 12, 2, SettingValueType.UInt16, 1, PermissionLevel.None)
            };
        }

        /// <summary>
        /// 初始化设置字段
        /// </summary>
        private void InitializeSettingsFields()
        {
            // Empties every collection first, so all rows start from a known state.
            Settings0900Fields.Clear();
            CalibrationSettingsFields.Clear();
            GeneralSettingsFields.Clear();
            Settings0980Fields.Clear();
            SystemSettingsFields.Clear();

            for (int i = 0; i < _settings0900Meta.Count; i++)
            {
                var meta = _settings0900Meta[i];
                // Rows start with an empty value; they are not marked editable here, only once
                // device data fills them.
                var field = new FieldItem(meta.ResourceKey, string.Empty, meta.Unit);
                field.RequiredPermission = meta.RequiredPermission;
                // Same offset split into calibration and general rows as in ProcessResponse.
                if (meta.Command >= 0x0900 && meta.Command <= 0x0900 + 16)
                {
                    CalibrationSettingsFields.Add(field);
                }
                else
                {
                    GeneralSettingsFields.Add(field);
                }
            }

            for (int i = 0; i < _settings0980Meta.Count; i++)
            {
                var meta = _settings0980Meta[i];
                var field = new FieldItem(meta.ResourceKey, string.Empty, meta.Unit);
                field.RequiredPermission = meta.RequiredPermission;
                Settings0980Fields.Add(field);
            }

            for (int i = 0; i < _settingsSystemMeta.Count; i++)
            {
                var meta = _settingsSystemMeta[i];
                var field = new FieldItem(meta.ResourceKey, string.Empty, meta.Unit);
                field.RequiredPermission = meta.RequiredPermission;
                SystemSettingsFields.Add(field);
            }

            // 初始化后应用权限过滤
            UpdateFieldsVisibility();
        }

        /// <summary>
        /// Each of these settings has its own command rather than a block offset. The BLE name and
        /// MAC share command 0x0700 and its 37-byte record.
        /// </summary>
        private List<SettingMeta> BuildSettingsSystemMeta()
        {
            return new List<SettingMeta>
            {
                new SettingMeta("Sett_Date", "", 0x0600, 6, SettingValueType.Date, 1, PermissionLevel.None),
                new SettingMeta("Sett_PackSn", "", 0x0400, 30, SettingValueType.String, 1, PermissionLevel.None),
                new SettingMeta("Sett_BmsSn", "", 0x0500, 30, SettingValueType.String, 1, PermissionLevel.None),
                new SettingMeta("Sett_BleName", "", 0x0700, 37, SettingValueType.String, 1, PermissionLevel.None),
                new SettingMeta("Sett_BleMac", "", 0x0700, 37, SettingValueType.String, 1, PermissionLevel.None)
            };
        }

        /// <summary>
        /// Decodes a single-setting reply into the row that its command maps to, and returns false
        /// if the command, length or row does not match.
        /// </summary>
        private bool ApplySettingItemResponse(ushort command, byte[] data)
        {
            // For 0x0700 this yields the BLE name metadata, since it is first in list order; the
            // MAC is handled inside the String branch.
            if (!_settingsMetaByCommand.TryGetValue(command, out var meta))
            {
                return false;
            }

            // Replies shorter than the metadata length are rejected, so the fixed-offset reads
            // below stay within the array.
            if (data == null || data.Length < meta.Length)
            {
                return false;
            }

            // The row is looked up again by key because block replies may have replaced the
            // original row objects.
            var item = FindSettingItem(meta.ResourceKey);
            if (item == null)
            {
                return false;
            }
            // A row filled from the device can be edited, as after a block read.
            item.IsEditable = true;

            // UInt8 reads only the first byte; any extra bytes are ignored.
            if (meta.ValueType == SettingValueType.UInt8)
            {
                item.Value = data[0].ToString(CultureInfo.InvariantCulture);
                return true;
            }

            if (meta.ValueType == SettingValueType.UInt16)
            {
                item.Value = ByteUtils.ReadUInt16BE(data, 0).ToString(CultureInfo.InvariantCulture);
                return true;
            }

            if (meta.ValueType == SettingValueType.String)
            {
                if (command == 0x0700)
                {
                    // The name is the first 20 bytes with trailing NUL padding removed.
                    string nameText = Encoding.ASCII.GetString(data, 0, Math.Min(20, data.Length)).TrimEnd('\0');
                    var nameItem = FindSettingItem("Sett_BleName");
                    if (nameItem != null) nameItem.Value = nameText;
                    
                    // Always true here, since the length check against the 37-byte metadata has
                    // already passed; the MAC is bytes 20 to 36.
                    if (data.Length >= 37)
                    {
                        string macText = Encoding.ASCII.GetString(data, 20, 17).TrimEnd('\0');
                        var macItem = FindSettingItem("Sett_BleMac");
                        if (macItem != null) macItem.Value = macText;
                        if (macItem != null) macItem.IsEditable = true;
                    }
                }
                else
                {
                    // The whole reply is decoded, not just meta.Length bytes, and only trailing
                    // NULs are trimmed.
                    item.Value = Encoding.ASCII.GetString(data).TrimEnd('\0');
                }
                return true;
            }

            if (meta.ValueType == SettingValueType.Date)
            {
                // Six BCD bytes in the order written by WriteSettingItem, with the year taken as
                // two digits in the 2000s.
                int year = 2000 + ByteUtils.BcdToInt(data[0]);
                int month = ByteUtils.BcdToInt(data[1]);
                int day = ByteUtils.BcdToInt(data[2]);
                int hour = ByteUtils.BcdToInt(data[3]);
                int minute = ByteUtils.BcdToInt(data[4]);
                int second = ByteUtils.BcdToInt(data[5]);
                try
                {
                    // The DateTime constructor throws on out-of-range parts (for example a decoded
                    // month of 13), and the catch then shows a placeholder in place of the date.
                    var date = new DateTime(year, month, day, hour, minute, second);
                    item.Value = date.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch
                {
                    item.Value = "Invalid Date";
                }
                return true;
            }

            // Fallback for UInt32 values: a big-endian read, then unscaled by the metadata factor.
            uint raw = ByteUtils.ReadUInt32BE(data, 0);
            item.Value = ByteUtils.FromDeviceScaled(raw, meta.ScaleFactor).ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Searches the groups in a fixed order and returns the first row with the key, or null if
        /// none has it.
        /// </summary>
        private FieldItem FindSettingItem(string key)
        {
            var item = CalibrationSettingsFields.FirstOrDefault(f => f.ResourceKey == key);
            if (item != null) return item;
            item = GeneralSettingsFields.FirstOrDefault(f => f.ResourceKey == key);
            if (item != null) return item;
            item = Settings0980Fields.FirstOrDefault(f => f.ResourceKey == key);
            if (item != null) return item;
            return SystemSettingsFields.FirstOrDefault(f => f.ResourceKey == key);
        }

        /// <summary>
        /// 构建写设置0900的payload
        /// </summary>
        private byte[] BuildSettings0900Payload()
        {
            // Both 0x0900 groups are searched together, since the block's fields are split across
            // them.
            uint GetUInt32(string key) => FieldItemExtensions.GetFieldUInt32(CalibrationSettingsFields.Concat(GeneralSettingsFields), key);
            byte GetUInt8(string key) => FieldItemExtensions.GetFieldUInt8(CalibrationSettingsFields.Concat(GeneralSettingsFields), key);
            ushort GetUInt16(string key) => FieldItemExtensions.GetFieldUInt16(CalibrationSettingsFields.Concat(GeneralSettingsFields), key);

            // 0x21 is 33 bytes: three 4-byte values, one byte, one 2-byte value, four single bytes
            // and seven 2-byte values (12 + 1 + 2 + 4 + 14).
            var payload = new byte[0x21];
            int offset = 0;
            // Each write advances offset by its size, so this call order is the block layout and
            // must match the 0x0900 metadata offsets.
            ByteUtils.WriteUInt32(payload, ref offset, GetUInt32("Sett_PackVoltageCalib"));
            ByteUtils.WriteUInt32(payload, ref offset, GetUInt32("Sett_PackChargeCurrentCalib"));
            ByteUtils.WriteUInt32(payload, ref offset, GetUInt32("Sett_PackDischargeCurrentCalib"));
            ByteUtils.WriteUInt8(payload, ref offset, GetUInt8("Sett_CurrentZeroCalib"));
            ByteUtils.WriteUInt16(payload, ref offset, GetUInt16("Sett_McuRefCalib"));
            ByteUtils.WriteUInt8(payload, ref offset, GetUInt8("Sett_CellCount"));
            ByteUtils.WriteUInt8(payload, ref offset, GetUInt8("Sett_TempCount"));
            ByteUtils.WriteUInt8(payload, ref offset, GetUInt8("Sett_CanProtocol"));
            ByteUtils.WriteUInt8(payload, ref offset, GetUInt8("Sett_485Protocol"));
            ByteUtils.WriteUInt16(payload, ref offset, GetUInt16("Sett_CurrentLimitStart"));
            ByteUtils.WriteUInt16(payload, ref offset, GetUInt16("Sett_HeatStartTemp"));
            ByteUtils.WriteUInt16(payload, ref offset, GetUInt16("Sett_HeatStopTemp"));
            ByteUtils.WriteUInt16(payload, ref offset, GetUInt16("Sett_SleepVoltage"));
            ByteUtils.WriteUInt16(payload, ref offset, GetUInt16("Sett_SleepDelay"));
            ByteUtils.WriteUInt16(payload, ref offset, GetUInt16("Sett_StandbyDelay"));
            ByteUtils.WriteUInt16(payload, ref offset, GetUInt16("Sett_AntiTheftAngle"));

            return payload;
        }

        /// <summary>
        /// 构建写设置0980的payload
        /// </summary>
        private byte[] BuildSettings0980Payload()
        {
            // 0x0E is 14 bytes: three 4-byte capacities followed by the 2-byte cycle count.
            var payload = new byte[0x0E];
            int offset = 0;
            ByteUtils.WriteUInt32(payload, ref offset, ByteUtils.ToDeviceScaled(FieldItemExtensions.GetFieldUInt32(Settings0980Fields, "Sett_RemainingCapacity"), scaleFactor: SettingsCapacityScaleFactor));
            ByteUtils.WriteUInt32(payload, ref offset, ByteUtils.ToDeviceScaled(FieldItemExtensions.GetFieldUInt32(Settings0980Fields, "Sett_FullCapacity"), scaleFactor: SettingsCapacityScaleFactor));
            ByteUtils.WriteUInt32(payload, ref offset, ByteUtils.ToDeviceScaled(FieldItemExtensions.GetFieldUInt32(Settings0980Fields, "Sett_DesignCapacity"), scaleFactor: SettingsCapacityScaleFactor));
            ByteUtils.WriteUInt16(payload, ref offset, FieldItemExtensions.GetFieldUInt16(Settings0980Fields, "Sett_CycleCount"));
            return payload;
        }

        /// <summary>
        /// 解析设置0900的响应
        /// </summary>
        private static List<FieldItem> ParseSettings0900Fields(byte[] data)
        {
            // Reads fields in block order with a moving offset; the caller checks for at least 33
            // bytes, so every read stays in range.
            var list = new List<FieldItem>();
            if (data == null) return list;
            
            // Keys and units here must match the 0x0900 metadata, since ReplaceFields looks each
            // key up with an indexer that throws on a miss.
            int offset = 0;
            // PackVoltageCalib (4 bytes)
            list.Add(new FieldItem("Sett_PackVoltageCalib", ByteUtils.ReadUInt32(data, ref offset).ToString(CultureInfo.InvariantCulture), "mV"));
            // PackChargeCurrentCalib (4 bytes)
            list.Add(new FieldItem("Sett_PackChargeCurrentCalib", ByteUtils.ReadUInt32(data, ref offset).ToString(CultureInfo.InvariantCulture), "mA"));
            // PackDischargeCurrentCalib (4 bytes)
            list.Add(new FieldItem("Sett_PackDischargeCurrentCalib", ByteUtils.ReadUInt32(data, ref offset).ToString(CultureInfo.InvariantCulture), "mA"));
            // CurrentZeroCalib (1 byte)
            list.Add(new FieldItem("Sett_CurrentZeroCalib", ByteUtils.ReadByte(data, ref offset).ToString(CultureInfo.InvariantCulture), ""));
            // MCU_RefCalib (2 bytes)
            list.Add(new FieldItem("Sett_McuRefCalib", ByteUtils.ReadUInt16(data, ref offset).ToString(CultureInfo.InvariantCulture), ""));
            // CellCount (1 byte)
            list.Add(new FieldItem("Sett_CellCount", ByteUtils.ReadByte(data, ref offset).ToString(CultureInfo.InvariantCulture), ""));
            // TempCount (1 byte)
            list.Add(new FieldItem("Sett_TempCount", ByteUtils.ReadByte(data, ref offset).ToString(CultureInfo.InvariantCulture), ""));
            // CAN_Protocol (1 byte)
            list.Add(new FieldItem("Sett_CanProtocol", ByteUtils.ReadByte(data, ref offset).ToString(CultureInfo.InvariantCulture), ""));
            // RS485_Protocol (1 byte)
            list.Add(new FieldItem("Sett_485Protocol", ByteUtils.ReadByte(data, ref offset).ToString(CultureInfo.InvariantCulture), ""));
            // CurrentLimitStart (2 bytes)
            list.Add(new FieldItem("Sett_CurrentLimitStart", ByteUtils.ReadUInt16(data, ref offset).ToString(CultureInfo.InvariantCulture), "A"));
            // HeatStartTemp (2 bytes)
            list.Add(new FieldItem("Sett_HeatStartTemp", ByteUtils.ReadUInt16(data, ref offset).ToString(CultureInfo.InvariantCulture), "0.1K"));
            // HeatStopTemp (2 bytes)
            list.Add(new FieldItem("Sett_HeatStopTemp", ByteUtils.ReadUInt16(data, ref offset).ToString(CultureInfo.InvariantCulture), "0.1K"));
            // TurnOffVoltage (2 bytes)
            list.Add(new FieldItem("Sett_SleepVoltage", ByteUtils.ReadUInt16(data, ref offset).ToString(CultureInfo.InvariantCulture), "mV"));
            // TurnOffDelay (2 bytes)
            list.Add(new FieldItem("Sett_SleepDelay", ByteUtils.ReadUInt16(data, ref offset).ToString(CultureInfo.InvariantCulture), "min"));
            // TurnBackDelay (2 bytes)
            list.Add(new FieldItem("Sett_StandbyDelay", ByteUtils.ReadUInt16(data, ref offset).ToString(CultureInfo.InvariantCulture), "min"));
            // AntiTheft (2 bytes)
            list.Add(new FieldItem("Sett_AntiTheftAngle", ByteUtils.ReadUInt16(data, ref offset).ToString(CultureInfo.InvariantCulture), ""));

            return list;
        }

        /// <summary>
        /// 解析设置0980的响应
        /// </summary>
        private static List<FieldItem> ParseSettings0980Fields(byte[] data)
        {
            // Needs at least 14 bytes, which ProcessResponse checks before calling.
            var list = new List<FieldItem>();
            if (data == null) return list;
            
            int offset = 0;
            // Capacities are unscaled with the same factor BuildSettings0980Payload applies, so a
            // read followed by a write round-trips unchanged.
            list.Add(new FieldItem("Sett_RemainingCapacity", ByteUtils.FromDeviceScaled(ByteUtils.ReadUInt32(data, ref offset), scaleFactor: SettingsCapacityScaleFactor).ToString(CultureInfo.InvariantCulture), "mAh"));
            list.Add(new FieldItem("Sett_FullCapacity", ByteUtils.FromDeviceScaled(ByteUtils.ReadUInt32(data, ref offset), scaleFactor: SettingsCapacityScaleFactor).ToString(CultureInfo.InvariantCulture), "mAh"));
            list.Add(new FieldItem("Sett_DesignCapacity", ByteUtils.FromDeviceScaled(ByteUtils.ReadUInt32(data, ref offset), scaleFactor: SettingsCapacityScaleFactor).ToString(CultureInfo.InvariantCulture), "mAh"));
            list.Add(new FieldItem("Sett_CycleCount", ByteUtils.ReadUInt16(data, ref offset).ToString(CultureInfo.InvariantCulture), ""));

            return list;
        }

        /// <summary>
        /// Fills a collection with freshly parsed rows, marking them editable and copying each
        /// row's required permission from its metadata.
        /// </summary>
        private void ReplaceFields(ObservableCollection<FieldItem> target, List<FieldItem> items, bool editable)
        {
            // Clearing and adding raise collection change events, which the filtered views handle
            // on their own.
            target.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                items[i].IsEditable = editable;
                // Parsed rows are built without a permission level, so the permission filter only
                // works after this copy from metadata.
                items[i].RequiredPermission = _settingsMetaByKey[items[i].ResourceKey].RequiredPermission;
                target.Add(items[i]);
            }
        }
        #endregion
    }
}
