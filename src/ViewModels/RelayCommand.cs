/*
 * ICommand adapters that forward CanExecute and Execute to delegates given at construction. The
 * view re-queries availability only when RaiseCanExecuteChanged fires, so callers raise it after
 * any state their predicate reads has changed.
 */
using System;
using System.Windows.Input;

namespace app_pc.ViewModels
{
    /// <summary>
    /// 委托命令；RaiseCanExecuteChanged 通知界面重新查询可用状态
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // A null predicate means the command is always enabled.
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// 带参数的委托命令（如设置页每行的读/写按钮，参数为该行）
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // A parameter that is not a T, such as null, reaches the predicate as default(T)
            // instead of throwing a cast error.
            return _canExecute == null || _canExecute(parameter is T value ? value : default(T));
        }

        public void Execute(object parameter)
        {
            // Same coercion as CanExecute, so both delegates see the same value for one parameter.
            _execute(parameter is T value ? value : default(T));
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
