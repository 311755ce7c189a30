/*
 * Extends a monitor row with the record number shown in the history table, as invariant text.
 */
using System;
using System.Globalization;

namespace app_pc.ViewModels
{
    /// <summary>
    /// 一条历史记录：监控记录加上记录编号（历史表格的 "Count" 列）
    /// </summary>
    public class HistoryRecord : MonitorRecord
    {
        public string Count { get; private set; }

        /// <summary>
        /// Number and time come from the history reply, and the snapshot and column counts go to
        /// the base row.
        /// </summary>
        public HistoryRecord(int number, DateTime time, MonitorSnapshot snapshot, int cellCount, int tempCount)
            : base(time, snapshot, cellCount, tempCount)
        {
            Count = number.ToString(CultureInfo.InvariantCulture);
        }
    }
}
