using System.Text.Json;
using System.Windows;

namespace WELVOLIA.Desktop;

/// <summary>Sunucudaki lisans durumu (GET /license): pencere başlığı, kullanılabilirlik, uyarı.</summary>
public static class License
{
    /// <summary>Son okunan durum; okunamadıysa boş (Undefined).</summary>
    public static JsonElement Current { get; internal set; }

    /// <summary>"WELVOLIA - {klinik}"; durum okunmadıysa "WELVOLIA".</summary>
    public static string Title => Current.Str("window", "WELVOLIA");

    public static bool Usable => Current.Bool("usable");

    /// <summary>Süre dolmak üzereyken sunucunun açıklaması; değilse null.</summary>
    public static string? Warning => Current.Bool("warning") ? Current.StrOrNull("message") : null;

    /// <summary>Durumu sunucudan okur; sunucu yanıt vermezse false.</summary>
    public static async Task<bool> LoadAsync()
    {
        try
        {
            Current = await Api.GetAsync("/license");
            return true;
        }
        catch (ApiException)
        {
            return false;
        }
    }

    /// <summary>Ayarlar → Lisans: durumu gösterir; anahtar girilip yenilenebilir.</summary>
    public static async Task ShowDialogAsync()
    {
        if (!await LoadAsync())
        {
            Shell.Notify("Lisans bilgisi alınamadı.");
            return;
        }
        var window = new ActivationWindow(Current) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
    }
}
