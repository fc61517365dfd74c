/*
 * Stops a second copy of the installer at startup by claiming a named mutex.
 */
using System.Threading;
using System.Windows;

namespace EpicPenWebInstaller;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private static Mutex? _mutex = null;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The static field keeps the owned mutex reachable for the process's lifetime.
        _mutex = new Mutex(true, "E2DF9EF1-A440-499E-BDE4-7548C6A3AB7E", out var firstInstance);
        if (!firstInstance)
        {
            Current.Shutdown();
        }

        base.OnStartup(e);
    }
}
