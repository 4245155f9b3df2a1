using System.IO;

namespace PrimevalLauncher;

internal static class Config
{
    public const string BaseUrl = "https://launcher-host.example";
    public const string DiscordUrl = "https://discord.gg/INVITE_CODE";

    /// <summary>
    /// Interpolated constants are allowed because BaseUrl is const, so every endpoint follows it.
    /// </summary>
    public const string ClientFilesUrl = $"{BaseUrl}/client/files";
    public const string ManifestUrl = $"{BaseUrl}/client/manifest.json";
    public const string NewsUrl = $"{BaseUrl}/client/news.json";
    public const string StatusUrl = $"{BaseUrl}/client/status.json";
    public const string LauncherVersionUrl = $"{BaseUrl}/client/launcher/version.json";
    public const string LauncherDownloadUrl = $"{BaseUrl}/client/launcher/PrimevalLauncher.exe";

    public const string GameExecutable = "otclient_gl_x64.exe";
    public const string LauncherVersion = "1.1.0";
    public const int StatusRefreshSeconds = 30;

    /// <summary>
    /// Setup records the folder the user chose in InstallDirFile, so the installed launcher, its update
    /// and the client all follow that folder; without a record they stay in the default one.
    /// </summary>
    public static string InstallDir => File.Exists(InstallDirFile) ? File.ReadAllText(InstallDirFile) : DefaultInstallDir;

    public static string InstallDirFile => Path.Combine(DefaultInstallDir, "install_dir.txt");

    private static string DefaultInstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Primeval");

    /// <summary>
    /// IsInstalled compares the running process path with this path to choose between setup and the
    /// main window.
    /// </summary>
    public static string InstalledExe => Path.Combine(InstallDir, "PrimevalLauncher.exe");
}
