/*
 * Loads hospital data from the API as JSON elements and turns it into display properties, rows and
 * form dialogs. HospitalData fetches the inpatient board, builds totals and stay lists, picks one
 * stay and then loads its detail. It also formats stay tasks and runs the admit form. HospitalSms
 * holds the alert settings element, replaces it after each save and raises change notifications
 * for every property computed from it. Imports uploads a file once for review, shows the findings
 * in a form and uploads the same file again with apply=true only after confirmation.
 */
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>
/// Yatan hasta takibi: şu an yatanlar, taburcu olanlar, günün uygulama sayıları ve seçili yatışın ayrıntısı.
/// </summary>
public sealed class HospitalData
{
    /// <summary>
    /// The constructor cannot await, so the detail request runs afterwards, and only when the
    /// constructor chose a stay. Detail stays null when nothing is selected.
    /// </summary>
    public static async Task<HospitalData> LoadAsync(string? select = null)
    {
        var board = await Api.GetAsync("/hospital");
        var data = new HospitalData(board, select);
        if (data.Selected is { } stay) data.Detail = await HospitalDetail.LoadAsync(stay.Id);
        return data;
    }

    /// <summary>
    /// Reads every board section once and keeps the results in read-only lists, so the getters
    /// below never touch the JSON again.
    /// </summary>
    private HospitalData(JsonElement board, string? select)
    {
        CanWrite = Shell.Can("clinical.write");
        // A board without a counts object falls back to a default element, and all four totals are
        // read from that instead.
        var counts = board.Obj("counts") ?? default;
        // Null or empty appetite entries are dropped, so only non-empty strings reach the list.
        Appetites = [.. board.List("appetites").Select(a => a.GetString() ?? "").Where(a => a.Length > 0)];

        Active = [.. board.List("active").Select(StayRow.From)];
        Discharged = [.. board.List("discharged").Select(StayRow.From)];

        // The due and overdue counts are read into locals before the totals list is built from
        // them.
        var overdue = counts.Int("overdueTasks"); var due = counts.Int("dueTasks");
        Totals = [
            new Total("Yatan hasta", counts.Int("active").ToString(), "\uEB51", Tone.Teal),
            new Total("Zamanı gelen uygulama", due.ToString(), "\uE823", Tone.Amber),
            new Total("Geciken uygulama", overdue.ToString(), "\uE7BA", Tone.Coral),
            new Total("Bu hafta taburcu", counts.Int("dischargedThisWeek").ToString(), "\uE73E", Tone.Emerald)];

        // For example, three active stays give "3 hasta yatıyor · " followed by today's date with
        // the Turkish month and weekday names.
        Subtitle = (Active.Count == 0 ? "Şu an yatan hasta yok" : $"{Active.Count} hasta yatıyor") + " · " + Fmt.Today.ToString("d MMMM yyyy, dddd", Fmt.Tr);

        // İstenen yatış bulunamazsa ilk yatan hasta seçilir.
        Selected = select == null ? null : Active.FirstOrDefault(s => s.Id == select || s.AnimalId == select) ?? Discharged.FirstOrDefault(s => s.Id == select);
        // This also runs when select is null. Selected is null only when there are no active stays
        // and select matched no discharged stay. Active stays match by stay id or animal id;
        // discharged stays match only by stay id.
        Selected ??= Active.FirstOrDefault();
    }

    public bool CanWrite { get; }
    public bool ReadOnly => !CanWrite;
    public string Subtitle { get; }
    public IReadOnlyList<string> Appetites { get; }
    public IReadOnlyList<Total> Totals { get; }
    public IReadOnlyList<StayRow> Active { get; }
    public bool NoActive => Active.Count == 0;
    public string ActiveCount => Active.Count.ToString();
    public string EmptyHint => CanWrite ? "“Hasta Yatır” ile bir hastayı yatırdığınızda gözlemleri ve saatli tedavi planı buradan izlenir." : "Hekim bir hastayı yatırdığında gözlemleri ve tedavi planı burada görünür.";
    public IReadOnlyList<StayRow> Discharged { get; }
    public bool NoDischarged => Discharged.Count == 0;
    public StayRow? Selected { get; }
    public HospitalDetail? Detail { get; private set; }

