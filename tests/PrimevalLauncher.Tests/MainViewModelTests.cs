using System.Net.Http;
using System.Runtime.Versioning;
using PrimevalLauncher.Stubs;
using PrimevalLauncher.ViewModels;
using Xunit;

namespace PrimevalLauncher.Tests;

/// <summary>
/// Config.InstallDir follows XDG_DATA_HOME, which is one per process, so these tests share one class and
/// xunit runs them one at a time.
/// </summary>
public sealed class MainViewModelTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("primeval-").FullName;
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private MainViewModel? _vm;

    public MainViewModelTests()
    {
        // GetFolderPath only answers with a data folder that exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
        Host("client/launcher/version.json", """{"version":"1.1.0"}""");
        Host("client/news.json", "[]");
    }

    public void Dispose()
    {
        _vm?.Cleanup();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, true);
    }

    private string HostDir => Path.Combine(_root, "host");

    private string Host(string relative, string content) => Write(Path.Combine(HostDir, relative), content);

    private static string Installed(string relative, string content) => Write(Path.Combine(Config.InstallDir, relative), content);

    private static string Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    private MainViewModel NewViewModel(HttpMessageHandler? handler = null)
        => _vm = new MainViewModel(new HttpClient(handler ?? new LauncherHost(HostDir)));

    [Fact]
    public async Task LauncherUpdate_SameVersion_LeavesTheInstalledLauncherAlone_AndDeletesTheOldCopy()
    {
        Installed("PrimevalLauncher.exe", "installed");
        var old = Installed("PrimevalLauncher.exe.old", "previous");

        // The host serves no launcher download, so a mistaken update fails here.
        await NewViewModel().InitializeAsync();

        Assert.Equal("installed", File.ReadAllText(Config.InstalledExe));
        Assert.False(File.Exists(old));
    }

    [Theory]
    [InlineData("""{"online":true}""", true)]
    [InlineData(null, false)]
    public async Task Status_IsOnlineOnlyWhileTheHostSaysSo(string? status, bool online)
    {
        if (status != null) Host("client/status.json", status);
        var vm = NewViewModel();

        await vm.InitializeAsync();

        Assert.Equal(online, vm.IsOnline);
    }

    [Fact]
    public async Task News_ListsTheHostTitles()
    {
        Host("client/news.json", """[{"title":"Servidor aberto"},{"title":"Evento de Natal"}]""");
        var vm = NewViewModel();

        await vm.InitializeAsync();

        Assert.Equal(["Servidor aberto", "Evento de Natal"], vm.News.Select(item => item.Title));
    }

    [Fact]
    public async Task ClientUpdate_DownloadsMissingAndOutdatedFiles_AndLeavesUpToDateOnesAlone()
    {
        Host("client/files/data/things.dat", "things v2");
        Host("client/files/data/sprites.spr", "sprites v2");
        Host("client/files/init.lua", "init");
        Installed("data/sprites.spr", "sprites v1");
        var upToDate = Installed("init.lua", "init");
        var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(upToDate, stamp);
        var vm = NewViewModel();
        var statuses = new List<string>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.StatusText)) statuses.Add(vm.StatusText); };

        await vm.InitializeAsync();

        Assert.Equal("things v2", File.ReadAllText(Path.Combine(Config.InstallDir, "data", "things.dat")));
        Assert.Equal("sprites v2", File.ReadAllText(Path.Combine(Config.InstallDir, "data", "sprites.spr")));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(upToDate));
        Assert.Contains(statuses, status => status.EndsWith("(2/2)..."));
        Assert.Equal("Pronto para jogar", vm.StatusText);
        Assert.True(vm.IsReady);
    }

    [Fact]
    public async Task ClientUpdate_GoesToTheFolderChosenInSetup()
    {
        var chosen = Path.Combine(_root, "Jogos", "Primeval");
        Write(Config.InstallDirFile, chosen);
        Host("client/files/init.lua", "init");

        await NewViewModel().InitializeAsync();

        Assert.Equal(Path.Combine(chosen, "PrimevalLauncher.exe"), Config.InstalledExe);
        Assert.Equal("init", File.ReadAllText(Path.Combine(chosen, "init.lua")));
    }

    [Fact]
    public async Task InitializeAsync_LetsHostErrorsReachTheCaller()
    {
        File.Delete(Path.Combine(HostDir, "client", "news.json"));
        var vm = NewViewModel();

        await Assert.ThrowsAsync<HttpRequestException>(vm.InitializeAsync);
        Assert.False(vm.IsReady);
    }

    [Fact]
    [UnsupportedOSPlatform("windows")]
    public async Task Play_StartsTheClientInItsFolder_OnlyOnceItIsUpdated()
    {
        Host($"client/files/{Config.GameExecutable}", "#!/bin/sh\npwd > started.txt\n");
        var game = Path.Combine(Config.InstallDir, Config.GameExecutable);
        var started = Path.Combine(Config.InstallDir, "started.txt");
        var vm = NewViewModel();

        // The client isn't there yet, so an attempt to start it would throw.
        vm.Play();
        await vm.InitializeAsync();
        File.SetUnixFileMode(game, File.GetUnixFileMode(game) | UnixFileMode.UserExecute);
        vm.Play();

        for (var i = 0; i < 100 && !(File.Exists(started) && File.ReadAllText(started).Trim() == Config.InstallDir); i++)
            await Task.Delay(50);
        Assert.Equal(Config.InstallDir, File.ReadAllText(started).Trim());
    }

    [Fact]
    public async Task Cleanup_StopsARunningDownload()
    {
        Host("client/files/data/things.dat", "things");
        var vm = NewViewModel(new BeforeEachRequest(new LauncherHost(HostDir), request =>
        {
            if (request.RequestUri!.AbsolutePath.StartsWith("/client/files/")) _vm!.Cleanup();
        }));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(vm.InitializeAsync);
        Assert.False(vm.IsReady);
    }

    private sealed class BeforeEachRequest(HttpMessageHandler inner, Action<HttpRequestMessage> action) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            action(request);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
