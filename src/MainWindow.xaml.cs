/*
 * Runs the launcher's main window. A MainViewModel is built and set as the data context, and its
 * initialization starts once the window has loaded. The window also loads an optional logo and a
 * looping splash video, and passes the play, close and link clicks on to the view model or the
 * shell.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using PrimevalLauncher.ViewModels;

namespace PrimevalLauncher;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;
        LoadLogo();
        LoadSplashVideo();
    }

    private void LoadSplashVideo()
    {
        try
        {
            // Extrai o vídeo embutido para um arquivo temporário e o coloca em loop.
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/splash.mp4", UriKind.Absolute));
            // If the resource is missing, the video element is left without a source.
            if (resource == null) return;

            // The fixed file name means each launch overwrites the same temp file instead of
            // adding another copy.
            var tempPath = Path.Combine(Path.GetTempPath(), "PrimevalLauncher_splash.mp4");
            using (var fs = File.Create(tempPath))
                resource.Stream.CopyTo(fs);

            SplashVideo.Source = new Uri(tempPath, UriKind.Absolute);
            SplashVideo.Play();
        }
        catch
        {
            // Any failure while extracting or starting the video hides it, so no empty area is
            // shown.
            SplashVideo.Visibility = Visibility.Collapsed;
        }
    }

    private void SplashVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Rewinding before Play makes the video loop, because this handler runs at the end of each
        // pass.
        SplashVideo.Position = TimeSpan.Zero;
        SplashVideo.Play();
    }

    private void SplashVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        SplashVideo.Visibility = Visibility.Collapsed;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _vm.InitializeAsync();
    }

    private void LoadLogo()
    {
        var logoPath = Path.Combine(AppContext.BaseDirectory, "logo.png");
        // Without a logo.png next to the executable, the text logo stays visible.
        if (!File.Exists(logoPath)) return;
        try
        {
            LogoImage.Source = new BitmapImage(new Uri(logoPath, UriKind.Absolute));
            LogoImage.Visibility = Visibility.Visible;
            LogoText.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed, so this check guards it.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseClick(object sender, RoutedEventArgs e)
    {
        _vm.Cleanup();
        Close();
    }

    private void PlayClick(object sender, RoutedEventArgs e) => _vm.Play();

    private void DiscordClick(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Config.DiscordUrl) { UseShellExecute = true });

    private void SiteClick(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Config.BaseUrl) { UseShellExecute = true });
}
