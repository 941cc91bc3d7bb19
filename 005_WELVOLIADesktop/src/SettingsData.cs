/*
 * Builds the clinic settings screen model by loading clinic info, stored settings values, users,
 * roles and the audit log from the API, with each request gated by the user's permissions.
 * LoadAsync starts the requests together and hands their results to the Read methods. ReadClinic
 * and Show copy the saved state into the editable properties. Every edit, including changes on
 * child DayHours and NotifySetting rows, goes through Touch, which re-raises the dirty and save
 * state. Dirty compares a text snapshot against the one taken at the last Show. SaveAsync
 * validates, writes info and then settings, and finally calls Show again to make the written state
 * the new baseline.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVOLIA.Desktop;

/// <summary>Ayarlar ekranının modeli: klinik, çalışma saatleri ve sistem değerleri.</summary>
public sealed class SettingsData : Observable
{
    /// <summary>
    /// Supplies a value for every key the screen edits, so missing server keys still get one. Each
    /// hours value joins three parts with '|'. Index 5 gets the shorter 09:00–14:00 range, index 6
    /// starts with "0", and the rest use 08:00–18:00.
    /// </summary>
    static Dictionary<string, string> Defaults()
    {
        var d = new Dictionary<string, string>();
        for (int i = 0; i < 7; i++)
            d[$"hours.{i}"] = i == 6 ? "0|10:00|14:00" : i == 5 ? "1|09:00|14:00" : "1|08:00|18:00";
        d["appointment.slot"] = "30";
        d["notify.appointment"] = "1"; d["notify.vaccine"] = "1"; d["notify.booking"] = "1";
        d["notify.stock"] = "1"; d["notify.digest"] = "0";
        d["notify.remind"] = "1 gün önce";
        return d;
    }

    /// <summary>
    /// Requests the user lacks permission for are not sent; a default JsonElement stands in for
    /// them. Task.WhenAll waits for all four requests, and a failure in any of them surfaces here
    /// before any data is read.
    /// </summary>
    public static async Task<SettingsData> LoadAsync()
    {
        bool manage   = Shell.Can("users.manage");
        bool seeAudit = Shell.Can("audit.view");
        var cl = Api.GetAsync("/clinic");
        var ul = manage   ? Api.GetAsync("/users")   : Task.FromResult(default(JsonElement));
        var meta = manage ? Api.GetAsync("/meta")    : Task.FromResult(default(JsonElement));
        var al = seeAudit ? Api.GetAsync(AuditPath)  : Task.FromResult(default(JsonElement));
        await Task.WhenAll(cl, ul, meta, al);

        var s = new SettingsData();
        s.ReadClinic(cl.Result);
        s.ReadUsers(ul.Result);
        s.ReadAudit(al.Result);
        // Blank role names are dropped. The built-in Roles list is replaced only when at least one
        // name remains.
        var roles = meta.Result.List("roles").Select(r => r.GetString() ?? "").Where(r => r.Length > 0).ToList();
        if (roles.Count > 0) s.Roles = roles;
        return s;
    }

    /// <summary>
    /// The constructor is private, so instances come only from LoadAsync. It subscribes to every
    /// day and notify row so that edits on those child objects reach Touch.
    /// </summary>
    SettingsData()
    {
        CanEdit = Shell.Can("settings.manage");
        CanManageUsers = Shell.Can("users.manage");
        CanViewAudit = Shell.Can("audit.view");
        Days = DayNames.Select((day, i) => new DayHours(i, day)).ToList();
        foreach (var d in Days) d.PropertyChanged += DayChanged;
        Slots = new[] { "15 dk", "20 dk", "30 dk", "45 dk", "60 dk" };
        Notify = new[]
        {
            new NotifySetting("notify.appointment", "Randevu hatırlatması", "Randevudan önce sahibine SMS"),
            new NotifySetting("notify.vaccine", "Aşı hatırlatması", "Aşı günü yaklaşınca sahibine SMS"),
            new NotifySetting("notify.booking", "Online randevu", "Online istek onaylanınca ya da reddedilince SMS"),
            new NotifySetting("notify.stock", "Stok uyarısı", "Asgari miktarın altına düşen ürünler"),
            new NotifySetting("notify.digest", "Günlük özet", "Günün randevu ve tahsilat özeti"),
        };
        foreach (var n in Notify) n.PropertyChanged += NotifyChanged;
        Reminds = new[] { "1 gün önce", "2 gün önce", "1 hafta önce" };
        // These rows are read from Api once, at construction, and are not refreshed afterwards.
        Connection = new[]
        {
            new InfoRow("Sunucu", Api.BaseAddress),
            new InfoRow("Bu bilgisayar", Api.IsClient ? "Ek bilgisayar" : "Ana bilgisayar"),
            new InfoRow("Ağ paylaşımı", Api.Shares ? "Açık" : "Kapalı"),
        };
    }

    public bool CanEdit { get; }
    public bool ReadOnly => !CanEdit;
    public bool CanManageUsers { get; }
    public bool CanViewAudit { get; }

    /// <summary>
    /// Null is stored as "". Touch runs only when Set reports a real change.
    /// </summary>
    string name; public string Name { get => name; set { if (Set(ref name, value ?? "")) Touch(); } }
    string phone; public string Phone { get => phone; set { if (Set(ref phone, value ?? "")) Touch(); } }
    string mail; public string Mail { get => mail; set { if (Set(ref mail, value ?? "")) Touch(); } }
    string address; public string Address { get => address; set { if (Set(ref address, value ?? "")) Touch(); } }

    static readonly string[] DayNames = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };
    /// <summary>Her gün kendi aktiflik ve aralığıyla.</summary>
    public IReadOnlyList<DayHours> Days { get; }
    public IReadOnlyList<string> Slots { get; }
    /// <summary>
    /// The field holds the bare number. For example, setting "45 dk" stores "45". The getter
    /// appends " dk" and returns null when the result is not one of Slots, so a saved "25" shows no
    /// selection. A null assignment is ignored.
    /// </summary>
    string slot; public string? Slot { get => Slots.Contains(slot + " dk") ? slot + " dk" : null;
        set { if (value != null && Set(ref slot, value.Replace(" dk", ""))) Touch(); } }

    public IReadOnlyList<NotifySetting> Notify { get; }
    public string NotifyText => $"{Notify.Count(n => n.On)}/{Notify.Count} açık";

    public IReadOnlyList<string> Reminds { get; }
    /// <summary>
    /// Like Slot, a stored value outside Reminds reads back as null, while null assignments are
    /// ignored.
    /// </summary>
    string remind; public string? Remind { get => Reminds.Contains(remind) ? remind : null;
        set { if (value != null && Set(ref remind, value)) Touch(); } }

    /// <summary>Saat, bildirim ve randevu aralığı tek bir değer kümesinde toplanır.</summary>
    Dictionary<string, string> Collect()
    {
        // Starting from a copy of values keeps any server keys the screen does not edit, so saving
        // writes them back unchanged.
        var d = new Dictionary<string, string>(values);
        foreach (var x in Days)  d[x.Key] = x.Value;
        d["appointment.slot"] = slot;
        foreach (var n in Notify) d[n.Key] = n.On ? "1" : "0";
        d["notify.remind"] = remind;
        return d;
    }

    /// <summary>Kaydedilenle karşılaştırmak için içeriği tek metne döker.</summary>
    string Snapshot() =>
        string.Join("\n", new[] { name, phone, mail, address }
            .Concat(Collect().OrderBy(v => v.Key, StringComparer.Ordinal).Select(v => v.Key + "=" + v.Value)));

    /// <summary>
    /// The snapshot is rebuilt on every read. Ordinal key order keeps the text independent of
    /// dictionary ordering.
    /// </summary>
    public bool Dirty => Snapshot() != savedSnapshot;
    string? savedSnapshot;

    bool saving;
    /// <summary>
    /// CanSave reads saving, so it has to be re-raised whenever Saving changes.
    /// </summary>
    public bool Saving { get => saving; private set { if (Set(ref saving, value)) Raise(nameof(CanSave)); } }
    public bool CanSave => CanEdit && Dirty && !saving;

    public string Subtitle => clinicName + " · " + (!CanEdit ? "yalnızca görüntüleme"
                                                    : Dirty ? "kaydedilmemiş değişiklikler var"
                                                    : "tüm ayarlar kayıtlı");

    /// <summary>
    /// While Show is applying saved values, notifications are suppressed. Show then calls Touch
    /// once itself after taking the new snapshot.
    /// </summary>
    void Touch()
    {
        if (applying) return;
        Raise(nameof(Dirty)); Raise(nameof(CanSave)); Raise(nameof(Subtitle));
        Raise(nameof(NotifyText));
    }

    void DayChanged(object? sender, PropertyChangedEventArgs e) => Touch();

    void NotifyChanged(object? sender, PropertyChangedEventArgs e) => Touch();

    // --- Yükleme / kaydetme -------------------------------------------------------

    string clinicName = "";
    /// <summary>
    /// values is the working copy used by Collect; savedValues is the last state loaded from or
    /// written to the server.
    /// </summary>
    Dictionary<string, string> values = new(), savedValues = new();
    (string, string, string, string) savedInfo;

    void ReadClinic(JsonElement clinic)
    {
        savedInfo = (clinic.Str("name"), clinic.Str("phone"), clinic.Str("email"), clinic.Str("address"));

        // Defaults come first and server values overwrite them. Non-string JSON values keep their
        // text form, so the number 30 becomes "30". The defaults guarantee that Show's direct
        // lookups of "appointment.slot" and "notify.remind" find an entry.
        savedValues = Defaults();
        if (clinic.Obj("settings") is { } sv)
            foreach (var p in sv.EnumerateObject())
                savedValues[p.Name] = p.Value.ValueKind != JsonValueKind.String ? p.Value.ToString() : p.Value.GetString() ?? "";

        clinicName = savedInfo.Item1;
        Show();
    }

    bool applying;

    /// <summary>Bilgiler ve değerler kayıttaki halden alınır.</summary>
    void Show()
    {
        // Every assignment from here until applying is reset would otherwise call Touch repeatedly
        // against a stale snapshot.
        applying = true;
        var (n, p, m, a) = savedInfo;
        Name = n; Phone = p; Mail = m; Address = a;
        values = new Dictionary<string, string>(savedValues);

        foreach (var d in Days)   d.Read(values[d.Key]);
        foreach (var n_ in Notify) n_.On = values[n_.Key] == "1";
        // Assigning the fields directly skips the setters' " dk" handling and Touch, so Slot and
        // Remind are raised by hand below.
        slot   = values["appointment.slot"];
        remind = values["notify.remind"];
        applying = false;
        // Taking the snapshot after all values are in place makes Dirty false right after loading,
        // saving or undoing.
        savedSnapshot = Snapshot();
        Raise(nameof(Slot)); Raise(nameof(Remind)); Touch();
    }

    /// <summary>
    /// Undo drops unsaved edits by re-applying savedInfo and savedValues.
    /// </summary>
    public void Undo() => Show();

    /// <summary>Hata varsa metni döner ve hiçbir şey yazılmaz.</summary>
    public async Task<string?> SaveAsync()
    {
        if (Name.Trim().Length == 0) return "Klinik adı boş olamaz.";
        // Each day's Normalize returns error text or null. The first bad day stops the save before
        // anything is sent.
        foreach (var d in Days) if (d.Normalize() is { } bad) return bad;

        // The finally block resets Saving even when a PUT throws, and the exception still reaches
        // the caller.
        Saving = true;
        try
        {
            // Önce bilgiler, sonra ayarlar yazılır.
            var info = (Name.Trim(), Phone.Trim(), Mail.Trim(), Address.Trim());
            var vals = Collect();
            await Api.PutAsync("/clinic", new { name = info.Item1, phone = info.Item2, email = info.Item3, address = info.Item4 });
            await Api.PutAsync("/clinic/settings", new { values = vals });
            // The saved state changes only after both PUTs succeed. If the settings PUT fails, the
            // info is already written on the server, but the local baseline stays as it was.
            savedInfo = info; savedValues = vals; clinicName = info.Item1;
            Show();
            return null;
        }
        finally { Saving = false; }
    }

    // --- Kullanıcılar -------------------------------------------------------------

    public IReadOnlyList<string> Roles { get; private set; } = new[] { "Yönetici", "Hekim", "Sekreter", "Teknisyen", "Stüdyocu" };
    public IReadOnlyList<UserRow> Users { get; private set; } = Shell.Empty<UserRow>();
    public string UsersText => $"{Users.Count(u => u.Active)} etkin kullanıcı · {Users.Count} kayıt";

    /// <summary>
    /// Any role without its own case, including "Stüdyocu", falls back to Slate.
    /// </summary>
    static Tone RoleTone(string role) => role switch
    {
        "Yönetici" => Tone.Violet, "Hekim" => Tone.Teal, "Sekreter" => Tone.Indigo,
        "Teknisyen" => Tone.Amber, _ => Tone.Slate,
    };

    void ReadUsers(JsonElement list)
    {
        // The current user's id is compared case-insensitively to flag that user's own row.
        string? me = Api.User?.Id;
        var items = new List<UserRow>();
        items.AddRange(list.Items().Select(u =>
        {
            string name = u.Str("name");
            string login = u.Time("lastLoginUtc") is { } t ? "son giriş " + t.ToString("dd MMM HH:mm", Fmt.Tr) : "hiç giriş yapmadı";
            // When the server sends no initials, they are derived from the name.
            return new UserRow(u.Str("id"), name, u.Str("initials", Fmt.Initials(name)),
                u.Str("email"), u.Str("role"), RoleTone(u.Str("role")),
                u.Str("email") + " · " + login, u.Bool("isActive"),
                string.Equals(u.Str("id"), me, StringComparison.OrdinalIgnoreCase));
        }));

        // The list is replaced as a whole rather than edited in place, so both Users and UsersText
        // are raised.
        Users = items;
        Raise(nameof(Users)); Raise(nameof(UsersText));
    }

    // --- Sistem günlüğü -----------------------------------------------------------

    const string AuditPath = "/audit?take=12";
    public IReadOnlyList<AuditRow> Audit { get; private set; } = Shell.Empty<AuditRow>();
    public bool NoAudit => Audit.Count == 0;
    public string AuditText => Audit.Count == 0 ? "Kayıt yok" : $"Son {Audit.Count} işlem";

    void ReadAudit(JsonElement list)
    {
        var items = new List<AuditRow>();
        // A missing timestamp is shown as "—".
        items.AddRange(list.Items().Select(a => new AuditRow(
            a.Time("atUtc")?.ToString("dd MMM HH:mm", Fmt.Tr) ?? "—",
            a.Str("action") + " · " + a.Str("entityType"),
            a.Str("summary"), a.Str("userName", "—"))));

        Audit = items;
        Raise(nameof(Audit)); Raise(nameof(NoAudit)); Raise(nameof(AuditText));
    }

    /// <summary>Yetkiye göre kullanıcılar ve sistem günlüğü yeniden okunur.</summary>
    public async Task RefreshAsync()
    {
        // Both requests start before either is awaited, so they run at the same time. If the users
        // request throws, the audit result is never read.
        var u = CanManageUsers ? Api.GetAsync("/users") : null;
        var a = CanViewAudit   ? Api.GetAsync(AuditPath) : null;

        if (u != null) ReadUsers(await u);
        if (a != null) ReadAudit(await a);
    }

    // --- Bağlantı / sunucu ---------------------------------------------------------
    public IReadOnlyList<InfoRow> Connection { get; }
}
