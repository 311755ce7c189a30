/*
 * Captures one timestamped reading from a MonitorSnapshot as flat strings and renders it as a
 * comma-separated row. The constructor copies the scalar fields, sizes the per-cell voltage and
 * temperature arrays to the given counts, and joins each flag list with semicolons. EnsureCapacity
 * can widen those arrays later, padding with empty strings, so the row gains more cell or
 * temperature columns. ToCsv writes the fields in a fixed order and can leave out the two capacity
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace app_pc.ViewModels
{
    public class MonitorRecord
    {
        public string Time { get; private set; }
        public string PackVoltage { get; private set; }
        public string PackCurrent { get; private set; }
        public string Soc { get; private set; }
        public string Soh { get; private set; }
        public string RemainCapacity { get; private set; }
        public string FullCapacity { get; private set; }
        public string DesignCapacity { get; private set; }
        public string CycleCount { get; private set; }
        public string SocCurrent { get; private set; }
        public string MosTemp { get; private set; }
        public string EnvTemp { get; private set; }
        public string MaxCellVoltage { get; private set; }
        public string MinCellVoltage { get; private set; }
        public string[] CellVoltageItems { get; private set; }
        public string[] CellTempItems { get; private set; }
        public string Warning { get; private set; }
        public string Protection { get; private set; }
        public string Fault { get; private set; }
        public string Status { get; private set; }
        public string Function { get; private set; }

        public MonitorRecord(DateTime time, MonitorSnapshot snapshot, int cellCount, int tempCount)
        {
            // A fixed pattern with the invariant culture keeps the timestamp text the same
            // whatever the machine's locale.
            Time = time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // These first eight values are copied as they are and may be null. string.Join in
            // ToCsv writes a null element as an empty field.
            PackVoltage = snapshot.PackVoltage;
            PackCurrent = snapshot.PackCurrent;
            Soc = snapshot.Soc;
            Soh = snapshot.Soh;
            RemainCapacity = snapshot.RemainCapacity;
            FullCapacity = snapshot.FullCapacity;
            DesignCapacity = snapshot.DesignCapacity;
            CycleCount = snapshot.CycleCount;
            SocCurrent = snapshot.SocCurrent ?? string.Empty;
            MosTemp = snapshot.MosTemp ?? string.Empty;
            EnvTemp = snapshot.EnvTemp ?? string.Empty;
            MaxCellVoltage = snapshot.CellMaxVoltage ?? string.Empty;
            MinCellVoltage = snapshot.CellMinVoltage ?? string.Empty;
            // BuildItems pads or cuts the list to the requested count. For example, three readings
            // with cellCount 4 give [a, b, c, ""], and five readings with count 4 drop the fifth.
            CellVoltageItems = BuildItems(snapshot.CellVoltageItems, cellCount);
            CellTempItems = BuildItems(snapshot.CellTempItems, tempCount);
            // Joining with semicolons keeps each list inside a single CSV field, because commas
            // separate the fields in ToCsv. A null list becomes an empty field.
            Warning = snapshot.WarningList != null ? string.Join(";", snapshot.WarningList) : string.Empty;
            Protection = snapshot.ProtectionList != null ? string.Join(";", snapshot.ProtectionList) : string.Empty;
            Fault = snapshot.FaultList != null ? string.Join(";", snapshot.FaultList) : string.Empty;
            Status = snapshot.StatusList != null ? string.Join(";", snapshot.StatusList) : string.Empty;
            Function = snapshot.FunctionList != null ? string.Join(";", snapshot.FunctionList) : string.Empty;
        }

        /// <summary>
        /// Arrays are only grown, never shrunk. An array already longer than the requested count
        /// keeps its length, so the row can still have more columns than asked for.
        /// </summary>
        public void EnsureCapacity(int cellCount, int tempCount)
        {
            if (CellVoltageItems == null)
            {
                CellVoltageItems = new string[cellCount];
                for (int i = 0; i < cellCount; i++)
                {
                    CellVoltageItems[i] = string.Empty;
                }
            }
            else if (CellVoltageItems.Length < cellCount)
            {
                string[] next = new string[cellCount];
                // Existing readings keep their positions, and only the added slots are filled with
                // empty strings. For example, length 2 grown to 4 gives [a, b, "", ""].
                Array.Copy(CellVoltageItems, next, CellVoltageItems.Length);
                for (int i = CellVoltageItems.Length; i < cellCount; i++)
                {
                    next[i] = string.Empty;
                }
                CellVoltageItems = next;
            }

            if (CellTempItems == null)
            {
                CellTempItems = new string[tempCount];
                for (int i = 0; i < tempCount; i++)
                {
                    CellTempItems[i] = string.Empty;
                }
            }
            else if (CellTempItems.Length < tempCount)
            {
                string[] next = new string[tempCount];
                Array.Copy(CellTempItems, next, CellTempItems.Length);
                for (int i = CellTempItems.Length; i < tempCount; i++)
                {
                    next[i] = string.Empty;
                }
                CellTempItems = next;
            }
        }

        /// <summary>
        /// Always returns an array of exactly count elements with no null entries, whether items is
        /// null, shorter, or longer than count.
        /// </summary>
        private static string[] BuildItems(IList<string> items, int count)
        {
            string[] result = new string[count];
            if (items != null)
            {
                int copyCount = Math.Min(count, items.Count);
                for (int i = 0; i < copyCount; i++)
                {
                    // A null reading becomes an empty string, so later joins and column counts
                    // stay consistent.
                    result[i] = items[i] ?? string.Empty;
                }

                for (int i = copyCount; i < count; i++)
                {
                    result[i] = string.Empty;
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    result[i] = string.Empty;
                }
            }

            return result;
        }

        public string ToCsv()
        {
            // Defaults to including the remaining and full capacity columns.
            return ToCsv(true);
        }

        public string ToCsv(bool showCapacityInfo)
        {
            var items = new List<string>
            {
                Time,
                PackVoltage,
                PackCurrent,
                Soc,
                Soh
            };

            // Leaving these out shifts every later column two places left, so any header written
            // next to these rows must use the same flag.
            if (showCapacityInfo)
            {
                items.Add(RemainCapacity);
                items.Add(FullCapacity);
            }

            items.Add(DesignCapacity);
            items.Add(CycleCount);
            items.Add(SocCurrent);
            items.Add(MosTemp);
            items.Add(EnvTemp);
            items.Add(MaxCellVoltage);
            items.Add(MinCellVoltage);

            // Each array adds one column per element. The number of columns in a row therefore
            // depends on the current array lengths, which EnsureCapacity may have increased.
            if (CellVoltageItems != null)
            {
                items.AddRange(CellVoltageItems);
            }

            if (CellTempItems != null)
            {
                items.AddRange(CellTempItems);
            }

            items.Add(Warning);
            items.Add(Protection);
            items.Add(Fault);
            items.Add(Status);
            items.Add(Function);

            // Values are joined with commas as they are, without quoting.
            return string.Join(",", items);
        }
    }
}
