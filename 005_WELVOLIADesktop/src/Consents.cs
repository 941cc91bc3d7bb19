using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>Veli izinleri ve KVKK açık rıza paneli.
/// API: GET /owners/{id}/consents · POST /owners/{id}/consents {kvkk, messaging, method, note}.</summary>
public static class Consents
{
    /// <summary>Veli izinleri diyaloğu. Kapanışta değiştiyse API'nin verdiği özeti döndürür;
    /// iptalde (veya yalnız bakılıp kapatılırsa) null. Tarihçe her açılışta tazelenir.</summary>
    public static async Task<string?> DialogAsync(string ownerId, bool canWrite)
    {
        // Fetched on every open, so the state and history always reflect the server, not an
        // earlier dialog.
        // The records come newest first; the owner carries the current state and the text its
        // version and the allowed methods.
        var c = await Api.GetAsync($"/owners/{ownerId}/consents");
        var owner = await Api.GetAsync($"/owners/{ownerId}");
        var text = await Api.GetAsync("/consent/text");
        var kvkk = c.Items().FirstOrDefault(r => r.Str("kind") == "KVKK açık rıza");
        var kvkkOn = owner.StrOrNull("kvkkConsentAtUtc") is not null;
        var messagingOn = owner.Bool("messagingConsent");
        var methods = text.List("methods").Select(m => m.GetString() ?? "").Where(m => m.Length > 0).ToArray();

        // The consent date and text version are shown only when consent is granted; a missing
        // timestamp leaves the date blank.
        var state = $"KVKK açık rızası: {(kvkkOn ? $"alındı · {owner.Time("kvkkConsentAtUtc")?.ToString("dd MMM yyyy", Fmt.Tr)}{(kvkk.IntOrNull("version") is { } v ? $" · metin sürüm {v}" : "")}" : "alınmadı")}\n"
                     + $"İleti izni: {(messagingOn ? "var" : "yok")}";
        // At most six history lines are shown, in the order the server returns them.
        var records = c.Items().Take(6).Select(r =>
            $"{r.Time("atUtc")?.ToString("dd.MM.yyyy HH:mm")} · {r.Str("kind")} {(r.Bool("granted") ? "alındı" : "geri alındı")} · {r.Str("method")}{(r.Str("by") is { Length: > 0 } who ? " · " + who : "")}{(r.StrOrNull("note") is { Length: > 0 } n ? " · " + n : "")}").ToList();

        var fields = new List<FormField>
        {
            new("state", state, FieldKind.Note),
        };
        if (kvkkOn && kvkk.IntOrNull("version") < text.Int("version", 0))
        {
            fields.Add(new("outdated", $"Rıza, aydınlatma metninin eski sürümüyle (sürüm {kvkk.Int("version", 0)}) alınmış; güncel sürüm {text.Int("version", 0)}. Yeni formu imzalatıp rızayı yenilemeniz önerilir.", FieldKind.Note));
        }
        // Read-only users see only notes, so the submit handler has nothing to send and returns
        // without a request.
        if (canWrite)
        {
            fields.Add(new("kvkk", "KVKK aydınlatma metni okundu, açık rıza alındı", FieldKind.Check) { Value = kvkkOn ? "1" : "0" });
            fields.Add(new("messaging", "Hatırlatma iletisi gönderilmesine izin verdi", FieldKind.Check) { Value = messagingOn ? "1" : "0" });
            fields.Add(new("method", "Nasıl alındı / bildirildi", FieldKind.Choice) { Options = new FixedList<string>(new[] { "Seçin…" }.Concat(methods).ToArray()), Value = "Seçin…", Half = true });
            fields.Add(new("note", "Not", FieldKind.Text) { Half = true, Hint = "ör. Form dosyada saklanıyor" });
        }
        fields.Add(new("log", records.Count == 0 ? "İzin tarihçesi: kayıt yok." : "İzin tarihçesi (en yeni üstte):\n" + string.Join("\n", records), FieldKind.Note));

        string? summary = null;
        var saved = FormDialog.Show(owner.Str("fullName") + " · İzinler",
            "KVKK açık rızası ve hatırlatma iletisi izni. Tarihçe değiştirilemez; geri alma da ayrı bir kayıttır.",
            fields, async f =>
            {
                if (!canWrite)
                {
                    return;
                }
                var wantsKvkk = f.Checked("kvkk");
                var wantsMessaging = f.Checked("messaging");
                // Saving with both boxes unchanged is rejected so that no empty history record is
                // created; the dialog stays open with the message.
                if (wantsKvkk == kvkkOn && wantsMessaging == messagingOn)
                {
                    throw new ApiException("İzin durumunda değişiklik yok. Kapatmak için Vazgeç'e basın.", 400);
                }
                // "Seçin…" is a placeholder at index 0, not a real method, so it must be replaced
                // before posting.
                if (f["method"] == "Seçin…")
                {
                    throw new ApiException("İznin nasıl alındığını seçin.", 400);
                }
                // Only a flag that changed is sent; the server records every flag it receives, so an
                // unchanged one goes as null.
                var done = await Api.PostAsync($"/owners/{ownerId}/consents",
                    new { kvkk = wantsKvkk != kvkkOn ? wantsKvkk : (bool?)null, messaging = wantsMessaging != messagingOn ? wantsMessaging : (bool?)null, method = f["method"], note = f.Text("note") });
                var s = string.Join(", ", done.List("changed").Select(x => x.GetString()));
                // The server summary is capitalised with Turkish casing and given a full stop; an
                // empty summary falls back to a fixed text.
                summary = s.Length > 0 ? char.ToUpper(s[0], Fmt.Tr) + s[1..] + "." : "İzinler kaydedildi.";
            }, canWrite ? "İzinleri Kaydet" : "Tamam");
        // A null result means nothing was saved, including when a read-only user closes with
        // "Tamam".
        return saved ? summary : null;
    }
}
