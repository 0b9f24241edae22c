/*
 * Picks one of two roles at startup from the command-line arguments. As tracker host it runs the
 * host until RunAsync finishes, then disposes it and shuts down. Otherwise it restores the cached
 * session, creates and starts the shared services, then shows the main window. OnExit disposes
 * whatever either role created.
 */
using System.Windows;
using BrineNex;

namespace UltraHUD;

/// <summary>
/// Starts as the overlay, or with --tracker-host [--parent-pid N] as the hidden tracker host.
/// </summary>
public partial class App : Application
{
    public static bool IsShuttingDown { get; private set; }

    private TrackerHostProcess? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (TrackerHostProcess.IsTrackerHostMode(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _host = new TrackerHostProcess(TrackerHostProcess.GetParentProcessId(e.Args));
            try
            {
                await _host.RunAsync();
            }
            finally
            {
                _host.Dispose();
                _host = null;
                // Reached whether RunAsync ends normally or throws, so the host role always ends
                // the app.
                Shutdown();
            }
            return;
        }

        AccountService.RestoreSessionFromLocalCache(validateWithBackend: false);
        AppServices.Tracker = new TrackerProxyService();
        AppServices.Weather = new WeatherService();
        AppServices.Tracker.Start();

        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        IsShuttingDown = true;
        _host?.Dispose();
        AppServices.Tracker?.Dispose();
        AppServices.Weather?.Dispose();
        base.OnExit(e);
    }
}
