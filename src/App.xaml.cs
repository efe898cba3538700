using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Peldera.Windows;

public partial class App : Application
{
    /// <summary>When set, the program starts itself again after it exits.</summary>
    public bool RestartOnExit { get; set; }

    /// <summary>
    /// A ready update is installed before the window opens, and the new version is started in place
    /// of this one. An update that fails to install leaves the current version running.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        using (var updater = new AppUpdater(ServiceConfiguration.Load(), AppInfo.DataDirectory, AppInfo.CurrentVersion))
        {
            if (updater.GetReady() is { } update)
            {
                try
                {
                    updater.Install(update, AppContext.BaseDirectory);
                    RestartOnExit = true;
                    Shutdown();
                    return;
                }
                catch { }
            }
        }
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        if (RestartOnExit) Process.Start(Path.Combine(AppContext.BaseDirectory, "CyvaVio.exe"));
    }
}