    /// <summary>
    /// A null time gives a dash. A time from today with both flags off shows only "HH:mm". Any
    /// other time shows day and short month, with the weekday in front when includeWeekday is set.
    /// The year is added only when year is set and the time falls in a different year from today.
    /// </summary>
    public static string When(DateTime? time, bool year = false, bool includeWeekday = false)
    {
        if (time is not { } t) return "—";
        if (DateOnly.FromDateTime(t) == Fmt.Today && !year && !includeWeekday) return t.ToString("HH:mm");
        return t.ToString((includeWeekday ? "dddd, " : "") + (year && t.Year != Fmt.Today.Year ? "d MMM yyyy HH:mm" : "d MMM HH:mm"), Fmt.Tr);
    }

    /// <summary>Yatış görevinin satırı (GET /hospitalizations/{id} → tasks[]).</summary>
    public static StayTask AsTask(JsonElement t)
    {
        // Both times may be null: due drives the time and day columns, and doneAt decides whether
        // the task counts as done.
        DateTime? due = t.Time("dueAtUtc"), doneAt = t.Time("doneAtUtc");
        var state = t.Str("state");
        // The product text is built only when productName is non-empty. It is quantity with at
        // most two decimals, then the unit, then the name, trimmed. Otherwise it is empty.
        var product = t.StrOrNull("productName") is { Length: > 0 } name
            ? $"{Fmt.Number(t.Num("quantity"), "0.##")} {t.Str("productUnit")} {name}".Trim()
            : "";
        // A done task joins "Yapıldı" plus its time, the doer and the note with " · ", skipping
        // empty parts. An open task shows only its note.
        var sub = doneAt is not null
            ? string.Join(" · ", new[] { "Yapıldı " + When(doneAt), t.Str("doneByName"), t.Str("note") }.Where(x => x.Length > 0))
            : t.Str("note");
        // The tone follows the state text, and any state not listed falls back to Slate. Write
        // permission is checked again for each task.
        return new StayTask(t.Str("id"), t.Str("title"), due?.ToString("HH:mm") ?? "—", DayName(due), state,
            state switch { "Yapıldı" => Tone.Emerald, "Gecikti" => Tone.Coral, "Zamanı geldi" => Tone.Amber, _ => Tone.Slate },
            sub, doneAt is not null, Shell.Can("clinical.write"), product);
    }

    /// <summary>
    /// Compares calendar day numbers, not elapsed hours. A time tomorrow gives "Yarın", and one two
    /// days ahead falls through to "d MMM". A null time gives an empty string.
    /// </summary>
    public static string DayName(DateTime? time) => time is { } t
        ? (DateOnly.FromDateTime(t).DayNumber - Fmt.Today.DayNumber) switch { 0 => "Bugün", 1 => "Yarın", -1 => "Dün", _ => t.ToString("d MMM", Fmt.Tr) }
        : "";

    // ---- Yatırma ---------------------------------------------------------------------------------

