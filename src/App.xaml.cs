/*
 * Decides what opens at startup: after installing a UI-thread error handler, it opens the main
 * window from the installed copy and the setup window otherwise.
 */
using System.Windows;
using System.Windows.Threading;

namespace PrimevalLauncher;

public partial class App : Application
{
    private void App_Startup(object sender, StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            Program.LogAndShow(args.Exception.ToString());
            // Marking the exception handled keeps the app running after the error is logged and
            // shown.
            args.Handled = true;
        };

        if (Program.IsInstalled())
            new MainWindow().Show();
        else
            new SetupWindow().Show();
    }
}
