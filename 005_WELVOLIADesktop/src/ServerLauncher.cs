using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;

namespace WELVOLIA.Desktop;

/// <summary>
/// Ana bilgisayardaki sunucu: kurulumun sunucu.json'a yazdığı bağlantı noktası, veri klasörü ve ağ
/// paylaşımıyla masaüstünün yanındaki WELVOLIA.Api.exe'yi başlatır; istemci bilgisayarda sunucuyu
/// yerel ağda yeniden arar.
/// </summary>
public static class ServerLauncher
{
    private const string ServerName = "WELVOLIA.Api";
    private static readonly HttpClient Probe = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>Sunucu bu bilgisayarda çalışmıyorsa bir kez başlatır; istemci kurulumunda bir şey yapmaz.</summary>
    public static void Start()
    {
        if (Api.IsClient || Process.GetProcessesByName(ServerName).Length > 0) return;
        var exe = Path.Combine(AppContext.BaseDirectory, ServerName + ".exe");
        if (!File.Exists(exe)) return;

        // Paylaşımda diğer bilgisayarlar da bağlanır; değilse yalnızca bu bilgisayar.
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://{(Api.Shares ? "*" : "localhost")}:{Api.InstalledPort()}");
        if (Api.Setting("Database:DataFolder") is { Length: > 0 } folder)
        {
            start.ArgumentList.Add("--Database:DataFolder");
            start.ArgumentList.Add(folder);
        }
        if (Api.Setting("License:ServerUrl") is { Length: > 0 } licenseServer)
        {
            start.ArgumentList.Add("--License:ServerUrl");
            start.ArgumentList.Add(licenseServer);
        }
        start.ArgumentList.Add("--Network:Share");
        start.ArgumentList.Add(Api.Shares ? "true" : "false");
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// Sunucu yanıt veriyor mu: vermiyorsa istemcide ağda yeniden aranır, ana bilgisayarda başlatılıp
    /// en çok 30 saniye beklenir.
    /// </summary>
    public static async Task<bool> EnsureAsync()
    {
        if (await AnswersAsync()) return true;
        if (Api.IsClient) return await Api.RediscoverAsync() && await AnswersAsync();

        Start();
        for (var i = 0; i < 60; i++)
        {
            await Task.Delay(500);
            if (await AnswersAsync()) return true;
        }
        MessageBox.Show("Sunucu başlatılamadı (" + Api.BaseAddress + "). Programı yeniden kurmayı ya da bilgisayarı yeniden başlatmayı deneyin.",
            "WELVOLIA", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private static async Task<bool> AnswersAsync()
    {
        try
        {
            using var reply = await Probe.GetAsync(Api.BaseAddress + "/health");
            return reply.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