    /// <summary>Yatırma formu; yatışın kimliğini döndürür (iptalde null).</summary>
    public static async Task<string?> AdmitDialogAsync(string? animalId = null, string? animalName = null)
    {
        // Filled only when no animal was passed in. It holds the id and label pairs whose labels
        // become the choice options.
        var animals = new List<(string Id, string Label)>();
        if (animalId == null)
        {
            var result = await Api.GetAsync("/animals");
            // Animals whose status is "Yatıyor" are left out. The rest are sorted by label with a
            // culture-aware, case-sensitive Turkish comparer.
            animals.AddRange(result.List("items")
                .Where(a => (a.Str("status")) != "Yatıyor")
                .Select(a => (a.Str("id"), $"{a.Str("name")} · {a.Str("species")} — {a.Obj("owner")?.Str("name")}"))
                .OrderBy(a => a.Item2, StringComparer.Create(Fmt.Tr, false))
                );
            // Throws before any dialog opens, with code 409, when the filtered list is empty.
            if (animals.Count == 0) throw new ApiException("Yatırılabilecek hasta yok: kayıtlı hastaların tümü yatıyor ya da henüz hasta kaydı açılmamış.", 409);
        }

        var fields = new List<FormField>();
        if (animalId == null)
        {
            // The animal choice field is added only in the same case where the list was loaded.
            var animal = new FormField("animal", "Hasta", FieldKind.Choice) { Options = [.. animals.Select(a => a.Label)], Required = true, Hint = "Şu an yatmayan hastalar listelenir." };
            fields.Add(animal);
        }
        fields.Add(new FormField("reason", "Yatış nedeni", FieldKind.Text) { Required = true, Hint = "ör. Akut gastroenterit, sıvı tedavisi" });
        fields.Add(new FormField("cage", "Kafes / yer", FieldKind.Text) { Half = true, Hint = "ör. Kafes 3. Dolu yere yatış yapılamaz." });
        fields.Add(new FormField("dailyFee", "Günlük ücret (₺)", FieldKind.Number) { Half = true, Hint = "Taburcuda satış kaydına çevrilebilir." });

        // Captured by the save callback. It is set only after the POST returns, so it stays null
        // if the request throws.
        string? created = null;
        async Task Admit(FormValues f)
        {
            // The chosen label is mapped back to its id by the first match. If two animals have
            // identical labels, the first one in sorted order is used.
            var id = animalId ?? animals.First(a => a.Label == f["animal"]).Id;
            var result = await Api.PostAsync($"/animals/{id}/hospitalizations", new { reason = f["reason"], cage = f.Text("cage"), dailyFee = f.Number("dailyFee") });
            created = result.Str("id");
        }

        var saved = FormDialog.Show(animalName == null ? "Hasta Yatır" : $"{animalName} · Yatır",
            "Hastanın durumu “Yatıyor” olur; gözlemler ve saatli tedavi planı Yatan Hastalar ekranından izlenir.", fields, Admit, "Yatır");
        // Even if created was set, null is returned unless the dialog reports the form as saved.
        return saved ? created : null;
    }
}

/// <summary>Yatan hastalarda geciken uygulamalar için SMS uyarısı ayarları.</summary>
public sealed class HospitalSms : Observable
{
    /// <summary>
    /// The private constructor only stores the fetched settings element; all other state comes from
    /// it.
    /// </summary>
    public static async Task<HospitalSms> LoadAsync() => new(await Api.GetAsync("/hospital/alert-settings"));
    private HospitalSms(JsonElement settings) => _settings = settings;
    /// <summary>
    /// Not readonly, because Apply replaces it with the server's response after each save.
    /// </summary>
    private JsonElement _settings;

    /// <summary>
    /// These private properties re-read _settings on every access, so they always reflect the
    /// latest element that Apply stored.
    /// </summary>
    private IReadOnlyList<string> Phones => [.. _settings.List("phones").Select(p => p.GetString() ?? "")];
    /// <summary>
    /// Falls back to 15 minutes when the settings carry no delay.
    /// </summary>
    private int Delay => _settings.Int("delayMinutes", 15);
    private JsonElement Provider => _settings.Obj("provider") ?? default;
    public bool Enabled => _settings.Bool("enabled");
    public string StateText => Enabled ? "Açık" : "Kapalı";
    public Tone StateTone => Enabled ? Tone.Emerald : Tone.Slate;
    /// <summary>
    /// For example, 0 gives "Saati gelince", 60 gives "1 saat gecikince", and 30 gives "30 dk
    /// gecikince".
    /// </summary>
    private static string DelayLabel(int minutes) => minutes switch { 0 => "Saati gelince", 60 => "1 saat gecikince", _ => $"{minutes} dk gecikince" };

