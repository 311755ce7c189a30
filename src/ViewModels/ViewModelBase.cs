/*
 * Base for the view models, giving each property setter one call that raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace app_pc.ViewModels
{
    /// <summary>
    /// 视图模型基类：属性变更通知
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With CallerMemberName, calling this without an argument inside a setter passes that
        /// property's name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
