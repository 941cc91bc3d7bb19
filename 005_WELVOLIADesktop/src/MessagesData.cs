/*
 * Builds the data behind the automatic-messages screen from two API responses, and runs the
 * actions that screen offers. LoadAsync fetches the message feed and the template settings
 * together, then the private constructor turns the feed into message rows, summary tiles and
 * filter counts, and turns the settings into templates, a placeholder list and rule rows. The
 * static actions post to the API and turn each reply into a short Turkish note for the user, with
 * Outcome giving compose and retry the same status-to-text mapping. Tone supplies the colour sets
 * used by the tiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;

namespace WELVOLIA.Desktop;

public sealed record Tone(Brush Fill, Brush Soft, Brush Ink)
{
    /// <summary>
    /// Parses a hex string into a brush and freezes it, which makes it read-only and shareable
    /// across threads. The cast assumes the converter returns a SolidColorBrush for a hex colour.
    /// </summary>
    private static Brush B(string hex) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!; b.Freeze(); return b; }
    private static Tone Make(string fill, string soft, string ink) => new(B(fill), B(soft), B(ink));
    public static readonly Tone Teal = Make("#169097", "#DFF4F2", "#0F6F63");
    public static readonly Tone Indigo = Make("#5B6CFF", "#E8EBFF", "#3545D6");
    public static readonly Tone Amber = Make("#E0A03B", "#FDF1DC", "#8A5A0B");
    public static readonly Tone Emerald = Make("#1FA971", "#E0F6EC", "#12754D");
    public static readonly Tone Coral = Make("#E8736C", "#FDE8E6", "#B23C35");
    public static readonly Tone Violet = Make("#8B5CF6", "#EFE9FF", "#5B34C9");
    public static readonly Tone Slate = Make("#7B8A9A", "#EEF2F5", "#536273");
    /// <summary>
    /// Amber is matched by reference, so only the shared Amber instance gets the dark text brush.
    /// Any other tone gets white, even one built from the same colours. For Amber, a new brush is
    /// parsed on every read.
    /// </summary>
    public Brush OnFill => ReferenceEquals(this, Amber) ? B("#3A2606") : Brushes.White;
}

/// <summary>Otomatik iletiler: hatırlatma listesi, filtreler, sonuçlar ve şablonlar.</summary>
public sealed class MessagesData
{
    public string Subtitle { get; }
    public string ProviderName { get; }
    public bool Live { get; }
    public bool NotLive => !Live;
    /// <summary>
    /// "Deneme" is also the constructor's fallback when the channel has no name. The text does not
    /// depend on Live, so it reads the same either way.
    /// </summary>
    public string ProviderNote => (ProviderName == "Deneme" ? "Deneme sağlayıcısı" : ProviderName) + " etkin: iletiler telefona gönderilmiyor.";
    public IReadOnlyList<MessageRow> All { get; }
    public IReadOnlyList<Total> Totals { get; }
    public IReadOnlyList<MessageFilter> Filters { get; }
    public IReadOnlyList<MessageTemplate> Templates { get; }
    public string Placeholders { get; }
    public IReadOnlyList<InfoRow> Rules { get; }
    /// <summary>
    /// Read once, when the instance is created, so a permission change only shows after a reload.
    /// </summary>
    public bool CanEditTemplates { get; } = Shell.Can("settings.manage");
    public bool TemplatesReadOnly => !CanEditTemplates;

    private MessagesData(JsonElement feed, JsonElement templates)
    {
        // Missing channel or stats objects become default elements, so the reads below fall back
        // to their defaults instead of throwing.
        var provider = feed.Obj("channel").GetValueOrDefault();
        var counts = feed.Obj("stats").GetValueOrDefault();
        ProviderName = provider.Str("name", "Deneme");
        Live = provider.Bool("live");

        var rows = new List<MessageRow>();
        rows.AddRange(feed.List("messages").Select(m =>
        {
            var kind = m.Str("kind");
            var name = m.Str("recipientName");
            var animal = m.Str("animalName");
            var phone = m.Str("phone");
            var body = m.Str("body");
            var status = m.Str("status");
            var error = m.StrOrNull("error");
            // A missing or unreadable time becomes an empty string. Otherwise it is formatted with
            // Fmt.Tr as day, short month, and hours:minutes.
            var at = m.Time("createdAtUtc")?.ToString("d MMM HH:mm", Fmt.Tr) ?? "";
            return new MessageRow(m.Str("id"), kind, name, animal, phone, body, status, error, at,
                m.Str("createdByName"), m.StrOrNull("url"));
        }));
        All = [.. rows];

        // Tile figures come straight from the server's stats object, not from counting All. A
        // missing key reads as the Int default.
        Totals = new Total[]
        {
            new("Bugün hazırlanan", counts.Int("today").ToString(), "\uE8BD", Tone.Teal),
            new("Gönderildi", counts.Int("sent").ToString(), "\uE73E", Tone.Emerald),
            new("Deneme", counts.Int("simulated").ToString(), "\uE9D9", Tone.Indigo),
            new("Atlandı", counts.Int("skipped").ToString(), "\uE711", Tone.Slate),
            new("Hata", counts.Int("failed").ToString(), "\uE7BA", Tone.Coral),
        };
        // The first filter uses "total" while the first tile uses "today", so the two can differ.
        // The other labels match the status strings that Outcome compares against.
        Filters = new MessageFilter[]
        {
            new("Tümü", counts.Int("total")),
            new("Gönderildi", counts.Int("sent")),
            new("Deneme", counts.Int("simulated")),
            new("Atlandı", counts.Int("skipped")),
            new("Hata", counts.Int("failed")),
        };
        Subtitle = $"Randevu ve aşı hatırlatmaları, sahiplere giden iletiler · sağlayıcı: {ProviderName}";

        var list = new List<MessageTemplate>();
        list.AddRange(templates.List("templates").Select(t =>
            new MessageTemplate(t.Str("key"), t.Str("name"), t.Str("value"), t.Str("fallback"), t.Str("preview"))));
        Templates = [.. list];
        // Entries are joined with two spaces. This same string is shown in the template editor's
        // description.
        Placeholders = string.Join("  ", templates.List("placeholders").Select(p => p.GetString()));

        // Defaults to 1 when absent. For example, 7 gives "1 hafta önceden hazırlanır" and 3 gives
        // "3 gün önceden hazırlanır".
        var days = templates.Int("remindDays", 1);
        Rules = new InfoRow[]
        {
            new("Randevu hatırlatması", templates.Bool("appointmentOn") ? "açık" : "kapalı"),
            new("Aşı hatırlatması", templates.Bool("vaccineOn") ? "açık" : "kapalı"),
            new("Ne zaman", (days == 7 ? "1 hafta" : $"{days} gün") + " önceden hazırlanır"),
            new("Çalışma saati", "Arka plan görevi 09:00–20:00 arasında çalışır"),
            new("İzin", "İleti izni vermeyen sahibe gönderilmez; “Atlandı” olarak kayda geçer"),
            new("Yineleme", "Aynı randevu ya da aşı için ikinci ileti üretilmez"),
        };
    }

    public static async Task<MessagesData> LoadAsync()
    {
        // Both requests start before either is awaited, so they run concurrently. WhenAll rethrows
        // a failure, and .Result afterwards does not block.
        var feed = Api.GetAsync("/messages");
        var templates = Api.GetAsync("/messages/templates");
        await Task.WhenAll(feed, templates);
        return new MessagesData(feed.Result, templates.Result);
    }

    /// <summary>Yaklaşan randevu ve aşı hatırlatmalarını şimdi üretir; iştekinin notu.</summary>
    public static async Task<string> RunAsync()
    {
        var r = await Api.PostAsync("/messages/run", new { });
        var created = r.Int("created");
        var sent = r.Int("sent");
        var simulated = r.Int("simulated");
        var skipped = r.Int("skipped");
        var failed = r.Int("failed");
        // The note is only skipped when nothing was created and nothing was skipped. Zero-valued
        // parts are left out. For example, created 3, sent 2, failed 1 gives "3 hatırlatma
        // hazırlandı, 2 gönderildi, 1 hata aldı." Created 0 with skipped 2 still gives "0
        // hatırlatma hazırlandı, 2 atlandı."
        if (created + skipped == 0)
            return "Yeni hatırlatma yok; yaklaşan randevu ve aşıların iletileri zaten üretilmiş.";
        return $"{created} hatırlatma hazırlandı" +
            (sent > 0 ? $", {sent} gönderildi" : "") +
            (simulated > 0 ? $", {simulated} deneme olarak işlendi" : "") +
            (skipped > 0 ? $", {skipped} atlandı" : "") +
            (failed > 0 ? $", {failed} hata aldı" : "") + ".";
    }

    /// <summary>
    /// Any status other than the two listed, including a missing one, is reported as a failure
    /// together with the error field.
    /// </summary>
    static string Outcome(JsonElement message) => message.Str("status") switch
    {
        "Gönderildi" => "İleti gönderildi.",
        "Deneme" => "İleti kayda geçti (etkin sağlayıcı telefona göndermiyor).",
        _ => "İleti gönderilemedi: " + message.Str("error"),
    };

    /// <summary>Yeni ileti: hasta seçer, metni gözden geçirir ve gönderilir; iştekinin notu.</summary>
    public static async Task<string?> ComposeDialogAsync()
    {
        // Each label is "name · species — owner name". Without an owner, the part after the dash
        // is empty.
        var animals = (await Api.GetAsync("/animals")).List("items").Select(a =>
            (Id: a.Str("id"), Label: $"{a.Str("name")} · {a.Str("species")} — {a.Obj("owner")?.Str("name")}")).ToList();
        // The dialog is not opened at all in this case; the note is returned directly.
        if (animals.Count == 0) return "Önce bir hasta kaydı açın.";

        string? note = null;
        var fields = new FormField[]
        {
            new("animal", "Hasta", FieldKind.Choice) { Options = [.. animals.Select(a => a.Label)] },
            new("body", "İleti metni", FieldKind.Multiline) { Required = true,
                Hint = "En çok 612 karakter. Türkçe karakter içeren iletiler yaklaşık 70 karakterde bir SMS sayılır." },
        };
        var saved = FormDialog.Show("Yeni İleti", "İleti, hastanın sahibinin kayıtlı cep telefonuna gider. Sahibin ileti izni yoksa gönderilmez.",
            fields, async f =>
            {
                // The chosen label is mapped back to an id. If two animals share the same label,
                // the first one's id is sent.
                var animalId = animals.First(a => a.Label == f["animal"]).Id;
                // Assigns the captured note, which is what the method returns after the dialog
                // closes.
                note = Outcome(await Api.PostAsync("/messages", new { animalId, body = f["body"] }));
            }, "İletiyi Gönder");
        // A dialog that was not saved yields null, whatever the callback may have set.
        return saved ? note : null;
    }

    /// <summary>Başarısız iletiyi yeniden dener; iştekinin notu.</summary>
    public static async Task<string> RetryAsync(MessageRow row) =>
        Outcome(await Api.PostAsync($"/messages/{row.Id}/retry", new { }));

    public static void OpenWhatsApp(MessageRow row)
    {
        var url = row.WhatsAppUrl;
        // The comparison is ordinal and case-sensitive. A null URL does nothing.
        if (url != null && url.StartsWith("https://wa.me/", StringComparison.Ordinal)) // yalnızca WhatsApp köprüsü; başka adresler açılmaz
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Metin şablonunu düzenler. Varsayılana dön seçeneği ya da varsayılanla aynı metin, varsayılan metni geri getirir.</summary>
    public bool EditTemplateDialog(MessageTemplate template)
    {
        // Only this template's key is written to the clinic settings. An empty string is sent when
        // reset is checked or when the text equals the fallback. For example, retyping the default
        // text exactly stores "" rather than a copy. Any other text is stored as typed.
        return FormDialog.Show(template.Title + " Şablonu",
            "Kullanılabilir yer tutucular: " + Placeholders,
            new[]
            {
                new FormField("text", "Şablon metni", FieldKind.Multiline) { Required = true, Value = template.Text,
                    Hint = "Boş bırakılamaz. Varsayılan metne dönmek için aşağıdaki kutuyu işaretleyin." },
                new FormField("reset", "Varsayılan metne dön", FieldKind.Check),
                new FormField("note", "Varsayılan: " + template.Fallback, FieldKind.Note),
            }, f =>
            Api.PutAsync("/clinic/settings", new { values = new Dictionary<string, string>
            {
                [template.Key] = f.Checked("reset") || f["text"] == template.Fallback ? "" : f["text"],
            } }), "Şablonu Kaydet");
    }
}
