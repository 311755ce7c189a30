/*
 * A bindable row for one cell or temperature sensor, holding preformatted display strings and
 * flags that the UI uses for highlighting. Each setter stores the value and then raises
 * PropertyChanged through ViewModelBase, even when the value has not changed, so bindings refresh
 * on every assignment. Nothing here computes the flags; the code that fills the item decides which
 * item is maximum, minimum or balancing, and nothing stops several items from carrying the same
 * flag.
 */
using System;

namespace app_pc.ViewModels
{
    /// <summary>
    /// 单个电芯/温度参数项
    /// </summary>
    public class CellParameterItem : ViewModelBase
    {
        /// <summary>
        /// Fields start as null or false until assigned; no setter checks or parses its text.
        /// </summary>
        private string _index;
        private string _voltage;
        private string _temperature;
        private bool _isMaxVoltage;
        private bool _isMinVoltage;
        private bool _isMaxTemp;
        private bool _isMinTemp;
        private bool _isBalancing;

        /// <summary>
        /// 序号（如 "1", "2", ... 或 "t1", "t2"）
        /// </summary>
        public string Index
        {
            get => _index;
            set { _index = value; OnPropertyChanged(nameof(Index)); }
        }

        /// <summary>
        /// 电压值（如 "3.700 V"）
        /// </summary>
        public string Voltage
        {
            get => _voltage;
            set { _voltage = value; OnPropertyChanged(nameof(Voltage)); }
        }

        /// <summary>
        /// 温度值（如 "25 ℃"）
        /// </summary>
        public string Temperature
        {
            get => _temperature;
            set { _temperature = value; OnPropertyChanged(nameof(Temperature)); }
        }

        /// <summary>
        /// 是否为最大电压（用于颜色高亮）
        /// </summary>
        public bool IsMaxVoltage
        {
            get => _isMaxVoltage;
            set { _isMaxVoltage = value; OnPropertyChanged(nameof(IsMaxVoltage)); }
        }

        /// <summary>
        /// 是否为最小电压（用于颜色高亮）
        /// </summary>
        public bool IsMinVoltage
        {
            get => _isMinVoltage;
            set { _isMinVoltage = value; OnPropertyChanged(nameof(IsMinVoltage)); }
        }

        /// <summary>
        /// 是否为最高温度（用于颜色高亮）
        /// </summary>
        public bool IsMaxTemp
        {
            get => _isMaxTemp;
            set { _isMaxTemp = value; OnPropertyChanged(nameof(IsMaxTemp)); }
        }

        /// <summary>
        /// 是否为最低温度（用于颜色高亮）
        /// </summary>
        public bool IsMinTemp
        {
            get => _isMinTemp;
            set { _isMinTemp = value; OnPropertyChanged(nameof(IsMinTemp)); }
        }

        /// <summary>
        /// 是否正在均衡（用于红色文字高亮）
        /// </summary>
        public bool IsBalancing
        {
            get => _isBalancing;
            set { _isBalancing = value; OnPropertyChanged(nameof(IsBalancing)); }
        }
    }
}
