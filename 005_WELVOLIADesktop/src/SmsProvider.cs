/*
 * Holds the server's messaging configuration as a JSON snapshot and exposes it as bindable status,
 * warning and detail rows. LoadAsync creates the instance from a GET. EditDialog collects new
 * settings and PUTs them, then Apply swaps in the returned snapshot and re-announces every
 * property derived from it. VerifyAsync and TestDialog post to the test endpoint, and Show turns
 * each reply into the Result line and its tone.
 */
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>
/// The clinic's SMS provider, shown as rows and edited in a dialog.
///
/// Passwords and keys are never read back: the server only reports whether one is
/// stored, and an empty field on save keeps the stored one.
/// </summary>
public sealed class SmsProvider : Observable
{
    /// <summary>
    /// ProviderLabels and ProviderKeys are parallel arrays in which the same index maps a dialog
    /// label to the key sent to the server, so their order must stay in step.
    /// </summary>
    private static readonly string[] ProviderLabels = { "Deneme (ileti gönderilmez)", "NetGSM", "Diğer firma (genel HTTP adresi)" };
    private static readonly string[] ProviderKeys = { "Deneme", "NetGSM", "Webhook" };
    private static readonly string[] IysFilters = { "NONE", "BRAND", "RETAILER", "BRAND_AND_RETAILER" };

    private JsonElement _config;
    private string _result = "";
    private Tone _resultTone = Tone.Slate;

    /// <summary>
    /// Private, so instances come only from LoadAsync, which supplies the fetched config.
    /// </summary>
    private SmsProvider(JsonElement config)
    {
        _config = config;
    }

    public static async Task<SmsProvider> LoadAsync()
    {
        return new SmsProvider(await Api.GetAsync("/messaging/config"));
    }

    /// <summary>
    /// A missing section becomes a default JsonElement instead of null, so the getters below use it
    /// without null checks.
    /// </summary>
    private JsonElement Active => _config.Obj("active") ?? default;
    private JsonElement NetGsm => _config.Obj("netGsm") ?? default;
    private JsonElement Webhook => _config.Obj("webhook") ?? default;
    private string Provider => _config.Str("provider", "Deneme");

    public bool Live => Active.Bool("live");

    public string StateText
    {
        get
        {
            var name = Active.Str("name", "");
            // A live provider shows its name plus "etkin". Otherwise the test provider gets its
            // own wording and any other name is shown as is.
            if (Live) return name + " etkin";
            return name == "Deneme" ? "Deneme modu" : name;
        }
    }

    public Tone StateTone => Live ? Tone.Emerald : Tone.Indigo;

    public string? Problem
    {
        get
        {
            var problem = _config.StrOrNull("problem");
            if (string.IsNullOrEmpty(problem)) return null;
            // Only a non-empty problem is reported, with a note appended that sending is in test
            // mode. HasProblem follows from this result.
            return problem + " Gönderim şu an deneme modunda.";
        }
    }

    public bool HasProblem => Problem != null;

    /// <summary>
    /// The rows depend on the stored provider. NetGSM and Webhook each get their own rows, and any
    /// other value, including the default "Deneme", gets the test-mode rows. Secrets appear only as
    /// stored or not entered.
    /// </summary>
    public IReadOnlyList<InfoRow> Rows => Provider switch
    {
        "NetGSM" => new[]
        {
            new InfoRow("Sağlayıcı", NetGsm.Bool("sandbox") ? "NetGSM · deneme ortamı" : "NetGSM"),
            new InfoRow("Kullanıcı adı", NetGsm.Str("username", "—")),
            new InfoRow("API şifresi", NetGsm.Bool("passwordSet") ? "Kayıtlı (gizli)" : "Girilmedi"),
            new InfoRow("Gönderici başlığı", NetGsm.Str("sender", "—")),
            new InfoRow("İYS süzgeci", NetGsm.Str("iysFilter", "NONE")),
        },
        "Webhook" => new[]
        {
            new InfoRow("Sağlayıcı", "Diğer firma (genel HTTP)"),
            new InfoRow("Adres", Webhook.Str("url", "—")),
            new InfoRow("Anahtar", Webhook.Bool("keySet") ? "Kayıtlı (gizli)" : "Girilmedi"),
        },
        _ => new[]
        {
            new InfoRow("Sağlayıcı", "Deneme"),
            new InfoRow("Durum", "Hatırlatmalar hazırlanır, telefona gönderilmez"),
        },
    };

    public string Result
    {
        get => _result;
        private set
        {
            if (Set(ref _result, value, nameof(Result)))
                Raise(nameof(HasResult));
        }
    }

    public bool HasResult => _result.Length > 0;

    public Tone ResultTone
    {
        get => _resultTone;
        private set => Set(ref _resultTone, value, nameof(ResultTone));
    }

