/*
 * Holds the entry point that runs the WPF App, with two helpers. One checks whether the running
 * executable is the installed copy. The other appends errors to a log file and shows them in a
 * message box.
 */
using System.IO;
using System.Windows;

namespace PrimevalLauncher;

public static class Program
{
    /// <summary>
    /// The log path is read from the install folder once, when the class is first used.
    /// </summary>
    private static readonly string LogPath = Path.Combine(Config.InstallDir, "launcher_error.txt");

    [STAThread]
    public static int Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogAndShow(e.ExceptionObject?.ToString() ?? "Erro desconhecido");

        try
        {
            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }
        catch (Exception ex)
        {
            LogAndShow(ex.ToString());
            return 1;
        }
    }

    internal static bool IsInstalled()
    {
        // An empty path makes GetFullPath throw, and the catch turns that into false.
        var currentPath = Environment.ProcessPath ?? "";
        try
        {
            return string.Equals(
                Path.GetFullPath(currentPath),
                Path.GetFullPath(Config.InstalledExe),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    internal static void LogAndShow(string message)
    {
        try
        {
            Directory.CreateDirectory(Config.InstallDir);
            File.AppendAllText(LogPath, $"[{DateTime.Now:O}]\n{message}\n\n");
        }
        catch { }

        try
        {
            MessageBox.Show(message, "Primeval Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { }
    }
}
