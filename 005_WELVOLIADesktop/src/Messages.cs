/*
 * Display records for the messaging pane. MessageRow turns raw string fields into computed labels,
 * tones, glyphs and action names. MessageFilter pairs a label with a count, and MessageTemplate
 * carries a template's texts and its edit label.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace WELVOLIA.Desktop;

/// One outbound reminder. A message that failed can be retried from here, and
/// <see cref="WhatsAppUrl"/> lets the same text be sent through WhatsApp instead.
public sealed record MessageRow(string Id, string Kind, string Recipient, string Animal,
    string Phone, string Body, string Status, string Error, string When, string By, string WhatsAppUrl)
{
    public string Who => Recipient.Length > 0 ? Recipient : "Sahip bilinmiyor";
    /// <summary>
    /// Only non-empty parts are joined. An empty Animal with Phone "555" shows just "555", and an
    /// empty Phone is replaced by placeholder text.
    /// </summary>
    public string Sub => string.Join(" · ", new[] { Animal, Phone.Length > 0 ? Phone : "telefon yok" }.Where(v => v.Length > 0));
    public string Meta => Kind + " · " + When + (By.Length > 0 ? " · " + By : "");
    /// <summary>
    /// A null Error yields a null length, which compares as false.
    /// </summary>
    public bool HasError => Error?.Length > 0;
    public Tone StatusTone => Status switch
    {
        "Gönderildi" => Tone.Emerald,
        "Deneme" => Tone.Indigo,
        "Bekliyor" => Tone.Amber,
        "Hata" => Tone.Coral,
        _ => Tone.Slate,
    };
    public Tone KindTone => Kind switch
    {
        "Randevu hatırlatma" => Tone.Teal,
        "Aşı hatırlatma" => Tone.Emerald,
        _ => Tone.Violet,
    };
    public string Glyph => Kind switch
    {
        "Randevu hatırlatma" => "\uE787",
        "Aşı hatırlatma" => "\uE95E",
        _ => "\uE8BD",
    };
    /// <summary>
    /// Only the status that maps to Coral is retryable.
    /// </summary>
    public bool CanRetry => Status == "Hata";
    public bool HasWhatsApp => WhatsAppUrl is not null;
    public string RetryName => Who + " iletisini yeniden dene";
    public string WhatsAppName => Who + " iletisini WhatsApp'ta aç";
}
public sealed record MessageFilter(string Label, int Count);
public sealed record MessageTemplate(string Key, string Title, string Text, string Fallback, string Preview)
{
    public string EditName => Title + " şablonunu düzenle";
}
