/*
 * Decodes one binary monitor frame into display strings, flag-name lists and per-cell table rows,
 * and exposes them as bindable properties. Parse reads the fields in a fixed order through
 * ByteUtils, moving a shared index forward. Before each variable-length block it checks the bytes
 * left, and if too few remain it returns a snapshot with nothing filled in. Apply copies a parsed
 * snapshot into a long-lived instance and raises a change notice for each property, so bound views
 * refresh from that one object. Flag words become localized names through FlagDefinitions and
 * MainWindow.GetString, and the status word also sets the MOS booleans and the on/off availability
 * booleans.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using app_pc.Protocol;

namespace app_pc.ViewModels
{
    /// <summary>
    /// Every property setter stores the value and calls OnPropertyChanged with its own name without
    /// comparing to the old value, so assigning an equal value still notifies.
    /// </summary>
    public class MonitorSnapshot : ViewModelBase
    {
        /// <summary>
        /// String fields hold text that Parse has already formatted; they stay null in a fresh
        /// instance and in any snapshot Parse returned before its formatting step.
        /// </summary>
        private string _ver;
        private string _packCurrent;
        private string _packVoltage;
        private string _soc;
        private string _soh;
        private string _remainCapacity;
        private string _fullCapacity;
        private string _designCapacity;
        private string _cycleCount;
        private string _warningFlag;
        private string _protectionFlag;
        private string _faultFlag;
        private string _statusFlag;
        private string _functionStatus;
        private string _cellCount;
        private string _tempCount;
        private string _cellMinVoltage;
        private string _cellMaxVoltage;
        private string _cellAvgVoltage;
        private string _mosTemp;
        private string _envTemp;
        private string _socCurrent;
        private string _cellVoltages;
        private string _cellTemps;
        private string _bmsRequestStatus;
        private string _chgRequestRate;
        private string _dsgRequestRate;
        private string _vPositive;
        private string _vNegative;
        /// <summary>
        /// Plain lists rather than observable ones, so a view only sees a change when the whole
        /// list is replaced through the setter; the constructor leaves them null.
        /// </summary>
        private List<string> _cellVoltageItems;
        private List<string> _cellTempItems;
        /// <summary>
        /// These collections are created in the constructor, so they are never null on a new
        /// instance; Parse and Apply later replace them with other instances.
        /// </summary>
        private ObservableCollection<CellParameterItem> _cellParameters;
        private ObservableCollection<TempParameterItem> _tempParameters;
        private ObservableCollection<string> _warningList;
        private ObservableCollection<string> _protectionList;
        private ObservableCollection<string> _faultList;
        private ObservableCollection<string> _statusList;
        private ObservableCollection<string> _functionList;
        private ObservableCollection<StatusFlagItem> _statusFlagItems;
        /// <summary>
        /// Set by Parse from whether the matching flag-name list has any entries.
        /// </summary>
        private bool _hasWarning;
        private bool _hasProtection;
        private bool _hasFault;
        /// <summary>
        /// Set by Parse from status word bits 1, 2 and 8; the four Can fields below are derived
        /// from the first two.
        /// </summary>
        private bool _isChargeMosOn;
        private bool _isDischargeMosOn;
        private bool _isTestModeOn;
        private bool _canChargeOn;
        private bool _canChargeOff;
        private bool _canDischargeOn;
        private bool _canDischargeOff;

        public string Ver { get { return _ver; } set { _ver = value; OnPropertyChanged("Ver"); } }
        public string PackCurrent { get { return _packCurrent; } set { _packCurrent = value; OnPropertyChanged("PackCurrent"); } }
        public string PackVoltage { get { return _packVoltage; } set { _packVoltage = value; OnPropertyChanged("PackVoltage"); } }
        public string Soc { get { return _soc; } set { _soc = value; OnPropertyChanged("Soc"); } }
        public string Soh { get { return _soh; } set { _soh = value; OnPropertyChanged("Soh"); } }
        public string RemainCapacity { get { return _remainCapacity; } set { _remainCapacity = value; OnPropertyChanged("RemainCapacity"); } }
        public string FullCapacity { get { return _fullCapacity; } set { _fullCapacity = value; OnPropertyChanged("FullCapacity"); } }
        public string DesignCapacity { get { return _designCapacity; } set { _designCapacity = value; OnPropertyChanged("DesignCapacity"); } }
        public string CycleCount { get { return _cycleCount; } set { _cycleCount = value; OnPropertyChanged("CycleCount"); } }
        public string WarningFlag { get { return _warningFlag; } set { _warningFlag = value; OnPropertyChanged("WarningFlag"); } }
        public string ProtectionFlag { get { return _protectionFlag; } set { _protectionFlag = value; OnPropertyChanged("ProtectionFlag"); } }
        public string FaultFlag { get { return _faultFlag; } set { _faultFlag = value; OnPropertyChanged("FaultFlag"); } }
        public string StatusFlag { get { return _statusFlag; } set { _statusFlag = value; OnPropertyChanged("StatusFlag"); } }
        public string FunctionStatus { get { return _functionStatus; } set { _functionStatus = value; OnPropertyChanged("FunctionStatus"); } }
        public string CellCount { get { return _cellCount; } set { _cellCount = value; OnPropertyChanged("CellCount"); } }
        public string TempCount { get { return _tempCount; } set { _tempCount = value; OnPropertyChanged("TempCount"); } }
        public string CellMinVoltage { get { return _cellMinVoltage; } set { _cellMinVoltage = value; OnPropertyChanged("CellMinVoltage"); } }
        public string CellMaxVoltage { get { return _cellMaxVoltage; } set { _cellMaxVoltage = value; OnPropertyChanged("CellMaxVoltage"); } }
        public string CellAvgVoltage { get { return _cellAvgVoltage; } set { _cellAvgVoltage = value; OnPropertyChanged("CellAvgVoltage"); } }
        public string MosTemp { get { return _mosTemp; } set { _mosTemp = value; OnPropertyChanged("MosTemp"); } }
        public string EnvTemp { get { return _envTemp; } set { _envTemp = value; OnPropertyChanged("EnvTemp"); } }
        public string SocCurrent { get { return _socCurrent; } set { _socCurrent = value; OnPropertyChanged("SocCurrent"); } }
        public string CellVoltages { get { return _cellVoltages; } set { _cellVoltages = value; OnPropertyChanged("CellVoltages"); } }
        public string CellTemps { get { return _cellTemps; } set { _cellTemps = value; OnPropertyChanged("CellTemps"); } }
        public string BmsRequestStatus { get { return _bmsRequestStatus; } set { _bmsRequestStatus = value; OnPropertyChanged("BmsRequestStatus"); } }
        public string ChgRequestRate { get { return _chgRequestRate; } set { _chgRequestRate = value; OnPropertyChanged("ChgRequestRate"); } }
        public string DsgRequestRate { get { return _dsgRequestRate; } set { _dsgRequestRate = value; OnPropertyChanged("DsgRequestRate"); } }
        public string VPositive { get { return _vPositive; } set { _vPositive = value; OnPropertyChanged("VPositive"); } }
        public string VNegative { get { return _vNegative; } set { _vNegative = value; OnPropertyChanged("VNegative"); } }
        public List<string> CellVoltageItems { get { return _cellVoltageItems; } set { _cellVoltageItems = value; OnPropertyChanged("CellVoltageItems"); } }
        public List<string> CellTempItems { get { return _cellTempItems; } set { _cellTempItems = value; OnPropertyChanged("CellTempItems"); } }
        public ObservableCollection<CellParameterItem> CellParameters { get { return _cellParameters; } set { _cellParameters = value; OnPropertyChanged("CellParameters"); } }
        public ObservableCollection<TempParameterItem> TempParameters { get { return _tempParameters; } set { _tempParameters = value; OnPropertyChanged("TempParameters"); } }
        public ObservableCollection<string> WarningList { get { return _warningList; } set { _warningList = value; OnPropertyChanged("WarningList"); } }
        public ObservableCollection<string> ProtectionList { get { return _protectionList; } set { _protectionList = value; OnPropertyChanged("ProtectionList"); } }
        public ObservableCollection<string> FaultList { get { return _faultList; } set { _faultList = value; OnPropertyChanged("FaultList"); } }
        public ObservableCollection<string> StatusList { get { return _statusList; } set { _statusList = value; OnPropertyChanged("StatusList"); } }
        public ObservableCollection<string> FunctionList { get { return _functionList; } set { _functionList = value; OnPropertyChanged("FunctionList"); } }
        public ObservableCollection<StatusFlagItem> StatusFlagItems { get { return _statusFlagItems; } set { _statusFlagItems = value; OnPropertyChanged("StatusFlagItems"); } }
        public bool HasWarning { get { return _hasWarning; } set { _hasWarning = value; OnPropertyChanged("HasWarning"); } }
        public bool HasProtection { get { return _hasProtection; } set { _hasProtection = value; OnPropertyChanged("HasProtection"); } }
        public bool HasFault { get { return _hasFault; } set { _hasFault = value; OnPropertyChanged("HasFault"); } }
        public bool IsChargeMosOn { get { return _isChargeMosOn; } set { _isChargeMosOn = value; OnPropertyChanged("IsChargeMosOn"); } }
        public bool IsDischargeMosOn { get { return _isDischargeMosOn; } set { _isDischargeMosOn = value; OnPropertyChanged("IsDischargeMosOn"); } }
        public bool IsTestModeOn { get { return _isTestModeOn; } set { _isTestModeOn = value; OnPropertyChanged("IsTestModeOn"); } }
        public bool CanChargeOn { get { return _canChargeOn; } set { _canChargeOn = value; OnPropertyChanged("CanChargeOn"); } }
        public bool CanChargeOff { get { return _canChargeOff; } set { _canChargeOff = value; OnPropertyChanged("CanChargeOff"); } }
        public bool CanDischargeOn { get { return _canDischargeOn; } set { _canDischargeOn = value; OnPropertyChanged("CanDischargeOn"); } }
        public bool CanDischargeOff { get { return _canDischargeOff; } set { _canDischargeOff = value; OnPropertyChanged("CanDischargeOff"); } }

        /// <summary>
        /// Gives every collection an empty instance so bindings have something to enumerate before
        /// the first frame arrives.
        /// </summary>
        public MonitorSnapshot()
        {
            WarningList = new ObservableCollection<string>();
            ProtectionList = new ObservableCollection<string>();
            FaultList = new ObservableCollection<string>();
            StatusList = new ObservableCollection<string>();
            FunctionList = new ObservableCollection<string>();
            StatusFlagItems = new ObservableCollection<StatusFlagItem>();
            CellParameters = new ObservableCollection<CellParameterItem>();
            TempParameters = new ObservableCollection<TempParameterItem>();

            // Pre-fills one inactive item per status flag definition, in ascending bit order,
            // matching the order Parse later uses so rows keep their positions.
            foreach (KeyValuePair<int, string> kvp in FlagDefinitions.StatusFlags.OrderBy(k => k.Key))
            {
                StatusFlagItems.Add(new StatusFlagItem { Name = MainWindow.GetString(kvp.Value), IsActive = false });
            }
        }

        /// <summary>
        /// Copies every property of a parsed snapshot onto this instance, each assignment raising
        /// its own change notice.
        /// </summary>
        public void Apply(MonitorSnapshot snapshot)
        {
            // A null snapshot leaves the current values and collections in place.
            if (snapshot == null)
            {
                return;
            }

            Ver = snapshot.Ver;
            PackCurrent = snapshot.PackCurrent;
            PackVoltage = snapshot.PackVoltage;
            Soc = snapshot.Soc;
            Soh = snapshot.Soh;
            RemainCapacity = snapshot.RemainCapacity;
            FullCapacity = snapshot.FullCapacity;
            DesignCapacity = snapshot.DesignCapacity;
            CycleCount = snapshot.CycleCount;
            WarningFlag = snapshot.WarningFlag;
            ProtectionFlag = snapshot.ProtectionFlag;
            FaultFlag = snapshot.FaultFlag;
            StatusFlag = snapshot.StatusFlag;
            FunctionStatus = snapshot.FunctionStatus;
            // Collections are taken by reference, not copied, so after Apply this instance and the
            // source snapshot share the same collection objects.
            WarningList = snapshot.WarningList;
            ProtectionList = snapshot.ProtectionList;
            FaultList = snapshot.FaultList;
            StatusList = snapshot.StatusList;
            FunctionList = snapshot.FunctionList;
            StatusFlagItems = snapshot.StatusFlagItems;
            HasWarning = snapshot.HasWarning;
            HasProtection = snapshot.HasProtection;
            HasFault = snapshot.HasFault;
            IsChargeMosOn = snapshot.IsChargeMosOn;
            IsDischargeMosOn = snapshot.IsDischargeMosOn;
            IsTestModeOn = snapshot.IsTestModeOn;
            CanChargeOn = snapshot.CanChargeOn;
            CanChargeOff = snapshot.CanChargeOff;
            CanDischargeOn = snapshot.CanDischargeOn;
            CanDischargeOff = snapshot.CanDischargeOff;
            CellCount = snapshot.CellCount;
            TempCount = snapshot.TempCount;
            CellMinVoltage = snapshot.CellMinVoltage;
            CellMaxVoltage = snapshot.CellMaxVoltage;
            CellAvgVoltage = snapshot.CellAvgVoltage;
            CellVoltages = snapshot.CellVoltages;
            CellTemps = snapshot.CellTemps;
            MosTemp = snapshot.MosTemp;
            EnvTemp = snapshot.EnvTemp;
            SocCurrent = snapshot.SocCurrent;
            BmsRequestStatus = snapshot.BmsRequestStatus;
            ChgRequestRate = snapshot.ChgRequestRate;
            DsgRequestRate = snapshot.DsgRequestRate;
            VPositive = snapshot.VPositive;
            VNegative = snapshot.VNegative;
            // The per-cell lists may be null here if the source snapshot came from a frame Parse
            // abandoned early.
            CellVoltageItems = snapshot.CellVoltageItems;
            CellTempItems = snapshot.CellTempItems;
            CellParameters = snapshot.CellParameters;
            TempParameters = snapshot.TempParameters;
        }

        /// <summary>
        /// Parses from the start of the buffer; callers that need to know how far parsing advanced
        /// use the overload with a ref index.
        /// </summary>
        public static MonitorSnapshot Parse(byte[] data)
        {
            int index = 0;
            return Parse(data, ref index);
        }

        /// <summary>
        /// Reads one frame starting at index and leaves index after the last byte read; on an early
        /// return index may already have moved past the fields read so far.
        /// </summary>
        public static MonitorSnapshot Parse(byte[] data, ref int index)
        {
            MonitorSnapshot snapshot = new MonitorSnapshot();
            // A null or short buffer yields a snapshot with only the constructor's empty
            // collections and null strings.
            if (data == null || data.Length < 50)
            {
                return snapshot;
            }

            // 46 is the size of the fixed header read next: 1 version byte, 4+4 current and
            // voltage, 1+1 soc and soh, 3×4 capacities, 2 cycle count, 5×4 flag words and 1 cell
            // count byte.
            int remaining = data.Length - index;
            if (remaining < 46)
            {
                return snapshot;
            }

            // The read order is the frame layout; reordering or changing any read width shifts
            // every field after it.
            byte ver = ByteUtils.ReadByte(data, ref index);
            int packCurrent = ByteUtils.ReadInt32(data, ref index);
            uint packVoltage = ByteUtils.ReadUInt32(data, ref index);
            byte soc = ByteUtils.ReadByte(data, ref index);
            byte soh = ByteUtils.ReadByte(data, ref index);
            uint remainCapacity = ByteUtils.ReadUInt32(data, ref index);
            uint fullCapacity = ByteUtils.ReadUInt32(data, ref index);
            uint designCapacity = ByteUtils.ReadUInt32(data, ref index);
            ushort cycleCount = ByteUtils.ReadUInt16(data, ref index);
            uint warningFlag = ByteUtils.ReadUInt32(data, ref index);
            uint protectionFlag = ByteUtils.ReadUInt32(data, ref index);
            uint faultFlag = ByteUtils.ReadUInt32(data, ref index);
            uint statusFlag = ByteUtils.ReadUInt32(data, ref index);
            uint functionStatus = ByteUtils.ReadUInt32(data, ref index);
            byte cellCount = ByteUtils.ReadByte(data, ref index);

            List<ushort> cellVoltages = new List<ushort>();
            List<bool> cellBalancing = new List<bool>();
            // Requires room for all cell words (2 bytes each) plus the two 2-byte temperatures and
            // the temperature count byte; with 16 cells that is 16×2+4+1 = 37 bytes.
            if (data.Length - index < cellCount * 2 + 4 + 1)
            {
                return snapshot;
            }

            for (int i = 0; i < cellCount; i++)
            {
                // Per-read guard that stops before ReadUInt16 could run past the buffer.
                if (index + 2 > data.Length) { return snapshot; }
                ushort rawCell = ByteUtils.ReadUInt16(data, ref index);
                // Bit 15 of each cell word is the balancing flag and the low 15 bits are the
                // voltage; raw 0x8CE4 gives balancing true and 0x0CE4 = 3300, shown later as
                // "3.300".
                bool balancing = (rawCell & 0x8000) != 0;
                ushort cellVoltage = (ushort)(rawCell & 0x7FFF);
                cellVoltages.Add(cellVoltage);
                cellBalancing.Add(balancing);
            }

            if (data.Length - index < 4) { return snapshot; }
            // Both temperatures pass through ByteUtils.ToCelsiusTimes10 and are later shown with
            // one decimal after dividing by 10.
            short mosTemp = ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref index));
            short envTemp = ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref index));

            byte tempCount = ByteUtils.ReadByte(data, ref index);
            // Covers the temperature words plus everything that follows: 4 socCurrent, 1 state, 1
            // charge rate, 1 discharge rate and 4+4 for the two voltages; with 4 sensors that is
            // 8+15 = 23 bytes.
            if (data.Length - index < tempCount * 2 + 4 + 1 + 1 + 1 + 4 + 4)
            {
                return snapshot;
            }

            List<short> cellTemps = new List<short>();
            for (int i = 0; i < tempCount; i++)
            {
                if (index + 2 > data.Length) { return snapshot; }
                // Each sensor value is converted the same way as the MOS and environment
                // temperatures, so 253 here is later shown as "25.3".
                short rawTemp = ByteUtils.ToCelsiusTimes10(ByteUtils.ReadInt16(data, ref index));
                cellTemps.Add(rawTemp);
            }

            // No separate length check is needed for these seven bytes because the check above
            // already counted them.
            int socCurrent = ByteUtils.ReadInt32(data, ref index);
            byte bmsState = ByteUtils.ReadByte(data, ref index);
            byte chgRate = ByteUtils.ReadByte(data, ref index);
            byte dsgRate = ByteUtils.ReadByte(data, ref index);

            // Guards the two 4-byte voltage readings that follow.
            if (data.Length - index < 8)
            {
                return snapshot;
            }
            uint vPositiveRaw = ByteUtils.ReadUInt32(data, ref index);
            uint vNegativeRaw = ByteUtils.ReadUInt32(data, ref index);

            // Formatting starts only after every read has succeeded, so a snapshot is either fully
            // formatted or left blank.
            snapshot.Ver = ver.ToString(CultureInfo.InvariantCulture);
            // Current is signed and voltage unsigned; both are passed to ByteUtils with a factor
            // of 1000.0.
            snapshot.PackCurrent = ByteUtils.FormatSigned(packCurrent, 1000.0);
            snapshot.PackVoltage = ByteUtils.FormatUnsigned(packVoltage, 1000.0);
            snapshot.Soc = soc.ToString(CultureInfo.InvariantCulture);
            snapshot.Soh = soh.ToString(CultureInfo.InvariantCulture);
            snapshot.RemainCapacity = remainCapacity.ToString(CultureInfo.InvariantCulture);
            snapshot.FullCapacity = fullCapacity.ToString(CultureInfo.InvariantCulture);
            snapshot.DesignCapacity = designCapacity.ToString(CultureInfo.InvariantCulture);
            snapshot.CycleCount = cycleCount.ToString(CultureInfo.InvariantCulture);
            // Flag words are shown as eight upper-case hex digits, so 0x1A shows as "0x0000001A";
            // the state byte below uses two digits.
            snapshot.WarningFlag = "0x" + warningFlag.ToString("X8");
            snapshot.ProtectionFlag = "0x" + protectionFlag.ToString("X8");
            snapshot.FaultFlag = "0x" + faultFlag.ToString("X8");
            snapshot.StatusFlag = "0x" + statusFlag.ToString("X8");
            snapshot.FunctionStatus = "0x" + functionStatus.ToString("X8");
            snapshot.BmsRequestStatus = "0x" + bmsState.ToString("X2");
            // Rates are shown as the raw byte with a percent sign, so 80 becomes "80%".
            snapshot.ChgRequestRate = chgRate.ToString(CultureInfo.InvariantCulture) + "%";
            snapshot.DsgRequestRate = dsgRate.ToString(CultureInfo.InvariantCulture) + "%";
            snapshot.VPositive = ByteUtils.FormatUnsigned(vPositiveRaw, 1000.0) + " V";
            snapshot.VNegative = ByteUtils.FormatUnsigned(vNegativeRaw, 1000.0) + " V";

            // Each list holds the localized names of the bits that are set and that have a
            // definition; set bits with no entry are dropped.
            snapshot.WarningList = GetActiveFlags(warningFlag, FlagDefinitions.WarningFlags);
            snapshot.ProtectionList = GetActiveFlags(protectionFlag, FlagDefinitions.ProtectionFlags);
            snapshot.FaultList = GetActiveFlags(faultFlag, FlagDefinitions.FaultFlags);
            snapshot.StatusList = GetActiveFlags(statusFlag, FlagDefinitions.StatusFlags);
            snapshot.FunctionList = GetActiveFlags(functionStatus, FlagDefinitions.FunctionFlags);
            snapshot.HasWarning = snapshot.WarningList.Count > 0;
            snapshot.HasProtection = snapshot.ProtectionList.Count > 0;
            snapshot.HasFault = snapshot.FaultList.Count > 0;

            // Charge MOS is status bit 1 and discharge MOS bit 2, so a status word of 0x00000006
            // marks both on and test mode off.
            bool chgMosOn = (statusFlag & (1 << 1)) != 0;
            bool dsgMosOn = (statusFlag & (1 << 2)) != 0;
            bool testMode = (statusFlag & (1 << 8)) != 0;
            snapshot.IsChargeMosOn = chgMosOn;
            snapshot.IsDischargeMosOn = dsgMosOn;
            snapshot.IsTestModeOn = testMode;
            // Each Can pair is exactly complementary, so only one of on/off is offered for each
            // switch.
            snapshot.CanChargeOn = !chgMosOn;
            snapshot.CanChargeOff = chgMosOn;
            snapshot.CanDischargeOn = !dsgMosOn;
            snapshot.CanDischargeOff = dsgMosOn;

            // Built as a new collection and swapped in whole, keeping the constructor's
            // ascending-key order so each row stays at the same position between frames.
            ObservableCollection<StatusFlagItem> newStatusFlagItems = new ObservableCollection<StatusFlagItem>();
            foreach (KeyValuePair<int, string> kvp in FlagDefinitions.StatusFlags.OrderBy(k => k.Key))
            {
                // The shift uses the dictionary key as the bit number; key 5 tests mask 0x20.
                bool isActive = (statusFlag & (1 << kvp.Key)) != 0;
                newStatusFlagItems.Add(new StatusFlagItem
                {
                    Name = MainWindow.GetString(kvp.Value),
                    IsActive = isActive
                });
            }
            snapshot.StatusFlagItems = newStatusFlagItems;

            snapshot.CellCount = cellCount.ToString(CultureInfo.InvariantCulture);
            snapshot.TempCount = tempCount.ToString(CultureInfo.InvariantCulture);
            // Temperatures go to ByteUtils with a factor of 10.0, and socCurrent uses 1000.0 like
            // the pack current.
            snapshot.MosTemp = ByteUtils.FormatSigned(mosTemp, 10.0);
            snapshot.EnvTemp = ByteUtils.FormatSigned(envTemp, 10.0);
            snapshot.SocCurrent = ByteUtils.FormatSigned(socCurrent, 1000.0);
            // Voltages are millivolt counts divided by 1000 and given three decimals, so 3300
            // becomes "3.300"; temperatures are tenths given one decimal.
            snapshot.CellVoltageItems = cellVoltages.Select(v => (v / 1000.0).ToString("F3", CultureInfo.InvariantCulture)).ToList();
            snapshot.CellTempItems = cellTemps.Select(v => (v / 10.0).ToString("F1", CultureInfo.InvariantCulture)).ToList();

            // Min and Max throw on an empty sequence, so with zero cells the summary strings stay
            // null instead.
            if (cellVoltages.Count > 0)
            {
                ushort minV = cellVoltages.Min();
                ushort maxV = cellVoltages.Max();
                double avgV = cellVoltages.Average(v => (double)v);
                snapshot.CellMinVoltage = (minV / 1000.0).ToString("F3", CultureInfo.InvariantCulture);
                snapshot.CellMaxVoltage = (maxV / 1000.0).ToString("F3", CultureInfo.InvariantCulture);
                snapshot.CellAvgVoltage = (avgV / 1000.0).ToString("F3", CultureInfo.InvariantCulture);
                snapshot.CellVoltages = string.Join(" ", cellVoltages.Select(v => (v / 1000.0).ToString("F3", CultureInfo.InvariantCulture)));
            }

            if (cellTemps.Count > 0)
            {
                snapshot.CellTemps = string.Join(" ", cellTemps.Select(v => (v / 10.0).ToString("F1", CultureInfo.InvariantCulture)));
            }

            // Builds one row per index, pairing cell i's voltage with sensor i's temperature,
            // although the two counts come from separate fields of the frame.
            List<CellParameterItem> cells = new List<CellParameterItem>();
            // Zero fallbacks only matter when a list is empty, in which case the loop never
            // compares against them.
            ushort minCellV = cellVoltages.Count > 0 ? cellVoltages.Min() : (ushort)0;
            ushort maxCellV = cellVoltages.Count > 0 ? cellVoltages.Max() : (ushort)0;
            short minCellT = cellTemps.Count > 0 ? cellTemps.Min() : (short)0;
            short maxCellT = cellTemps.Count > 0 ? cellTemps.Max() : (short)0;
            // Uses the larger count, so with 16 cells and 4 sensors rows 5 to 16 show "--" for
            // temperature, and extra sensors likewise give rows with "--" voltage.
            int maxCells = Math.Max(cellVoltages.Count, cellTemps.Count);
            for (int i = 0; i < maxCells; i++)
            {
                string val = "--"; bool isMaxV = false; bool isMinV = false; bool balancing = false;
                if (i < cellVoltages.Count)
                {
                    val = (cellVoltages[i] / 1000.0).ToString("F3", CultureInfo.InvariantCulture);
                    // Marks by equality, so ties mark every tied cell; with voltages 3300, 3310,
                    // 3300, cells 1 and 3 are both minimum, and if all are equal each cell is both
                    // minimum and maximum.
                    isMaxV = (cellVoltages[i] == maxCellV);
                    isMinV = (cellVoltages[i] == minCellV);
                    // cellBalancing was filled in the same loop as cellVoltages, so index i is
                    // valid here whenever it is valid for the voltages.
                    balancing = cellBalancing[i];
                }

                string tempVal = "--"; bool isMaxT = false; bool isMinT = false;
                if (i < cellTemps.Count)
                {
                    tempVal = (cellTemps[i] / 10.0).ToString("F1", CultureInfo.InvariantCulture);
                    isMaxT = (cellTemps[i] == maxCellT);
                    isMinT = (cellTemps[i] == minCellT);
                }
                cells.Add(new CellParameterItem
                {
                    Index = (i + 1).ToString(CultureInfo.InvariantCulture),
                    Voltage = val,
                    Temperature = tempVal,
                    IsMaxVoltage = isMaxV,
                    IsMinVoltage = isMinV,
                    IsMaxTemp = isMaxT,
                    IsMinTemp = isMinT,
                    IsBalancing = balancing
                });
            }
            snapshot.CellParameters = new ObservableCollection<CellParameterItem>(cells);

            // A separate table with one row per sensor, using the same tie rule for the minimum
            // and maximum markers.
            List<TempParameterItem> temps = new List<TempParameterItem>();
            short minTemp = cellTemps.Count > 0 ? cellTemps.Min() : (short)0;
            short maxTemp = cellTemps.Count > 0 ? cellTemps.Max() : (short)0;
            for (int i = 0; i < cellTemps.Count; i++)
            {
                temps.Add(new TempParameterItem
                {
                    Index = (i + 1).ToString(CultureInfo.InvariantCulture),
                    Temperature = (cellTemps[i] / 10.0).ToString("F1", CultureInfo.InvariantCulture),
                    IsMaxTemp = (cellTemps[i] == maxTemp),
                    IsMinTemp = (cellTemps[i] == minTemp)
                });
            }
            snapshot.TempParameters = new ObservableCollection<TempParameterItem>(temps);

            return snapshot;
        }

        /// <summary>
        /// Returns the localized names of the defined bits that are set in value; an empty list
        /// means none are set, which is what the Has flags test.
        /// </summary>
        private static ObservableCollection<string> GetActiveFlags(uint value, Dictionary<int, string> definitions)
        {
            ObservableCollection<string> list = new ObservableCollection<string>();
            // Entries come out in the dictionary's enumeration order, not sorted by bit as the
            // status items are.
            foreach (KeyValuePair<int, string> pair in definitions)
            {
                if ((value & (1 << pair.Key)) != 0)
                {
                    list.Add(MainWindow.GetString(pair.Value));
                }
            }
            return list;
        }
    }
}
