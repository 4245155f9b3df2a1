/*
 * A four-page setup wizard copies the running executable into a folder the user picks and records
 * that folder for the installed launcher. The _page field is the shared state: GoTo shows the
 * matching page and sets the buttons, and the click handlers branch on it. From page 1, Next
 * switches to page 2 and starts RunInstallAsync. That method runs the steps in order: create the
 * folder, copy the file, write the record, then make any ticked shortcuts. It then moves to page
 * 3, where Finish can start the installed copy and shuts down; on any failure it returns to page
 * 1.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace PrimevalLauncher
{
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// Wizard page index from 0 to 3, written only by GoTo and read by the Next, Back and
        /// Cancel handlers.
        /// </summary>
        private int  _page = 0;
        /// <summary>
        /// Kept in step with TxtPath by the browse and text-changed handlers, and trimmed by
        /// NextClick before installing.
        /// </summary>
        private string _installDir = Config.InstallDir;

        public SetupWindow()
        {
            InitializeComponent();
            // RefreshDiskInfo reads TxtPath.Text rather than this field, so the box is filled
            // first.
            TxtPath.Text = _installDir;
            RefreshDiskInfo();
        }

        // ─── NAVIGATION ────────────────────────────────────────────────────────

        private void GoTo(int page)
        {
            _page = page;
            // One page is visible at a time; a page number outside 0–3 would hide all four.
            Page0.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
            Page1.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
            Page2.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
            Page3.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Back is offered only on page 1, and Cancel disappears on the finish page. Next is
            // disabled on page 2, so the installer can't be started twice.
            BtnBack.Visibility   = (page == 1)       ? Visibility.Visible : Visibility.Collapsed;
            BtnCancel.Visibility = (page < 3)        ? Visibility.Visible : Visibility.Collapsed;
            BtnNext.IsEnabled    = page != 2;
            BtnNext.Content      = page switch {
                1 => "  Instalar  ",
                3 => "  Concluir  ",
                _ => "Avançar  →"
            };

            var gold = new SolidColorBrush(Color.FromRgb(201, 168, 76));
            var gray = new SolidColorBrush(Color.FromRgb(51, 51, 51));
            // The dots fill cumulatively: on page 2, Dot0 to Dot2 are gold and Dot3 is gray.
            Dot0.Fill = page >= 0 ? gold : gray;
            Dot1.Fill = page >= 1 ? gold : gray;
            Dot2.Fill = page >= 2 ? gold : gray;
            Dot3.Fill = page >= 3 ? gold : gray;
            // Pages 0–2 read "Etapa 1 de 3" to "Etapa 3 de 3"; page 3 shows the done text instead
            // of a fourth step.
            TxtStep.Text = page == 3 ? "Concluído!" : $"Etapa {page + 1} de 3";
        }

        private void NextClick(object sender, RoutedEventArgs e)
        {
            // Page 2 has no case, so a click there does nothing even if the button were enabled.
            switch (_page)
            {
                case 0: GoTo(1); break;
                case 1:
                    // The text is re-read and trimmed here because TextChanged stores it
                    // untrimmed. A blank path leaves the wizard on page 1 with no message.
                    _installDir = TxtPath.Text.Trim();
                    if (string.IsNullOrWhiteSpace(_installDir)) return;
                    GoTo(2);
                    // The returned task is discarded; RunInstallAsync catches its own exceptions
                    // and moves the wizard on by itself.
                    _ = RunInstallAsync();
                    break;
                case 3: Finish(); break;
            }
        }

        private void BackClick(object sender, RoutedEventArgs e)
        {
            if (_page == 1) GoTo(0);
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // Cancel is ignored while installing, even though GoTo already hides the button then.
            if (_page == 2) return;
            if (MessageBox.Show("Cancelar a instalação do Primeval Launcher?",
                                "Cancelar", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                == MessageBoxResult.Yes)
                Application.Current.Shutdown();
        }

        // ─── PAGE 1: PATH ──────────────────────────────────────────────────────

        private void BrowseClick(object sender, RoutedEventArgs e)
        {
            // Opens at the current target folder; choosing one updates the box, the field and the
            // disk line together.
            var dlg = new OpenFolderDialog
            {
                Title            = "Selecione a pasta de instalação do Primeval Launcher",
                InitialDirectory = _installDir,
                Multiselect      = false
            };
            if (dlg.ShowDialog() == true)
            {
                TxtPath.Text  = dlg.FolderName;
                _installDir   = dlg.FolderName;
                RefreshDiskInfo();
            }
        }

        /// <summary>
        /// Runs on every edit, so the free-space line follows whatever drive root is typed.
        /// </summary>
        private void TxtPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            _installDir = TxtPath.Text;
            RefreshDiskInfo();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        // ─── PAGE 2: INSTALL ───────────────────────────────────────────────────

        private async Task RunInstallAsync()
        {
            BtnNext.IsEnabled = false;
            try
            {
                var installExe = Path.Combine(_installDir, "PrimevalLauncher.exe");
                // The setup program is its own payload: the running executable file is what gets
                // copied.
                var currentExe = Environment.ProcessPath!;

                Step(2,  "Criando pasta de instalação...");
                Directory.CreateDirectory(_installDir);
                Log("Pasta criada: " + _installDir);
                // The short delays do no work; they leave each progress step on screen briefly.
                await Task.Delay(250);

                Step(5, "Copiando PrimevalLauncher.exe...");
                Log("Copiando PrimevalLauncher.exe...");
                // Copy progress fills 5–85% of the bar. At half copied, pct is 0.5, giving 5 + 0.5
                // × 80 = 45%.
                await CopyWithProgress(currentExe, installExe, pct =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        BarSetup.Value = 5 + pct * 80;
                        TxtStatus.Text = "Copiando PrimevalLauncher.exe...";
                        TxtPct.Text    = $"{(int)(5 + pct * 80)}%";
                    });
                });
                Log("Arquivo copiado.");
                // The installed launcher reads its folder back from this record, wherever the user
                // put it.
                Directory.CreateDirectory(Path.GetDirectoryName(Config.InstallDirFile)!);
                // Storing the full path means a relative entry in the box still resolves to an
                // absolute folder later.
                File.WriteAllText(Config.InstallDirFile, Path.GetFullPath(_installDir));

                // The checkboxes are read once, after the copy, through the dispatcher.
                bool doDesktop   = Dispatcher.Invoke(() => ChkDesktop.IsChecked   == true);
                bool doStartMenu = Dispatcher.Invoke(() => ChkStartMenu.IsChecked == true);

                // The shortcut steps jump the bar to 88 and 94. With neither ticked, it goes from
                // about 85 straight to 100.
                if (doDesktop)
                {
                    Step(88, "Criando atalho na Área de Trabalho...");
                    CreateShortcut(installExe, Environment.SpecialFolder.Desktop);
                    Log("Atalho criado na Área de Trabalho.");
                    await Task.Delay(200);
                }
                if (doStartMenu)
                {
                    Step(94, "Criando atalho no Menu Iniciar...");
                    CreateShortcut(installExe, Environment.SpecialFolder.StartMenu);
                    Log("Atalho criado no Menu Iniciar.");
                    await Task.Delay(200);
                }

                Step(100, "Concluído!");
                Log("✓ Instalação concluída com sucesso!");
                await Task.Delay(500);
                Dispatcher.Invoke(() => GoTo(3));
            }
            catch (Exception ex)
            {
                // A failure in folder creation, the copy or the record write lands here. The
                // wizard returns to page 1 with Next enabled, so the user can change the path and
                // retry. Shortcut errors never arrive, because CreateShortcut swallows them.
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Falha durante a instalação:\n\n" + ex.Message,
                        "Primeval Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                    GoTo(1);
                    BtnNext.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Sets the bar to an absolute percentage; the label shows it truncated to a whole number.
        /// </summary>
        private void Step(double pct, string text)
        {
            Dispatcher.Invoke(() =>
            {
                BarSetup.Value = pct;
                TxtStatus.Text = text;
                TxtPct.Text    = $"{(int)pct}%";
            });
        }

        private void Log(string text)
        {
            Dispatcher.Invoke(() =>
            {
                // Each call appends a line. Nothing here clears the panel, so a retry adds its
                // lines below those of the failed run.
                LogPanel.Children.Add(new TextBlock
                {
                    Text       = "  " + text,
                    FontSize   = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                    Margin     = new Thickness(0, 2, 0, 0)
                });
            });
        }

        /// <summary>
        /// Copies in 1 MiB chunks and reports the fraction copied after each write; a 70 MiB file
        /// reports 70 times, ending at 1.0. An empty source never enters the loop and reports
        /// nothing. File.Create truncates an existing target, so reinstalling overwrites it.
        /// </summary>
        private static async Task CopyWithProgress(string src, string dst, Action<double> onProgress)
        {
            long total    = new FileInfo(src).Length;
            long copied   = 0;
            const int BUF = 1024 * 1024;
            var buffer    = new byte[BUF];

            await using var s = File.OpenRead(src);
            await using var d = File.Create(dst);

            int read;
            while ((read = await s.ReadAsync(buffer)) > 0)
            {
                await d.WriteAsync(buffer.AsMemory(0, read));
                copied += read;
                onProgress((double)copied / total);
            }
        }

        private static void CreateShortcut(string targetExe, Environment.SpecialFolder folder)
        {
            try {
                // Start Menu shortcuts go in its Programs subfolder, Desktop ones in the folder
                // itself. Both are named Primeval.lnk, so a repeat install replaces them.
                var folderPath = folder == Environment.SpecialFolder.StartMenu
                    ? Path.Combine(Environment.GetFolderPath(folder), "Programs")
                    : Environment.GetFolderPath(folder);

                // Uses the WScript.Shell COM object through late binding; if that ProgID isn't
                // registered, no shortcut is made.
                var wshType = Type.GetTypeFromProgID("WScript.Shell");
                if (wshType == null) return;
                dynamic wsh      = Activator.CreateInstance(wshType)!;
                dynamic lnk      = wsh.CreateShortcut(Path.Combine(folderPath, "Primeval.lnk"));
                lnk.TargetPath       = targetExe;
                lnk.WorkingDirectory = Path.GetDirectoryName(targetExe)!;
                lnk.Description      = "Primeval Launcher";
                lnk.Save();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(lnk);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(wsh);
            }
            catch { /* shortcut creation is optional */ }
        }

        // ─── PAGE 3: FINISH ────────────────────────────────────────────────────

        private void Finish()
        {
            var installExe = Path.Combine(_installDir, "PrimevalLauncher.exe");
            // Starts the installed copy only if the box is ticked and the file exists; setup shuts
            // down either way.
            if (ChkLaunch.IsChecked == true && File.Exists(installExe))
                Process.Start(new ProcessStartInfo(installExe) { UseShellExecute = true });
            Application.Current.Shutdown();
        }

        // ─── HELPERS ───────────────────────────────────────────────────────────

        private void RefreshDiskInfo()
        {
            try {
                // Without text the C: root is used. For "D:\Games" the root is "D:\". A relative
                // path yields an empty root, which makes DriveInfo throw into the fallback below.
                var root = Path.GetPathRoot(TxtPath?.Text ?? "C:\\") ?? "C:\\";
                var drv  = new DriveInfo(root);
                // Two divisions by 1024 turn bytes into MB: 5,368,709,120 bytes becomes 5120,
                // shown with group separators.
                long free = drv.AvailableFreeSpace / 1024 / 1024;
                if (TxtDiskInfo != null)
                    TxtDiskInfo.Text = $"Espaço necessário: ~70 MB  |  Disponível em {root}  {free:N0} MB";
            } catch {
                // An invalid root or a drive that isn't ready leaves only the space requirement on
                // screen.
                if (TxtDiskInfo != null) TxtDiskInfo.Text = "Espaço necessário: ~70 MB";
            }
        }
    }
}
