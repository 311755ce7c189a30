/*
 * One temperature sensor row for display, holding preformatted strings plus flags marking the
 * hottest and coldest sensor.
 */
namespace app_pc.ViewModels
{
    /// <summary>
    /// 单个温度传感器参数项
    /// </summary>
    public class TempParameterItem : ViewModelBase
    {
        /// <summary>
        /// Index and temperature are stored as text, so comparing them here would compare strings,
        /// not numbers.
        /// </summary>
        private string _index;
        private string _temperature;
        /// <summary>
        /// Nothing in this class keeps the two flags exclusive; both can be true on one row, and
        /// each setter notifies even when unchanged.
        /// </summary>
        private bool _isMaxTemp;
        private bool _isMinTemp;

        /// <summary>
        /// 序号（如 "1", "2", ...）
        /// </summary>
        public string Index
        {
            get => _index;
            set { _index = value; OnPropertyChanged(nameof(Index)); }
        }

        /// <summary>
        /// 温度值（如 "25.0"）
        /// </summary>
        public string Temperature
        {
            get => _temperature;
            set { _temperature = value; OnPropertyChanged(nameof(Temperature)); }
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
    }
}
