/*
 * Reads /name=value and /name switches and fills Options from them, falling back to values saved
 * by an earlier install. It then takes one of three paths: uninstall, a windowless install that
 * logs to kurulum.log, or the wizard window. Each path returns the process exit code, and a bad
 * main-computer address stops before any path runs.
 */
using System.Text.Json;
using System.Windows;
using WELVOLIA.Licensing;

namespace WELVOLIA.Setup;

/// <summary>
/// Kurulum. Normalde kurulum penceresi açar; /sessiz ile pencere olmadan çalışır.
/// </summary>
public static class Program
{
    // Komutsuz çift tıklama sihirbazı açar (kurmak içindir).
    [STAThread]
    public static int Main(string[] args)
    {
        // Folder precedence is an explicit /klasor, then the installed folder, then the Options
        // default, and saved settings are read from whichever wins.
        string? folder = Arg("klasor") ?? Installer.InstalledFolder() ?? new Options().Folder;
        var settings = Installer.ReadSettings(folder);
        // Port must lie in 1024–65535, so /port=80 or an unparsable value falls back to 5187. A
        // given /anabilgisayar replaces the saved server URL and drops the saved server id, while
        // /ag or /anahtar without it clears the saved URL instead.
        var options = new Options
        {
            Folder = folder,
            Key = LicenseServer.NormalizeKey(Arg("anahtar")),
            AdminName = Arg("ad") ?? "",
            AdminEmail = Arg("eposta") ?? "",
            AdminPassword = Arg("sifre") ?? "",
            Port = int.TryParse(Arg("port") ?? settings.GetValueOrDefault("port"), out var p)
                   && p > 1023 && p < 65536 ? p : 5187,
            DataFolder = Arg("veri") ?? settings.GetValueOrDefault("Database:DataFolder"),
            Shortcuts = !Has("kisayolyok"),
            LicenseServerUrl = Arg("lisanssunucu") ?? settings.GetValueOrDefault("License:ServerUrl"),
            Share = Has("ag") || (!Has("tekbilgisayar")
                    && string.Equals(settings.GetValueOrDefault("Network:Share"), "true",
                        StringComparison.OrdinalIgnoreCase)),
            ServerUrl = Installer.NormalizeServerUrl(Arg("anabilgisayar"))
                        ?? (Has("ag") || Arg("anahtar") is not null
                            ? null
                            : settings.GetValueOrDefault("sunucu")),
            ServerId = Arg("anabilgisayar") is null ? settings.GetValueOrDefault("sunucuKimlik") : null,
            Firewall = !Has("guvenlikduvariyok"),
            Register = !Has("kayitsiz"),
        };
        // A non-null /anabilgisayar that normalizes to null is rejected with exit code 2.
        if (Arg("anabilgisayar") is not null && options.ServerUrl is null)
        {
            if (!Has("sessiz")) MessageBox.Show("Ana bilgisayar adresi geçersiz.", "WELVOLIA Kurulum");
            return 2;
        }

        if (Has("kaldir"))
        {
            // Without /klasor or a recorded install folder, the setup executable's own directory
            // becomes the target.
            string? target = Arg("klasor") ?? Installer.InstalledFolder()
                             ?? Path.GetDirectoryName(Environment.ProcessPath);
            // Declining the prompt exits with 1 before anything is uninstalled.
            if (!Has("sessiz") && MessageBox.Show(
                    "WELVOLIA bu bilgisayardan kaldırılsın mı?\n\nHasta kayıtlarınız ve yedekleriniz silinmez; şu klasörde durur:\n"
                    + Installer.DefaultDataFolder, "WELVOLIA'i Kaldır",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return 1;
            Installer.Uninstall(target);
            if (!Has("sessiz"))
                MessageBox.Show("WELVOLIA kaldırıldı. Verileriniz yerinde duruyor; programı yeniden kurarsanız kaldığınız yerden devam edersiniz.", "WELVOLIA",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }

        // Silent-mode exit codes are 0 for success, 2 for InstallException and 3 for any other
        // error.
        if (Has("sessiz"))
        {
            // VM/CI: GUI yok; adımlar kurulum.log'a yazılır.
            string log = Path.Combine(Directory.Exists(options.Folder) ? options.Folder : Path.GetTempPath(), "kurulum.log");
            // An IOException while writing is ignored, so a logging failure does not change the
            // result.
            void Say(string line)
            {
                try
                {
                    File.AppendAllText(log,
                        $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
                }
                catch (IOException) { /* günlük, durum değil */ }
            }
            try
            {
                Directory.CreateDirectory(options.Folder);
                // The log starts in the temp folder while the install folder does not exist, so a
                // failure creating that folder is still logged there, and it moves into the folder
                // once created.
                log = Path.Combine(options.Folder, "kurulum.log");
                // This blocks on the async install, and each progress report becomes a line such
                // as "%40 text".
                Installer.InstallAsync(options, (text, pct) => Say($"%{pct} {text}")).GetAwaiter().GetResult();
                Say("TAMAM");
                return 0;
            }
            catch (InstallException ex) { Say("HATA " + ex.Message); return 2; }
            catch (Exception ex) { Say("HATA " + ex); return 3; }
        }
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // Marking the exception handled keeps the wizard running after the message instead of
        // ending the process.
        app.DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = true;
            MessageBox.Show("Beklenmeyen bir hata oluştu: " + e.Exception.Message, "WELVOLIA Kurulum",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        // The wizard's Run result is the exit code, and closing the main window shuts the app
        // down.
        return app.Run(new Wizard(options));

        string? Arg(string name)
        {
            string? hit = args.FirstOrDefault(a =>
                a.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase));
            // The slice skips the slash, the name and the equals sign, then strips quotes, so
            // "/port=\"6000\"" gives 6000. Only the first match counts.
            return hit?[(name.Length + 2)..].Trim('"');
        }

        // Flags must match the whole argument, so "/ag=1" does not count as the /ag flag.
        bool Has(string name) =>
            args.Any(a => a.Equals("/" + name, StringComparison.OrdinalIgnoreCase));
    }
}
