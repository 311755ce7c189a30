/*
 * Holds the device's protection parameter block as a list of named, editable rows, and reads it
 * from and writes it to a BmsClient. A read asks for 117 bytes. When ProcessResponse receives the
 * reply, it decodes the bytes in a fixed order into FieldItem rows, keeps the leading version byte
 * and replaces the bound collection. A write encodes the rows back in the same order, with that
 * version byte first, and sends them; a successful write completion then triggers a fresh read.
 * Connection and permission flags gate the read, write and restore commands, a filter text narrows
 * the visible rows, and the rows can be exported to CSV.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Data;
using Microsoft.Win32;
using app_pc.Protocol;

namespace app_pc.ViewModels
{
    /// <summary>
    /// Changes arrive through the bound commands, the settable properties and the public methods
    /// ProcessResponse, OnRequestCompleted and UpdateLanguage; the class starts no background work
    /// of its own.
    /// </summary>
    public class ProtectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Client for all protocol traffic (plain reads, direct writes and queued addressed
        /// writes); it is set once in the constructor and never replaced.
        /// </summary>
        private readonly BmsClient _client;

        /// <summary>
        /// ProcessResponse clears and refills this collection on each accepted response, so any
        /// edits in the previous rows that were not written are discarded.
        /// </summary>
        public ObservableCollection<FieldItem> Fields { get; private set; }
        /// <summary>
        /// Default collection view over Fields; the filter is attached once in the constructor and
        /// re-evaluated whenever FilterText changes or new rows arrive.
        /// </summary>
        public ICollectionView FieldsView { get; private set; }

        // Commands
        public RelayCommand ReadCommand { get; private set; }
        /// <summary>
        /// Enabled only when both IsConnected and IsPermissionVerified are true; its action also
        /// does nothing while Fields is empty.
        /// </summary>
        public RelayCommand WriteCommand { get; private set; }
        /// <summary>
        /// Enabled once at least one row exists; its enabled state is re-raised only from
        /// ProcessResponse.
        /// </summary>
        public RelayCommand ExportCommand { get; private set; }
        /// <summary>
        /// Shares CanWrite with WriteCommand, so restoring defaults needs the same connection and
        /// permission as writing.
        /// </summary>
        public RelayCommand RestoreDefaultCommand { get; private set; }

        // Protection Filter text
        private string _protectionFilterText;
        /// <summary>
        /// Assigning the same string does nothing; a different value raises the change and
        /// re-filters the view at once.
        /// </summary>
        public string FilterText
        {
            get { return _protectionFilterText; }
            set
            {
                if (_protectionFilterText != value)
                {
                    _protectionFilterText = value;
                    OnPropertyChanged("FilterText");
                    // Refresh re-runs FilterFields on every row; without it the view would keep
                    // showing the previous filter result.
                    FieldsView.Refresh();
                }
            }
        }

        /// <summary>
        /// Version byte copied from offset 0 of the last accepted response and written back as the
        /// first payload byte; it stays 0 until a response has been parsed.
        /// </summary>
        private byte _protectionVer;

        private bool _isConnected;
        /// <summary>
        /// A change re-queries ReadCommand, WriteCommand and RestoreDefaultCommand so the buttons
        /// update immediately; ExportCommand does not depend on this flag.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged("IsConnected");
                    ReadCommand.RaiseCanExecuteChanged();
                    WriteCommand.RaiseCanExecuteChanged();
                    RestoreDefaultCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool _isPermissionVerified;
        /// <summary>
        /// Second gate for writing: WriteCommand and RestoreDefaultCommand need it together with
        /// IsConnected, while ReadCommand needs only IsConnected.
        /// </summary>
        public bool IsPermissionVerified
        {
            get { return _isPermissionVerified; }
            set
            {
                if (_isPermissionVerified != value)
                {
                    _isPermissionVerified = value;
                    OnPropertyChanged("IsPermissionVerified");
                    WriteCommand.RaiseCanExecuteChanged();
                    RestoreDefaultCommand.RaiseCanExecuteChanged();
                }
            }
        }

        // Write Address textbox
        private string _addressText = "0000";
        /// <summary>
        /// Hex text naming the target address of a write. When ByteUtils.TryParseHex accepts it,
        /// the write is queued to that address; otherwise WriteProtection falls back to an
        /// unaddressed SendWrite.
        /// </summary>
        public string AddressText
        {
            get { return _addressText; }
            // Raises the change unconditionally and re-queries no command, because no CanExecute
            // predicate reads the address.
            set { _addressText = value; OnPropertyChanged("AddressText"); }
        }

        /// <summary>
        /// The commands must exist before IsConnected or IsPermissionVerified is set, because those
        /// setters call RaiseCanExecuteChanged on them without a null check.
        /// </summary>
        public ProtectionViewModel(BmsClient client)
        {
            _client = client;
            Fields = new ObservableCollection<FieldItem>();
            // GetDefaultView returns the view shared for this collection, so every control bound
            // to Fields sees the same filter.
            FieldsView = CollectionViewSource.GetDefaultView(Fields);
            FieldsView.Filter = FilterFields;

            ReadCommand = new RelayCommand(ReadProtection, CanRead);
            WriteCommand = new RelayCommand(WriteProtection, CanWrite);
            ExportCommand = new RelayCommand(ExportProtection, CanExport);
            RestoreDefaultCommand = new RelayCommand(RestoreDefault, CanWrite);
        }

        /// <summary>
        /// A row passes when the trimmed filter occurs, ignoring case, in its Name, Value or Unit.
        /// For example, " mv " becomes "mv" and matches every row whose unit is "mV". Empty or
        /// whitespace-only text lets all rows through, and objects that are not a FieldItem are
        /// hidden.
        /// </summary>
        private bool FilterFields(object obj)
        {
            if (string.IsNullOrWhiteSpace(_protectionFilterText)) return true;
            FieldItem f = obj as FieldItem;
            if (f == null) return false;
            string filter = _protectionFilterText.Trim();
            return (f.Name != null && f.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (f.Value != null && f.Value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (f.Unit != null && f.Unit.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// These predicates read the current flags and row count; the property setters and
        /// ProcessResponse call RaiseCanExecuteChanged when those inputs change.
        /// </summary>
        private bool CanRead() { return IsConnected; }
        private bool CanWrite() { return IsConnected && IsPermissionVerified; }
        private bool CanExport() { return Fields.Count > 0; }

        /// <summary>
        /// Only sends the request and changes no rows; the rows are replaced when ProcessResponse
        /// is given the reply data.
        /// </summary>
        private void ReadProtection()
        {
            ushort len = GetProtectionLength();
            _client.SendRead((ushort)BmsCommand.Protection, len);
        }

        /// <summary>
        /// One fixed block size serves as the read length, the minimum accepted response and the
        /// payload buffer. It equals the layout: 1 version byte, 40 bytes of voltage settings, 18
        /// of current, 21 two-byte temperatures (42) and 16 bytes for the rest, so 1+40+18+42+16 =
        /// 117.
        /// </summary>
        private ushort GetProtectionLength()
        {
            return 117;
        }

        /// <summary>
        /// Builds the payload from the current rows, then picks the transport from AddressText.
        /// Returns at once when Fields is empty, since no response has filled the rows yet.
        /// </summary>
        private void WriteProtection()
        {
            if (Fields.Count == 0) return;
            try
            {
                byte[] payload = BuildProtectionPayload();
                ushort addr;
                if (ByteUtils.TryParseHex(AddressText, out addr))
                {
                    // A parsable address sends the payload through QueueWrite with the arguments
                    // shown; text that fails to parse takes the SendWrite branch with no address.
                    _client.QueueWrite(addr, (ushort)BmsCommand.Protection, payload, 1500, 0, null);
                }
                else
                {
                    _client.SendWrite((ushort)BmsCommand.Protection, payload);
                }
            }
            catch (Exception ex)
            {
                // Any exception from building or sending is caught and shown with its message; if
                // building fails, nothing is sent.
                MessageBox.Show("构建保护参数失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Exports every row of Fields in collection order, including rows hidden by the filter, as
        /// Name,Value,Unit lines under a header, encoded as UTF-8. Cancelling the dialog writes
        /// nothing.
        /// </summary>
        private void ExportProtection()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "CSV (*.csv)|*.csv";
            sfd.FileName = "bms_protection.csv";
            if (sfd.ShowDialog() == true)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Name,Value,Unit");
                for (int i = 0; i < Fields.Count; i++)
                {
                    FieldItem f = Fields[i];
                    sb.AppendLine(string.Join(",", new string[] { f.Name, f.Value, f.Unit }));
                }
                // WriteAllText replaces any existing file of that name; an I/O exception thrown
                // here is not caught in this method.
                File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("导出成功！", "导出", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Sends the Recover command with the single byte shown, directly rather than queued; this
        /// method neither changes nor re-reads the displayed rows.
        /// </summary>
        private void RestoreDefault()
        {
            _client.SendWrite((ushort)BmsCommand.Recover, new byte[] { 0x77 });
        }

        /// <summary>
        /// Ignores null data or data shorter than 117 bytes and leaves the current rows untouched;
        /// longer data is accepted, and the parser ignores bytes past offset 116. On success it
        /// stores the version byte, swaps in new editable rows and re-queries the Export and Write
        /// commands.
        /// </summary>
        public void ProcessResponse(byte[] data)
        {
            if (data == null || data.Length < GetProtectionLength()) return;
            
            byte ver;
            List<FieldItem> list = ParseProtectionFields(data, out ver);
            _protectionVer = ver;
            
            // Passing true marks every new row editable; the previous FieldItem objects are
            // dropped, not updated.
            ReplaceFields(Fields, list, true);
            
            if (FieldsView != null) FieldsView.Refresh();
            ExportCommand.RaiseCanExecuteChanged();
            WriteCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// After a successful protection write, reads the block back so the rows show what the
        /// device now holds. Failed writes, reads and other commands are ignored.
        /// </summary>
        public void OnRequestCompleted(BmsRequestResult result)
        {
            if (result.Request.Command == (ushort)BmsCommand.Protection &&
                result.Request.IsWrite &&
                result.State == BmsRequestState.Success)
            {
                ReadProtection();
            }
        }

        /// <summary>
        /// Calls Refresh on each existing row without contacting the device or changing values.
        /// Rows that ProcessResponse creates later are new objects and are not affected by this
        /// call.
        /// </summary>
        public void UpdateLanguage()
        {
            foreach (var field in Fields)
            {
                field.Refresh();
            }
        }

        /// <summary>
        /// Decodes strictly by position: idx starts at 0, and each ReadByte, ReadUInt16, ReadInt16
        /// or ReadUInt32 advances it by 1, 2, 2 or 4. The version byte is at offset 0 and the pack
        /// over-voltage alarm at offsets 1-4; temperatures begin at 59, the last group at 101, and
        /// decoding ends at 117. Order, widths and key strings must match BuildProtectionPayload
        /// exactly.
        /// </summary>
        private List<FieldItem> ParseProtectionFields(byte[] data, out byte ver)
        {
            List<FieldItem> list = new List<FieldItem>();
            // ver is assigned before the null check because an out parameter must be set on every
            // return path.
            ver = 0;
            if (data == null) return list;

            int idx = 0;
            ver = ByteUtils.ReadByte(data, ref idx);

            // Pack Voltage
            list.Add(new FieldItem("ProtParam_PackOverVoltageAlarm", ByteUtils.ReadUInt32(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_PackOverVoltageProtect", ByteUtils.ReadUInt32(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_PackOverVoltageRelease", ByteUtils.ReadUInt32(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            // Delay bytes are shown raw with a 0.1S label and are not scaled, so a stored 30
            // appears as "30" with unit "0.1S".
            list.Add(new FieldItem("ProtParam_PackOverVoltageDelay", ByteUtils.ReadByte(data, ref idx).ToString(CultureInfo.InvariantCulture), "0.1S"));
            list.Add(new FieldItem("ProtParam_CellOverVoltageAlarm", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_CellOverVoltageProtect", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_CellOverVoltageRelease", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_CellOverVoltageDelay", ByteUtils.ReadByte(data, ref idx).ToString(CultureInfo.InvariantCulture), "0.1S"));

            list.Add(new FieldItem("ProtParam_PackUnderVoltageAlarm", ByteUtils.ReadUInt32(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_PackUnderVoltageProtect", ByteUtils.ReadUInt32(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_PackUnderVoltageRelease", ByteUtils.ReadUInt32(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_PackUnderVoltageDelay", ByteUtils.ReadByte(data, ref idx).ToString(CultureInfo.InvariantCulture), "0.1S"));
            list.Add(new FieldItem("ProtParam_CellUnderVoltageAlarm", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_CellUnderVoltageProtect", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_CellUnderVoltageRelease", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_CellUnderVoltageDelay", ByteUtils.ReadByte(data, ref idx).ToString(CultureInfo.InvariantCulture), "0.1S"));

            // Current
            list.Add(new FieldItem("ProtParam_ChargeOverCurrentAlarm", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "A"));
            list.Add(new FieldItem("ProtParam_ChargeOverCurrentProtect", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "A"));
            list.Add(new FieldItem("ProtParam_ChargeOverCurrentDelay", ByteUtils.ReadByte(data, ref idx).ToString(CultureInfo.InvariantCulture), "0.1S"));
            list.Add(new FieldItem("ProtParam_ChargeOverCurrent2Protect", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "A"));
            // Unlike the first-level delay, this second-level delay is 16 bits wide and labelled
            // in 0.01S steps.
            list.Add(new FieldItem("ProtParam_ChargeOverCurrent2Delay", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "0.01S"));

            list.Add(new FieldItem("ProtParam_DischargeOverCurrentAlarm", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "A"));
            list.Add(new FieldItem("ProtParam_DischargeOverCurrentProtect", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "A"));
            list.Add(new FieldItem("ProtParam_DischargeOverCurrentDelay", ByteUtils.ReadByte(data, ref idx).ToString(CultureInfo.InvariantCulture), "0.1S"));
            list.Add(new FieldItem("ProtParam_DischargeOverCurrent2Protect", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "A"));
            list.Add(new FieldItem("ProtParam_DischargeOverCurrent2Delay", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "0.01S"));

            // Temperature
            list.Add(new FieldItem("ProtParam_ChargeOverTempAlarm", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            // Each temperature is read as a signed 16-bit value and converted with
            // ByteUtils.ToCelsiusTimes10 before display. BuildProtectionPayload applies
            // ToKelvinTimes10 on the way back, so the shown number differs from the raw wire
            // value.
            list.Add(new FieldItem("ProtParam_ChargeOverTempProtect", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_ChargeOverTempRelease", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_DischargeOverTempAlarm", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_DischargeOverTempProtect", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_DischargeOverTempRelease", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_ChargeUnderTempAlarm", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_ChargeUnderTempProtect", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_ChargeUnderTempRelease", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_DischargeUnderTempAlarm", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_DischargeUnderTempProtect", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_DischargeUnderTempRelease", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            // The MOS and environment groups keep the same alarm, protect, release triple as the
            // charge and discharge groups above.
            list.Add(new FieldItem("ProtParam_MosOverTempAlarm", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_MosOverTempProtect", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_MosOverTempRelease", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_EnvOverTempAlarm", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_EnvOverTempProtect", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_EnvOverTempRelease", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_EnvUnderTempAlarm", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_EnvUnderTempProtect", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));
            list.Add(new FieldItem("ProtParam_EnvUnderTempRelease", ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref idx)).ToString(CultureInfo.InvariantCulture), "0.1C"));

            // Rest
            list.Add(new FieldItem("ProtParam_FullChargeVoltage", ByteUtils.ReadUInt32(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_FullChargeCurrent", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mA"));
            // A single raw byte labelled in 25us steps; it is the only field with this unit.
            list.Add(new FieldItem("ProtParam_ShortCircuitDelay", ByteUtils.ReadByte(data, ref idx).ToString(CultureInfo.InvariantCulture), "25us"));
            list.Add(new FieldItem("ProtParam_DiffVoltageProtect", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_FaultVoltageProtect", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            // One unsigned byte, shown as stored with a % label; no range check is applied here.
            list.Add(new FieldItem("ProtParam_SocAlarmThreshold", ByteUtils.ReadByte(data, ref idx).ToString(CultureInfo.InvariantCulture), "%"));
            list.Add(new FieldItem("ProtParam_BalanceStartVoltage", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));
            list.Add(new FieldItem("ProtParam_BalanceStartDiff", ByteUtils.ReadUInt16(data, ref idx).ToString(CultureInfo.InvariantCulture), "mV"));

            // Returns 55 rows: 16 voltage, 10 current, 21 temperature and 8 others.
            return list;
        }

        /// <summary>
        /// Encodes the rows into a 117-byte buffer in the order and widths that
        /// ParseProtectionFields reads, fetching each value from Fields by its key string. Adding
        /// or reordering a field in only one of the two methods shifts every later offset.
        /// </summary>
        private byte[] BuildProtectionPayload()
        {
            byte[] payload = new byte[GetProtectionLength()];
            int idx = 0;

            // The stored version byte leads the payload unchanged; it is 0 only before any
            // response, and WriteProtection does not build while Fields is empty.
            ByteUtils.WriteUInt8(payload, ref idx, _protectionVer);
            // Volt
            ByteUtils.WriteUInt32(payload, ref idx, Fields.GetFieldUInt32("ProtParam_PackOverVoltageAlarm"));
            ByteUtils.WriteUInt32(payload, ref idx, Fields.GetFieldUInt32("ProtParam_PackOverVoltageProtect"));
            ByteUtils.WriteUInt32(payload, ref idx, Fields.GetFieldUInt32("ProtParam_PackOverVoltageRelease"));
            // Delays are written as single bytes, matching the one-byte reads in the parser.
            ByteUtils.WriteUInt8(payload, ref idx, Fields.GetFieldUInt8("ProtParam_PackOverVoltageDelay"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_CellOverVoltageAlarm"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_CellOverVoltageProtect"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_CellOverVoltageRelease"));
            ByteUtils.WriteUInt8(payload, ref idx, Fields.GetFieldUInt8("ProtParam_CellOverVoltageDelay"));

            ByteUtils.WriteUInt32(payload, ref idx, Fields.GetFieldUInt32("ProtParam_PackUnderVoltageAlarm"));
            ByteUtils.WriteUInt32(payload, ref idx, Fields.GetFieldUInt32("ProtParam_PackUnderVoltageProtect"));
            ByteUtils.WriteUInt32(payload, ref idx, Fields.GetFieldUInt32("ProtParam_PackUnderVoltageRelease"));
            ByteUtils.WriteUInt8(payload, ref idx, Fields.GetFieldUInt8("ProtParam_PackUnderVoltageDelay"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_CellUnderVoltageAlarm"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_CellUnderVoltageProtect"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_CellUnderVoltageRelease"));
            ByteUtils.WriteUInt8(payload, ref idx, Fields.GetFieldUInt8("ProtParam_CellUnderVoltageDelay"));

            // Current
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_ChargeOverCurrentAlarm"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_ChargeOverCurrentProtect"));
            ByteUtils.WriteUInt8(payload, ref idx, Fields.GetFieldUInt8("ProtParam_ChargeOverCurrentDelay"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_ChargeOverCurrent2Protect"));
            // Second-level delays are written as 16 bits, matching the parser.
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_ChargeOverCurrent2Delay"));

            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_DischargeOverCurrentAlarm"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_DischargeOverCurrentProtect"));
            ByteUtils.WriteUInt8(payload, ref idx, Fields.GetFieldUInt8("ProtParam_DischargeOverCurrentDelay"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_DischargeOverCurrent2Protect"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_DischargeOverCurrent2Delay"));

            // Temperature
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_ChargeOverTempAlarm")));
            // Each temperature row is read as a signed 16-bit value, converted with
            // ToKelvinTimes10 and cast to ushort for a 2-byte write; in the default unchecked
            // context the cast keeps the low 16 bits of the converted value.
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_ChargeOverTempProtect")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_ChargeOverTempRelease")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_DischargeOverTempAlarm")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_DischargeOverTempProtect")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_DischargeOverTempRelease")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_ChargeUnderTempAlarm")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_ChargeUnderTempProtect")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_ChargeUnderTempRelease")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_DischargeUnderTempAlarm")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_DischargeUnderTempProtect")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_DischargeUnderTempRelease")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_MosOverTempAlarm")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_MosOverTempProtect")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_MosOverTempRelease")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_EnvOverTempAlarm")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_EnvOverTempProtect")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_EnvOverTempRelease")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_EnvUnderTempAlarm")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_EnvUnderTempProtect")));
            ByteUtils.WriteUInt16(payload, ref idx, (ushort)ByteUtils.ToKelvinTimes10(Fields.GetFieldInt16("ProtParam_EnvUnderTempRelease")));

            // Rest
            ByteUtils.WriteUInt32(payload, ref idx, Fields.GetFieldUInt32("ProtParam_FullChargeVoltage"));
            // After the 4-byte full-charge voltage, the closing group uses widths 2, 1, 2, 2, 1,
            // 2, 2, which makes 16 bytes and brings idx from 101 to 117.
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_FullChargeCurrent"));
            ByteUtils.WriteUInt8(payload, ref idx, Fields.GetFieldUInt8("ProtParam_ShortCircuitDelay"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_DiffVoltageProtect"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_FaultVoltageProtect"));
            ByteUtils.WriteUInt8(payload, ref idx, Fields.GetFieldUInt8("ProtParam_SocAlarmThreshold"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_BalanceStartVoltage"));
            ByteUtils.WriteUInt16(payload, ref idx, Fields.GetFieldUInt16("ProtParam_BalanceStartDiff"));

            // When every write completes, idx has reached 117 and the whole buffer is filled.
            return payload;
        }

        /// <summary>
        /// Clears the target, then sets IsEditable on each item and adds it. The collection raises
        /// one reset followed by one add per row, and the items are changed in place rather than
        /// copied.
        /// </summary>
        private static void ReplaceFields(ObservableCollection<FieldItem> target, List<FieldItem> items, bool editable)
        {
            target.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                items[i].IsEditable = editable;
                target.Add(items[i]);
            }
        }
    }
}
