/*
 * One named status bit bound to the view; each setter raises PropertyChanged even when the value
 * is unchanged, so setting the same value still notifies listeners.
 */
namespace app_pc.ViewModels
{
    /// <summary>
    /// 单个状态位（名称与是否置位）
    /// </summary>
    public class StatusFlagItem : ViewModelBase
    {
        private string _name;
        private bool _isActive;

        /// <summary>
        /// 状态名称（已按当前语言解析）
        /// </summary>
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        /// <summary>
        /// 该位是否置位
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set { _isActive = value; OnPropertyChanged(nameof(IsActive)); }
        }
    }
}
