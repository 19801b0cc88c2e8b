using System.Windows;

namespace Virtue.Launcher;

/// <summary>Owns process-wide launcher faults and the launcher updater's bootstrap step before the main window opens.</summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Registered before the bootstrap step, so a failure there is still logged.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ErrorLog.Write(args.Exception);
            // Marks the exception observed once it has been logged.
            args.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // This handler can only log, because the process is already going down. A thrown
            // object that is not an Exception is not logged.
            if (args.ExceptionObject is Exception error) ErrorLog.Write(error);
        };

        // A bootstrap run exits here before any window opens.
        if (LauncherUpdateService.HandleBootstrapArguments(e.Args))
        {
            Shutdown();
            return;
        }
        // A title is taken only when the arguments ask for update-and-play; otherwise it is null.
        GameTitle? requestedTitle = GameHandoff.RequestsUpdateAndPlay(e.Args)
            ? GameHandoff.RequestedTitle(e.Args)
            : null;
        MainWindow = new MainWindow(requestedTitle);
        MainWindow.Show();
    }

    /// <summary>
    /// WPF's last chance to explain itself. Without a handler the runtime tears the window
    /// down and whatever error it found goes with it. Persist first, so the message can say
    /// where the details were saved.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        string? written = ErrorLog.Write(e.Exception);
        // Marking it handled keeps the launcher running after the message.
        e.Handled = true;
        MessageBox.Show(
            "Something went wrong in the launcher. Try that again, or restart the launcher if it keeps happening." +
                (written is null ? "" : "\n\nDetails were saved to:\n" + written),
            "VIRTUE",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