    public bool CanTest => Phones.Count > 0;

    /// <summary>Bildirim açık ama etkin sağlayıcı gerçekten telefona göndermiyorsa gösterilen uyarı.</summary>
    public string? Problem => Enabled && !Provider.Bool("live")
        ? "Etkin SMS sağlayıcısı “" + Provider.Str("name") + "” telefona ileti göndermiyor. Uyarılar İletiler ekranına yazılır; gerçekten gitmesi için sağlayıcı bilgilerinizi girin."
        : null;
    /// <summary>
    /// The warning is shown only while alerts are enabled and the provider element is not marked
    /// live.
    /// </summary>
    public bool HasProblem => Problem != null;

    public IReadOnlyList<InfoRow> Rows => [
        new InfoRow("Telefonlar", Phones.Count > 0 ? string.Join(", ", Phones) : "Girilmedi"),
        new InfoRow("Bildirim", DelayLabel(Delay)),
        new InfoRow("Çalışma", "Program kapalıyken de, günün her saatinde")];

    private string _result = "";
    /// <summary>
    /// HasResult is raised only when Set reports that the value changed.
    /// </summary>
    public string Result { get => _result; private set { if (Set(ref _result, value)) Raise(nameof(HasResult)); } }
    public bool HasResult => _result.Length > 0;
    private Tone _resultTone = Tone.Slate;
    public Tone ResultTone { get => _resultTone; private set => Set(ref _resultTone, value); }

    /// <summary>
    /// The public properties have no backing fields and are computed from _settings. Each one is
    /// raised by name here so bound views refresh, and any earlier test result is cleared.
    /// </summary>
    private void Apply(JsonElement settings)
    {
        _settings = settings;
        Result = "";
        Raise(nameof(Enabled)); Raise(nameof(StateText)); Raise(nameof(StateTone)); Raise(nameof(CanTest)); Raise(nameof(Problem)); Raise(nameof(HasProblem)); Raise(nameof(Rows));
    }

    public bool EditDialog()
    {
        // The allowed delays come from the settings. When the list is empty it falls back to a
        // single 15-minute option, so the choice field always has an entry.
        var delays = _settings.List("delays").Select(d => d.GetInt32()).ToList(); if (delays.Count == 0) delays = [15];
        var labels = delays.Select(DelayLabel).ToArray();
        IReadOnlyList<FormField> fields = [
            new FormField("enabled", "Geciken uygulamaları SMS ile bildir", FieldKind.Check) { Value = Enabled ? "1" : "0" },
            new FormField("phones", "Nöbetçi telefonları", FieldKind.Multiline) { Value = string.Join(Environment.NewLine, Phones), Hint = $"05XX XXX XX XX · her satıra bir numara, en çok {_settings.Int("maxPhones", 5)}." },
            new FormField("delay", "Ne zaman bildirilsin", FieldKind.Choice) { Options = labels, Value = DelayLabel(Delay) },
            new FormField("info", "Uygulama “Yapıldı” işaretlenir, planı iptal edilir ya da hasta taburcu edilirse ileti gitmez. Gönderilen uyarılar İletiler ekranında görünür ve SMS paketinizden düşer.", FieldKind.Note)];

        // The chosen label is mapped back to its minutes by index. An unmatched label gives -1,
        // which Math.Max clamps to the first delay. The PUT response is passed to Apply, so the
        // view shows what the server stored.
        return FormDialog.Show("Yatan Hasta SMS Uyarısı", "Yatan hastada planlı uygulama yapılmadıysa nöbetçi telefonuna SMS gönderilir. Her uygulama bir kez bildirilir; aynı anda gecikenler tek iletide toplanır.", fields,
            async f => Apply(await Api.PutAsync("/hospital/alert-settings", new { enabled = f.Checked("enabled"), phones = f["phones"], delayMinutes = delays[Math.Max(0, Array.IndexOf(labels, f["delay"]))] })), "Kaydet");
    }

