/*
 * Code-behind for the main window: it creates a MainViewModel as the DataContext, starts a
 * background update check, and builds the columns of RecordGrid and HistoryGrid in code. The
 * columns depend on the view model's cell and temperature counts, the current permission level and
 * localized resource strings. Because headers are copied as plain strings when the columns are
 * built, both grids are rebuilt when RecordColumnsChanged fires, when the monitor permission
 * changes, or when the language selection changes. SimpleUpdater reads a version XML from the
 * UpdateUrl app setting and downloads a newer package beside the executable. After the user
 * agrees, it hands off to a batch script that replaces the running file. Closing the window
 * disposes the view model and ends the process.
 */
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using app_pc.ViewModels;

using System.Threading.Tasks;
using System.Net;
using System.Configuration;
using System.Xml.Linq;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Windows.Data;
using System.Windows.Threading;

namespace app_pc
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the same instance that is assigned to DataContext; the handlers below guard it
        /// against null before using it.
        /// </summary>
        private MainViewModel _viewModel;

        public MainWindow()
        {
            // InitializeComponent has to run first, because the constructor then uses named
            // elements such as RecordGrid, HistoryGrid and LanguageComboBox.
            InitializeComponent();

            // 确保 TLS 1.2 (针对旧版 .NET Framework)
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            
            DataContext = new MainViewModel();
            _viewModel = DataContext as MainViewModel;

            // 检查更新
            if (_viewModel != null)
            {
                // The check runs on a thread-pool task, so the constructor returns without
                // waiting. Each progress message goes to the status log with an [Update] prefix.
                // CheckForUpdatesAsync catches its own exceptions and reports them through the
                // same callback.
                Task.Run(async () => 
                {
                    await SimpleUpdater.CheckForUpdatesAsync((msg) => 
                        _viewModel.AddStatusLog($"[Update] {msg}"));
                });
            }
            
            // Handlers are attached before the first column build, so any later change of counts
            // or permission rebuilds the grids; OnClosed detaches RecordColumnsChanged and the log
            // handler.
            if (_viewModel != null)
            {
                // 订阅列数变化事件
                _viewModel.RecordColumnsChanged += OnRecordColumnsChanged;
                // 订阅状态日志变化，实现自动滚动
                _viewModel.StatusLogs.CollectionChanged += OnStatusLogsCollectionChanged;
                
                // 订阅权限变化，以便刷新表格列
                if (_viewModel.MonitorVM != null)
                {
                    _viewModel.MonitorVM.PermissionLevelChanged += OnPermissionLevelChanged;
                }
                
                // 初始化动态列
                BuildRecordColumns(_viewModel.MaxCellCount, _viewModel.MaxTempCount);
                // The first build uses the current MaxCellCount and MaxTempCount; with a count of
                // zero, the grid gets only the fixed columns.
                BuildHistoryColumns(_viewModel.MaxCellCount, _viewModel.MaxTempCount);
            }
            
            // 初始化语言选择
            try 
            {
                // Finds the ComboBoxItem whose Tag text equals the stored culture code and selects
                // it. An empty setting or no match leaves the selection unchanged, and any
                // exception from reading settings is swallowed.
                var lang = Properties.Settings.Default.Language;
                if (!string.IsNullOrEmpty(lang))
                {
                    foreach (ComboBoxItem item in LanguageComboBox.Items)
                    {
                        if (item.Tag != null && item.Tag.ToString() == lang)
                        {
                            // The selection happens before OnLanguageChanged is attached below, so
                            // restoring it does not call SwitchLanguage, save the setting again or
                            // rebuild the columns.
                            LanguageComboBox.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
            catch { }

            // 监听语言切换，以便切换语言时也能刷新表头
            LanguageComboBox.SelectionChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Only Add actions scroll; removals, moves and resets leave the scroll position alone. The
        /// Count check inside the deferred action covers a list that was emptied before the
        /// callback ran.
        /// </summary>
        private void OnStatusLogsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // 仅在新增日志时自动滚动到顶部（最新）
            if (e.Action == NotifyCollectionChangedAction.Add && StatusLogList != null)
            {
                // 使用 Dispatcher 确保 UI 更新后再滚动
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    if (StatusLogList.Items.Count > 0)
                    {
                        StatusLogList.ScrollIntoView(StatusLogList.Items[0]);
                    }
                }));
            }
        }

        /// <summary>
        /// Teardown runs in this order: detach handlers, dispose the view model, let the base class
        /// raise Closed, shut down the WPF application, then call Environment.Exit(0).
        /// Environment.Exit ends the process even if foreground threads, such as a running update
        /// task, are still working.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // 取消事件订阅和清理资源
            var viewModel = this.DataContext as MainViewModel;
            if (viewModel != null)
            {
                viewModel.RecordColumnsChanged -= OnRecordColumnsChanged;
                viewModel.StatusLogs.CollectionChanged -= OnStatusLogsCollectionChanged;
                viewModel.Dispose();
            }
            base.OnClosed(e);
            
            // 强制关闭应用程序
            App.Current.Shutdown();
            System.Environment.Exit(0);
        }

        /// <summary>
        /// PasswordBox.Password is not a dependency property and cannot be bound in XAML, so every
        /// change is copied into the view model here.
        /// </summary>
        private void OnPermissionPasswordChanged(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as MainViewModel;
            if (viewModel == null) return;
            if (sender is PasswordBox passwordBox)
            {
                viewModel.PermissionPassword = passwordBox.Password;
            }
        }

        /// <summary>
        /// Marking the event handled stops the typed text from reaching the box whenever
        /// IsTextAllowed rejects it.
        /// </summary>
        private void OnPasswordPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        /// <summary>
        /// Accepts only strings made entirely of ASCII digits: "7" or "42" pass, while "a", "4a" or
        /// an empty composition fail.
        /// </summary>
        private static bool IsTextAllowed(string text)
        {
            // 仅允许输入数字
            return Regex.IsMatch(text, "^[0-9]+$");
        }

        /// <summary>
        /// 从资源字典获取字符串（供 ViewModel 调用）
        /// </summary>
        public static string GetString(string key)
        {
            // Falls back to the key itself when there is no running Application, when the resource
            // is missing or not a string, or when the lookup throws. A missing header therefore
            // shows a raw key such as "Header_SOC" instead of failing.
            try
            {
                if (Application.Current == null) return key;
                return Application.Current.TryFindResource(key) as string ?? key;
            }
            catch
            {
                return key;
            }
        }

        /// <summary>
        /// 响应列数变化事件，动态添加列头
        /// </summary>
        private void OnRecordColumnsChanged(int cellCount, int tempCount)
        {
            // Both grids are rebuilt synchronously on the thread that raised the event, unlike
            // OnPermissionLevelChanged, which queues the rebuild on the dispatcher.
            BuildRecordColumns(cellCount, tempCount);
            BuildHistoryColumns(cellCount, tempCount);
        }

        private void OnPermissionLevelChanged()
        {
            // The counts are read from the view model when the queued action runs, not when the
            // event fires; if Application.Current or its Dispatcher is null, the rebuild is
            // skipped.
            if (_viewModel != null)
            {
                // 权限变化时，重新构建两个表格的列
                // 使用 Dispatcher 确保 UI 线程安全
                Application.Current?.Dispatcher?.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    BuildRecordColumns(_viewModel.MaxCellCount, _viewModel.MaxTempCount);
                    BuildHistoryColumns(_viewModel.MaxCellCount, _viewModel.MaxTempCount);
                }));
            }
        }

        /// <summary>
        /// Rebuilds RecordGrid from scratch. It clears every column, then adds the fixed columns,
        /// one voltage column per cell, one temperature column per sensor and five status columns;
        /// the call order is the left-to-right column order. For example, with cellCount 3 and
        /// tempCount 2 the dynamic part binds CellVoltageItems[0] to [2] with headers numbered 1 to
        /// 3, then CellTempItems[0] and [1] numbered 1 and 2. Missing permission information counts
        /// as PermissionLevel.普通.
        /// </summary>
        private void BuildRecordColumns(int cellCount, int tempCount)
        {
            if (RecordGrid == null) return;

            // 检查权限
            var permission = _viewModel?.MonitorVM?.CurrentPermissionLevel ?? PermissionLevel.普通;
            // The remaining-capacity and full-capacity columns appear only at PermissionLevel.超级用户
            // or higher, which relies on the numeric order of the enum values.
            bool isSuper = permission >= PermissionLevel.超级用户;

            RecordGrid.Columns.Clear();
            
            // 静态列
            AddColumn(RecordGrid, GetString("Header_Time"), "Time", 160);
            AddColumn(RecordGrid, GetString("Header_PackVoltage"), "PackVoltage", 90);
            AddColumn(RecordGrid, GetString("Header_PackCurrent"), "PackCurrent", 90);
            AddColumn(RecordGrid, GetString("Header_SOC"), "Soc", 70);
            AddColumn(RecordGrid, GetString("Header_SOH"), "Soh", 70);
            if (isSuper)
            {
                AddColumn(RecordGrid, GetString("Header_RemainCapacity"), "RemainCapacity", 90);
                AddColumn(RecordGrid, GetString("Header_FullCapacity"), "FullCapacity", 90);
            }
            AddColumn(RecordGrid, GetString("Header_DesignCapacity"), "DesignCapacity", 90);
            AddColumn(RecordGrid, GetString("Header_CycleCount"), "CycleCount", 70);
            AddColumn(RecordGrid, GetString("Header_SocCurrent"), "SocCurrent", 90);
            AddColumn(RecordGrid, GetString("Header_MosTemp"), "MosTemp", 80);
            AddColumn(RecordGrid, GetString("Header_EnvTemp"), "EnvTemp", 80);
            AddColumn(RecordGrid, GetString("Header_MaxCellVoltage"), "MaxCellVoltage", 90);
            AddColumn(RecordGrid, GetString("Header_MinCellVoltage"), "MinCellVoltage", 90);

            // 动态列 - 电芯电压
            for (int i = 0; i < cellCount; i++)
            {
                // Header_CellVoltage is used as a format string whose {0} receives the one-based
                // index; if the resource is missing, the key has no placeholder and every such
                // column shows the bare key.
                AddColumn(RecordGrid, string.Format(GetString("Header_CellVoltage"), i + 1), $"CellVoltageItems[{i}]", 90);
            }

            // 动态列 - 电芯温度
            for (int i = 0; i < tempCount; i++)
            {
                AddColumn(RecordGrid, string.Format(GetString("Header_CellTemp"), i + 1), $"CellTempItems[{i}]", 90);
            }

            // 静态列 - 警告/保护/故障/状态/控制
            AddColumn(RecordGrid, GetString("Header_Warning"), "Warning", 220);
            AddColumn(RecordGrid, GetString("Header_Protection"), "Protection", 220);
            AddColumn(RecordGrid, GetString("Header_Fault"), "Fault", 200);
            AddColumn(RecordGrid, GetString("Header_Status"), "Status", 200);
            AddColumn(RecordGrid, GetString("Header_Function"), "Function", 200);
        }

        /// <summary>
        /// Built the same way as BuildRecordColumns, but with a leading Count column and without
        /// the MaxCellVoltage and MinCellVoltage columns.
        /// </summary>
        private void BuildHistoryColumns(int cellCount, int tempCount)
        {
            if (HistoryGrid == null) return;

            // 检查权限
            var permission = _viewModel?.MonitorVM?.CurrentPermissionLevel ?? PermissionLevel.普通;
            bool isSuper = permission >= PermissionLevel.超级用户;

            HistoryGrid.Columns.Clear();
            
            // 静态列 - 编号/时间/总压/电流/SOC/SOH/剩余容量/满充/设计容量/循环
            AddColumn(HistoryGrid, GetString("Header_Count"), "Count", 70);
            AddColumn(HistoryGrid, GetString("Header_Time"), "Time", 160);
            AddColumn(HistoryGrid, GetString("Header_PackVoltage"), "PackVoltage", 90);
            AddColumn(HistoryGrid, GetString("Header_PackCurrent"), "PackCurrent", 90);
            AddColumn(HistoryGrid, GetString("Header_SOC"), "Soc", 70);
            AddColumn(HistoryGrid, GetString("Header_SOH"), "Soh", 70);
            if (isSuper)
            {
                AddColumn(HistoryGrid, GetString("Header_RemainCapacity"), "RemainCapacity", 90);
                AddColumn(HistoryGrid, GetString("Header_FullCapacity"), "FullCapacity", 90);
            }
            AddColumn(HistoryGrid, GetString("Header_DesignCapacity"), "DesignCapacity", 90);
            AddColumn(HistoryGrid, GetString("Header_CycleCount"), "CycleCount", 70);
            // 静态列 - 判断芯片电量/MOS温度/环境温度
            AddColumn(HistoryGrid, GetString("Header_SocCurrent"), "SocCurrent", 90);
            AddColumn(HistoryGrid, GetString("Header_MosTemp"), "MosTemp", 80);
            AddColumn(HistoryGrid, GetString("Header_EnvTemp"), "EnvTemp", 80);

            // 动态列 - 电芯电压
            for (int i = 0; i < cellCount; i++)
            {
                AddColumn(HistoryGrid, string.Format(GetString("Header_CellVoltage"), i + 1), $"CellVoltageItems[{i}]", 90);
            }

            // 动态列 - 电芯温度
            for (int i = 0; i < tempCount; i++)
            {
                AddColumn(HistoryGrid, string.Format(GetString("Header_CellTemp"), i + 1), $"CellTempItems[{i}]", 90);
            }

            // 静态列 - 警告/保护/故障/状态/控制
            AddColumn(HistoryGrid, GetString("Header_Warning"), "Warning", 220);
            AddColumn(HistoryGrid, GetString("Header_Protection"), "Protection", 220);
            AddColumn(HistoryGrid, GetString("Header_Fault"), "Fault", 200);
            AddColumn(HistoryGrid, GetString("Header_Status"), "Status", 200);
            AddColumn(HistoryGrid, GetString("Header_Function"), "Function", 200);
        }

        /// <summary>
        /// Each column binds its path relative to the row item and has a fixed pixel width. If a
        /// row has fewer entries than an indexed path such as CellVoltageItems[4] expects, the
        /// binding fails quietly and the cell stays empty; no exception is thrown.
        /// </summary>
        private void AddColumn(DataGrid grid, string header, string path, double width)
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path),
                Width = width
            });
        }

        /// <summary>
        /// Items without a Tag are ignored. The rebuild comes after SwitchLanguage so that
        /// GetString reads the headers from the newly switched dictionary.
        /// </summary>
        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cb && cb.SelectedItem != null)
            {
                ComboBoxItem item = cb.SelectedItem as ComboBoxItem;
                if (item != null && item.Tag != null)
                {
                    string cultureCode = item.Tag.ToString();
                    
                    // 切换语言字典
                    ((App)Application.Current).SwitchLanguage(cultureCode);
                    
                    // 持久化保存语言设置
                    try
                    {
                        // Comparing first avoids writing the settings file when the same language
                        // is selected again.
                        if (Properties.Settings.Default.Language != cultureCode)
                        {
                            Properties.Settings.Default.Language = cultureCode;
                            Properties.Settings.Default.Save();
                        }
                    }
                    catch { }
                    
                    // ResourceReferenceExpression 会自动更新绑定的资源
                    // 但列头字符串是通过 GetString() 在构建时获取的，需要重建
                    if (_viewModel != null)
                    {
                        // 通知ViewModel刷新数据
                        _viewModel.UpdateLanguage();
                        // 重建表格列头
                        BuildRecordColumns(_viewModel.MaxCellCount, _viewModel.MaxTempCount);
                        BuildHistoryColumns(_viewModel.MaxCellCount, _viewModel.MaxTempCount);
                    }
                }
            }
        }

        /// <summary>
        /// Runs RefreshPortsCommand each time the drop-down opens, with a null parameter and
        /// without checking CanExecute.
        /// </summary>
        private void OnPortsDropDownOpened(object sender, EventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.RefreshPortsCommand.Execute(null);
            }
        }

        /// <summary>
        /// The three copy handlers each put one InfoData field of MonitorVM on the clipboard; they
        /// do nothing when the view model or MonitorVM is null.
        /// </summary>
        private void CopyModelSn_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null && _viewModel.MonitorVM != null)
            {
                Clipboard.SetText(_viewModel.MonitorVM.InfoData.ModelSn);
            }
        }

        private void CopyPackSn_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null && _viewModel.MonitorVM != null)
            {
                Clipboard.SetText(_viewModel.MonitorVM.InfoData.PackSn);
            }
        }

        private void CopyUid_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null && _viewModel.MonitorVM != null)
            {
                Clipboard.SetText(_viewModel.MonitorVM.InfoData.Uid);
            }
        }
    }

    /// <summary>
    /// A static updater with no state of its own: CheckForUpdatesAsync compares versions,
    /// DownloadUpdateAsync fetches the package and asks the user, and ApplyUpdate hands over to a
    /// script and exits. The names update_pkg.exe and update.bat also appear literally inside the
    /// script text, so renaming a constant means editing the script too.
    /// </summary>
    public class SimpleUpdater
    {
        // 配置项
        private const string VersionFileName = "version.xml";
        private const string UpdateFileName = "update_pkg.exe";
        private const string UpdaterBatName = "update.bat";

        /// <summary>
        /// An absent or empty UpdateUrl setting ends the check without any message. The downloaded
        /// XML needs a root element named item with non-empty version and url children; otherwise
        /// the method returns silently after the first log line.
        /// </summary>
        public static async Task CheckForUpdatesAsync(Action<string> logAction = null)
        {
            try
            {
                var updateUrl = System.Configuration.ConfigurationManager.AppSettings["UpdateUrl"];
                if (string.IsNullOrEmpty(updateUrl)) return;

                logAction?.Invoke("正在检查更新...");

                using (var client = new WebClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var content = await client.DownloadStringTaskAsync(new Uri(updateUrl));
                    
                    var doc = XDocument.Parse(content);
                    var item = doc.Element("item");
                    if (item == null) return;

                    var verStr = item.Element("version")?.Value;
                    var url = item.Element("url")?.Value;

                    if (string.IsNullOrEmpty(verStr) || string.IsNullOrEmpty(url)) return;

                    // new Version throws on text such as "v1.2"; that error, like any network or
                    // XML error, reaches the catch below and is reported through logAction.
                    var remoteVer = new Version(verStr);
                    var localVer = Assembly.GetEntryAssembly().GetName().Version;

                    logAction?.Invoke($"当前版本: v{localVer}, 最新版本: v{remoteVer}");

                    if (remoteVer > localVer)
                    {
                        logAction?.Invoke($"发现新版本 v{remoteVer}，开始后台下载...");
                        await DownloadUpdateAsync(url, remoteVer, logAction);
                    }
                    else
                    {
                        logAction?.Invoke("当前已是最新版本。");
                    }
                }
            }
            catch (Exception ex)
            {
                logAction?.Invoke($"更新检查失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Downloads to update_pkg.exe in the base directory, replacing any earlier file of that
        /// name, then shows a Yes/No box; only Yes calls ApplyUpdate. A failure in the download or
        /// in ApplyUpdate is logged, and the program keeps running.
        /// </summary>
        private static async Task DownloadUpdateAsync(string url, Version newVersion, Action<string> logAction)
        {
            try
            {
                string tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdateFileName);

                using (var client = new WebClient())
                {
                   await client.DownloadFileTaskAsync(new Uri(url), tempPath);
                }

                logAction?.Invoke($"新版本 v{newVersion} 下载完成。");

                // 询问用户是否重启
                var result = System.Windows.MessageBox.Show(
                    $"发现新版本 v{newVersion} 已下载完成。\n是否立即重启以应用更新？",
                    "软件更新",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Asterisk);

                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    logAction?.Invoke("正在应用更新并重启...");
                    ApplyUpdate(tempPath);
                }
                else
                {
                    logAction?.Invoke("用户取消了重启更新。");
                }
            }
            catch (Exception ex)
            {
                logAction?.Invoke($"更新下载失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes update.bat beside the executable, starts it hidden and exits. The script loops
        /// while tasklist shows the process: it force-kills it, waits one second and checks again.
        /// It then deletes the old file, renames update_pkg.exe to the old name, starts it and
        /// deletes itself.
        /// </summary>
        private static void ApplyUpdate(string newFilePath)
        {
            string currentExePath = Assembly.GetEntryAssembly().Location;
            string batPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdaterBatName);
            string currentFileName = Path.GetFileName(currentExePath);
            // The script adds ".exe" back to this name, so the process match depends on the entry
            // assembly's file having that extension.
            string processName = Path.GetFileNameWithoutExtension(currentExePath);

            string scriptContent = @"
@echo off
:loop
tasklist | find /i """ + processName + @".exe"" >nul
if %errorlevel%==0 (
    taskkill /f /im """ + processName + @".exe"" >nul
    timeout /t 1 /nobreak >nul
    goto loop
)
del """ + currentFileName + @"""
ren ""update_pkg.exe"" """ + currentFileName + @"""
start """" """ + currentFileName + @"""
del ""update.bat""
";
            // WriteAllText replaces any earlier update.bat.
            File.WriteAllText(batPath, scriptContent);

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = batPath,
                // The script names its files without a folder, so it runs in the install folder.
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);

            // Exiting right after the script starts lets its loop find the process gone; Windows
            // does not allow a running executable to be deleted or replaced.
            Environment.Exit(0);
        }
    }
}
