/*
 * Manages the Google Drive backup link. LoadAsync fetches the status into _data and draws the
 * connection card and the backup list. Edit, sync and disconnect each call one endpoint and then
 * reload. Connect only opens the consent page in the browser, so the user must press refresh
 * afterwards. Restore replaces the data and then signs the user out. EditAsync builds its form
 * from the last loaded status and does nothing until a load has succeeded.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using static WELVOLIA.Desktop.Views.Screen;

using Action = System.Action;

namespace WELVOLIA.Desktop.Views;

/// <summary>
/// Google Drive yedeği: bağlantı durumu, Google uygulama kimliği, otomatik gönderim ve saklama
/// sayısı, tarayıcıda bağlanma, elle eşitleme, Drive'daki yedekler ve geri yükleme, bağlantıyı
/// kesme. Routes: GET /backups/drive, PUT /backups/drive/settings, POST /backups/drive/connect,
/// POST /backups/drive/sync, POST /backups/drive/restore, DELETE /backups/drive.
/// </summary>
public sealed class DriveView : UserControl
{
    /// <summary>
    /// Subtitle that also serves as the error line when the status request fails.
    /// </summary>
    readonly TextBlock _sub = new() { Text = "Google Drive durumu okunuyor…" };
    readonly StackPanel _state = new(), _files = new();
    /// <summary>
    /// Last status object. EditAsync refuses to run while this still holds the default value.
    /// </summary>
    JsonElement _data;

    public DriveView(Action back)
    {
        Content = Page("Google Drive Yedeği", _sub,
            [
                Action("Ayarlar", "\uE72B", "Ayarlar ekranına dön", false, back),
                Action("Yenile", "\uE72C", "Drive durumunu yenile", false, () => Try(LoadAsync)),
                Action("Bilgileri Düzenle", "\uE70F", "Google Drive ayarlarını düzenle", false, () => Try(EditAsync)),
                Action("Şimdi Eşitle", "\uE898", "Yedekleri şimdi Drive'a gönder", false, () => Try(SyncAsync)),
                Action("Bağlan", "\uE8A7", "Google hesabını tarayıcıda bağla", true, () => Try(ConnectAsync)),
            ],
            Card("Bağlantı", _state), Card("Drive'daki Yedekler", _files));
        Loaded += (_, _) => Try(LoadAsync);
    }

    async Task LoadAsync()
    {
        // On ApiException only the subtitle changes; the previous cards stay on screen.
        try { _data = await Api.GetAsync("/backups/drive"); }
        catch (ApiException ex) { _sub.Text = ex.Message; return; }
        var d = _data;
        // Three states, checked in this order: no app id configured, connected (with account and
        // folder shown), and configured but not connected.
        _sub.Text = !d.Bool("configured") ? "Google uygulama kimliği girilmedi · önce “Bilgileri Düzenle”"
            : d.Bool("connected") ? $"Bağlı: {d.Str("account")} · “{d.Str("folderName")}” klasörü" : "Bağlı değil · “Bağlan” ile Google hesabınızı seçin";

        _state.Children.Clear();
        // The disconnect link is created on every load but placed in the row only when connected.
        // Otherwise a single status pill shows "Ayarlanmadı" or "Bağlı değil".
        var disconnect = Link("Bağlantıyı kes", "Google Drive bağlantısını kes", () => Try(DisconnectAsync));
        _state.Children.Add(Row(d.Bool("connected") ? d.Str("account") : "Hesap bağlı değil",
            (d.Bool("auto") ? $"Otomatik gönderim açık · Drive'da son {d.Int("keep")} yedek tutulur" : "Otomatik gönderim kapalı")
            + (d.Time("lastSyncUtc") is { } t ? " · son eşitleme " + t.ToString("d MMM HH:mm", Fmt.Tr) : "") + (d.Int("pending") > 0 ? $" · {d.Int("pending")} yedek gönderilmeyi bekliyor" : ""),
            d.Bool("connected") ? [disconnect, Pill("Bağlı", Tone.Emerald)] : [Pill(d.Bool("configured") ? "Bağlı değil" : "Ayarlanmadı", Tone.Slate)]));
        _state.Children.Add(Note("Google Cloud'da izin verilen yönlendirme adresi: " + d.Str("redirectUri")));
        // Only a non-empty lastError is shown; null or an empty string adds nothing.
        if (d.StrOrNull("lastError") is { Length: > 0 } err) _state.Children.Add(Note("Son hata: " + err));

        _files.Children.Clear();
        var files = d.List("files").ToList();
        // The empty-list note differs with the connection state.
        if (files.Count == 0) _files.Children.Add(Note(d.Bool("connected") ? "Drive'da henüz yedek yok." : "Bağlandıktan sonra Drive'daki yedekler burada listelenir."));
        // Size is bytes divided by 1048576 and formatted "0.#", so 5242880 bytes shows as 5 MB.
        // Each restore link captures its own file element.
        foreach (var f in files)
            _files.Children.Add(Row(f.Str("name"), $"{f.Time("createdAtUtc")?.ToString("d MMM yyyy HH:mm", Fmt.Tr)} · {Fmt.Number(f.Num("size") / 1048576, "0.#")} MB · {f.Str("type")}",
                Link("Geri yükle", f.Str("name") + " yedeğini geri yükle", () => Try(() => RestoreAsync(f))),
                Pill(f.Bool("local") ? "Bu bilgisayarda da var" : "Yalnız Drive'da", f.Bool("local") ? Tone.Emerald : Tone.Amber)));
    }

    async Task EditAsync()
    {
        var d = _data;
        // Guards against opening the form before any successful load, when _data does not hold an
        // object.
        if (d.ValueKind != JsonValueKind.Object) return;
        // Keep options are turned into strings so the choice list can match
        // d.Int("keep").ToString().
        var keeps = d.List("keepOptions").Select(k => k.ToString()).ToList();
        var fields = new List<FormField>();
        // When the settings come from configuration, the id and secret fields are left out and
        // clientId is sent as null.
        if (!d.Bool("fromConfig"))
        {
            fields.Add(new("clientId", "İstemci kimliği (Client ID)") { Value = d.Str("clientId"), Hint = "….apps.googleusercontent.com" });
            // The secret is never prefilled; the hint only says whether one is already stored.
            fields.Add(new("clientSecret", "Gizli anahtar (Client secret)", FieldKind.Password) { Hint = d.Bool("clientSecretSet") ? "Kayıtlı. Değiştirmek için yazın." : "Google Cloud'daki OAuth istemcisinin anahtarı." });
        }
        fields.Add(new("auto", "Yeni yedekler Drive'a kendiliğinden gönderilsin", FieldKind.Check) { Value = d.Bool("auto") ? "1" : "0" });
        fields.Add(new("keep", "Drive'da tutulacak yedek sayısı", FieldKind.Choice) { Options = keeps, Value = d.Int("keep").ToString(), Half = true });
        // The test address field exists only with testOverride, and testBaseUrl is sent as null
        // otherwise.
        if (d.Bool("testOverride")) fields.Add(new("testBaseUrl", "Deneme adresi (yalnız bu bilgisayar)") { Value = d.Str("testBaseUrl") });
        if (!FormDialog.Show("Google Drive", "Google Cloud'da bir OAuth istemcisi oluşturup kimliğini ve anahtarını buraya girin.", fields,
                async f => await Api.PutAsync("/backups/drive/settings", new
                {
                    clientId = d.Bool("fromConfig") ? null : f["clientId"],
                    clientSecret = f.Text("clientSecret"),
                    auto = f.Checked("auto"),
                    keep = f.Whole("keep"),
                    testBaseUrl = d.Bool("testOverride") ? f["testBaseUrl"] : null,
                }))) return;
        Shell.Notify("Google Drive ayarları kaydedildi.");
        await LoadAsync();
    }

    async Task ConnectAsync()
    {
        // If the reply has no url, the method returns without any notice.
        var r = await Api.PostAsync("/backups/drive/connect", new { returnTo = (string?)null });
        if (r.StrOrNull("url") is not { } url) return;
        // UseShellExecute lets the operating system open the URL in the default browser.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        Shell.Notify("Tarayıcıda Google hesabınızı seçip izin verin, sonra “Yenile”ye basın.");
    }

    async Task SyncAsync()
    {
        var r = await Api.PostAsync("/backups/drive/sync", new { });
        // A server message, when present, replaces the count summary.
        Shell.Notify(r.StrOrNull("message") ?? $"{r.Int("uploaded")} yedek gönderildi, {r.Int("removed")} eski yedek silindi.");
        await LoadAsync();
    }

    async Task RestoreAsync(JsonElement file)
    {
        // Filled by the submit callback with the restore reply; its message is shown after the
        // dialog returns true.
        JsonElement done = default;
        // The typed confirmation is passed to the server as entered; this code does not compare it
        // with anything.
        if (!FormDialog.Show("Yedeği Geri Yükle", $"{file.Str("name")} geri yüklenecek. Şu anki veriler önce güvenlik yedeğine alınır, sonra yedekteki verilerle değiştirilir; bu sırada program kimseye yanıt vermez.",
                [new FormField("confirm", "Onaylamak için EVET yazın") { Required = true }],
                async f => done = await Api.PostAsync("/backups/drive/restore", new { fileId = file.Str("id"), confirm = f["confirm"] }),
                "Geri Yükle")) return;
        Shell.Notify(done.Str("message"));
        // The restored database may not know this session or user, so everyone signs in again.
        await Shell.LogoutAsync();
    }

    async Task DisconnectAsync()
    {
        // Any answer other than Yes cancels before the DELETE.
        if (MessageBox.Show("Google Drive bağlantısı kesilsin mi? Drive'daki yedekler silinmez.", "Bağlantıyı Kes", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await Api.DeleteAsync("/backups/drive");
        Shell.Notify("Google Drive bağlantısı kesildi.");
        await LoadAsync();
    }
}