    /// <summary>Kayıtlı telefonlara deneme iletisi gönderir ve sonucu gösterir.</summary>
    public async Task TestAsync()
    {
        // Sends an empty body, so the server works with the numbers it already stores.
        var r = await Api.PostAsync("/hospital/alert-settings/test", new { });
        var count = r.Int("count");
        // A failure count above zero takes precedence over the live flag. A non-live provider
        // gives an Indigo note rather than a success message.
        if (r.Int("failed") > 0) { ResultTone = Tone.Coral; Result = "Deneme iletisi gönderilemedi: " + r.Str("error", "sağlayıcı hata verdi"); }
        else if (r.Bool("live")) { ResultTone = Tone.Emerald; Result = $"Deneme iletisi {count} telefona gönderildi."; }
        else { ResultTone = Tone.Indigo; Result = "Deneme iletisi hazırlandı; etkin sağlayıcı (" + r.Str("provider") + ") telefona göndermiyor."; }
    }
}

/// <summary>
/// Excel/CSV aktarımı. Dosya önce yalnızca incelenir; ön izleme onaylanınca aktarılır.
/// </summary>
public static class Imports
{
    /// <summary>
    /// Offers xlsx and csv first, with an all-files option second.
    /// </summary>
    private const string FileFilter = "Excel ve CSV dosyaları (*.xlsx;*.csv)|*.xlsx;*.csv|Tüm dosyalar (*.*)|*.*";

