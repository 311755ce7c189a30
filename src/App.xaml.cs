using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using app_pc.Properties;

namespace app_pc;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        
        // Apply user-selected language from settings
        try
        {
            var lang = Settings.Default.Language;
            if (!string.IsNullOrEmpty(lang))
            {
                SwitchLanguage(lang);
            }
        }
        catch { }
        
        AppDomain.CurrentDomain.UnhandledException += (s, args) => MessageBox.Show((args.ExceptionObject as Exception)?.ToString() ?? "Unknown error", "Critical Error");
        // Marking it handled keeps the app running after the message box.
        DispatcherUnhandledException += (s, args) => { MessageBox.Show(args.Exception.ToString(), "Application Error"); args.Handled = true; };
        TaskScheduler.UnobservedTaskException += (s, args) => { MessageBox.Show(args.Exception.ToString(), "Task Error"); args.SetObserved(); };
    }

    /// <summary>
    /// Ensures the application terminates when the main window closes
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Ensure the application terminates when the main window closes
        base.OnExit(e);
        // Exit code is always 0, whatever e.ApplicationExitCode holds.
        Environment.Exit(0);
    }

    /// <summary>
    /// Dynamically loads a XAML resource dictionary and replaces the current language set.
    /// </summary>
    /// <param name="cultureCode">The culture string (e.g. "en-US" or "zh-CN").</param>
    public void SwitchLanguage(string cultureCode)
    {
        var dict = new ResourceDictionary();
        switch (cultureCode)
        {
            case "en-US":
                dict.Source = new Uri("Resources/Languages/en-US.xaml", UriKind.Relative);
                break;
            default:
                // Any code other than exactly "en-US", including unknown ones, falls back to
                // Chinese.
                dict.Source = new Uri("Resources/Languages/zh-CN.xaml", UriKind.Relative);
                break;
        }
        
        // Remove old language dictionaries
        this.Resources.MergedDictionaries.Clear();
        // Load new language into App level
        this.Resources.MergedDictionaries.Add(dict);
    }
}
