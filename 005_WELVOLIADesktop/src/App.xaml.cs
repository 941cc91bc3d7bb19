/*
 * Starts the desktop client. A dispatcher handler marks unhandled UI exceptions as handled, logs
 * those that are not ApiException, and shows the message in the main window or in a message box.
 * With the "--sunucu" argument the app only starts the server launcher and exits. Otherwise
 * OpenAsync checks the server and the license, then shows either the login window or the
 * activation window.
 */
using System.IO;
using System.Windows;

namespace WELVOLIA.Desktop;

/// <summary>
/// WELVOLIA masaüstü uygulaması.
/// </summary>
public partial class App
{
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the process running instead of letting WPF
            // terminate it.
            args.Handled = true;
            if (args.Exception is not ApiException) LogError(args.Exception);

            var message = args.Exception is ApiException api
                ? api.Message
                : "Beklenmeyen bir hata oluştu: " + args.Exception.Message;

            if (Current.MainWindow is MainWindow main)
            {
                main.Notify(message, 3.6);
                return;
            }

            MessageBox.Show(message, "WELVOLIA", MessageBoxButton.OK, MessageBoxImage.Warning);
        };

        if (e.Args.Contains("--sunucu"))
        {
            ServerLauncher.Start();
            Shutdown();
            return;
        }

        // No window exists while OpenAsync awaits, so explicit shutdown keeps the app alive until
        // the first window is shown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            await OpenAsync(null);
        }
        catch (Exception problem)
        {
            if (problem is not ApiException) LogError(problem);
            MessageBox.Show(problem is ApiException ? problem.Message : "Beklenmeyen bir hata oluştu: " + problem.Message,
                "WELVOLIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
        }
    }

    /// <summary>Beklenmeyen hataları yerel günlük dosyasına yazar; dosya büyüyünce baştan başlar.</summary>
    private static void LogError(Exception problem)
    {
        try
        {
            // The environment variable overrides the default per-user log location.
            var path = Environment.GetEnvironmentVariable("WELVOLIA_HATA_LOG")
                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELVOLIA", "masaustu-hata.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // A log larger than 1,000,000 bytes is deleted before the append, so the file starts
            // over.
            if (File.Exists(path) && new FileInfo(path).Length > 1_000_000) File.Delete(path);

            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {problem}\r\n\r\n");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sunucuyu ve lisansı denetler, ardından giriş ya da etkinleştirme penceresini açar.
    /// </summary>
    public async Task OpenAsync(string? notice)
    {
        var up = await ServerLauncher.EnsureAsync();
        var loaded = up && await License.LoadAsync();

        // The login window is chosen when the server is down, when the license did not load, or
        // when it is usable; only a loaded but unusable license opens activation. A given notice
        // wins; otherwise a license warning or an unreachable-host text is used. LoadAsync is
        // skipped when the server is down.
        Window window = !loaded || License.Usable
            ? new LoginWindow(notice ?? (up
                ? License.Warning
                : Api.IsClient
                    ? "Ana bilgisayara ulaşılamıyor (" + Api.BaseAddress + "). Ana bilgisayarın açık ve aynı ağda olduğundan emin olun."
                    : null), false)
            : new ActivationWindow(License.Current);

        MainWindow = window;
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        window.Show();
    }
}