    /// <summary>
    /// The template is downloaded before the save dialog opens. If the user cancels, the bytes are
    /// discarded and null is returned.
    /// </summary>
    public static async Task<string?> SaveTemplateAsync(string apiPath, string fileName)
    {
        var bytes = await Api.GetBytesAsync(apiPath);
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName, Filter = "Excel dosyası (*.xlsx)|*.xlsx", Title = "Şablonu kaydet" };
        if (dialog.ShowDialog() != true) return null;
        await File.WriteAllBytesAsync(dialog.FileName, bytes);
        return dialog.FileName;
    }

    private static string? PickFile(string title)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = FileFilter, Title = title, CheckFileExists = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Lists at most eight rows and summarises the rest. For example, a count of 12 lists eight
    /// rows and adds "… ve 4 satır daha". A count of zero returns an empty string, which callers
    /// treat as no note.
    /// </summary>
    private static string? Notes(JsonElement result, string listName, string countName, string lead)
    {
        var count = result.Int(countName);
        if (count == 0) return "";
        var lines = result.List(listName).Take(8).Select(n => $"Satır {n.Int("row")}: {n.Str("message")}").ToList();
        if (count > lines.Count) lines.Add($"… ve {count - lines.Count} satır daha");
        return $"{count} {lead}\n" + string.Join("\n", lines);
    }

    /// <summary>Dosyayı inceletir ve ön izlemeyi gösterir; onaylanırsa aynı dosya apply=true ile aktarılır.</summary>
    private static async Task<string?> ReviewAsync(string apiPath, string filePath, string title,
        Func<JsonElement, string> summary, Func<JsonElement, string> previewLine, Func<JsonElement, string> actionLabel, Func<JsonElement, string> doneNote)
    {
        // This first upload carries no apply flag, so it only returns the review: counts,
        // problems, warnings, unknown columns and preview rows.
        var result = await Api.UploadAsync(apiPath, filePath, new Dictionary<string, string>());
        var nothing = result.Bool("nothingToDo");

        var fields = new List<FormField> { new("summary", summary(result), FieldKind.Note) };
        var problems = Notes(result, "problems", "problemCount", "satır aktarılmayacak:");
        if (problems is { Length: > 0 }) fields.Add(new("problems", problems, FieldKind.Note));
        var warnings = Notes(result, "warnings", "warningCount", "uyarı (satırlar yine de aktarılır):");
        if (warnings is { Length: > 0 }) fields.Add(new("warnings", warnings, FieldKind.Note));
        var unknown = result.List("unknownColumns").Select(c => c.GetString()).Where(c => !string.IsNullOrEmpty(c)).ToList();
        if (unknown.Count > 0) fields.Add(new("unknown", $"Tanınmayan sütunlar aktarılmaz: {string.Join(", ", unknown)}", FieldKind.Note));
        // At most eight preview rows are shown, each formatted by the caller's previewLine.
        var preview = result.List("preview").Take(8).Select(previewLine).ToList();
        if (preview.Count > 0) fields.Add(new FormField("preview", "İlk satırlar:\n" + string.Join("\n", preview), FieldKind.Note));
        if (nothing) fields.Add(new("nothing", "Bu dosyadaki kayıtların tümü zaten var; eklenecek yeni kayıt yok.", FieldKind.Note));

        JsonElement? applied = null;
        var saved = FormDialog.Show(title, $"{Path.GetFileName(filePath)} incelendi. Henüz hiçbir şey kaydedilmedi; onaylarsanız aktarılır.", fields,
            async _ =>
            {
                // apply=true is joined with "&" when the path already has a query, otherwise with
                // "?". When nothing is to be done, the callback skips the upload.
                if (!nothing) applied = await Api.UploadAsync($"{apiPath}{(apiPath.Contains('?') ? "&" : "?")}apply=true", filePath, new Dictionary<string, string>());
            }, nothing ? "Tamam" : actionLabel(result));
        // applied stays null when there was nothing to do or the dialog was not saved, so either
        // case returns null instead of a done note.
        return saved && applied is { } r ? doneNote(r) : null;
    }

    /// <summary>
    /// A cancelled file picker returns null before any upload. The callbacks describe owner and
    /// animal counts for the shared review flow.
    /// </summary>
    public static async Task<string?> RunOwnersAsync()
    {
        var path = PickFile("Sahip ve hasta listesini seçin");
        if (path == null) return null;
        return await ReviewAsync("/import/owners-animals", path, "Veri İçe Aktar",
            r => $"{r.Int("rows")} satır okundu · {r.Int("ownersNew")} yeni sahip · {r.Int("animalsNew")} yeni hasta\n{r.Int("ownersMatched")} kayıtlı sahip · {r.Int("animalsSkipped")} hasta zaten kayıtlı · {r.Int("problemCount")} hatalı satır",
            p => $"{p.Int("row")}: {p.Str("owner")}{(p.Str("animal").Length > 0 ? " · " + p.Str("animal") : "")} → {p.Str("outcome")}",
            r => $"{r.Int("ownersNew")} Sahip ve {r.Int("animalsNew")} Hastayı İçe Aktar",
            r => $"İçe aktarıldı: {r.Int("ownersNew")} yeni sahip, {r.Int("animalsNew")} yeni hasta.");
    }

    /// <summary>
    /// Same review flow for one farm's herd, keyed by farm id. The farm name appears in the picker
    /// title, the dialog title and the done note.
    /// </summary>
    public static async Task<string?> RunHerdAsync(string farmId, string farmName)
    {
        var path = PickFile($"{farmName} sürü dosyasını seçin");
        if (path == null) return null;
        return await ReviewAsync($"/farms/{farmId}/animals/import", path, $"{farmName} · Sürüyü Aktar",
            r => $"{r.Int("rows")} satır okundu · {r.Int("added")} yeni hayvan · {r.Int("skipped")} zaten kayıtlı · {r.Int("problemCount")} hatalı satır",
            p => $"{p.Int("row")}: {p.Str("earTag")}{(p.Str("name").Length > 0 ? " · " + p.Str("name") : "")} → {p.Str("outcome")}",
            r => $"{r.Int("added")} Hayvanı Sürüye Ekle",
            r => $"{farmName}: {r.Int("added")} hayvan sürüye eklendi.");
    }
}