    /// <summary>
    /// Called after a save. It replaces the snapshot, clears the last test result and raises each
    /// derived property, since none of them has a backing field of its own.
    /// </summary>
    private void Apply(JsonElement config)
    {
        _config = config;
        Result = "";
        Raise(nameof(Live));
        Raise(nameof(StateText));
        Raise(nameof(StateTone));
        Raise(nameof(Problem));
        Raise(nameof(HasProblem));
        Raise(nameof(Rows));
    }

    public bool EditDialog()
    {
        // An unknown provider key gives IndexOf -1, which Math.Max turns into 0, so the dialog
        // preselects the test provider's label.
        var current = ProviderLabels[Math.Max(0, Array.IndexOf(ProviderKeys, Provider))];
        return FormDialog.Show(
            "SMS Sağlayıcısı",
            "Seçtiğiniz firmanın bilgilerini girin; kaydedince hatırlatma ve iletiler bu firmayla gönderilir. Şifre ve anahtar sunucuda şifrelenerek saklanır.",
            new[]
            {
                new FormField("provider", "Sağlayıcı", FieldKind.Choice) { Options = ProviderLabels, Value = current },
                new FormField("username", "NetGSM kullanıcı adı (abone no)", FieldKind.Text) { Value = NetGsm.Str("username", ""), Half = true },
                new FormField("password", "NetGSM API şifresi", FieldKind.Password) { Half = true, Hint = NetGsm.Bool("passwordSet") ? "Kayıtlı. Değiştirmek için yazın." : null },
                new FormField("sender", "Gönderici başlığı", FieldKind.Text) { Value = NetGsm.Str("sender", ""), Half = true, Hint = "NetGSM'de onaylı başlıkla birebir aynı." },
                new FormField("iys", "İYS süzgeci", FieldKind.Choice) { Options = IysFilters, Value = NetGsm.Str("iysFilter", "NONE"), Half = true, Hint = "NONE: yalnızca bilgilendirme iletileri." },
                new FormField("sandbox", "NetGSM deneme ortamını kullan (telefona ileti gönderilmez)", FieldKind.Check) { Value = NetGsm.Bool("sandbox") ? "1" : "0" },
                new FormField("url", "Diğer firma: sağlayıcı adresi (https://…)", FieldKind.Text) { Value = Webhook.Str("url", "") },
                new FormField("key", "Diğer firma: anahtar", FieldKind.Password) { Hint = Webhook.Bool("keySet") ? "Kayıtlı. Değiştirmek için yazın." : "Authorization: Bearer … olarak gönderilir." },
            },
            async f =>
            {
                var saved = await Api.PutAsync("/messaging/config", new
                {
                    provider = ProviderKeys[Math.Max(0, Array.IndexOf(ProviderLabels, f["provider"]))],
                    username = f["username"],
                    password = f.Text("password"),
                    sender = f["sender"],
                    iysFilter = f["iys"],
                    sandbox = f.Checked("sandbox"),
                    url = f["url"],
                    key = f.Text("key"),
                    version = _config.IntOrNull("version").HasValue ? _config.Long("version") : (long?)null,
                });
                // The server's reply becomes the new snapshot, so the rows reflect what was stored
                // rather than what was typed.
                Apply(saved);
            },
            "Sağlayıcıyı Kaydet");
    }

    private void Show(JsonElement test)
    {
        var ok = test.Bool("ok");
        // A failed test is shown in coral. A successful one is emerald if it was delivered or
        // live, and indigo otherwise.
        ResultTone = !ok ? Tone.Coral
            : test.Bool("delivered") || test.Bool("live") ? Tone.Emerald
            : Tone.Indigo;
        Result = test.Str("message", "");
    }

    public async Task VerifyAsync()
    {
        // Posts an empty body to the same endpoint that TestDialog calls with a phone number.
        Show(await Api.PostAsync("/messaging/config/test", new { }));
    }

    public bool TestDialog()
    {
        // The save callback stores the reply here. It is shown only when the dialog reports
        // success and a reply was captured.
        JsonElement? outcome = null;
        var sent = FormDialog.Show(
            "Deneme SMS'i Gönder",
            "Kayıtlı sağlayıcıyla, yazdığınız numaraya kısa bir deneme iletisi gönderilir. Gerçek sağlayıcıda bu ileti ücretlendirilir.",
            new[]
            {
                new FormField("phone", "Cep telefonu", FieldKind.Text) { Required = true, Hint = "05XX XXX XX XX" },
            },
            async f =>
            {
                outcome = await Api.PostAsync("/messaging/config/test", new { phone = f["phone"] });
            },
            "Deneme SMS'i Gönder");
        if (sent && outcome.HasValue)
            Show(outcome.Value);
        return sent;
    }
}
